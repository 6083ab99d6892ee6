/*
 * Looks up one station by id and copies its name, currency, cycle type and advance-deduction flag
 * into a read-only record, returning null instead of failing when no station has that id.
 */
using FuelStation.Application.Common.Interfaces;
using MediatR;
using Microsoft.EntityFrameworkCore;
using FuelStation.Domain.Enums;

namespace FuelStation.Application.Features.Settings;

public record StationSettingDto(
    Guid Id,
    string Name,
    string Currency,
    CycleType CycleType,
    bool DeductAdvancesFromProfit
);

public record GetStationSettingQuery(Guid StationId) : IRequest<StationSettingDto?>;

public class GetStationSettingQueryHandler : IRequestHandler<GetStationSettingQuery, StationSettingDto?>
{
    private readonly FuelStation.Application.Common.Interfaces.IAppDbContext _db;

    public GetStationSettingQueryHandler(FuelStation.Application.Common.Interfaces.IAppDbContext db)
    {
        _db = db;
    }

    public async System.Threading.Tasks.Task<StationSettingDto?> Handle(GetStationSettingQuery req, System.Threading.CancellationToken ct)
    {
        // FirstOrDefaultAsync yields null rather than throwing when no row matches, and the next
        // line turns that into a null result.
        var s = await _db.Stations.FirstOrDefaultAsync(x => x.Id == req.StationId, ct);
        if (s is null) return null;

        return new StationSettingDto(s.Id, s.Name, s.Currency, s.CycleType, s.DeductAdvancesFromProfit);
    }
}
