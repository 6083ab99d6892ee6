/*
 * Deletes a fuel type by Id and throws KeyNotFoundException when no row matches, so a missing Id
 * is reported rather than silently ignored.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using FuelStation.Application.Common.Interfaces;

namespace FuelStation.Application.Features.Fuel.FuelTypes;

public record DeleteFuelTypeCommand(Guid Id) : IRequest, IRequirePermission
{
    public string RequiredPermission => "Fuel.Manage";
}

public class DeleteFuelTypeCommandHandler : IRequestHandler<DeleteFuelTypeCommand>
{
    private readonly IAppDbContext _db;
    public DeleteFuelTypeCommandHandler(IAppDbContext db) => _db = db;

    public async Task Handle(DeleteFuelTypeCommand req, CancellationToken ct)
    {
        // Remove only marks the tracked entity for deletion; nothing reaches the database until
        // SaveChangesAsync.
        var ft = await _db.FuelTypes.FindAsync([req.Id], ct)
            ?? throw new KeyNotFoundException($"FuelType {req.Id} غير موجود");
        _db.FuelTypes.Remove(ft);
        await _db.SaveChangesAsync(ct);
    }
}
