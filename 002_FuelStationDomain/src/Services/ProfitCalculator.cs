using FuelStation.Domain.Entities;

namespace FuelStation.Domain.Services;

/// <summary>
/// Profit engine - PURE static logic, no database access, fully unit-testable.
/// All arithmetic uses decimal.
/// </summary>
public static class ProfitCalculator
{
    /// <summary>Fuel revenue = (sum over readings of (closing - opening) minus free liters, floored at zero) * sell price.</summary>
    public static decimal CalculateFuelRevenue(IEnumerable<PumpReading> readings, decimal sellPrice, decimal freeLiters)
    {
        // Opening and closing are taken as given, so a reading whose closing is below its opening
        // lowers the total. An empty sequence sums to zero.
        var distributed = readings.Sum(r => r.Closing - r.Opening);
        // Free liters larger than the metered total would give negative revenue, so the floor
        // clamps it. Example: 100 metered, 120 free gives 0.
        var payableLiters = Math.Max(0m, distributed - freeLiters);
        // Example: 500 liters metered, 50 free, price 1.5 gives 450 * 1.5 = 675.
        return payableLiters * sellPrice;
    }

    /// <summary>
    /// Every deduction is subtracted as passed, so a negative result is a loss and is returned as
    /// such.
    /// </summary>
    public static decimal CalculateNetProfit(
        decimal fuelRevenue,
        decimal extraIncome,
        decimal expenses,
        decimal salaries,
        decimal advances) =>
        fuelRevenue + extraIncome - expenses - salaries - advances;

    /// <summary>
    /// Distribute net profit across partners. Returns a map of partnerId -> amount,
    /// each amount rounded to 3 decimal places. Returns an empty map when there is no profit.
    /// </summary>
    public static IDictionary<Guid, decimal> DistributeProfit(decimal netProfit, IEnumerable<(Guid PartnerId, decimal Percent)> shares)
    {
        var result = new Dictionary<Guid, decimal>();
        // A zero or negative profit yields no entries at all, not zero-valued entries per partner.
        if (netProfit <= 0m)
        {
            return result;
        }

        foreach (var (partnerId, percent) in shares)
        {
            // Each share is rounded on its own, so the amounts can differ slightly from netProfit
            // in total. A repeated partner id keeps only its last share. Example: 1000 at 33.3333
            // percent gives 333.333.
            result[partnerId] = Math.Round(netProfit * percent / 100m, 3);
        }

        return result;
    }

    /// <summary>
    /// Weighted-average fuel cost:
    /// (previousStock * previousCost + sum of purchase TotalCost) /
    /// (previousStock + sum of purchase ReceivedQty).
    /// Returns 0 when there is no stock at all.
    /// </summary>
    public static decimal CalculateWeightedAverageCost(decimal previousStock, decimal previousCost, IEnumerable<FuelPurchase> newPurchases)
    {
        // Previous stock is valued at previous cost, then each purchase adds the received quantity
        // but its full ordered cost.
        var totalStock = previousStock;
        var totalCost = previousStock * previousCost;

        foreach (var purchase in newPurchases)
        {
            totalStock += purchase.ReceivedQty;
            // TotalCost is Qty times UnitCost, so a shortage raises the average unit cost of what
            // was actually received.
            totalCost += purchase.TotalCost;
        }

        // With no stock and no received quantity this returns zero rather than dividing by zero.
        // Example: 100 at 2 plus 100 received for 300 gives 500 / 200 = 2.5.
        return totalStock == 0m ? 0m : totalCost / totalStock;
    }
}
