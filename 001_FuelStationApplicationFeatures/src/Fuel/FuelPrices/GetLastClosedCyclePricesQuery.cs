/*
 * Returns the sell prices of a station's most recently closed accounting cycle, sorted by fuel
 * type name. The handler first selects only the Id of the latest closed cycle. It then projects
 * that cycle's fuel prices into FuelPriceDto rows in a second query.
 */
using FuelStation.Application.Common.Interfaces;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace FuelStation.Application.Features.Fuel.FuelPrices;

public record GetLastClosedCyclePricesQuery(Guid StationId) : IRequest<List<FuelPriceDto>>;

public class GetLastClosedCyclePricesQueryHandler
    : IRequestHandler<GetLastClosedCyclePricesQuery, List<FuelPriceDto>>
{
    private readonly IAppDbContext _db;

    public GetLastClosedCyclePricesQueryHandler(IAppDbContext db) => _db = db;

    public async Task<List<FuelPriceDto>> Handle(
        GetLastClosedCyclePricesQuery req,
        CancellationToken ct)
    {
        // Picks the closed cycle with the latest EndDate; of two closed the same day, the later
        // created one.
        var lastClosed = await _db.AccountingCycles
            .Where(c => c.StationId == req.StationId
                     && c.Status == FuelStation.Domain.Enums.CycleStatus.Closed)
            .OrderByDescending(c => c.EndDate).ThenByDescending(c => c.CreatedAt)
            .Select(c => c.Id)
            .FirstOrDefaultAsync(ct);

        // FirstOrDefaultAsync yields Guid.Empty when the station has no closed cycle, so an empty
        // list is returned and prices are never queried.
        if (lastClosed == Guid.Empty)
            return [];

        // FuelType.Name is read inside the projection, so it is fetched by the database query
        // without loading FuelType entities.
        return await _db.FuelPrices
            .Where(p => p.CycleId == lastClosed)
            .OrderBy(p => p.FuelType.Name)
            .Select(p => new FuelPriceDto(
                p.Id,
                p.FuelTypeId,
                p.FuelType.Name,
                p.SellPrice))
            .ToListAsync(ct);
    }
}
