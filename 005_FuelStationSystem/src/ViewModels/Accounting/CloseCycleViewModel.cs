/*
 * Loads a profit preview for one cycle by sending a mediator query in a fresh service scope. It
 * copies the preview's fuel breakdown and partner shares into bound collections, then lets the
 * user send a close command for the same cycle. Setting CycleId or calling Initialize both start
 * the load. Each successful load also works out which fuel types sold something but have no
 * positive sell price, and that list gates the confirm command through its can-execute check,
 * which is re-raised after the load. A successful close sets IsClosed, shows a success text and
 * raises CycleClosedSuccessfully.
 */
using System.Collections.ObjectModel;
using FuelStation.Application.Features.Accounting.Cycles;
using FuelStationSystem.Common;
using FluentValidation;
using MediatR;
using Microsoft.Extensions.DependencyInjection;

namespace FuelStationSystem.ViewModels.Accounting;

/// <summary>
/// ViewModel for the close-cycle screen: previews the fuel breakdown and partner shares, then closes the cycle.
/// </summary>
public class CloseCycleViewModel : ViewModelBase
{
    private readonly IServiceScopeFactory _scopeFactory;
    /// <summary>
    /// Guid.Empty means no cycle has been chosen; LoadPreviewAsync returns at once in that case.
    /// </summary>
    private Guid _cycleId;
    private CycleProfitPreviewDto? _preview;
    /// <summary>
    /// Names of fuel types with Sold &gt; 0 but SellPrice &lt;= 0, replaced by each successful
    /// load; HasMissingPrices, MissingPricesText and ConfirmCommand's can-execute all read it.
    /// </summary>
    private List<string> _missingPriceFuelTypes = new();
    private bool _isClosed;
    private string _errorMessage = "";
    private string _successMessage = "";

    public Guid CycleId
    {
        get => _cycleId;
        // Every assignment starts a reload, even when the value is unchanged, and raises no change
        // notification for CycleId itself.
        set
        {
            _cycleId = value;
            LoadCommand.Execute(null);
        }
    }

    public ObservableCollection<FuelTypeBreakdownRow> FuelBreakdownRows { get; } = new();
    public ObservableCollection<PartnerSharePreviewDto> PartnerRows { get; } = new();

    public CycleProfitPreviewDto? Preview
    {
        get => _preview;
        // HasPreview is computed from _preview, so its notification has to be raised here
        // alongside Preview's.
        private set
        {
            SetProperty(ref _preview, value);
            OnPropertyChanged(nameof(HasPreview));
        }
    }

    public bool HasPreview => _preview != null;
    public bool HasMissingPrices => _missingPriceFuelTypes.Count > 0;
    /// <summary>
    /// Empty when every fuel type that has sales also has a price; otherwise the fixed message with
    /// the names joined, e.g. missing types X and Y appear as "X، Y" inside the text.
    /// </summary>
    public string MissingPricesText => _missingPriceFuelTypes.Count == 0
        ? ""
        : "لم يتم تحديد سعر بيع لهذه الأنواع رغم وجود مبيعات فعلية، فلن يُحتسب إيرادها ضمن الربح: "
          + string.Join("، ", _missingPriceFuelTypes) + ". حدّد السعر من صفحة \"أسعار الوقود\" قبل الإغلاق.";

    public bool IsClosed
    {
        get => _isClosed;
        private set => SetProperty(ref _isClosed, value);
    }

    public string ErrorMessage
    {
        get => _errorMessage;
        set => SetProperty(ref _errorMessage, value);
    }

    public string SuccessMessage
    {
        get => _successMessage;
        set => SetProperty(ref _successMessage, value);
    }

    public AsyncRelayCommand LoadCommand { get; }
    public AsyncRelayCommand ConfirmCommand { get; }

    /// <summary>يُطلق بعد نجاح إغلاق الدورة ليحدّث الشاشة الأم قائمة الدورات والدورة النشطة.</summary>
    public event Action? CycleClosedSuccessfully;

    public CloseCycleViewModel(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
        LoadCommand = new AsyncRelayCommand(LoadPreviewAsync);
        // Closing is blocked while fuel types with sales are missing a sell price.
        ConfirmCommand = new AsyncRelayCommand(ConfirmCloseAsync, () => !HasMissingPrices);
    }

    /// <summary>
    /// يُستدعى بعد إنشاء النافذة لتعيين معرّف الدورة وبدء تحميل المعاينة.
    /// </summary>
    public void Initialize(Guid cycleId)
    {
        // Sets the field directly rather than through CycleId, so the load starts only once here;
        // also assigning CycleId would start a second load.
        _cycleId = cycleId;
        LoadCommand.Execute(null);
    }

    private async Task LoadPreviewAsync()
    {
        if (_cycleId == Guid.Empty) return;
        // Clears any earlier error first; on failure the previous preview and rows stay, because
        // they are replaced only after the query returns.
        ErrorMessage = "";
        try
        {
            // Each call gets its own scope, so the handler's scoped services are disposed when
            // this method ends.
            using var scope = _scopeFactory.CreateScope();
            var mediator = scope.ServiceProvider.GetRequiredService<IMediator>();
            var preview = await mediator.Send(new GetCyclePreviewQuery(_cycleId));
            Preview = preview;

            FuelBreakdownRows.Clear();
            foreach (var row in preview.FuelBreakdown)
                FuelBreakdownRows.Add(row);

            PartnerRows.Clear();
            foreach (var partner in preview.PartnerShares)
                PartnerRows.Add(partner);

            // Example: rows (Diesel, Sold 500, SellPrice 0) and (Gasoline, Sold 0, SellPrice 0)
            // yield only Diesel, because a type with no sales has no revenue to leave out.
            _missingPriceFuelTypes = preview.FuelBreakdown
                .Where(r => r.Sold > 0 && r.SellPrice <= 0)
                .Select(r => r.FuelTypeName)
                .ToList();
            // These three members are computed rather than stored, so their notifications must be
            // raised by hand after the list is replaced.
            OnPropertyChanged(nameof(HasMissingPrices));
            OnPropertyChanged(nameof(MissingPricesText));
            ConfirmCommand.RaiseCanExecuteChanged();
        }
        catch (Exception ex)
        {
            ErrorMessage = DescribeError(ex);
        }
    }

    private async Task ConfirmCloseAsync()
    {
        ErrorMessage = "";
        SuccessMessage = "";
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var mediator = scope.ServiceProvider.GetRequiredService<IMediator>();
            await mediator.Send(new CloseCycleCommand(_cycleId));
            IsClosed = true;
            SuccessMessage = "تم إغلاق الدورة بنجاح وتجميد الأرباح.";
            // Raised only after the close command returned without throwing, so listeners are
            // never told about a failed close.
            CycleClosedSuccessfully?.Invoke();
        }
        catch (ValidationException ve)
        {
            // Validation failures are shown as all their messages joined, e.g. errors A and B
            // become "A | B".
            ErrorMessage = string.Join(" | ", ve.Errors.Select(e => e.ErrorMessage));
        }
        catch (Exception ex)
        {
            ErrorMessage = DescribeError(ex);
        }
    }
}
