/*
 * Lists one station's tanks ordered by fuel type name, each with its capacity, pump count and
 * remaining stock. Received and distributed totals come from one database projection. Stock is
 * then worked out in memory as received minus distributed.
 */
using FuelStation.Application.Common.Interfaces;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace FuelStation.Application.Features.Fuel.Tanks;

//  GetTanksQuery 
public record GetTanksQuery(Guid StationId) : IRequest<List<TankDto>>,
    IRequirePermission
{
    public string RequiredPermission => "Fuel.Read";
}
public class GetTanksQueryHandler : IRequestHandler<GetTanksQuery, List<TankDto>>
{
    private readonly IAppDbContext _db;
    public GetTanksQueryHandler(IAppDbContext db) => _db = db;
    public async Task<List<TankDto>> Handle(GetTanksQuery req, CancellationToken ct)
    {
        // Casting to decimal? makes an empty sum come back as null, which ?? turns into 0.
        // Readings whose Closing is still 0 are left out of the distributed total.
        var rows = await _db.Tanks
            .Where(t => t.StationId == req.StationId)
            .OrderBy(t => t.FuelType.Name)
            .Select(t => new
            {
                t.Id, t.FuelTypeId,
                FuelTypeName  = t.FuelType.Name,
                t.Capacity,
                PumpCount     = t.Pumps.Count,
                TotalReceived = t.Purchases.Sum(p => (decimal?)p.ReceivedQty) ?? 0,
                TotalDistributed = t.Pumps.SelectMany(pm => pm.Readings)
                    .Where(r => r.Closing > 0).Sum(r => (decimal?)(r.Closing - r.Opening)) ?? 0
            })
            .ToListAsync(ct);

        // Stock is clamped at zero: received 1000 and distributed 1200 give 0, not -200.
        return rows.Select(r => new TankDto(
            r.Id, r.FuelTypeId, r.FuelTypeName, r.Capacity,
            Math.Max(0, r.TotalReceived - r.TotalDistributed),
            r.PumpCount)).ToList();
    }
}
