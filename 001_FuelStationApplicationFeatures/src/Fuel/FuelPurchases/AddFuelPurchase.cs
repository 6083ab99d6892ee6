/*
 * Records a fuel delivery. The validator checks quantities, unit cost and ids. The handler stores
 * a purchase row and raises the delivering tank's stock by the quantity actually received. The new
 * row and the stock change are saved through one SaveChangesAsync call.
 */
using FluentValidation;
using FuelStation.Application.Common.Interfaces;
using FuelStation.Domain.Entities;
using MediatR;

namespace FuelStation.Application.Features.Fuel.FuelPurchases;

// ── Validator ─────────────────────────────────────────────────────────────────
public class AddFuelPurchaseCommandValidator : AbstractValidator<AddFuelPurchaseCommand>
{
    public AddFuelPurchaseCommandValidator()
    {
        RuleFor(x => x.Qty)
            .GreaterThan(0)
            .WithMessage("الكمية يجب أن تكون أكبر من صفر");

        RuleFor(x => x.UnitCost)
            .GreaterThan(0)
            .WithMessage("تكلفة الليتر يجب أن تكون أكبر من صفر");

        RuleFor(x => x.FuelTypeId).NotEmpty();
        RuleFor(x => x.TankId).NotEmpty();
        RuleFor(x => x.CycleId).NotEmpty();

        // ReceivedQty is optional, so this rule runs only when a value is supplied. Zero passes
        // and negatives fail, and When keeps the ! access from touching a null.
        RuleFor(x => x.ReceivedQty!.Value)
            .GreaterThanOrEqualTo(0)
            .WithMessage("الكمية المستلمة لا يمكن أن تكون سالبة")
            .When(x => x.ReceivedQty.HasValue);
    }
}

// ── Handler ───────────────────────────────────────────────────────────────────
public class AddFuelPurchaseCommandHandler : IRequestHandler<AddFuelPurchaseCommand, Guid>
{
    private readonly IAppDbContext _db;
    public AddFuelPurchaseCommandHandler(IAppDbContext db) => _db = db;

    public async Task<Guid> Handle(AddFuelPurchaseCommand req, CancellationToken ct)
    {
        // With no received quantity, the whole ordered Qty counts as received. Qty 1000 with
        // ReceivedQty null adds 1000 to stock, while ReceivedQty 980 adds 980.
        var receivedQty = req.ReceivedQty ?? req.Qty;

        var purchase = new FuelPurchase
        {
            FuelTypeId     = req.FuelTypeId,
            TankId         = req.TankId,
            CycleId        = req.CycleId,
            Qty            = req.Qty,
            ReceivedQty    = receivedQty,
            ShortageNotes  = req.ShortageNotes,
            UnitCost       = req.UnitCost,
            Date           = req.Date,
        };

        _db.FuelPurchases.Add(purchase);

        var tank = await _db.Tanks.FindAsync(new object[] { req.TankId }, ct);
        // If no tank has this id, the purchase is still saved but no stock changes.
        if (tank is not null)
        {
            tank.Stock += receivedQty;
        }

        await _db.SaveChangesAsync(ct);
        return purchase.Id;
    }
}
