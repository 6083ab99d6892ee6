/*
 * Loads a station by id, overwrites its name, currency, cycle type and advance-deduction flag from
 * the command, then saves; a missing station raises an exception rather than creating one.
 */
using FuelStation.Application.Common.Interfaces;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using FuelStation.Domain.Enums;

namespace FuelStation.Application.Features.Settings;

public class UpdateStationSettingsCommandHandler : IRequestHandler<UpdateStationSettingsCommand>
{
    private readonly FuelStation.Application.Common.Interfaces.IAppDbContext _db;

    public UpdateStationSettingsCommandHandler(FuelStation.Application.Common.Interfaces.IAppDbContext db)
    {
        _db = db;
    }

    public async System.Threading.Tasks.Task Handle(UpdateStationSettingsCommand req, System.Threading.CancellationToken ct)
    {
        var s = await _db.Stations.FirstOrDefaultAsync(x => x.Id == req.StationId, ct);
        if (s is null) throw new InvalidOperationException("المحطة غير موجودة.");

        // Name and currency are stored trimmed, so surrounding whitespace never reaches the
        // database.
        s.Name = req.Name.Trim();
        s.Currency = req.Currency.Trim();
        s.CycleType = req.CycleType;
        s.DeductAdvancesFromProfit = req.DeductAdvancesFromProfit;

        // Persists the tracked edits; without this call they are discarded.
        await _db.SaveChangesAsync(ct);
    }
}
