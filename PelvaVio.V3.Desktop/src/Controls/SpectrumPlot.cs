using System;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using PelvaVio.V3.Core;
using PelvaVio.V3.Desktop.ViewModels;

namespace PelvaVio.V3.Desktop.Controls;

/// <summary>
/// Spectrum chart: a value graph, not a bar meter.
///   X: frequency 0 .. Nyquist. The band markers sit at their real frequency.
///   Y: level in dB, from the view model's dB floor up to 0 dB.
/// The live spectrum is a 1.8 px line over a faint peak-hold trace. The peak
/// frequency gets a vertical marker plus an in-plot "… Hz" label.
/// </summary>
public sealed class SpectrumPlot : Control
{
    /// <summary>Selects which channel's spectrum, band and peak are drawn
    /// (2 = the second channel, anything else = the first).</summary>
    public static readonly StyledProperty<int> ChannelProperty =
        AvaloniaProperty.Register<SpectrumPlot, int>(nameof(Channel), 1);

    /// <summary>The channel's accent colour for the live trace, its 40% peak trace,
    /// the band highlight and the band handles.</summary>
    public static readonly StyledProperty<Color> AccentColorProperty =
        AvaloniaProperty.Register<SpectrumPlot, Color>(nameof(AccentColor), Color.FromRgb(56, 189, 248));

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        // The cached pens and brushes are rebuilt only when the accent colour changes, rather than
        // being created on every frame.
        if (e.Property == AccentColorProperty)
        {
            var a = AccentColor;
            accentPen = new Pen(new SolidColorBrush(a), 1.8);
            accentPeakPen = new Pen(new SolidColorBrush(a, 0.40), 1.0);
            bandFill = new SolidColorBrush(a, 0.12);
            bandEdge = new Pen(new SolidColorBrush(a, 0.55), 1.5);
            handleBrush = new SolidColorBrush(a, 1.0);
            InvalidateVisual();
        }
    }

    public int Channel
    {
        get => GetValue(ChannelProperty);
        set => SetValue(ChannelProperty, value);
    }

    public Color AccentColor
    {
        get => GetValue(AccentColorProperty);
        set => SetValue(AccentColorProperty, value);
    }

    // ---- layout constants (px) ----
    const double LeftPad = 46;       // dB labels
    const double RightPad = 14;
    const double TopPad = 14;
    const double BottomPad = 28;     // Hz labels

    // Band-handle hit-testing (px in plot coords). A handle is a slim filled pill
    // at the band's frequency, centred vertically in the plot.
    const double HandleHitSlop = 18;
    const double HandleWidth = 11;
    const double HandleHeight = 44;
    const double MinFreqSpan = 200;   // Hz   — maximum zoom-in
    const double MinDbSpan = 10;      // dB   — minimum dB span

    // ---- palette ----
    static readonly Color GridColor = Color.FromRgb(31, 42, 58);
    static readonly Color GridStrongColor = Color.FromRgb(51, 68, 92);
    static readonly IBrush BgBrush = new SolidColorBrush(Color.FromRgb(12, 17, 24));
    static readonly IPen GridPen = new Pen(new SolidColorBrush(GridColor), 1.0);
    static readonly IPen GridStrongPen = new Pen(new SolidColorBrush(GridStrongColor), 1.0);
    static readonly IBrush LabelBrush = new SolidColorBrush(Color.FromRgb(145, 160, 183));

    // Trace pens default to cyan and follow AccentColor.
    private IPen accentPen = new Pen(new SolidColorBrush(Color.FromRgb(56, 189, 248)), 1.8);
    private IPen accentPeakPen = new Pen(new SolidColorBrush(Color.FromRgb(56, 189, 248), 0.40), 1.0);

    // Peak-marker colour policy:
    //   • Peak inside the detection band → red marker and label.
    //   • Peak outside the band          → neutral off-white marker and label.
    private static readonly IBrush PeakInBandBrush = new SolidColorBrush(Color.FromRgb(232, 90, 82));
    private static readonly IBrush PeakOutOfBandBrush = new SolidColorBrush(Color.FromRgb(245, 247, 250));
    private static readonly IPen PeakInBandPen = new Pen(PeakInBandBrush, 1.4);
    private static readonly IPen PeakOutOfBandPen = new Pen(PeakOutOfBandBrush, 1.4);
    private static readonly IBrush PeakLabelBackBrush = new SolidColorBrush(Color.FromRgb(12, 17, 24), 0.88);
    private static readonly Typeface LabelTypeface = new("Inter");
    private IBrush bandFill = new SolidColorBrush(Color.FromRgb(56, 189, 248), 0.12);
    private IPen bandEdge = new Pen(new SolidColorBrush(Color.FromRgb(56, 189, 248), 0.55), 1.5);
    private IBrush handleBrush = new SolidColorBrush(Color.FromRgb(56, 189, 248));
    private static readonly IBrush HandleHoverBrush = new SolidColorBrush(Color.FromRgb(169, 227, 255));

    // ---- viewport (zoom + pan) ----
    private enum DragHandle { Low, High }
    private DragHandle? activeHandle;          // null = no handle being dragged
    private DragHandle? hoverHandle;           // for cursor feedback
    // The visible X/Y window. Auto (unzoomed) mode ignores these and fits
    // 0..Nyquist and the dB floor up to 0 dB.
    private double fMin, fMax;      // Hz
    private double dbBottom, dbTop; // dB
    private bool auto = true;
    private bool panning;
    private Point panLast;

    SpectrumViewModel? vm;

    public SpectrumPlot()
    {
        ClipToBounds = true;
        IsHitTestVisible = true;
        Focusable = true;
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Detach the old view model's signal before rebinding.
        if (vm != null) vm.Updated -= OnVmUpdated;
        vm = DataContext as SpectrumViewModel;
        if (vm != null) vm.Updated += OnVmUpdated;
        InvalidateVisual();
    }

    /// <summary>
    /// Updates only invalidate; the buffers are read later under the lock in Render.
    /// </summary>
    private void OnVmUpdated() => InvalidateVisual();

    /// <summary>The bound channel's live spectrum buffer.</summary>
    private float[]? LiveBuf => Channel == 2 ? vm?.LatestSpectrumKs2 : vm?.LatestSpectrum;
    /// <summary>The bound channel's peak-hold buffer.</summary>
    private float[]? PeakBuf => Channel == 2 ? vm?.PeakHoldValuesKs2 : vm?.PeakHoldValues;
    /// <summary>The bound channel's detection band.</summary>
    private int BandLow => Channel == 2 ? (vm?.BandLowHzKs2 ?? 5000) : (vm?.BandLowHz ?? 5000);
    private int BandHigh => Channel == 2 ? (vm?.BandHighHzKs2 ?? 8000) : (vm?.BandHighHz ?? 8000);
    private float PeakFreq => Channel == 2 ? (vm?.PeakFreqHzKs2 ?? 0f) : (vm?.PeakFreqHz ?? 0f);
    /// <summary>True iff THIS channel's band + handles are user-draggable. Channel 1
    /// is draggable when not replaying; channel 2 never is.</summary>
    private bool BandDraggable => Channel == 2 ? false : !(vm?.IsReplay ?? false);

    /// <summary>Display Nyquist limit — half the engine's current sample rate.</summary>
    private double Nyquist => SpectrumEngine.CurrentSampleRateHz / 2;

    // ---------- public zoom/reset API ----------
    public void ZoomIn() => ZoomBy(1.0 / 1.4);
    public void ZoomOut() => ZoomBy(1.4);
    public void ResetView() { auto = true; InvalidateVisual(); }

    /// <summary>Scales both axes by <paramref name="factor"/> around the current
    /// view centre, then redraws.</summary>
    private void ZoomBy(double factor)
    {
        EnsureSeeded();
        // The focus is the centre of the view, so the button zoom keeps the middle of the plot
        // fixed. ZoomIn uses ×1/1.4, about 0.714, and ZoomOut uses ×1.4.
        ScaleAround((fMin + fMax) / 2, (dbBottom + dbTop) / 2, factor, factor);
        InvalidateVisual();
    }

    /// <summary>When not manually zoomed the view covers 0..Nyquist in frequency and
    /// the view model's dB axis floor up to 0 dB.</summary>
    private void ComputeAuto(out double f0, out double f1, out double d0, out double d1)
    {
        f0 = 0;
        f1 = Nyquist;
        // Top sits at 0 dB; bottom follows the view model's dB axis floor (−90 dB without one).
        d1 = 0;
        // Without a view model the dB floor falls back to −90 dB.
        d0 = vm?.DbAxisFloor ?? -90.0;
    }

    private void EnsureSeeded()
    {
        // The first manual zoom or pan copies the auto view into the stored window. Later calls
        // leave the user's window untouched.
        if (!auto) return;
        ComputeAuto(out fMin, out fMax, out dbBottom, out dbTop);
        auto = false;
    }

    /// <summary>Scales the frequency span by <paramref name="fFactor"/> and the dB span by
    /// <paramref name="dbFactor"/>, keeping the points under (<paramref name="fFocus"/>,
    /// <paramref name="dbFocus"/>) — both in logical plot units — pinned under the pointer.
    /// Clamped against the minimum spans and the plot's fixed limits.</summary>
    private void ScaleAround(double fFocus, double dbFocus, double fFactor, double dbFactor)
    {
        // The span is floored before the focus is placed, so zooming in stops at 200 Hz and 10 dB
        // instead of collapsing the axis.
        var fSpan = Math.Max(MinFreqSpan, (fMax - fMin) * fFactor);
        var dbSpan = Math.Max(MinDbSpan, (dbTop - dbBottom) * dbFactor);
        // This is the focus point's fractional position in the old span. Reusing it for the new
        // span keeps that point at the same pixel. With 0..10000 Hz, a focus at 2500 Hz and a
        // factor of 0.5, fRel is 0.25 and the new span is 1250..6250.
        double fRel = (fMax - fMin) > 0 ? (fFocus - fMin) / (fMax - fMin) : 0.5;
        double dbRel = (dbTop - dbBottom) > 0 ? (dbFocus - dbBottom) / (dbTop - dbBottom) : 0.5;
        fMin = fFocus - fRel * fSpan; fMax = fMin + fSpan;
        dbBottom = dbFocus - dbRel * dbSpan; dbTop = dbBottom + dbSpan;
        // Clamping runs after placing the span. A zoom near an edge therefore shifts the window
        // rather than letting it run past 0 Hz or Nyquist.
        ClampView();
    }

    private void ClampView()
    {
        // Frequency: stay within [0, Nyquist], preserving span (or shift to fit).
        if (fMin < 0) { double w = fMax - fMin; fMin = 0; fMax = Math.Min(Nyquist, w); }
        if (fMax > Nyquist) { double w = fMax - fMin; fMax = Nyquist; fMin = Math.Max(0, Nyquist - w); }
        // dB: top up to 6 dB, bottom down to −200 dB.
        if (dbTop > 6.0) { double h = dbTop - dbBottom; dbTop = 6.0; dbBottom = dbTop - h; }
        if (dbBottom < -200.0) { double h = dbTop - dbBottom; dbBottom = -200.0; dbTop = Math.Min(6.0, dbBottom + h); }
    }

    // ===================== render =====================

    public override void Render(DrawingContext ctx)
    {
        base.Render(ctx);

        var w = Bounds.Width;
        var h = Bounds.Height;
        ctx.FillRectangle(BgBrush, new Rect(0, 0, w, h));

        var plotLeft = LeftPad;
        var plotTop = TopPad;
        var plotRight = w - RightPad;
        var plotBottom = h - BottomPad;
        if (plotRight - plotLeft <= 10 || plotBottom - plotTop <= 10) return;

        // Resolve the view span (auto-fit until the user zooms).
        double f0, f1, d0, d1;
        if (auto)
        {
            ComputeAuto(out f0, out f1, out d0, out d1);
        }
        else
        {
            f0 = fMin; f1 = fMax; d0 = dbBottom; d1 = dbTop;
        }
        // A degenerate span would divide by zero in the mappings, so nothing past the background
        // and grid skip is drawn.
        if (f1 - f0 < 0.001 || d1 - d0 < 0.001) return;

        // mapping: clamp the point first so the trace stops cleanly at the edges.
        double Hz2X(double hz) => plotLeft + (Math.Clamp(hz, f0, f1) - f0) / (f1 - f0) * (plotRight - plotLeft);
        double Db2Y(double db) => plotTop + (1 - (Math.Clamp(db, d0, d1) - d0) / (d1 - d0)) * (plotBottom - plotTop);

        DrawGrid(ctx, plotLeft, plotTop, plotRight, plotBottom, f0, f1, d0, d1);

        // ---- detection-band highlight ----
        // Skip if the band falls entirely outside the current view.
        {
            double bandX = Hz2X(BandLow), bandXR = Hz2X(BandHigh);
            // Both edges clamp to the same border when the band lies entirely outside the view.
            // The zero width then skips the highlight.
            if (bandXR > bandX)
            {
                ctx.FillRectangle(bandFill, new Rect(bandX, plotTop, bandXR - bandX, plotBottom - plotTop));
                ctx.DrawLine(bandEdge, new Point(bandX, plotTop), new Point(bandX, plotBottom));
                ctx.DrawLine(bandEdge, new Point(bandXR, plotTop), new Point(bandXR, plotBottom));
            }
        }

        // ---- the two traces (snapshot under the view model's lock) ----
        // 1. peak-hold (faint, drawn first so the live trace sits on top)
        // 2. live spectrum (accent, ~1.8 px)
        if (vm != null)
        {
            float[]? live = null, peak = null;
            lock (vm.SpectrumLock)
            {
                // Both buffers are cloned while holding the view model's lock. Drawing then runs
                // on private copies, so the lock is held only for the copy and not for building
                // the geometry.
                if (LiveBuf is { } l) live = (float[])l.Clone();
                if (PeakBuf is { } p) peak = (float[])p.Clone();
            }
            // The peak-hold trace is drawn before the live trace, so the live line is painted on
            // top wherever the two overlap.
            if (peak != null) DrawTrace(ctx, peak, Hz2X, Db2Y, accentPeakPen);
            if (live != null) DrawTrace(ctx, live, Hz2X, Db2Y, accentPen);
        }

        // ---- peak marker ----
        {
            float freq = PeakFreq;
            // A peak frequency of 0 means there is no peak. It never counts as in-band and is not
            // drawn.
            bool inBand = freq > 0 && freq >= BandLow && freq <= BandHigh;
            DrawPeakMarker(ctx, plotLeft, plotTop, plotRight, plotBottom, freq, Hz2X,
                inBand ? PeakInBandPen : PeakOutOfBandPen,
                inBand ? PeakInBandBrush : PeakOutOfBandBrush);
        }

        // ---- band handles (draggable) ----
        if (BandDraggable) DrawBandHandles(ctx, plotTop, plotBottom, Hz2X);

        DrawAxisLabels(ctx, plotLeft, plotTop, plotRight, plotBottom, f0, f1, d0, d1, Hz2X, Db2Y);

        // frame around the plot area
        ctx.DrawRectangle(null, GridStrongPen, new Rect(plotLeft, plotTop, plotRight - plotLeft, plotBottom - plotTop));
    }

    private void DrawGrid(DrawingContext ctx, double left, double top, double right, double bottom,
                          double f0, double f1, double d0, double d1)
    {
        // ---- frequency grid (vertical lines) ----
        double fStep = NiceStep((f1 - f0) / 8.0);
        // The first grid line is the first multiple of the step at or above the visible minimum.
        // This keeps lines on round values while panning.
        double fStart = Math.Ceiling(f0 / fStep) * fStep;
        for (double f = fStart; f <= f1; f += fStep)
        {
            var x = left + (f - f0) / (f1 - f0) * (right - left);
            ctx.DrawLine(GridPen, new Point(x, top), new Point(x, bottom));
        }

        // ---- dB grid (horizontal lines) ----
        double dbStep = NiceStep((d1 - d0) / 6.0);
        double dbStart = Math.Ceiling(d0 / dbStep) * dbStep;
        for (double db = dbStart; db <= d1; db += dbStep)
        {
            var y = top + (1.0 - (db - d0) / (d1 - d0)) * (bottom - top);
            ctx.DrawLine(GridPen, new Point(left, y), new Point(right, y));
        }
    }

    private void DrawTrace(DrawingContext ctx, float[] data, Func<double, double> hzToX, Func<double, double> dbToY, IPen pen)
    {
        // Only called from the snapshot in Render(), so no extra synchronisation
        // needed here — `data` is always the caller's private clone.
        int n = data.Length;
        if (n < 2) return;
        var geo = new StreamGeometry();
        using (var sg = geo.Open())
        {
            sg.BeginFigure(new Point(hzToX(SpectrumEngine.BinToHz(0)), dbToY(data[0])), false);
            for (int i = 1; i < n; i++)
                sg.LineTo(new Point(hzToX(SpectrumEngine.BinToHz(i)), dbToY(data[i])));
        }
        ctx.DrawGeometry(null, pen, geo);
    }

    private void DrawPeakMarker(DrawingContext ctx, double left, double top, double right, double bottom,
                                float peakFreqHz, Func<double, double> hzToX, IPen pen, IBrush labelBrush)
    {
        if (peakFreqHz <= 0) return;
        var x = hzToX(peakFreqHz);
        // hzToX clamps, so a peak outside the visible window lands on the border; a mark on or past
        // the border is not drawn.
        if (x <= left || x >= right) return; // outside the visible window — don't draw a stray mark
        ctx.DrawLine(pen, new Point(x, top), new Point(x, bottom));

        // label "<freq> Hz" at the top of the plot, centred on the line.
        var txt = new FormattedText(
            $"{peakFreqHz:F0} Hz",
            CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight,
            LabelTypeface,
            11,
            labelBrush);
        var lpad = 6d;
        var tpad = 2d;
        var w = txt.Width + lpad * 2;
        var tly = top + 4;
        // The label is centred on the marker line but kept 2 px inside the plot edges. With a 400
        // px plot starting at 46 and a 60 px label, a peak at x = 60 gives tlx = 48 rather than
        // 30. A plot narrower than the label keeps it at the left edge.
        var tlx = Math.Max(left + 2, Math.Min(x - w / 2, right - 2 - w));
        ctx.FillRectangle(PeakLabelBackBrush, new Rect(tlx, tly, w, txt.Height + tpad * 2), 2);
        // The text origin is inset by the same padding used to size the backing box, so the label
        // sits centred inside its rounded rectangle.
        ctx.DrawText(txt, new Point(tlx + lpad, tly + tpad));
    }

    private void DrawBandHandles(DrawingContext ctx, double top, double bottom, Func<double, double> hzToX)
    {
        // A filled pill at the band's actual frequency — the draggable controls.
        var xLo = hzToX(BandLow);
        var xHi = hzToX(BandHigh);
        var cy = (top + bottom) / 2;
        var loBrush = hoverHandle == DragHandle.Low || activeHandle == DragHandle.Low ? HandleHoverBrush : handleBrush;
        var hiBrush = hoverHandle == DragHandle.High || activeHandle == DragHandle.High ? HandleHoverBrush : handleBrush;
        ctx.DrawRectangle(loBrush, null, new Rect(xLo - HandleWidth / 2, cy - HandleHeight / 2, HandleWidth, HandleHeight), radiusX: 3, radiusY: 3);
        ctx.DrawRectangle(hiBrush, null, new Rect(xHi - HandleWidth / 2, cy - HandleHeight / 2, HandleWidth, HandleHeight), radiusX: 3, radiusY: 3);
    }

    private void DrawAxisLabels(DrawingContext ctx, double left, double top, double right, double bottom,
                                double f0, double f1, double d0, double d1,
                                Func<double, double> hzToX, Func<double, double> dbToY)
    {
        // frequency labels (bottom) — only the visible window's grid lines
        double fStep = NiceStep((f1 - f0) / 8.0);
        double fStart = Math.Ceiling(f0 / fStep) * fStep;
        for (double f = fStart; f <= f1; f += fStep)
        {
            var x = hzToX(f);
            var txt = new FormattedText(
                f >= 1000 ? $"{f / 1000.0:0.#}k" : $"{f:0}",
                CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight,
                LabelTypeface,
                10,
                LabelBrush);
            ctx.DrawText(txt, new Point(x - txt.Width / 2, bottom + 5));
        }

        // dB labels (left)
        double dbStep = NiceStep((d1 - d0) / 6.0);
        double dbStart = Math.Ceiling(d0 / dbStep) * dbStep;
        for (double db = dbStart; db <= d1; db += dbStep)
        {
            var y = dbToY(db);
            var txt = new FormattedText(
                $"{db:0}",
                CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight,
                LabelTypeface,
                10,
                LabelBrush);
            ctx.DrawText(txt, new Point(left - txt.Width - 5, y - txt.Height / 2));
        }
    }

    // ===================== interaction (hit-test + drag + zoom + pan) =====================

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);

        // Double-click anywhere on the plot: back to auto-fit. Works after any zoom/pan.
        if (e.ClickCount >= 2)
        {
            // A double-click returns to auto-fit without clearing the stored window. The next zoom
            // or pan re-seeds it from the auto view.
            auto = true;            // back to auto-fit
            InvalidateVisual();
            e.Handled = true;
            return;
        }

        var p = e.GetCurrentPoint(this);
        if (!p.Properties.IsLeftButtonPressed) return;

        // A nearby band handle starts a frequency drag.
        if (BandDraggable && vm != null)
        {
            var hit = HitHandle(p.Position.X);
            if (hit is { } h)
            {
                activeHandle = h;
                // The pointer is captured so the drag keeps receiving moves and its release even
                // when the cursor leaves the control.
                e.Pointer.Capture(this);
                InvalidateVisual();
                e.Handled = true;
                return;
            }
        }

        // Anywhere else starts a viewport pan.
        panning = true;
        panLast = p.Position;
        e.Pointer.Capture(this);
        e.Handled = true;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        var pos = e.GetPosition(this);
        var pointerX = pos.X;

        // Dragging a handle moves the matching band edge in the view model.
        if (activeHandle is { } handle && vm != null)
        {
            // The pointer is mapped with the clamped current view, so dragging past the plot edge
            // pins the band edge at the visible window's limit.
            var hz = (int)Math.Round(XToHzView(pointerX));
            // Only the first channel's band properties are written. BandDraggable keeps channel 2
            // from reaching this path.
            if (handle == DragHandle.Low) vm.BandLowHz = hz; else vm.BandHighHz = hz;
            InvalidateVisual();
            e.Handled = true;
            return;
        }

        // Dragging the plot pans the viewport.
        if (panning)
        {
            var r = PlotRect();
            if (r.Width > 1 && r.Height > 1)
            {
                EnsureSeeded();
                // Convert the pixel delta into logical (Hz / dB) deltas of the current view.
                double hzPerPx = (fMax - fMin) / r.Width;   // Hz per px
                double dbPerPx = (dbTop - dbBottom) / r.Height; // dB per px
                // dx>0 (cursor right) → focus moves left in Hz; dy>0 (cursor down) → focus moves up in dB.
                var dfHz = -(pos.X - panLast.X) * hzPerPx;
                var ddb = (pos.Y - panLast.Y) * dbPerPx;
                fMin += dfHz; fMax += dfHz;
                dbBottom += ddb; dbTop += ddb;
                ClampView();
                // The anchor is updated after every applied step. Without this, each move would
                // re-apply the whole distance from the press point.
                panLast = pos;
                InvalidateVisual();
            }
            e.Handled = true;
            return;
        }

        // Hover feedback for the band handles (resize cursor).
        if (BandDraggable)
        {
            var over = HitHandle(pointerX);
            if (over != hoverHandle)
            {
                hoverHandle = over;
                // The cursor and hover brush change only when the hovered handle changes, which
                // avoids redrawing on every move.
                Cursor = over is not null ? new Cursor(StandardCursorType.SizeWestEast) : Cursor.Default;
                InvalidateVisual();
            }
        }
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (activeHandle is not null)
        {
            activeHandle = null;
            InvalidateVisual();
        }
        // Panning and capture end on any button release, whichever drag was active.
        panning = false;
        e.Pointer.Capture(null);
    }

    // ---------- wheel zoom (around the cursor) ----------
    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);
        var r = PlotRect();
        if (r.Width <= 1 || r.Height <= 1) return;
        EnsureSeeded();

        var pos = e.GetPosition(this);
        // The point under the cursor, in logical units (X→Hz left→right, Y→dB bottom→top).
        double fFocus = fMin + (pos.X - r.X) / r.Width * (fMax - fMin);
        double dbFocus = dbTop - (pos.Y - r.Y) / r.Height * (dbTop - dbBottom);

        // Wheel up (Delta.Y > 0) → zoom in (×0.8333); wheel down → ×1.2.
        double factor = e.Delta.Y > 0 ? 1.0 / 1.2 : 1.2;
        ScaleAround(fFocus, dbFocus, factor, factor);
        InvalidateVisual();
        e.Handled = true;
    }

    protected override void OnPointerExited(PointerEventArgs e)
    {
        base.OnPointerExited(e);
        if (hoverHandle is not null)
        {
            hoverHandle = null;
            Cursor = Cursor.Default;
            InvalidateVisual();
        }
    }

    // ===================== small helpers =====================

    /// <summary>The drawable sub-rectangle (the plot area).</summary>
    private Rect PlotRect()
    {
        var w = Bounds.Width;
        var h = Bounds.Height;
        return new Rect(LeftPad, TopPad, Math.Max(0, w - LeftPad - RightPad), Math.Max(0, h - TopPad - BottomPad));
    }

    /// <summary>Maps an X-pixel (in the plot's full width) to a frequency using the CURRENT view span.</summary>
    private double XToHzView(double x)
    {
        double f0, f1, d0, d1;
        // Only the frequency part of the view is used here. The dB outputs are filled just to
        // satisfy ComputeAuto.
        if (auto) ComputeAuto(out f0, out f1, out d0, out d1);
        else { f0 = fMin; f1 = fMax; }
        var r = PlotRect();
        // The position is clamped to 0..1 of the plot width, so pointer positions outside the plot
        // map to the view's edge frequencies.
        var rel = Math.Clamp((x - r.X) / r.Width, 0.0, 1.0);
        return f0 + rel * (f1 - f0);
    }

    /// <summary>The band handle within <see cref="HandleHitSlop"/> px of
    /// <paramref name="pointerX"/>, preferring the nearer one (low on a tie), or null.
    /// Uses the same geometry as the freq→X mapping so what you grab is exactly what you see.</summary>
    private DragHandle? HitHandle(double pointerX)
    {
        if (vm == null) return null;
        // Current view
        double f0, f1;
        if (auto)
        {
            ComputeAuto(out f0, out f1, out _, out _);
        }
        else { f0 = fMin; f1 = fMax; }
        var plot = PlotRect();
        // This uses the same clamping formula as Hz2X in Render, so a band edge outside the view
        // is hit-tested where it is drawn, at the plot border.
        double X(double hz) => plot.X + (Math.Clamp(hz, f0, f1) - f0) / (f1 - f0) * plot.Width;
        var xLo = X(BandLow);
        var xHi = X(BandHigh);
        var dLo = Math.Abs(pointerX - xLo);
        var dHi = Math.Abs(pointerX - xHi);
        // The low handle wins a tie. This matters when both edges sit at the same pixel, for
        // example when both are clamped to a view edge.
        if (dLo <= HandleHitSlop && dLo <= dHi) return DragHandle.Low;
        if (dHi <= HandleHitSlop) return DragHandle.High;
        return null;
    }

    /// <summary>1 / 2 / 5 × 10^n, and never zero.</summary>
    private static double NiceStep(double raw)
    {
        // A non-positive or NaN input returns 1. This keeps the grid loops from stepping by zero
        // or NaN and never ending.
        if (raw <= 0 || double.IsNaN(raw)) return 1.0;
        double e = Math.Pow(10, Math.Floor(Math.Log10(raw)));
        double f = raw / e;
        // The normalised mantissa is rounded up to 1, 2, 5 or 10. For example, a raw value of 1250
        // gives e = 1000 and f = 1.25, so the step is 2000.
        double nice = f <= 1 ? 1 : f <= 2 ? 2 : f <= 5 ? 5 : 10;
        return nice * e;
    }
}
