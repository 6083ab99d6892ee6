/*
 * PasswordBox exposes no bindable password, so this code-behind links it to LoginViewModel. It
 * fills in a saved password on load, copies each change into the view model, and maps Enter to
 * moving focus or logging in.
 */
using System.Windows;
using System.Windows.Input;
using FuelStationSystem.ViewModels;

namespace FuelStationSystem;

public partial class LoginWindow : Window
{
    public LoginWindow()
    {
        InitializeComponent();
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is LoginViewModel vm && !string.IsNullOrEmpty(vm.SavedPassword))
            PasswordBox.Password = vm.SavedPassword;
    }

    private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is LoginViewModel vm)
            vm.Password = PasswordBox.Password;
    }

    private void PasswordBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter in the password box runs the login command directly.
        if (e.Key == Key.Return && DataContext is LoginViewModel vm)
            vm.LoginCommand.Execute(null);
    }

    private void TextBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Return)
            PasswordBox.Focus();
    }
}
