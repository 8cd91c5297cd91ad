using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace PelvaVio.V3.Desktop.Views;

public partial class ScopeView : UserControl
{
    /// <summary>
    /// Layout and bindings live in ScopeView.axaml; DataContext is the ScopeViewModel.
    /// </summary>
    public ScopeView()
    {
        // Loads the XAML; named controls are unusable before this call.
        InitializeComponent();
    }
}
