/*
 * Lists every fuel type as an Id and name pair, sorted by name.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using FuelStation.Application.Common.Interfaces;

namespace FuelStation.Application.Features.Fuel.FuelTypes;

public record FuelTypeDto(Guid Id, string Name);

public record GetFuelTypesQuery : IRequest<List<FuelTypeDto>>;

public class GetFuelTypesQueryHandler : IRequestHandler<GetFuelTypesQuery, List<FuelTypeDto>>
{
    private readonly IAppDbContext _db;
    public GetFuelTypesQueryHandler(IAppDbContext db) => _db = db;

    /// <summary>
    /// The ordering and projection run in the query, so only Id and Name are read. An empty table
    /// yields an empty list.
    /// </summary>
    public Task<List<FuelTypeDto>> Handle(GetFuelTypesQuery _, CancellationToken ct) =>
        _db.FuelTypes
           .OrderBy(x => x.Name)
           .Select(x => new FuelTypeDto(x.Id, x.Name))
           .ToListAsync(ct);
}
