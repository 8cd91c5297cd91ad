/*
 * Band-limits Int16 scope samples by running each one through a high-pass biquad and then a
 * low-pass biquad, both RBJ designs with Q 1/√2. A rate change rebuilds the coefficients and
 * clears history, so state carries across calls only at a steady rate.
 */
namespace PelvaVio.V3.Core;

/// <summary>
/// 1kHz ハイパスと 10kHz ローパス（Q=0.707）の biquad を直列にしたバンドパスフィルタ。
/// </summary>
public sealed class ScopeBandPass
{
    public const double LowHz = 1000.0;
    public const double HighHz = 10000.0;
    private const double Q = 0.7071067811865476; // 1/√2

    private readonly double[] hp = new double[5];
    private readonly double[] lp = new double[5];
    private int rateHz;
    private double hx1, hx2, hy1, hy2;
    private double lx1, lx2, ly1, ly2;

    public void Reset() => hx1 = hx2 = hy1 = hy2 = lx1 = lx2 = ly1 = ly2 = 0;

    public void Process(ReadOnlySpan<short> src, Span<short> dst, int sampleRateHz)
    {
        // A non-positive rate leaves dst unwritten; dst must be at least as long as src.
        if (sampleRateHz <= 0) return;
        if (sampleRateHz != rateHz)
            Configure(sampleRateHz);

        for (var i = 0; i < src.Length; i++)
        {
            double x = src[i];
            // 1kHz HP
            var h = hp[0] * x + hp[1] * hx1 + hp[2] * hx2 - hp[3] * hy1 - hp[4] * hy2;
            hx2 = hx1; hx1 = x; hy2 = hy1; hy1 = h;
            // 10kHz LP
            var l = lp[0] * h + lp[1] * lx1 + lp[2] * lx2 - lp[3] * ly1 - lp[4] * ly2;
            lx2 = lx1; lx1 = h; ly2 = ly1; ly1 = l;
            // Filtering works on the raw Int16 scale, then the value is clamped to the short range
            // and truncated by the cast.
            dst[i] = (short)Math.Clamp(l, short.MinValue, short.MaxValue);
        }
    }

    private void Configure(int sampleRateHz)
    {
        rateHz = sampleRateHz;
        // The low-pass corner stays below 45% of the rate, so at 16000 Hz it is 7200 Hz.
        var high = Math.Min(HighHz, 0.45 * sampleRateHz);
        Biquad(hp, LowHz, sampleRateHz, highPass: true);
        Biquad(lp, high, sampleRateHz, highPass: false);
        Reset();
    }

    private static void Biquad(double[] co, double f0, int fs, bool highPass)
    {
        var w = 2 * Math.PI * f0 / fs;
        var c = Math.Cos(w);
        var s = Math.Sin(w);
        var alpha = s / (2 * Q);
        var a0 = 1 + alpha;
        var b0 = highPass ? (1 + c) / 2 : (1 - c) / 2;
        var b1 = highPass ? -(1 + c) : 1 - c;
        co[0] = b0 / a0; co[1] = b1 / a0; co[2] = b0 / a0;
        co[3] = -2 * c / a0; co[4] = (1 - alpha) / a0;
    }
}
