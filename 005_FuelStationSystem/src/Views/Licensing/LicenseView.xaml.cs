/*
 * Runs the license view model's load command from the control's Loaded event.
 */
using System.Windows.Controls;

namespace FuelStationSystem.Views.Licensing;

public partial class LicenseView : UserControl
{
    public LicenseView()
    {
        InitializeComponent();
        // Loaded can fire more than once, so the data reloads each time.
        Loaded += (_, _) =>
        {
            if (DataContext is ViewModels.Licensing.LicenseViewModel vm)
                vm.LoadCommand.Execute(null);
        };
    }
}
