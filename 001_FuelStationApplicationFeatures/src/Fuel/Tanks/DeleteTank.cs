/*
 * Deletes a tank by Id, refusing while any pump is still attached to it.
 */
using FuelStation.Application.Common.Interfaces;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace FuelStation.Application.Features.Fuel.Tanks;

public record DeleteTankCommand(Guid Id) : IRequest, IRequirePermission
{
    public string RequiredPermission => "Fuel.Manage";
}

public class DeleteTankCommandHandler : IRequestHandler<DeleteTankCommand>
{
    private readonly IAppDbContext _db;

    public DeleteTankCommandHandler(IAppDbContext db)
        => _db = db;

    public async Task Handle(DeleteTankCommand req, CancellationToken ct)
    {
        // Pumps is loaded eagerly so the count below can be checked; an unknown Id throws
        // KeyNotFoundException.
        var tank = await _db.Tanks
            .Include(t => t.Pumps)
            .FirstOrDefaultAsync(t => t.Id == req.Id, ct)
            ?? throw new KeyNotFoundException("الخزان غير موجود");

        // With two pumps, say, this throws a message carrying the count 2 and removes nothing.
        if (tank.Pumps.Count > 0)
            throw new InvalidOperationException(
                $"لا يمكن حذف الخزان لأنه مرتبط بـ {tank.Pumps.Count} مضخة. احذف المضخات أولاً.");

        _db.Tanks.Remove(tank);
        await _db.SaveChangesAsync(ct);
    }
}
