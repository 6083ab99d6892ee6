/*
 * Edits an existing fuel purchase and keeps tank stock in step with it. The handler first removes
 * the purchase's stored received quantity from the tank it was booked to. It then overwrites the
 * purchase fields and adds the new received quantity to the requested tank, saving everything in
 * one SaveChangesAsync call. The revert must read the stored values before they are replaced.
 * CycleId is not in the command, so it stays as it was.
 */
using FluentValidation;
using FuelStation.Application.Common.Interfaces;
using FuelStation.Domain.Entities;
using MediatR;

namespace FuelStation.Application.Features.Fuel.FuelPurchases;

// ── Command ──────────────────────────────────────────────────────────────────
public record UpdateFuelPurchaseCommand(
    Guid    Id,
    Guid    FuelTypeId,
    Guid    TankId,
    decimal Qty,
    decimal UnitCost,
    DateOnly Date,
    decimal? ReceivedQty   = null,
    string?  ShortageNotes = null
) : IRequest, IRequirePermission
{
    public string RequiredPermission => "FuelPurchase.Add";
}

// ── Validator ─────────────────────────────────────────────────────────────────
public class UpdateFuelPurchaseCommandValidator : AbstractValidator<UpdateFuelPurchaseCommand>
{
    public UpdateFuelPurchaseCommandValidator()
    {
        RuleFor(x => x.Qty)
            .GreaterThan(0)
            .WithMessage("الكمية يجب أن تكون أكبر من صفر");

        RuleFor(x => x.UnitCost)
            .GreaterThan(0)
            .WithMessage("تكلفة الليتر يجب أن تكون أكبر من صفر");

        RuleFor(x => x.FuelTypeId).NotEmpty();
        RuleFor(x => x.TankId).NotEmpty();

        // Zero passes, and only a supplied negative value fails.
        RuleFor(x => x.ReceivedQty!.Value)
            .GreaterThanOrEqualTo(0)
            .WithMessage("الكمية المستلمة لا يمكن أن تكون سالبة")
            .When(x => x.ReceivedQty.HasValue);
    }
}

// ── Handler ───────────────────────────────────────────────────────────────────
public class UpdateFuelPurchaseCommandHandler : IRequestHandler<UpdateFuelPurchaseCommand>
{
    private readonly IAppDbContext _db;
    public UpdateFuelPurchaseCommandHandler(IAppDbContext db) => _db = db;

    public async Task Handle(UpdateFuelPurchaseCommand req, CancellationToken ct)
    {
        var purchase = await _db.FuelPurchases.FindAsync(new object[] { req.Id }, ct)
            ?? throw new KeyNotFoundException("عملية الشراء غير موجودة.");

        // Captured before step 2 overwrites TankId, since step 3 compares against it to tell
        // whether the tank changed.
        var oldTankId = purchase.TankId;
        var receivedQty = req.ReceivedQty ?? req.Qty;

        // 1. Revert old stock from old tank (based on what was actually added)
        var oldTank = await _db.Tanks.FindAsync(new object[] { oldTankId }, ct);
        if (oldTank is not null)
        {
            // This reads the stored ReceivedQty, so it has to run before step 2 replaces it with
            // the new value.
            oldTank.Stock -= purchase.ReceivedQty;
        }

        // 2. Update purchase record
        purchase.FuelTypeId     = req.FuelTypeId;
        purchase.TankId         = req.TankId;
        purchase.Qty            = req.Qty;
        purchase.ReceivedQty    = receivedQty;
        purchase.ShortageNotes  = req.ShortageNotes;
        purchase.UnitCost       = req.UnitCost;
        purchase.Date           = req.Date;

        // 3. Add new stock to the requested tank
        var newTank = req.TankId == oldTankId && oldTank is not null ? oldTank : await _db.Tanks.FindAsync(new object[] { req.TankId }, ct);
        if (newTank is not null)
        {
            newTank.Stock += receivedQty;
        }

        await _db.SaveChangesAsync(ct);
    }
}
