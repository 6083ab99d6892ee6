/*
 * Holds one pump meter reading for display and editing, with computed members that bound views see
 * refresh. Changing Closing re-raises DistributedLiters, IsOpen and Status, changing Opening
 * re-raises DistributedLiters, and changing ClosingDate re-raises IsOpen and Status.
 */
using FuelStation.Application.Features.Fuel.PumpReadings;
using FuelStationSystem.Common;
using MediatR;
using Microsoft.Extensions.DependencyInjection;

namespace FuelStationSystem.ViewModels.Fuel;

public class PumpReadingRow : ViewModelBase
{
    public Guid     ReadingId    { get; set; }
    public Guid     PumpId       { get; init; }
    public bool     IsNew        { get; init; }

    decimal _opening;
    /// <summary>
    /// DistributedLiters is Closing minus Opening only while Closing is above zero. For example,
    /// Opening 1000 and Closing 1250 give 250, while Closing 0 gives 0 whatever Opening holds.
    /// </summary>
    public decimal Opening { get => _opening; set { if (SetProperty(ref _opening, value)) OnPropertyChanged(nameof(DistributedLiters)); } }

    DateTime _openingDate = DateTime.Today;
    public DateTime OpeningDate { get => _openingDate; set => SetProperty(ref _openingDate, value); }

    decimal _closing;
    public decimal Closing { get => _closing; set { if (SetProperty(ref _closing, value)) { OnPropertyChanged(nameof(DistributedLiters)); OnPropertyChanged(nameof(IsOpen)); OnPropertyChanged(nameof(Status)); } } }

    DateTime? _closingDate;
    public DateTime? ClosingDate { get => _closingDate; set { if (SetProperty(ref _closingDate, value)) { OnPropertyChanged(nameof(IsOpen)); OnPropertyChanged(nameof(Status)); } } }

    // Computed
    public decimal DistributedLiters => Closing > 0m ? Closing - Opening : 0m;
    /// <summary>
    /// A row counts as open only when it is not new and has no closing date. Status applies the
    /// same checks, with IsNew taking precedence over the closing date.
    /// </summary>
    public bool IsOpen => !ClosingDate.HasValue && !IsNew;
    public string Status => IsNew ? "جديدة" : (ClosingDate.HasValue ? "مغلقة" : "مفتوحة");

    // Pump info for display
    public string PumpCode     { get; init; } = string.Empty;
    public string FuelTypeName { get; init; } = string.Empty;
}
