/*
 * Copies the text of two PasswordBoxes into MobileUsersViewModel properties on each change,
 * because the typed password is read here in code.
 */
using System.Windows.Controls;
using FuelStationSystem.ViewModels.Admin;

namespace FuelStationSystem.Views.Admin;

public partial class MobileUsersView : UserControl
{
    public MobileUsersView()
    {
        InitializeComponent();
    }

    private void NewPassBox_Changed(object s, System.Windows.RoutedEventArgs e)
    {
        // If the DataContext is not a MobileUsersViewModel, the typed text is not stored.
        if (DataContext is MobileUsersViewModel vm)
            vm.NewPass = ((PasswordBox)s).Password;
    }

    private void ResetPassBox_Changed(object s, System.Windows.RoutedEventArgs e)
    {
        if (DataContext is MobileUsersViewModel vm)
            vm.NewPassword = ((PasswordBox)s).Password;
    }
}
