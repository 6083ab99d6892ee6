using MediatR;
using FluentValidation;
using FuelStation.Application.Common.Interfaces;

namespace FuelStation.Application.Features.Fuel.FuelPurchases;

/// <summary>
/// ReceivedQty and ShortageNotes are optional, so callers that omit them still compile. Null means
/// no actual received quantity was recorded.
/// </summary>
public record AddFuelPurchaseCommand(
    Guid     FuelTypeId,
    Guid     TankId,
    decimal  Qty,
    decimal  UnitCost,
    DateOnly Date,
    Guid     CycleId,
    // ── كمية الوصول الحقيقية ──────────────────────
    decimal? ReceivedQty  = null,   // الكمية الفعلية اللي وصلت
    string?  ShortageNotes = null   // ملاحظة العجز لو موجود
) : IRequest<Guid>, IRequirePermission
{
    public string RequiredPermission => "FuelPurchase.Add";
}
