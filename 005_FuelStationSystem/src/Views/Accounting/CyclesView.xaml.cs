/*
 * Code-behind for the cycles screen that only loads its XAML layout.
 */
using System.Windows.Controls;

namespace FuelStationSystem.Views.Accounting;

public partial class CyclesView : UserControl
{
    public CyclesView()
    {
        InitializeComponent();
    }
}
