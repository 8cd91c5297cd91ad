// STAND-IN for the PelvaVio Knock Detector V3 board: one sensor channel - its settings, a synthetic
// sensor signal (noise, engine hum and knock bursts at a steady cadence) and the firmware's per-block
// knock detection, so ratio, peak ratio, peak Hz, Vpp and event count really move.
using System.Numerics;

namespace PelvaVio.Stubs.BoardSim;

/// <summary>Settings, signal source and knock detector of one channel.</summary>
public sealed class SimChannel
{
    /// <summary>Samples per block (one DETECTION + one RAW frame each).</summary>
    public const int BlockSize = 1024;

    private const double NoiseRms = 120.0;
    private const double HumHz = 180.0;
    private const double HumAmplitude = 250.0;
    private const double BurstAmplitude = 1100.0;
    private const double BurstTauSec = 0.004;

    private readonly int id;
    private readonly double knockHz;
    private readonly double cadenceSec;
    private readonly Random noise;
    private readonly Complex[] fft = new Complex[BlockSize];

    private double background;
    private double heldPeakRatio;
    private long lastEventSample = long.MinValue;

    /// <summary>Creates channel 1 or 2 with its knock frequency and cadence.</summary>
    public SimChannel(int id, double knockHz, double cadenceSec)
    {
        this.id = id;
        this.knockHz = knockHz;
        this.cadenceSec = cadenceSec;
        noise = new Random(id * 7919);
    }

    /// <summary>Channel on (KS1 is always on).</summary>
    public bool Enabled { get; set; } = true;
    /// <summary>Knock band, low edge in Hz.</summary>
    public int BandLowHz { get; set; } = 5000;
    /// <summary>Knock band, high edge in Hz.</summary>
    public int BandHighHz { get; set; } = 8000;
    /// <summary>Ratio at which a block counts as a knock.</summary>
    public float KnockThreshold { get; set; } = 12f;
    /// <summary>Dead time after a counted knock event.</summary>
    public int RefractoryMs { get; set; } = 50;
    /// <summary>Digital gain applied to the samples.</summary>
    public float DigitalGain { get; set; } = 1f;
    /// <summary>RAW frames of this channel are sent while streaming.</summary>
    public bool RawOn { get; set; }

    /// <summary>DETECTION frame counter (16-bit, wraps).</summary>
    public ushort DetectionSeq { get; set; }
    /// <summary>RAW frame counter (16-bit, wraps).</summary>
    public ushort RawSeq { get; set; }
    /// <summary>Knock events since the stream started.</summary>
    public uint EventCount { get; private set; }

    /// <summary>The six <c>chN.</c> settings lines the board echoes.</summary>
    public IEnumerable<string> SettingsLines()
    {
        yield return Line("enabled", Enabled ? "1" : "0");
        yield return Line("band_low_hz", BandLowHz);
        yield return Line("band_high_hz", BandHighHz);
        yield return Line("knock_threshold", KnockThreshold);
        yield return Line("refractory_ms", RefractoryMs);
        yield return Line("digital_gain", DigitalGain);
    }

    /// <summary>One <c>chN.key=value</c> line (invariant culture).</summary>
    public string Line(string key, IFormattable value) => Line(key, value.ToString(null, System.Globalization.CultureInfo.InvariantCulture));

    /// <summary>One <c>chN.key=value</c> line.</summary>
    public string Line(string key, string value) => $"ch{id}.{key}={value}";

    /// <summary>Copies the settings from another channel state (boot-time load of saved settings).</summary>
    public void CopySettingsFrom(SimChannel other)
    {
        Enabled = other.Enabled;
        BandLowHz = other.BandLowHz;
        BandHighHz = other.BandHighHz;
        KnockThreshold = other.KnockThreshold;
        RefractoryMs = other.RefractoryMs;
        DigitalGain = other.DigitalGain;
    }

    /// <summary>Clears the detector for a new stream.</summary>
    public void StartStream()
    {
        DetectionSeq = 0;
        RawSeq = 0;
        EventCount = 0;
        background = 0;
        heldPeakRatio = 0;
        lastEventSample = long.MinValue;
    }

