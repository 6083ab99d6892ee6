/*
 * Deletes one free-liters record by its Id. The handler looks the row up, throws
 * InvalidOperationException when no row matches, and otherwise removes it and saves. The command
 * also declares the permission string it requires.
 */
using FuelStation.Application.Common.Interfaces;
using MediatR;

namespace FuelStation.Application.Features.Fuel.FreeLiters;

public record DeleteFreeLitersCommand(Guid Id) : IRequest, IRequirePermission
{
    public string RequiredPermission => "FreeLiters.Manage";
}

public class DeleteFreeLitersCommandHandler : IRequestHandler<DeleteFreeLitersCommand>
{
    private readonly IAppDbContext _db;

    public DeleteFreeLitersCommandHandler(IAppDbContext db) => _db = db;

    public async Task Handle(DeleteFreeLitersCommand req, CancellationToken ct)
    {
        // A missing Id fails here, before anything is removed or saved.
        var entry = await _db.FreeLiters.FindAsync([req.Id], ct)
            ?? throw new InvalidOperationException("السجل غير موجود");

        _db.FreeLiters.Remove(entry);
        await _db.SaveChangesAsync(ct);
    }
}
