/*
 * Deletes a pump by Id under the "Pump.Manage" permission, but only when it has no readings: a
 * missing pump throws KeyNotFoundException, and a pump with readings throws
 * InvalidOperationException whose message includes their count.
 */
using FuelStation.Application.Common.Interfaces;
using MediatR;
using Microsoft.EntityFrameworkCore;
namespace FuelStation.Application.Features.Fuel.Pumps;

public record DeletePumpCommand(Guid Id) : IRequest, IRequirePermission { public string RequiredPermission => "Pump.Manage"; }

public class DeletePumpCommandHandler : IRequestHandler<DeletePumpCommand>
{
    private readonly IAppDbContext _db;
    public DeletePumpCommandHandler(IAppDbContext db) => _db = db;

    public async Task Handle(DeletePumpCommand req, CancellationToken ct)
    {
        // Include loads the readings so Count below reflects stored rows.
        var pump = await _db.Pumps
            .Include(p => p.Readings)
            .FirstOrDefaultAsync(p => p.Id == req.Id, ct)
            ?? throw new KeyNotFoundException("المضخة غير موجودة");

        if (pump.Readings.Count > 0)
            throw new InvalidOperationException(
                $"لا يمكن حذف المضخة لأنها تحتوي على {pump.Readings.Count} قراءة مسجّلة. احذف القراءات أولاً.");

        _db.Pumps.Remove(pump);
        await _db.SaveChangesAsync(ct);
    }
}
