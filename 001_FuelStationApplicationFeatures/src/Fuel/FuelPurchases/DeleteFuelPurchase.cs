/*
 * Deletes a fuel purchase and takes back from its tank the quantity that purchase had added. Both
 * changes are saved in one SaveChangesAsync call.
 */
using FuelStation.Application.Common.Interfaces;
using FuelStation.Domain.Entities;
using MediatR;

namespace FuelStation.Application.Features.Fuel.FuelPurchases;

// ── Command ──────────────────────────────────────────────────────────────────
public record DeleteFuelPurchaseCommand(Guid Id) : IRequest, IRequirePermission
{
    public string RequiredPermission => "FuelPurchase.Add";
}

// ── Handler ───────────────────────────────────────────────────────────────────
public class DeleteFuelPurchaseCommandHandler : IRequestHandler<DeleteFuelPurchaseCommand>
{
    private readonly IAppDbContext _db;
    public DeleteFuelPurchaseCommandHandler(IAppDbContext db) => _db = db;

    public async Task Handle(DeleteFuelPurchaseCommand req, CancellationToken ct)
    {
        // A missing purchase throws KeyNotFoundException before any stock is touched.
        var purchase = await _db.FuelPurchases.FindAsync(new object[] { req.Id }, ct)
            ?? throw new KeyNotFoundException("عملية الشراء غير موجودة.");

        // Revert stock based on what was actually added to the tank
        var tank = await _db.Tanks.FindAsync(new object[] { purchase.TankId }, ct);
        if (tank is not null)
        {
            // ReceivedQty, not Qty, is subtracted because that is what the add and update handlers
            // put into stock. A purchase of 1000 with 980 received lowers stock by 980.
            tank.Stock -= purchase.ReceivedQty;
        }

        _db.FuelPurchases.Remove(purchase);
        await _db.SaveChangesAsync(ct);
    }
}
