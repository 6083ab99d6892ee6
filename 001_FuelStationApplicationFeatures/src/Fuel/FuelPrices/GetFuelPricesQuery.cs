/*
 * Returns the sell prices stored for one cycle as flat rows that carry the fuel type's name,
 * sorted by that name.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using FuelStation.Application.Common.Interfaces;

namespace FuelStation.Application.Features.Fuel.FuelPrices;

public record FuelPriceDto(Guid Id, Guid FuelTypeId, string FuelTypeName, decimal SellPrice);

public record GetFuelPricesQuery(Guid CycleId) : IRequest<List<FuelPriceDto>>;

public class GetFuelPricesQueryHandler(IAppDbContext db)
    : IRequestHandler<GetFuelPricesQuery, List<FuelPriceDto>>
{
    /// <summary>
    /// Filter, sort and projection run as one query; a cycle without prices yields an empty list.
    /// </summary>
    public Task<List<FuelPriceDto>> Handle(GetFuelPricesQuery req, CancellationToken ct)
        => db.FuelPrices
            .Where(p => p.CycleId == req.CycleId)
            .OrderBy(p => p.FuelType.Name)
            .Select(p => new FuelPriceDto(p.Id, p.FuelTypeId, p.FuelType.Name, p.SellPrice))
            .ToListAsync(ct);
}
