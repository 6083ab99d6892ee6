/*
 * Holds one tank's fixed totals for a dashboard card and works out the remaining volume, the fill
 * percentage and the display labels from them on each read.
 */
using System.ComponentModel;

namespace FuelStationSystem.ViewModels.Dashboard;

/// <summary>
/// صف بطاقة الخزان في لوحة التحكم.
/// </summary>
public class TankCardRow : INotifyPropertyChanged
{
    public string   FuelTypeName    { get; init; } = "";
    public decimal  Capacity        { get; init; }
    public decimal  TotalPurchased  { get; init; }
    public decimal  TotalDistributed { get; init; }
    public decimal  TotalFree       { get; init; }

    public decimal Remaining => TotalPurchased - TotalDistributed;

    /// <summary>
    /// Example: capacity 10000, purchased 7500 and distributed 2000 give 5500 remaining and 55. A
    /// negative remainder counts as 0, and zero capacity gives 0.
    /// </summary>
    public decimal PercentFull =>
        Capacity > 0
            ? Math.Round(Math.Max(0, Remaining) / Capacity * 100, 0)
            : 0;

    public string RemainingLabel => $"{Remaining:N0} ل";
    public string CapacityLabel  => $"{Capacity:N0} ل";
    public string PercentLabel   => $"{PercentFull}%";

    public event PropertyChangedEventHandler? PropertyChanged;
}
