/*
 * Runs the reports view model's load command from the control's Loaded event.
 */
using System.Windows.Controls;

namespace FuelStationSystem.Views.Reports;

public partial class ReportsView : UserControl
{
    public ReportsView()
    {
        InitializeComponent();
        // Loaded can fire more than once, so the reports reload each time.
        Loaded += (_, _) =>
        {
            if (DataContext is ViewModels.Reports.ReportsViewModel vm)
                vm.LoadCommand.Execute(null);
        };
    }
}
