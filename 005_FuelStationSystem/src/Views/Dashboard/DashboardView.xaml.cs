/*
 * Code-behind for the dashboard screen that only loads its XAML layout.
 */
using System.Windows.Controls;

namespace FuelStationSystem.Views.Dashboard;

public partial class DashboardView : UserControl
{
    public DashboardView()
    {
        InitializeComponent();
    }
}
