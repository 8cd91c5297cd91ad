using Avalonia.Controls;

namespace PelvaVio.V3.Desktop.Views;

public partial class WaterfallView : UserControl
{
    public WaterfallView()
    {
        // Loads the XAML tree bound to its WaterfallViewModel DataContext.
        InitializeComponent();
    }
}
