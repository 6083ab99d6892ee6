/*
 * Returns the free-liter entries for one cycle, ordered by the name of their fuel type, as
 * FreeLitersDto rows with the fuel type's name flattened in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MediatR;
using Microsoft.EntityFrameworkCore;
using FuelStation.Application.Common.Interfaces;

namespace FuelStation.Application.Features.Fuel.FreeLiters;

public record GetFreeLitersQuery(Guid CycleId) : IRequest<List<FreeLitersDto>>;

public class GetFreeLitersQueryHandler : IRequestHandler<GetFreeLitersQuery, List<FreeLitersDto>>
{
    private readonly IAppDbContext _db;
    public GetFreeLitersQueryHandler(IAppDbContext db) => _db = db;

    /// <summary>
    /// Returns the ToListAsync task directly instead of awaiting it, and a CycleId with no entries
    /// gives an empty list, not an error.
    /// </summary>
    public Task<List<FreeLitersDto>> Handle(GetFreeLitersQuery req, CancellationToken ct)
        => _db.FreeLiters
            .Where(fl => fl.CycleId == req.CycleId)
            .OrderBy(fl => fl.FuelType.Name)
            .Select(fl => new FreeLitersDto(
                fl.Id, fl.FuelTypeId, fl.FuelType.Name,
                fl.Liters, fl.LumpValue, fl.Reason))
            .ToListAsync(ct);
}
