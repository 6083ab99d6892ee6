/*
 * Shows the update prompt by building an UpdateViewModel from the service, this window and the
 * update info, then making it the DataContext. The buttons delegate to the view model, and Result
 * exposes its outcome once the window closes.
 */
using System.Windows;
using System.Windows.Input;
using FuelStationSystem.Models.Update;
using FuelStationSystem.Services;
using FuelStationSystem.ViewModels.Update;

namespace FuelStationSystem.Views.Update;

public partial class UpdateWindow : Window
{
    private readonly UpdateViewModel _viewModel;

    public UpdateWindow(UpdateService updateService, UpdateInfo info)
    {
        InitializeComponent();
        _viewModel = new UpdateViewModel(updateService, this, info);
        DataContext = _viewModel;
    }

    public UpdateWindowResult Result => _viewModel.Result;

    /// <summary>
    /// Lets the custom header drag the borderless window; DragMove needs the left button held.
    /// </summary>
    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        _viewModel.RemindLater();
    }

    private void UpdateNowButton_Click(object sender, RoutedEventArgs e)
    {
        // The task is discarded, so the click handler returns at once while the update runs.
        _ = _viewModel.UpdateNowAsync();
    }
}
