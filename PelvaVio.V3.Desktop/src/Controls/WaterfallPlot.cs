/*
 * Renders a scrolling spectrogram as a custom Avalonia control. Each Render repaints a fixed-size
 * bitmap, one pixel per frequency bin and history row, from the view model's ring buffer, then
 * scales it into the padded plot area. Rows are read under the view model's RowsLock, newest at
 * the top, and each bin's dB level is mapped through a piecewise-linear gradient. Band guides and
 * the frequency axis use a 0-to-Nyquist scale taken from SpectrumEngine's current sample rate. The
 * control redraws when the DataContext raises Updated or when AccentColor changes.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using PelvaVio.V3.Core;
using PelvaVio.V3.Desktop.ViewModels;

namespace PelvaVio.V3.Desktop.Controls;

/// <summary>
/// Time (y) × Frequency (x) waterfall. Draws the rolling spectrogram produced by
/// <see cref="WaterfallViewModel"/> with a heat-map colormap: dark navy (silence) → teal →
/// amber → coral red, mapped across [floorDb, ceilDb]. Axes: Hz along the bottom, time going
/// down. Selected criterion bands get a vertical guide line so you can see whether the
/// detection window is in the right place.
/// </summary>
public sealed class WaterfallPlot : Control
{
    /// <summary>
    /// A value of 2 selects the Ks2 buffers and band limits; any other value selects the default
    /// set.
    /// </summary>
    public static readonly StyledProperty<int> ChannelProperty =
        AvaloniaProperty.Register<WaterfallPlot, int>(nameof(Channel), 1);

    public int Channel
    {
        get => GetValue(ChannelProperty);
        set => SetValue(ChannelProperty, value);
    }

    public static readonly StyledProperty<Color> AccentColorProperty =
        AvaloniaProperty.Register<WaterfallPlot, Color>(nameof(AccentColor), Color.FromRgb(0x38, 0xBD, 0xF8));

    public Color AccentColor
    {
        get => GetValue(AccentColorProperty);
        set => SetValue(AccentColorProperty, value);
    }

    private static readonly IBrush BgBrush = new SolidColorBrush(Color.FromRgb(0x0C, 0x11, 0x18));
    private static readonly IBrush LabelBrush = new SolidColorBrush(Color.FromRgb(0x91, 0xA0, 0xB7));
    private static readonly IPen GridPen = new Pen(new SolidColorBrush(Color.FromRgb(0x33, 0x44, 0x5C)), 1);
    /// <summary>
    /// Per-instance rather than static because it is rebuilt from each control's AccentColor; its
    /// starting colour matches AccentColor's default.
    /// </summary>
    private IPen bandPen = new Pen(new SolidColorBrush(Color.FromRgb(0x38, 0xBD, 0xF8), 0.55), 1);
    private static readonly Typeface LabelTypeface = new("Inter");

    private static readonly (double pos, byte r, byte g, byte b)[] GradientStops =
    {
        (0.0, 0x0A, 0x0D, 0x11),
        (0.25, 0x0D, 0x3B, 0x30),
        (0.5, 0x2D, 0x8A, 0x6E),
        (0.75, 0x14, 0xB8, 0xA6),
        (0.90, 0xFF, 0xC5, 0x6A),
        (1.0, 0xFF, 0x6B, 0x4A),
    };

    private WaterfallViewModel? vm;
    private WriteableBitmap? bitmap;

    /// <summary>
    /// Read on every use, so a sample-rate change rescales the labels and guides on the next
    /// render.
    /// </summary>
    private static double MaxHz => SpectrumEngine.CurrentSampleRateHz / 2.0;

    public WaterfallPlot()
    {
        ClipToBounds = true;
        IsHitTestVisible = true;
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (e.Property == AccentColorProperty)
        {
            // The guides use the accent colour at 55% opacity, so a new pen is built and a redraw
            // requested.
            bandPen = new Pen(new SolidColorBrush(AccentColor, 0.55), 1);
            InvalidateVisual();
        }
    }
    /// <summary>
    /// These margins leave room for the time caption at the left and the Hz labels below the plot.
    /// </summary>
    private const double LeftPad = 52;
    private const double RightPad = 18;
    private const double TopPad = 16;
    private const double BottomPad = 30;

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Detaching from the previous view model first means a replaced one no longer triggers
        // redraws here.
        if (vm is not null) vm.Updated -= OnVmUpdated;
        vm = DataContext as WaterfallViewModel;
        if (vm is not null) vm.Updated += OnVmUpdated;
        InvalidateVisual();
    }

    private void OnVmUpdated() => InvalidateVisual();

    /// <summary>
    /// These dereference vm without a check and are reached only from painting, after Render has
    /// found a view model.
    /// </summary>
    private float[][] Rows => Channel == 2 ? vm!.RowsBufferKs2 : vm!.RowsBuffer;
    private int RowHead => Channel == 2 ? vm!.HeadKs2 : vm!.Head;
    /// <summary>
    /// Without a view model, the guides fall back to 5000–8000 Hz.
    /// </summary>
    private int BandLow => Channel == 2 ? (vm?.BandLowHzKs2 ?? 5000)  : (vm?.BandLowHz  ?? 5000);
    private int BandHigh => Channel == 2 ? (vm?.BandHighHzKs2 ?? 8000) : (vm?.BandHighHz ?? 8000);

    public override void Render(DrawingContext ctx)
    {
        base.Render(ctx);
        double w = Bounds.Width, h = Bounds.Height;
        ctx.FillRectangle(BgBrush, new Rect(0, 0, w, h));

        double left = LeftPad, top = TopPad;
        double right = w - RightPad, bottom = h - BottomPad;
        // If the plot area is 10 units or less in either direction, only the background is drawn.
        if (right - left <= 10 || bottom - top <= 10) return;

        var model = vm;
        if (model is null)
        {
            // With no view model, only the axis labels are drawn over the background.
            DrawAxisLabels(ctx, left, top, right, bottom);
            return;
        }

        EnsureBitmap();
        if (bitmap is null) return;
        PaintBitmapFromRows(model);

        // Blit the bitmap scaled to the plot area.
        var dst = new Rect(left, top, right - left, bottom - top);
        // The source is the whole bitmap, so one column per bin and one line per history row are
        // stretched to fill dst.
        var src = new Rect(0, 0, WaterfallViewModel.RowBins, WaterfallViewModel.RowCount);
        ctx.DrawImage(bitmap, src, dst);

        // Guides are drawn over the image, then the border and labels go on top.
        DrawBandGuides(ctx, left, top, right, bottom);
        ctx.DrawRectangle(null, GridPen, new Rect(left, top, right - left, bottom - top));
        DrawAxisLabels(ctx, left, top, right, bottom);
    }

    private void EnsureBitmap()
    {
        // The bitmap is created once and reused; its size depends only on the view model's
        // constants, not on the control's bounds.
        if (bitmap is not null) return;
        bitmap = new WriteableBitmap(
            new PixelSize(WaterfallViewModel.RowBins, WaterfallViewModel.RowCount),
            new Vector(96, 96),
            PixelFormat.Bgra8888,
            AlphaFormat.Opaque);
    }

    private unsafe void PaintBitmapFromRows(WaterfallViewModel model)
    {
        if (bitmap is null) return;
        double floorDb = model.FloorDb, ceilDb = model.CeilDb;
        int cols = WaterfallViewModel.RowBins, rows = WaterfallViewModel.RowCount;

        using var fb = bitmap.Lock();
        byte* basePtr = (byte*)fb.Address;
        // The stride comes from the locked buffer, since a pixel row may be padded beyond cols * 4
        // bytes.
        int stride = fb.RowBytes;

        // Rows and head are read together under RowsLock, so they stay consistent with any writer
        // that takes the same lock.
        lock (model.RowsLock)
        {
            var rowsArr = Rows;
            int head = RowHead;
            for (int y = 0; y < rows; y++)
            {
                // Line y shows slot head - 1 - y wrapped into range, so the top line is the slot
                // just before head and older slots follow downward. The double modulo keeps the
                // index non-negative because C# % keeps the dividend's sign: with head = 0 and y =
                // 0 it gives rows - 1.
                int src = ((head - 1 - y) % rows + rows) % rows;
                var fft = rowsArr[src];
                byte* rowPtr = basePtr + y * stride;
                for (int x = 0; x < cols; x++)
                {
                    // MapColor packs 0xRRGGBB, and Bgra8888 stores blue first, so the low byte
                    // goes to offset 0.
                    uint c = MapColor(fft[x], floorDb, ceilDb);
                    int o = x * 4;
                    rowPtr[o + 0] = (byte)(c & 0xFF);
                    rowPtr[o + 1] = (byte)((c >> 8) & 0xFF);
                    rowPtr[o + 2] = (byte)((c >> 16) & 0xFF);
                    // Alpha is always opaque, matching the bitmap's AlphaFormat.
                    rowPtr[o + 3] = 0xFF;
                }
            }
        }
    }

    private static uint MapColor(float db, double floor, double ceil)
    {
        // Example: with floor -100 dB, ceil 0 dB and db = -40, t = 0.6. Levels outside the range
        // clamp to the end colours.
        double t = (db - floor) / (ceil - floor);
        if (t < 0) t = 0;
        if (t > 1) t = 1;
        // Stops must be sorted by position, starting at 0 and ending at 1, for this search to find
        // the right segment. Example: t = 0.6 lies between 0.5 and 0.75, frac = 0.4, so red =
        // 0x2D + (0x14 - 0x2D) * 0.4 ≈ 0x23.
        for (int i = 1; i < GradientStops.Length; i++)
        {
            if (t <= GradientStops[i].pos)
            {
                double span = GradientStops[i].pos - GradientStops[i - 1].pos;
                // A zero-width segment yields the lower stop's colour instead of dividing by zero.
                double frac = span > 0 ? (t - GradientStops[i - 1].pos) / span : 0;
                byte r = (byte)(GradientStops[i - 1].r + (GradientStops[i].r - GradientStops[i - 1].r) * frac);
                byte g = (byte)(GradientStops[i - 1].g + (GradientStops[i].g - GradientStops[i - 1].g) * frac);
                byte b = (byte)(GradientStops[i - 1].b + (GradientStops[i].b - GradientStops[i - 1].b) * frac);
                return ((uint)r << 16) | ((uint)g << 8) | b;
            }
        }
        // With t clamped and the last stop at 1.0, this is reached only when t is NaN.
        var last = GradientStops[^1];
        return ((uint)last.r << 16) | ((uint)last.g << 8) | last.b;
    }

    private void DrawBandGuides(DrawingContext ctx, double left, double top, double right, double bottom)
    {
        double xLow  = HzToX(BandLow,  left, right);
        double xHigh = HzToX(BandHigh, left, right);
        ctx.DrawLine(bandPen, new Point(xLow, top), new Point(xLow, bottom));
        ctx.DrawLine(bandPen, new Point(xHigh, top), new Point(xHigh, bottom));
    }

    private static void DrawAxisLabels(DrawingContext ctx, double left, double top, double right, double bottom)
    {
        double maxHz = MaxHz;
        // Label spacing grows with the range: 48 kHz sampling gives maxHz 24000 and step 5000, so
        // labels run from 0 to 20k.
        double step = maxHz > 16000 ? 5000 : (maxHz > 8000 ? 2000 : 1000);
        // The +1 lets a label that falls exactly on maxHz still be drawn, e.g. 8k when maxHz is
        // 8000.
        for (double hz = 0; hz <= maxHz + 1; hz += step)
        {
            double x = left + (hz / maxHz) * (right - left);
            // Values from 1000 up show in kHz with at most one decimal, e.g. 2500 gives "2.5k".
            string label = hz == 0 ? "0" : (hz >= 1000 ? $"{hz / 1000:0.#}k" : $"{hz:0}");
            var t = new FormattedText(label, System.Globalization.CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight, LabelTypeface, 10, LabelBrush);
            // Each label is centred horizontally on its frequency position, 6 units below the
            // plot.
            ctx.DrawText(t, new Point(x - t.Width / 2, bottom + 6));
        }
        var unit = new FormattedText("Hz", System.Globalization.CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight, LabelTypeface, 9, LabelBrush);
        ctx.DrawText(unit, new Point(right - unit.Width, bottom + 6));

        var time = new FormattedText("time ↓", System.Globalization.CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight, LabelTypeface, 9, LabelBrush);
        // The time caption sits above the plot's top-left corner, ending 6 units left of it.
        ctx.DrawText(time, new Point(left - time.Width - 6, top - time.Height));
    }

    private static double HzToX(double hz, double left, double right)
    {
        // Clamping keeps guides inside the plot; e.g. with maxHz 24000 and a plot 400 wide, 6000
        // Hz maps to left + 100.
        if (hz < 0) hz = 0;
        if (hz > MaxHz) hz = MaxHz;
        return left + (hz / MaxHz) * (right - left);
    }
}
