/*
 * Code-behind that only loads the view's markup content on construction.
 */
using Avalonia.Controls;

namespace PelvaVio.V3.Desktop.Views;

public partial class PlaceholderView : UserControl
{
    public PlaceholderView()
    {
        InitializeComponent();
    }
}
