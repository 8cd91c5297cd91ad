using System;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

namespace PelvaVio.V3.Desktop.Controls;

/// <summary>
/// Live dual-algorithm trend plot (KS1 / KS2 ratio over time).
/// Appending a sample triggers a redraw only.
/// </summary>
public sealed class DualTrendPlot : Control
{
    /// <summary>
    /// Ring buffer of the newest samples; with 10 Hz input, 1200 slots hold two minutes. Older
    /// samples are overwritten, not shifted.
    /// </summary>
    private const int Capacity = 1200;               // 120 s at 10 Hz
    private const double SamplePeriodMs = 100;
    /// <summary>
    /// head is the next slot to write; count saturates at Capacity; totalAppended is the absolute
    /// index of the next sample and is never reduced by wrap-around.
    /// </summary>
    private int count, head;
    private long totalAppended;
    private double thr1, thr2;
    private bool ks2Visible;
    private readonly double[] ks1 = new double[Capacity];
    private readonly double[] ks2 = new double[Capacity];

    private static readonly IBrush BgBrush = new SolidColorBrush(Color.FromRgb(10, 13, 18));
    private static readonly Color GridColor = Color.FromRgb(31, 42, 58);
    private static readonly Color GridStrongColor = Color.FromRgb(51, 68, 92);
    private static readonly Color Ks1Color = Color.FromRgb(56, 189, 248);
    private static readonly Color Ks2Color = Color.FromRgb(251, 146, 60);
    private static readonly IBrush LabelBrush = new SolidColorBrush(Color.FromRgb(145, 160, 183));
    private static readonly IBrush FrameBrush = new SolidColorBrush(GridStrongColor);
    private static readonly IPen GridPen = new Pen(new SolidColorBrush(GridColor), 1);
    private static readonly IPen GridStrongPen = new Pen(new SolidColorBrush(GridStrongColor), 1);
    private static readonly Typeface LabelTypeface = new("Inter");
    private readonly IPen ks1Pen = new Pen(new SolidColorBrush(Ks1Color), 2);
    private readonly IPen ks2Pen = new Pen(new SolidColorBrush(Ks2Color), 2);
    private readonly IPen ks1Guide = new Pen(new SolidColorBrush(Ks1Color, 0.55), 1, new DashStyle(new double[] { 4, 4 }, 0));
    private readonly IPen ks2Guide = new Pen(new SolidColorBrush(Ks2Color, 0.55), 1, new DashStyle(new double[] { 4, 4 }, 0));

    /// <summary>
    /// In auto mode the view follows the newest data each frame; any zoom or pan switches to manual
    /// and freezes the window in absolute sample indices.
    /// </summary>
    private bool auto = true;
    private const double PadL = 44, PadR = 12, PadT = 12, PadB = 26;

    // view window (series-index space) kept while in manual mode; auto view is derived each frame
    private double viewXMin, viewXMax, viewYMin, viewYMax;
    private const int DefaultWindowSamples = 300;   // 30 s visible by default
    private const double MinXSpan = 8;              // ~0.8 s
    private const double MinYSpan = 2;
    private bool dragging;
    private Point dragLast;

    public DualTrendPlot()
    {
        ClipToBounds = true;
        Focusable = true;
    }

    /// <summary>
    /// Thresholds and KS2 visibility are taken from the latest sample only, so older points are
    /// drawn against the current thresholds.
    /// </summary>
    public void Append(double ks1Ratio, double ks2Ratio, double threshold1, double threshold2, bool ks2Active)
    {
        ks1[head] = ks1Ratio;
        ks2[head] = ks2Ratio;
        // Advance head after writing so it always points at the oldest slot once the buffer is
        // full.
        head = (head + 1) % Capacity;
        if (count < Capacity) count++;
        totalAppended++;
        thr1 = threshold1;
        thr2 = threshold2;
        ks2Visible = ks2Active;
        InvalidateVisual();
    }

    /// <summary>
    /// Buffer contents are not zeroed; count = 0 makes every old slot unreachable.
    /// </summary>
    public void Clear()
    {
        count = 0;
        head = 0;
        totalAppended = 0;
        auto = true;
        InvalidateVisual();
    }

    public void ZoomIn() => ZoomBy(1.0 / 1.4);
    public void ZoomOut() => ZoomBy(1.4);
    public void ResetView() { auto = true; InvalidateVisual(); }

