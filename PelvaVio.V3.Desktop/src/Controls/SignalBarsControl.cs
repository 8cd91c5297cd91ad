using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace PelvaVio.V3.Desktop.Controls;

/// <summary>
/// Horizontally spaced mobile signal bars: like a phone's bars (increasing
/// height, gap between) as rounded segments — the short ones on the left
/// side light up first.
/// <see cref="Level"/> = count of lit segments, drawn in <see cref="ActiveColor"/>.
/// </summary>
public sealed class SignalBarsControl : Control
{
    public static readonly StyledProperty<int> LevelProperty =
        AvaloniaProperty.Register<SignalBarsControl, int>(nameof(Level), defaultValue: 0);

    public static readonly StyledProperty<Color> ActiveColorProperty =
        AvaloniaProperty.Register<SignalBarsControl, Color>(nameof(ActiveColor), Color.FromRgb(0x3A, 0xB2, 0x7A));

    /// <summary>Number of bars/segments (equal widths with a gap between).</summary>
    public static readonly StyledProperty<int> BarsProperty =
        AvaloniaProperty.Register<SignalBarsControl, int>(nameof(Bars), defaultValue: 4);

    private static readonly Color OffColor = Color.FromRgb(0x2A, 0x34, 0x43);

    private const double MinFrac = 0.4;
    private const double GapFrac = 0.5;

    public int Level
    {
        get => GetValue(LevelProperty);
        set => SetValue(LevelProperty, value);
    }

    public Color ActiveColor
    {
        get => GetValue(ActiveColorProperty);
        set => SetValue(ActiveColorProperty, value);
    }

    public int Bars
    {
        get => GetValue(BarsProperty);
        set => SetValue(BarsProperty, value);
    }

    static SignalBarsControl()
    {
        AffectsRender<SignalBarsControl>(LevelProperty, ActiveColorProperty, BarsProperty);
    }

    public override void Render(DrawingContext ctx)
    {
        base.Render(ctx);
        // Values of zero or below are treated as one bar, so the width division never divides by
        // zero.
        int n = Math.Max(1, Bars);
        double w = Bounds.Width;
        double h = Bounds.Height;
        if (w <= 0 || h <= 0)
        {
            return;
        }

        // n bars with n-1 gaps of half a bar width: barW * (n + (n-1)/2) = w.
        double barW = w / (n + (n - 1) * GapFrac);
        double gap = barW * GapFrac;
        // The corner radius is capped so narrow bars stay rounded and don't turn into pills.
        double radius = Math.Min(2.5, barW * 0.35);

        var onBrush = new SolidColorBrush(ActiveColor);
        var offBrush = new SolidColorBrush(OffColor);
        // Level is clamped to the bar count, so negative values light none and oversized values
        // light all.
        int lit = Math.Clamp(Level, 0, n);

        for (int i = 0; i < n; i++)
        {
            // Heights rise from MinFrac to full across the bars.
            double frac = n == 1 ? 1.0 : (MinFrac + (1.0 - MinFrac) * (i / (double)(n - 1)));
            double barH = h * frac;
            double x = i * (barW + gap);
            double y = h - barH;
            var rect = new RoundedRect(new Rect(x, y, barW, barH), radius);
            ctx.DrawRectangle(i < lit ? onBrush : offBrush, null, rect);
        }
    }
}
