/*
 * Edits an existing free-liters record in place. The handler loads it by Id, throws
 * InvalidOperationException when it is missing, overwrites the fuel type, liters, lump value and
 * reason, then saves. The command has no CycleId, so the cycle an entry belongs to is left
 * unchanged.
 */
using FluentValidation;
using FuelStation.Application.Common.Interfaces;
using MediatR;

namespace FuelStation.Application.Features.Fuel.FreeLiters;

public record UpdateFreeLitersCommand(
    Guid    Id,
    Guid    FuelTypeId,
    decimal Liters,
    decimal LumpValue = 0,
    string  Reason    = "") : IRequest, IRequirePermission
{
    public string RequiredPermission => "FreeLiters.Manage";
}

public class UpdateFreeLitersCommandValidator : AbstractValidator<UpdateFreeLitersCommand>
{
    public UpdateFreeLitersCommandValidator()
    {
        RuleFor(x => x.Liters).GreaterThanOrEqualTo(0).WithMessage("عدد اللترات لا يمكن أن يكون سالباً");
        RuleFor(x => x.LumpValue).GreaterThanOrEqualTo(0);
        // There is no CycleId rule because the command carries no cycle.
        RuleFor(x => x.FuelTypeId).NotEmpty();
    }
}

public class UpdateFreeLitersCommandHandler : IRequestHandler<UpdateFreeLitersCommand>
{
    private readonly IAppDbContext _db;

    public UpdateFreeLitersCommandHandler(IAppDbContext db) => _db = db;

    public async Task Handle(UpdateFreeLitersCommand req, CancellationToken ct)
    {
        var entry = await _db.FreeLiters.FindAsync([req.Id], ct)
            ?? throw new InvalidOperationException("السجل غير موجود");

        entry.FuelTypeId = req.FuelTypeId;
        entry.Liters     = req.Liters;
        entry.LumpValue  = req.LumpValue;
        // Defaults apply here as well, so a request without Reason or LumpValue clears them to ""
        // and 0 rather than keeping the old values.
        entry.Reason     = req.Reason;

        // The entity returned by FindAsync is tracked, so these assignments are saved without an
        // explicit Update call.
        await _db.SaveChangesAsync(ct);
    }
}
