using StreamGeometry = Avalonia.Media.StreamGeometry;

using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using PelvaVio.V3.Core;
using PelvaVio.V3.Desktop.ViewModels;

namespace PelvaVio.V3.Desktop.Controls;

/// <summary>
/// Live oscilloscope view: the 4096-sample time-domain window as an anti-aliased
/// waveform, for checking signal levels / acoustic feedback by eye.
///
/// <para>
/// Why a custom control instead of wiring a charting library: the render is a
/// straight polyline over a snapshot of the ring buffer, and a generic plotting
/// package would drag in styling, axis, and animation machinery (plus its own
/// render loop) that this <i>diagnostic</i> view wants none of. One
/// <see cref="DrawingContext"/> pass per data tick keeps it cheap on the UI
/// thread.
/// </para>
///
/// <para>
/// Repaints are driven by the view model's <see cref="ScopeViewModel.Updated"/>
/// event, NOT a timer here and NOT per-sample <c>OnPropertyChanged</c>.
/// Event-driven means "no data → no paint".
/// </para>
/// </summary>
public sealed class ScopePlot : Control
{
    // Plot margins: left for the amplitude labels, bottom for the time labels.
    private const double LeftPad = 52;

    /// <summary>
    /// RightPad and TopPad keep the trace off the frame edges; BottomPad leaves room for the time
    /// labels below the plot.
    /// </summary>
    private const double RightPad = 18;
    private const double TopPad = 16;
    private const double BottomPad = 30;

    /// <summary>Full-scale magnitude of the sample values, for the amplitude axis.</summary>
    private const double AdcFullScale = 32768.0;

    private static readonly IBrush BgBrush = new SolidColorBrush(Color.FromRgb(0x0C, 0x11, 0x18));
    private static readonly IBrush LabelBrush = new SolidColorBrush(Color.FromRgb(0x91, 0xA0, 0xB7));
    private static readonly IPen GridPen = new Pen(new SolidColorBrush(Color.FromRgb(0x1F, 0x2A, 0x3A)));
    private static readonly IPen FramePen = new Pen(new SolidColorBrush(Color.FromRgb(0x33, 0x44, 0x5C)));
    private static readonly IPen CenterPen = new Pen(new SolidColorBrush(Color.FromRgb(0x35, 0x3A, 0x44)));
    private static readonly Color TealColor = Color.FromRgb(0x38, 0xBD, 0xF8);
    private static readonly Color Ks1Color = Color.FromRgb(0x38, 0xBD, 0xF8);
    private static readonly Color Ks2Color = Color.FromRgb(0xFB, 0x92, 0x3C);
    private static readonly IPen TealPen = new Pen(new SolidColorBrush(TealColor), 1.6);
    private static readonly IPen Ks1Pen = new Pen(new SolidColorBrush(Ks1Color), 1.6);
    private static readonly IPen Ks2Pen = new Pen(new SolidColorBrush(Ks2Color), 1.6);
    private static readonly Typeface LabelTypeface = new("Inter");

    /// <summary>
    /// Tracks the view model whose Updated event is hooked, so the handler can be detached from
    /// that same instance when DataContext changes.
    /// </summary>
    private ScopeViewModel? vm;

    public ScopePlot()
    {
        ClipToBounds = true;
        IsHitTestVisible = true;
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Unsubscribe from the previous view model first; otherwise each DataContext change would
        // leave an extra handler attached and the old model would still request repaints.
        if (vm is not null)
        {
            vm.Updated -= OnVmUpdated;
        }

        vm = DataContext as ScopeViewModel;
        if (vm is not null)
        {
            vm.Updated += OnVmUpdated;
        }

        // Always repaint on binding change so the trace matches the current VM.
        InvalidateVisual();
    }

    /// <summary>
    /// Fires once per completed frame. Only place a re-paint is requested.
    /// </summary>
    private void OnVmUpdated()
    {
        InvalidateVisual();
    }

