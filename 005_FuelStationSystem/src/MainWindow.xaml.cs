/*
 * Main window shell; its content comes from XAML and its DataContext.
 */
using System.Windows;

namespace FuelStationSystem;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }
}
