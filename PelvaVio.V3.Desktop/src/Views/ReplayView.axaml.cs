/*
 * User control that builds its visual tree by loading its matching XAML when constructed.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace PelvaVio.V3.Desktop.Views;

public partial class ReplayView : UserControl
{
    public ReplayView()
    {
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
