/*
 * Code-behind for the settings screen that only loads its XAML layout.
 */
using System.Windows.Controls;

namespace FuelStationSystem.Views.Settings;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
    }
}
