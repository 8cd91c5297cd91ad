using Avalonia.Controls;

namespace PelvaVio.V3.Desktop.Views;

public partial class DiagnosticsView : UserControl
{
    public DiagnosticsView()
    {
        // Compiled bindings expect a DiagnosticsViewModel as DataContext.
        InitializeComponent();
    }
}
