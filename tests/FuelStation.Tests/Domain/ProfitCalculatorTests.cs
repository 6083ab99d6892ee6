/*
 * Checks the weighted average fuel cost, with and without purchases.
 */
using FuelStation.Domain.Entities;
using FuelStation.Domain.Services;

namespace FuelStation.Tests.Domain;

public class ProfitCalculatorTests
{
    [Fact]
    public void WeightedAverageCost_weights_each_purchase_by_quantity_and_keeps_previous_cost_without_purchases()
    {
        var purchases = new[]
        {
            new FuelPurchase { Qty = 300, ReceivedQty = 300, UnitCost = 1000 },
            new FuelPurchase { Qty = 100, ReceivedQty = 100, UnitCost = 1400 },
        };

        // (300 × 1000 + 100 × 1400) / 400 = 440000 / 400 = 1100.
        Assert.Equal(1100m, ProfitCalculator.CalculateWeightedAverageCost(0, 0, purchases));
        // With no purchases, the previous cost of 1250 is returned unchanged.
        Assert.Equal(1250m, ProfitCalculator.CalculateWeightedAverageCost(500, 1250, []));
    }
}