    public override void Render(DrawingContext ctx)
    {
        // Background first.
        base.Render(ctx);
        double w = Bounds.Width;
        double h = Bounds.Height;
        ctx.FillRectangle(BgBrush, new Rect(0, 0, w, h));

        double left = LeftPad;
        double top = TopPad;
        double right = w - RightPad;
        double bottom = h - BottomPad;
        // Below about 10 px of plot area the grid and trace would be degenerate or inverted, so
        // only the background is painted.
        if (right - left <= 10 || bottom - top <= 10)
        {
            return;
        }

        DrawGrid(ctx, left, top, right, bottom);
        DrawCenterLine(ctx, left, top, right, bottom);

        // Copied to a local so every check and draw in this pass uses the same view model even if
        // DataContext changes meanwhile.
        ScopeViewModel? model = vm;
        if (model is not null)
        {
            // KS2 data is drawn only when the twin sensor is active, even if HasDataKs2 or ShowKs2
            // is set.
            bool twinRequested = model.Ks2Active;
            if (model.HasData && model.ShowKs1)
            {
                // teal=KS1 when alone; when the twin runs, KS1 is the cyan trace.
                DrawWaveform(ctx, model, channel: 1, model.GainKs1, twinRequested ? Ks1Pen : TealPen, left, top, right, bottom);
            }

            if (twinRequested && model.HasDataKs2 && model.ShowKs2)
            {
                DrawWaveform(ctx, model, channel: 2, model.GainKs2, Ks2Pen, left, top, right, bottom);
            }

            if (twinRequested)
            {
                DrawLegend(ctx, model, left, top);
            }
        }

        // Amplitude limits are labelled only in single-sensor mode, because two traces with
        // different gains share no single scale.
        DrawAxisLabels(ctx, left, top, right, bottom, model is not null && !model.Ks2Active ? model.GainKs1 : null);

        ctx.DrawRectangle(null, FramePen, new Rect(left, top, right - left, bottom - top));
    }

    private static void DrawGrid(DrawingContext ctx, double left, double top, double right, double bottom)
    {
        double plotW = right - left;
        double plotH = bottom - top;
        // Ten vertical divisions match the time labels, which are placed at every second division.
        const int vDiv = 10;
        for (int i = 1; i < vDiv; i++)
        {
            double x = left + (i * plotW) / vDiv;
            ctx.DrawLine(GridPen, new Point(x, top), new Point(x, bottom));
        }

        const int hDiv = 4;
        for (int i = 1; i < hDiv; i++)
        {
            double y = top + (i * plotH) / hDiv;
            ctx.DrawLine(GridPen, new Point(left, y), new Point(right, y));
        }
    }

    private static void DrawCenterLine(DrawingContext ctx, double left, double top, double right, double bottom)
    {
        double mid = (top + bottom) / 2.0;
        ctx.DrawLine(CenterPen, new Point(left, mid), new Point(right, mid));
    }

    private static void DrawWaveform(DrawingContext ctx, ScopeViewModel model, int channel, double gain, IPen pen, double left, double top, double right, double bottom)
    {
        // Must match the length of the view model's sample rings; both Array.Copy calls assume
        // exactly n elements.
        const int n = ScopeViewModel.WindowSamples;
        double plotW = right - left;
        double mid = (top + bottom) / 2.0;
        double halfH = (bottom - top) / 2.0;

        // Snapshot the ring under the shared samples lock so the engine thread (or
        // a live-audio push) can't tear mid-resample. Oldest→newest starting at that
        // channel's own WriteIndex.
        short[] snap = new short[n];
        lock (model.SamplesLock)
        {
            short[] src = channel == 2 ? model.SamplesKs2 : model.Samples;
            int writeIdx = channel == 2 ? model.WriteIndexKs2 : model.WriteIndex;
            // Unwrap the ring: elements from writeIdx to the end are the oldest. For example,
            // writeIdx 1000 copies 3096 old samples, then the 1000 newest. writeIdx must be in
            // 0..n, or Array.Copy throws.
            int head = n - writeIdx;
            Array.Copy(src, writeIdx, snap, 0, head); // oldest part (before the write head)
            Array.Copy(src, 0, snap, head, writeIdx); // newest part
        }

        var geom = new StreamGeometry();
        using (StreamGeometryContext gc = geom.Open())
        {
            // Positive samples plot upward, since screen y grows downward. With gain 1, a sample
            // of 16384 lands halfway between the midline and the top.
            double y0 = mid - (snap[0] / AdcFullScale) * halfH * gain;
            // Clamping keeps clipped peaks at the frame edge instead of drawing outside the plot
            // area when gain pushes values past full scale.
            gc.BeginFigure(new Point(left, Math.Clamp(y0, top, bottom)), false);

            for (int i = 1; i < n; i++)
            {
                // The n samples span the full plot width, so the first is at left and the last at
                // right.
                double x = left + (i / (double)(n - 1)) * plotW;
                double y = mid - (snap[i] / AdcFullScale) * halfH * gain;
                gc.LineTo(new Point(x, Math.Clamp(y, top, bottom)));
            }
        }

        ctx.DrawGeometry(null, pen, geom);
    }

