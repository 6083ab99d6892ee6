/*
 * Code-behind for the fuel purchases screen that only loads its layout.
 */
using System.Windows.Controls;

namespace FuelStationSystem.Views.Fuel;

public partial class FuelPurchasesView : UserControl
{
    public FuelPurchasesView()
    {
        InitializeComponent();
    }
}
