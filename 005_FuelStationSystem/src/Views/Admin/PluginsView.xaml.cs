/*
 * Code-behind for the plugins screen that only loads its XAML layout.
 */
using System.Windows.Controls;

namespace FuelStationSystem.Views.Admin;

public partial class PluginsView : UserControl
{
    public PluginsView()
    {
        InitializeComponent();
    }
}
