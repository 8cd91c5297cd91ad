/*
 * Builds small controls in code, with a fresh control tree on each call so no instance is shared
 * between uses. Binding paths such as AccentBrush, Icon and Label resolve against the inherited
 * DataContext. GetResourceObservable tracks named theme resources from the control's place in the
 * tree and updates when they change.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Path = Avalonia.Controls.Shapes.Path;

namespace PelvaVio.V3.Desktop.Views;

public partial class MainWindow : Window
{
    internal static Control CreateSpeakerBadge()
    {
        var icon = new Path
        {
            Width = 16,
            Height = 16,
            Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Data = Geometry.Parse("M3 9v6h4l5 5V4L7 9H3zm13.5 3c0-1.77-1.02-3.29-2.5-4.03v8.05c1.48-.73 2.5-2.25 2.5-4.02z")
        };
        // The fill follows the data item's AccentBrush, so each item can tint its icon
        // differently.
        icon.Bind(Shape.FillProperty, new Binding("AccentBrush"));

        var badge = new Border
        {
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(8, 5, 8, 5),
            BorderThickness = new Thickness(1),
            Child = icon
        };
        // The background comes from the resource system rather than the item, and resolves once
        // the badge joins a tree defining BgPanelBrush; the border reuses the item's accent.
        badge.Bind(Border.BackgroundProperty, badge.GetResourceObservable("BgPanelBrush"));
        badge.Bind(Border.BorderBrushProperty, new Binding("AccentBrush"));
        return badge;
    }

    internal static Control CreateTextBadge()
    {
        var text = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            Text = "KF",
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        text.Bind(TextBlock.ForegroundProperty, text.GetResourceObservable("TextValueBrush"));

        var badge = new Border
        {
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(6, 5, 6, 5),
            BorderThickness = new Thickness(1),
            Child = text
        };
        badge.Bind(Border.BackgroundProperty, badge.GetResourceObservable("BgPanelBrush"));
        // Unlike the speaker badge, both brushes and the text are fixed here, so this badge does
        // not depend on the data context.
        badge.Bind(Border.BorderBrushProperty, badge.GetResourceObservable("StrokeBrush"));
        return badge;
    }

    internal static Control CreateIconLabelRow()
    {
        // The fixed 22-pixel first column keeps labels aligned across rows whatever the icon's
        // width; the label takes the remaining space.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("22,*")
        };

        var icon = new TextBlock
        {
            FontSize = 14,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(icon, 0);
        icon.Bind(TextBlock.TextProperty, new Binding("Icon"));
        row.Children.Add(icon);

        var label = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(label, 1);
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        row.Children.Add(label);

        return row;
    }
}
