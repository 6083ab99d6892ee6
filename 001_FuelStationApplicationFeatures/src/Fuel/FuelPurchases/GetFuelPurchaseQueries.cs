/*
 * Answers two MediatR read queries for fuel purchase records: one for a single tank, one for every
 * tank of a station. Both handlers build a filtered query from the database context and pass it to
 * one shared projection, so ordering and the derived shortage and cost figures match.
 */
using FuelStation.Application.Common.Interfaces;
using FuelStation.Domain.Entities;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace FuelStation.Application.Features.Fuel.FuelPurchases;

/// <summary>
/// ShortageQty, ShortageCost and TotalCost are computed when the query runs. For example, Qty 1000,
/// ReceivedQty 980 and UnitCost 2 give 20, 40 and 2000.
/// </summary>
public record FuelPurchaseDto(Guid Id, Guid TankId, Guid FuelTypeId, string FuelTypeName, decimal Qty, decimal ReceivedQty, decimal ShortageQty, decimal ShortageCost, string ShortageNotes, decimal UnitCost, decimal TotalCost, DateOnly Date, Guid CycleId);
public record GetFuelPurchasesQuery(Guid TankId) : IRequest<List<FuelPurchaseDto>>;
public record GetAllFuelPurchasesQuery(Guid StationId) : IRequest<List<FuelPurchaseDto>>;

public class GetFuelPurchasesQueryHandler(IAppDbContext db)
    : IRequestHandler<GetFuelPurchasesQuery, List<FuelPurchaseDto>>, IRequestHandler<GetAllFuelPurchasesQuery, List<FuelPurchaseDto>>
{
    public Task<List<FuelPurchaseDto>> Handle(GetFuelPurchasesQuery req, CancellationToken ct) =>
        ToDtos(db.FuelPurchases.Where(p => p.TankId == req.TankId), ct);

    /// <summary>
    /// The station filter goes through the Tank navigation, so EF Core translates it into a join on
    /// the tank's station.
    /// </summary>
    public Task<List<FuelPurchaseDto>> Handle(GetAllFuelPurchasesQuery req, CancellationToken ct) =>
        ToDtos(db.FuelPurchases.Where(p => p.Tank.StationId == req.StationId), ct);

    // Newest first; shortage is ordered minus received, priced at unit cost, and cost is charged
    // on the ordered quantity, as on the entity.
    private static Task<List<FuelPurchaseDto>> ToDtos(IQueryable<FuelPurchase> purchases, CancellationToken ct) =>
        purchases.OrderByDescending(p => p.Date)
            .Select(p => new FuelPurchaseDto(
                p.Id, p.TankId, p.FuelTypeId, p.FuelType.Name, p.Qty, p.ReceivedQty,
                p.Qty - p.ReceivedQty, (p.Qty - p.ReceivedQty) * p.UnitCost, p.ShortageNotes ?? "",
                p.UnitCost, p.Qty * p.UnitCost, p.Date, p.CycleId))
            .ToListAsync(ct);
}