    /// <summary>Synthesises the block that starts at sample <paramref name="start"/> (stream time).</summary>
    public short[] Generate(long start, int rateHz, out ushort clipping)
    {
        var block = new short[BlockSize];
        long cadence = (long)(cadenceSec * rateHz);
        clipping = 0;
        for (int n = 0; n < BlockSize; n++)
        {
            long t = start + n;
            double s = NoiseRms * Gaussian() + HumAmplitude * Math.Sin(2 * Math.PI * HumHz * t / rateHz);
            long k = t / cadence;
            double dt = (t - k * cadence) / (double)rateHz;
            if (k > 0 && dt < 8 * BurstTauSec)
                s += BurstAmplitude * BurstScale(k) * Math.Exp(-dt / BurstTauSec) * Math.Sin(2 * Math.PI * knockHz * dt);
            s *= DigitalGain;
            if (s >= short.MaxValue) { s = short.MaxValue; clipping++; }
            else if (s <= short.MinValue) { s = short.MinValue; clipping++; }
            block[n] = (short)Math.Round(s);
        }
        return block;
    }

    /// <summary>The firmware's detector over one block: band energy against a running background.</summary>
    public SimFrames.Stats Analyse(short[] block, long start, int rateHz, ushort clipping, uint timestampMs)
    {
        short min = short.MaxValue, max = short.MinValue;
        for (int n = 0; n < BlockSize; n++)
        {
            if (block[n] < min) min = block[n];
            if (block[n] > max) max = block[n];
            double hann = 0.5 - 0.5 * Math.Cos(2 * Math.PI * n / (BlockSize - 1));
            fft[n] = new Complex(block[n] * hann, 0);
        }
        Fft(fft);

        int lo = Math.Clamp((int)Math.Ceiling(BandLowHz * (double)BlockSize / rateHz), 1, BlockSize / 2);
        int hi = Math.Clamp((int)Math.Floor(BandHighHz * (double)BlockSize / rateHz), lo, BlockSize / 2);
        double energy = 0, peakMag = 0;
        int peakBin = lo;
        for (int k = lo; k <= hi; k++)
        {
            double m = fft[k].Magnitude;
            energy += m * m;
            if (m > peakMag) { peakMag = m; peakBin = k; }
        }

        if (background <= 0) background = Math.Max(energy, 1);
        double ratio = energy / background;
        bool knock = ratio >= KnockThreshold;
        if (!knock) background += 0.05 * (energy - background);
        if (knock && (lastEventSample == long.MinValue || (start - lastEventSample) * 1000L >= (long)RefractoryMs * rateHz))
        {
            EventCount++;
            lastEventSample = start;
        }
        heldPeakRatio = Math.Max(ratio, heldPeakRatio * 0.98);

        double peakDb = 20 * Math.Log10(Math.Max(peakMag / (BlockSize / 4.0) / 32768.0, 1e-10));
        return new SimFrames.Stats(DetectionSeq++, (uint)rateHz, (float)peakDb, (float)(peakBin * (double)rateHz / BlockSize),
            (ushort)(max - min), clipping, (float)ratio, knock, EventCount, (float)heldPeakRatio, timestampMs);
    }

    private double BurstScale(long k)
    {
        // A steady cadence whose strength varies from knock to knock (some stay under the threshold).
        uint h = (uint)(k * 2654435761u) ^ (uint)id;
        return 0.35 + (h % 1000) / 1000.0;
    }

    private double Gaussian()
    {
        double u1 = 1.0 - noise.NextDouble(), u2 = noise.NextDouble();
        return Math.Sqrt(-2.0 * Math.Log(u1)) * Math.Cos(2 * Math.PI * u2);
    }

    private static void Fft(Complex[] a)
    {
        int n = a.Length;
        for (int i = 1, j = 0; i < n; i++)
        {
            int bit = n >> 1;
            for (; (j & bit) != 0; bit >>= 1) j ^= bit;
            j ^= bit;
            if (i < j) (a[i], a[j]) = (a[j], a[i]);
        }
        for (int len = 2; len <= n; len <<= 1)
        {
            var w = Complex.FromPolarCoordinates(1, -2 * Math.PI / len);
            for (int i = 0; i < n; i += len)
            {
                var wk = Complex.One;
                for (int k = 0; k < len / 2; k++)
                {
                    var u = a[i + k];
                    var v = a[i + k + len / 2] * wk;
                    a[i + k] = u + v;
                    a[i + k + len / 2] = u - v;
                    wk *= w;
                }
            }
        }
    }
}
