/*
 * Code-behind for the documents screen that only loads its XAML layout.
 */
using System.Windows.Controls;

namespace FuelStationSystem.Views.Documents;

public partial class DocumentsView : UserControl
{
    public DocumentsView()
    {
        InitializeComponent();
    }
}
