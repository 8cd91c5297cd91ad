/*
 * Connects a level-monitoring view model to its threshold gauges and trend plot. The constructor
 * finds the controls by name and routes gauge threshold edits to the view model. The "gauge" and
 * "gaugeKs1" controls both set Threshold, and "gaugeKs2" sets Threshold2. Whenever the data
 * context changes, the view moves its subscriptions to the new view model and forwards its peak
 * and trend events to the controls.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using PelvaVio.V3.Desktop.ViewModels;

namespace PelvaVio.V3.Desktop.Views;

public partial class LevelView : UserControl
{
    private LevelViewModel? vm;
    private Controls.ThresholdGaugeControl? gaugeRef;
    private Controls.ThresholdGaugeControl? gaugeKs1Ref;
    private Controls.ThresholdGaugeControl? gaugeKs2Ref;
    private Controls.DualTrendPlot? trendRef;

    public LevelView()
    {
        InitializeComponent();
        gaugeRef    = this.FindControl<Controls.ThresholdGaugeControl>("gauge");
        gaugeKs1Ref = this.FindControl<Controls.ThresholdGaugeControl>("gaugeKs1");
        gaugeKs2Ref = this.FindControl<Controls.ThresholdGaugeControl>("gaugeKs2");
        trendRef    = this.FindControl<Controls.DualTrendPlot>("trend");

        if (gaugeRef    != null) gaugeRef.ThresholdChanged    += OnKs1ThresholdChanged;
        if (gaugeKs1Ref != null) gaugeKs1Ref.ThresholdChanged += OnKs1ThresholdChanged;
        if (gaugeKs2Ref != null) gaugeKs2Ref.ThresholdChanged += OnKs2ThresholdChanged;
    }

    /// <summary>
    /// The old view model is unsubscribed first so that, once replaced, it no longer calls into
    /// this view. If the new context is not a LevelViewModel, vm stays null and gauge edits are
    /// ignored.
    /// </summary>
    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (vm != null)
        {
            vm.PeakDropped   -= OnPeakDropped;
            vm.PeakDropped2  -= OnPeakDropped2;
            vm.TrendSampled  -= OnTrendSampled;
            vm.TrendReset    -= OnTrendReset;
        }
        vm = DataContext as LevelViewModel;
        if (vm != null)
        {
            vm.PeakDropped   += OnPeakDropped;
            vm.PeakDropped2  += OnPeakDropped2;
            vm.TrendSampled  += OnTrendSampled;
            vm.TrendReset    += OnTrendReset;
        }
    }

    private void OnKs1ThresholdChanged(double newThreshold, bool isDragging)
    {
        if (vm == null) return;
        vm.Threshold = newThreshold;
        // The property updates on every drag step, but the flush runs only when isDragging is
        // false.
        if (!isDragging) vm.FlushThresholdImmediate();
    }

    private void OnKs2ThresholdChanged(double newThreshold, bool isDragging)
    {
        if (vm == null) return;
        vm.Threshold2 = newThreshold;
        if (!isDragging) vm.FlushThresholdImmediate2();
    }

    private void OnPeakDropped(double peak)
    {
        // Both gauges bound to the first threshold get the same peak.
        gaugeRef?.PushPeak(peak);
        gaugeKs1Ref?.PushPeak(peak);
    }

    private void OnPeakDropped2(double peak)
    {
        gaugeKs2Ref?.PushPeak(peak);
    }

    private void OnTrendSampled(LevelViewModel.TrendSample s)
    {
        trendRef?.Append(s.Ks1, s.Ks2, s.Thr1, s.Thr2, s.Ks2Active);
    }

    private void OnTrendReset()
    {
        trendRef?.Clear();
    }

    private void OnTrendZoomIn (object? sender, RoutedEventArgs e) => trendRef?.ZoomIn();
    private void OnTrendZoomOut(object? sender, RoutedEventArgs e) => trendRef?.ZoomOut();
    /// <summary>
    /// This overload only resets the plot's zoom. The parameterless OnTrendReset clears the plotted
    /// data instead.
    /// </summary>
    private void OnTrendReset  (object? sender, RoutedEventArgs e) => trendRef?.ResetView();
}
