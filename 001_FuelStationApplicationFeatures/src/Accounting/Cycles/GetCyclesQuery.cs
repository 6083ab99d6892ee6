/*
 * Returns all accounting cycles of one station, newest start date first. They are projected into
 * DTOs inside the database query, so only the listed columns are read.
 */
using FuelStation.Application.Common.Interfaces;
using FuelStation.Domain.Entities;
using FuelStation.Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace FuelStation.Application.Features.Accounting.Cycles;

public record GetCyclesQuery(Guid StationId) : IRequest<List<CycleDto>>;

public class GetCyclesQueryHandler
    : IRequestHandler<GetCyclesQuery, List<CycleDto>>
{
    private readonly IAppDbContext _db;

    public GetCyclesQueryHandler(IAppDbContext db) => _db = db;

    public async Task<List<CycleDto>> Handle(GetCyclesQuery req, CancellationToken ct)
    {
        return await _db.AccountingCycles
            .Where(c => c.StationId == req.StationId)
            .OrderByDescending(c => c.StartDate)
            .Select(c => new CycleDto(
                c.Id,
                c.Type,
                c.StartDate,
                c.EndDate,
                c.Status,
                c.Status == CycleStatus.Open ? "مفتوحة" : "مغلقة"))
            .ToListAsync(ct);
    }
}
