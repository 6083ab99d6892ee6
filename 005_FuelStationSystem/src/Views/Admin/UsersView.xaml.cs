/*
 * Works like the mobile users screen: each handler copies a PasswordBox's current text into
 * UsersViewModel on every change.
 */
using System.Windows.Controls;
using FuelStationSystem.ViewModels.Admin;

namespace FuelStationSystem.Views.Admin;

public partial class UsersView : UserControl
{
    public UsersView()
    {
        InitializeComponent();
    }

    private void NewPassBox_Changed(object s, System.Windows.RoutedEventArgs e)
    {
        // If the DataContext is not a UsersViewModel, the typed text is not stored.
        if (DataContext is UsersViewModel vm)
            vm.NewPass = ((PasswordBox)s).Password;
    }

    private void ResetPassBox_Changed(object s, System.Windows.RoutedEventArgs e)
    {
        if (DataContext is UsersViewModel vm)
            vm.NewPassword = ((PasswordBox)s).Password;
    }
}