    /// <summary>
    /// Zooms about the centre of the current view; factor above 1 widens the span.
    /// </summary>
    private void ZoomBy(double spanFactor)
    {
        EnsureManualSeeded();
        var cx = (viewXMin + viewXMax) / 2;
        var cy = (viewYMin + viewYMax) / 2;
        ScaleAround(cx, cy, spanFactor, spanFactor);
        InvalidateVisual();
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        // Double-click returns to auto mode before any drag can begin.
        if (e.ClickCount >= 2) { auto = true; InvalidateVisual(); e.Handled = true; return; }
        var p = e.GetCurrentPoint(this);
        if (p.Properties.IsLeftButtonPressed)
        {
            dragging = true;
            dragLast = p.Position;
            // Capture keeps move and release events coming to this control while the pointer is
            // outside it.
            e.Pointer.Capture(this);
            e.Handled = true;
        }
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (!dragging) return;
        var p = e.GetPosition(this);
        var r = PlotRect();
        if (r.Width <= 1 || r.Height <= 1) return;
        EnsureManualSeeded();
        // Dragging right moves the view to older samples, hence the negated x. Screen y grows
        // downward, so a downward drag raises the value range.
        var dxs = -(p.X - dragLast.X) / r.Width * (viewXMax - viewXMin);
        var dy = (p.Y - dragLast.Y) / r.Height * (viewYMax - viewYMin);
        viewXMin += dxs; viewXMax += dxs;
        viewYMin += dy; viewYMax += dy;
        ClampView();
        dragLast = p;
        InvalidateVisual();
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        dragging = false;
        e.Pointer.Capture(null);
    }

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);
        var r = PlotRect();
        if (r.Width <= 1 || r.Height <= 1) return;
        EnsureManualSeeded();
        var pt = e.GetPosition(this);
        // Convert the cursor position to data coordinates so the point under the cursor stays
        // fixed while zooming.
        var fx = viewXMin + (pt.X - r.X) / r.Width * (viewXMax - viewXMin);
        var fy = viewYMax - (pt.Y - r.Y) / r.Height * (viewYMax - viewYMin);
        // Wheel up narrows the span by 1/1.2; wheel down or horizontal-only scrolling widens it by
        // 1.2.
        var factor = e.Delta.Y > 0 ? 1.0 / 1.2 : 1.2;
        ScaleAround(fx, fy, factor, factor);
        InvalidateVisual();
        e.Handled = true;
    }

    private void ScaleAround(double fx, double fy, double xFactor, double yFactor)
    {
        // Spans never go below MinXSpan samples or MinYSpan units, so zooming in repeatedly stops
        // at a readable scale.
        var xr = Math.Max(MinXSpan, (viewXMax - viewXMin) * xFactor);
        var yr = Math.Max(MinYSpan, (viewYMax - viewYMin) * yFactor);
        // A zero span would divide by zero, so the focus is treated as the centre.
        var fracX = (viewXMax - viewXMin) > 0 ? (fx - viewXMin) / (viewXMax - viewXMin) : 0.5;
        var fracY = (viewYMax - viewYMin) > 0 ? (fy - viewYMin) / (viewYMax - viewYMin) : 0.5;
        viewXMin = fx - fracX * xr;
        viewXMax = viewXMin + xr;
        viewYMin = fy - fracY * yr;
        viewYMax = viewYMin + yr;
        ClampView();
    }

    /// <summary>
    /// Keeps the window within the stored data plus a 5% margin of the span on each side, and keeps
    /// y from dipping below 0 while keeping its span. The newest-edge check runs first, so if the
    /// span is wider than the data the oldest edge wins.
    /// </summary>
    private void ClampView()
    {
        // With no data, lastIndex is -1 and firstIndex is 0.
        var lastIndex = totalAppended - 1;
        var firstIndex = totalAppended - count;
        var xr = viewXMax - viewXMin;
        if (viewXMax > lastIndex + xr * 0.05) { viewXMax = lastIndex + xr * 0.05; viewXMin = viewXMax - xr; }
        if (viewXMin < firstIndex - xr * 0.05) { viewXMin = firstIndex - xr * 0.05; viewXMax = viewXMin + xr; }
        if (viewYMin < 0) { var span = viewYMax - viewYMin; viewYMin = 0; viewYMax = span; }
    }

    /// <summary>
    /// Copies the current auto view into the manual fields once, so the first zoom or pan starts
    /// from what is on screen.
    /// </summary>
    private void EnsureManualSeeded()
    {
        if (!auto) return;
        ComputeAutoView(out viewXMin, out viewXMax, out viewYMin, out viewYMax);
        auto = false;
    }

    private void ComputeAutoView(out double xMin, out double xMax, out double yMin, out double yMax)
    {
        // Before 300 samples have arrived, the window is pinned to indices 0..299 so the trace
        // fills from the left instead of stretching.
        xMax = totalAppended - 1;
        if (xMax < DefaultWindowSamples - 1) xMax = DefaultWindowSamples - 1;
        xMin = xMax - (DefaultWindowSamples - 1);
        // The y ceiling never drops below 10, even when every ratio is small.
        double yMax2 = 10;
        long first = totalAppended - count;
        for (int i = 0; i < count; i++)
        {
            long abs = first + i;
            if (abs < xMin || abs > xMax) continue;
            // Absolute index to ring slot, e.g. absolute 1250 maps to slot 50.
            int idx = (int)(abs % Capacity); if (idx < 0) idx += Capacity;
            if (ks1[idx] > yMax2) yMax2 = ks1[idx];
            if (ks2Visible && ks2[idx] > yMax2) yMax2 = ks2[idx];
        }
        // Leaves 30% headroom above each threshold so its guide line stays inside the plot, and
        // then 12% more above the largest value.
        if (thr1 * 1.3 > yMax2) yMax2 = thr1 * 1.3;
        if (ks2Visible && thr2 * 1.3 > yMax2) yMax2 = thr2 * 1.3;
        yMin = 0;
        yMax = yMax2 * 1.12;
    }

    private Rect PlotRect()
    {
        var w = Bounds.Width; var h = Bounds.Height;
        var pw = Math.Max(0, w - PadL - PadR);
        var ph = Math.Max(0, h - PadT - PadB);
        return new Rect(PadL, PadT, pw, ph);
    }

    public override void Render(DrawingContext ctx)
    {
        var w = Bounds.Width; var h = Bounds.Height;
        if (w <= 0 || h <= 0) return;
        ctx.FillRectangle(BgBrush, new Rect(0, 0, w, h));
        var plot = PlotRect();
        if (plot.Width <= 1 || plot.Height <= 1) return;

        double xMin, xMax, yMin, yMax;
        if (auto)
            ComputeAutoView(out xMin, out xMax, out yMin, out yMax);
        else
        { xMin = viewXMin; xMax = viewXMax; yMin = viewYMin; yMax = viewYMax; }

        // Guards the division in ScaleX and ScaleY against a collapsed range.
        if (xMax - xMin < 1e-6 || yMax - yMin < 1e-6) return;

        double ScaleX(double absIdx) => plot.X + (absIdx - xMin) / (xMax - xMin) * plot.Width;
        double ScaleY(double v) => plot.Bottom - (v - yMin) / (yMax - yMin) * plot.Height;

        DrawGrid(ctx, plot, xMin, xMax, yMin, yMax, ScaleX, ScaleY);

        // A threshold of 0 or below draws no guide line.
        if (thr1 > 0 && thr1 >= yMin && thr1 <= yMax)
            ctx.DrawLine(ks1Guide, new Point(plot.X, ScaleY(thr1)), new Point(plot.Right, ScaleY(thr1)));
        if (ks2Visible && thr2 > 0 && thr2 >= yMin && thr2 <= yMax)
            ctx.DrawLine(ks2Guide, new Point(plot.X, ScaleY(thr2)), new Point(plot.Right, ScaleY(thr2)));

        DrawSeries(ctx, ks1, ks1Pen, ScaleX, ScaleY, plot, xMin, xMax);
        if (ks2Visible)
            DrawSeries(ctx, ks2, ks2Pen, ScaleX, ScaleY, plot, xMin, xMax);

        ctx.DrawRectangle(null, GridStrongPen, plot);
        DrawLegend(ctx, plot);
    }

    private void DrawGrid(DrawingContext ctx, Rect plot, double xMin, double xMax, double yMin, double yMax,
                          Func<double, double> XOf, Func<double, double> YOf)
    {
        // horizontal grid: ~5 bands on y (always shows nice numbers)
        var yRaw = (yMax - yMin) / 5.0;
        var yStep = NiceStep(yRaw);
        var yStart = Math.Ceiling(yMin / yStep) * yStep;
        for (var v = yStart; v <= yMax; v += yStep)
        {
            var y = YOf(v);
            ctx.DrawLine(GridPen, new Point(plot.X, y), new Point(plot.Right, y));
            var label = new FormattedText(FormatValue(v), CultureInfo.InvariantCulture, FlowDirection.LeftToRight, LabelTypeface, 10, LabelBrush);
            ctx.DrawText(label, new Point(plot.X - label.Width - 5, y - label.Height / 2));
        }
        // vertical grid: ~6 bands on x (seconds from recent)
        var xRaw = (xMax - xMin) * SamplePeriodMs / 1000.0 / 6.0;
        var xStep = NiceStep(xRaw);
        var sampleStep = xStep * 1000.0 / SamplePeriodMs;
        var newest = (double)totalAppended - 1;
        for (var secsAgo = 0.0; ; secsAgo += xStep)
        {
            var abs = newest - secsAgo * 1000.0 / SamplePeriodMs;
            if (abs < xMin) break;
            // Ticks newer than the right edge (after panning back) are skipped but the loop keeps
            // stepping toward older samples.
            if (abs > xMax) continue;
            var x = XOf(abs);
            ctx.DrawLine(GridPen, new Point(x, plot.Y), new Point(x, plot.Bottom));
            var label = new FormattedText(secsAgo < xStep / 2 ? "now" : "-" + FormatSec(secsAgo), CultureInfo.InvariantCulture, FlowDirection.LeftToRight, LabelTypeface, 10, LabelBrush);
            ctx.DrawText(label, new Point(x - label.Width / 2, plot.Bottom + 5));
            // Stops an endless loop if the step were ever non-positive.
            if (sampleStep <= 0) break;
        }
    }

    private void DrawSeries(DrawingContext ctx, double[] buf, IPen pen,
                            Func<double, double> XOf, Func<double, double> YOf, Rect plot,
                            double xMin, double xMax)
    {
        if (count < 2) return;
        var first = totalAppended - count;
        var fig = new StreamGeometry();
        bool any = false;
        using (var gc = fig.Open())
        {
            for (var i = 0; i < count; i++)
            {
                var abs = first + i;
                // One extra sample beyond each edge keeps the line running to the plot border
                // instead of stopping short; the clip hides the overflow.
                if (abs < xMin - 1 || abs > xMax + 1) continue;
                var idx = (int)(abs % Capacity);
                if (idx < 0) idx += Capacity;
                var p = new Point(XOf(abs), YOf(buf[idx]));
                // The first visible point starts an open, unfilled figure; every later point
                // extends it.
                if (!any) { gc.BeginFigure(p, false); any = true; }
                else gc.LineTo(p);
            }
        }
        if (any)
            ctx.DrawGeometry(null, pen, fig);
    }

    private void DrawLegend(DrawingContext ctx, Rect plot)
    {
        double x = plot.X + 6, y = plot.Y + 4;
        void Chip(Color c, string text)
        {
            ctx.FillRectangle(new SolidColorBrush(c), new Rect(x, y + 4, 12, 5));
            x += 16;
            var t = new FormattedText(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, LabelTypeface, 11, new SolidColorBrush(Color.FromRgb(245, 247, 250)));
            ctx.DrawText(t, new Point(x, y));
            x += t.Width + 16;
        }
        // With only one series, its legend label is "ratio".
        Chip(Ks1Color, ks2Visible ? "KS1" : "ratio");
        if (ks2Visible) Chip(Ks2Color, "KS2");
    }

    private static double NiceStep(double raw)
    {
        // Zero, negative or NaN ranges fall back to a step of 1.
        if (raw <= 0 || double.IsNaN(raw)) return 1;
        var mag = Math.Pow(10, Math.Floor(Math.Log10(raw)));
        var norm = raw / mag;
        return (norm <= 1 ? 1 : norm <= 2 ? 2 : norm <= 5 ? 5 : 10) * mag;
    }

    // One decimal at every size, so half-step grid lines (e.g. 10.5) keep their own label.
    private static string FormatValue(double v) =>
        v.ToString("0.#");

    /// <summary>
    /// E.g. 90 gives "1.5m", 5 gives "5s", and 0.5 gives "500ms".
    /// </summary>
    private static string FormatSec(double sec) =>
        sec >= 60 ? $"{sec / 60:0.#}m" :
        sec >= 1 ? $"{sec:0}s" :
        $"{sec * 1000:0}ms";
}
