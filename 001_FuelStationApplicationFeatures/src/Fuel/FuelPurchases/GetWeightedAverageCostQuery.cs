/*
 * Computes a tank's weighted average purchase cost by loading all its purchases and handing them
 * to ProfitCalculator, returning 0 when the tank has none.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using FuelStation.Application.Common.Interfaces;
using FuelStation.Domain.Services;

namespace FuelStation.Application.Features.Fuel.FuelPurchases;

public record GetWeightedAverageCostQuery(Guid TankId) : IRequest<decimal>;

public class GetWeightedAverageCostQueryHandler(IAppDbContext db)
    : IRequestHandler<GetWeightedAverageCostQuery, decimal>
{
    public async Task<decimal> Handle(GetWeightedAverageCostQuery req, CancellationToken ct)
    {
        var purchases = await db.FuelPurchases
            .Where(p => p.TankId == req.TankId)
            .ToListAsync(ct);

        // An empty purchase history returns 0 without calling the calculator.
        if (purchases.Count == 0)
            return 0;

        return ProfitCalculator.CalculateWeightedAverageCost(0, 0, purchases);
    }
}