    private static void DrawLegend(DrawingContext ctx, ScopeViewModel model, double left, double top)
    {
        double x = left + 6;
        double y = top + 4;

        // Chip advances the shared x, so each call lays out after the previous one. Hidden
        // channels stay listed but dimmed to 35% opacity.
        void Chip(Color c, string text, bool shown)
        {
            double alpha = shown ? 1.0 : 0.35;
            ctx.FillRectangle(new SolidColorBrush(c, alpha), new Rect(x, y + 4, 12, 5));
            x += 16;
            var tl = new FormattedText(text, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, LabelTypeface, 11, new SolidColorBrush(Color.FromRgb(0xF5, 0xF7, 0xFA), alpha));
            ctx.DrawText(tl, new Point(x, y));
            x += tl.Width + 16;
        }

        Chip(Ks1Color, $"KS1 ×{model.GainKs1:0.#}", model.ShowKs1);
        Chip(Ks2Color, $"KS2 ×{model.GainKs2:0.#}", model.ShowKs2);
    }

    private static void DrawAxisLabels(DrawingContext ctx, double left, double top, double right, double bottom, double? gain)
    {
        double sr = SpectrumEngine.CurrentSampleRateHz;
        // Time span of one window in ms. At 48000 Hz that is 4096 / 48 ≈ 85 ms.
        double windowMs = ScopeViewModel.WindowSamples / (sr / 1000.0);

        for (int i = 0; i <= 10; i += 2)
        {
            double x = left + (i * (right - left)) / 10;
            double ms = (i / 10.0) * windowMs;
            var t = new FormattedText($"{ms:F0}", System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, LabelTypeface, 10, LabelBrush);
            ctx.DrawText(t, new Point(x - t.Width / 2, bottom + 6));
        }

        var msLabel = new FormattedText("ms", System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, LabelTypeface, 9, LabelBrush);
        ctx.DrawText(msLabel, new Point(right - msLabel.Width, bottom + 6));

        double mid = (top + bottom) / 2.0;
        var zero = new FormattedText("0", System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, LabelTypeface, 10, LabelBrush);
        ctx.DrawText(zero, new Point(left - zero.Width - 6, mid - zero.Height / 2));

        if (gain.HasValue)
        {
            // Full-scale count divided by gain gives the sample value at the plot edge. For
            // example, gain 4 gives ±8192. A gain of zero gives an infinite label.
            double scale = AdcFullScale / gain.GetValueOrDefault();
            var top0 = new FormattedText($"+{scale:F0}", System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, LabelTypeface, 10, LabelBrush);
            ctx.DrawText(top0, new Point(left - top0.Width - 6, top));
            var bot0 = new FormattedText($"−{scale:F0}", System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, LabelTypeface, 10, LabelBrush);
            ctx.DrawText(bot0, new Point(left - bot0.Width - 6, bottom - bot0.Height));
        }
    }
}
