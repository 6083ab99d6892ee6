/*
 * Lists free-liters records and lets a delete button on each row reuse the view model's delete
 * command by selecting that row first.
 */
using System.Windows.Controls;
using FuelStation.Application.Features.Fuel.FreeLiters;
using FuelStationSystem.ViewModels.Fuel;

namespace FuelStationSystem.Views.Fuel;

public partial class FreeLitersView : UserControl
{
    public FreeLitersView()
    {
        InitializeComponent();
    }

    private void DeleteButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (sender is Button btn &&
            btn.DataContext is FreeLitersDto item &&
            DataContext is FreeLitersViewModel vm)
        {
            // Selecting the row first means CanExecute and Execute run against the clicked row,
            // not any earlier selection.
            vm.SelectedItem = item;
            if (vm.DeleteCommand.CanExecute(null))
                vm.DeleteCommand.Execute(null);
        }
    }

    private void DataGrid_Scroll(object sender, System.Windows.Controls.Primitives.ScrollEventArgs e)
    {
    }
}
