/*
 * Code-behind whose zoom handlers forward zoom in, zoom out and reset to each of three named
 * spectrum plots that is currently shown.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using PelvaVio.V3.Desktop.Controls;

namespace PelvaVio.V3.Desktop.Views;

public partial class SpectrumView : UserControl
{
    public SpectrumView() => InitializeComponent();

    private void ForEachPlot(Action<SpectrumPlot> act)
    {
        // These names must match the plots' names in the markup, or the lookup fails and that plot
        // is silently skipped.
        foreach (var name in new[] { "plotSingle", "plotKs1", "plotKs2" })
        {
            var plot = this.FindControl<SpectrumPlot>(name);
            // Plots hidden directly or through an ancestor are left untouched and keep their
            // current view.
            if (plot is not null && plot.IsEffectivelyVisible) act(plot);
        }
    }

    private void OnZoomIn(object? sender, RoutedEventArgs e)    => ForEachPlot(p => p.ZoomIn());
    private void OnZoomOut(object? sender, RoutedEventArgs e)   => ForEachPlot(p => p.ZoomOut());
    private void OnZoomReset(object? sender, RoutedEventArgs e) => ForEachPlot(p => p.ResetView());
}
