using System.Windows;
using FuelStationSystem.ViewModels.Station;

namespace FuelStationSystem.Views.Station;

/// <summary>
/// نافذة عرض حالة المحطة التشغيلية.
/// </summary>
public partial class StationStatusWindow : Window
{
    public StationStatusWindow()
    {
        InitializeComponent();
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // تحميل الحالة تلقائيًا عند فتح النافذة.
        if (DataContext is StationStatusViewModel vm && vm.LoadCommand.CanExecute(null))
            vm.LoadCommand.Execute(null);
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
