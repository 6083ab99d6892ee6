using MediatR;

namespace FuelStation.Application.Features.Fuel.FuelPurchases;

/// <summary>
/// Read-side shape of a tank delivery; FuelTypeName is carried so list views need no separate fuel
/// type lookup.
/// </summary>
public record FuelPurchaseDto(Guid Id, Guid TankId, Guid FuelTypeId, string FuelTypeName, decimal Qty, decimal ReceivedQty, decimal ShortageQty, decimal ShortageCost, string ShortageNotes, decimal UnitCost, decimal TotalCost, DateOnly Date, Guid CycleId);
public record GetFuelPurchasesQuery(Guid TankId) : IRequest<List<FuelPurchaseDto>>;
/// <summary>
/// Station-wide counterpart of the per-tank query, returning the same record shape.
/// </summary>
public record GetAllFuelPurchasesQuery(Guid StationId) : IRequest<List<FuelPurchaseDto>>;
