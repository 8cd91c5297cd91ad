/*
 * Turns 1024 Int16 samples into 512 dB power values: the samples are scaled to ±1, Hann-windowed
 * and transformed in place by a radix-2 FFT, and the lower half of the bins is normalised and
 * logged. The sample rate is static, shared by all instances, and used only by the Hz/bin helpers.
 */
using System.Numerics;

namespace PelvaVio.V3.Core;

/// <summary>
/// 1024 点 FFT、Hann 窓、512 bin。O(N log N) Radix-2 実装。
/// </summary>
public sealed class SpectrumEngine
{
    public const int FftSize = 1024;
    public const int BinCount = 512;
    public const double DefaultSampleRateHz = 44113.0;
    public static double CurrentSampleRateHz { get; private set; } = DefaultSampleRateHz;
    public const double AdcFullScale = 32768.0;
    private const double DbFloorPower = 1e-20;
    private const double DbFloorValue = -200.0;

    /// <summary>
    /// At 48000 Hz the bin width is 46.875 Hz, so HzToBin(1000) rounds 21.33 to 21.
    /// </summary>
    public static double CurrentBinWidthHz => CurrentSampleRateHz / FftSize;

    private readonly double[] window;
    private readonly double[] re;
    private readonly double[] im;
    private readonly float[] magnitudesDb;

    public static void SetSampleRate(double hz)
    {
        // Non-positive and NaN rates are ignored.
        if (hz > 0) CurrentSampleRateHz = hz;
    }

    public SpectrumEngine()
    {
        window = new double[FftSize];
        re = new double[FftSize];
        im = new double[FftSize];
        magnitudesDb = new float[BinCount];
        for (var i = 0; i < FftSize; i++)
            window[i] = 0.5 * (1.0 - Math.Cos(2.0 * Math.PI * i / (FftSize - 1)));
    }

    public float[] Process(short[] samples)
    {
        if (samples.Length != FftSize)
            throw new ArgumentException($"SpectrumEngine expects {FftSize} samples, got {samples.Length}.");

        for (var i = 0; i < FftSize; i++)
        {
            re[i] = (samples[i] / AdcFullScale) * window[i];
            im[i] = 0.0;
        }
        FftInPlace(re, im);

        // Dividing by N² puts a bin-centred full-scale sine, halved by the window, near 1/16
        // (about -12 dB); powers at or below 1e-20 report -200.
        var norm = (double)FftSize * FftSize;
        for (var k = 0; k < BinCount; k++)
        {
            var p = (re[k] * re[k] + im[k] * im[k]) / norm;
            magnitudesDb[k] = p > DbFloorPower
                ? (float)(10.0 * Math.Log10(p))
                : (float)DbFloorValue;
        }
        // The same array is returned each time and the next call overwrites it.
        return magnitudesDb;
    }

    public static double BinToHz(int bin) => bin * CurrentBinWidthHz;

    public static int HzToBin(double hz) => (int)Math.Round(hz / CurrentBinWidthHz);

    private static void FftInPlace(double[] re, double[] im)
    {
        var n = re.Length;
        // Bit-reverse permutation
        for (int i = 1, j = 0; i < n; i++)
        {
            var bit = n >> 1;
            for (; (j & bit) != 0; bit >>= 1) j ^= bit;
            j ^= bit;
            if (i < j)
            {
                (re[i], re[j]) = (re[j], re[i]);
                (im[i], im[j]) = (im[j], im[i]);
            }
        }
        // Cooley–Tukey radix-2 DIT
        for (int len = 2; len <= n; len <<= 1)
        {
            // Each pass merges blocks of len, and the twiddle w is advanced by multiplying with
            // wlen instead of calling Cos and Sin for every k.
            double ang = -2 * Math.PI / len;
            var wlenRe = Math.Cos(ang);
            var wlenIm = Math.Sin(ang);
            for (var i = 0; i < n; i += len)
            {
                double wRe = 1, wIm = 0;
                var half = len / 2;
                for (var k = 0; k < half; k++)
                {
                    var u = i + k;
                    var v = i + k + half;
                    var tRe = wRe * re[v] - wIm * im[v];
                    var tIm = wRe * im[v] + wIm * re[v];
                    re[v] = re[u] - tRe;
                    im[v] = im[u] - tIm;
                    re[u] += tRe;
                    im[u] += tIm;
                    var nextWRe = wRe * wlenRe - wIm * wlenIm;
                    wIm = wRe * wlenIm + wIm * wlenRe;
                    wRe = nextWRe;
                }
            }
        }
    }
}
