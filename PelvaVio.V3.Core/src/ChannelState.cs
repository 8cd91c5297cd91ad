/*
 * Holds one channel's fixed identity, its editable settings with defaults, and its latest stats
 * snapshot. ApplyStats replaces every stats field at once, counts the call and stamps the UTC
 * time; ResetStats returns to the no-stats state.
 */
namespace PelvaVio.V3.Core;

public enum ChannelKind
{
    Knock  = 0,
    Audio  = 1,
    Scalar = 2,
}

public sealed class ChannelState
{
    public ChannelState(int id, string name, ChannelKind kind, bool enabled)
    {
        Id = id;
        Name = name;
        Kind = kind;
        Enabled = enabled;
    }

    public int Id { get; }
    public string Name { get; }
    public ChannelKind Kind { get; }

    // ---- Config ----
    public bool Enabled { get; set; }
    /// <summary>
    /// Default 5000–8000 Hz band, threshold 15, 50 ms refractory and unity gain; ApplySettingsLine
    /// overwrites these without range checks.
    /// </summary>
    public int BandLowHz { get; set; } = 5000;
    public int BandHighHz { get; set; } = 8000;
    public float KnockThreshold { get; set; } = 15f;
    public int RefractoryMs { get; set; } = 50;
    public float DigitalGain { get; set; } = 1f;

    // ---- Stats ----
    public bool HasStats { get; private set; }
    public float Ratio { get; private set; }
    public float PeakRatio { get; private set; }
    public float PeakDb { get; private set; }
    public float PeakFreqHz { get; private set; }
    public ushort VppAdc { get; private set; }
    public ushort ClippingCount { get; private set; }
    public uint EventCount { get; private set; }
    public bool KnockFlag { get; private set; }
    public long StatsFrameCount { get; private set; }
    public DateTime LastStatsUtc { get; private set; }

    public void ApplyStats(float ratio, float peakRatio, float peakDb, float peakFreqHz,
                           ushort vppAdc, ushort clippingCount, uint eventCount, bool knockFlag)
    {
        Ratio = ratio;
        PeakRatio = peakRatio;
        PeakDb = peakDb;
        PeakFreqHz = peakFreqHz;
        VppAdc = vppAdc;
        ClippingCount = clippingCount;
        EventCount = eventCount;
        KnockFlag = knockFlag;
        HasStats = true;
        StatsFrameCount++;
        LastStatsUtc = DateTime.UtcNow;
    }

    public void ResetStats()
    {
        HasStats = false;
        Ratio = 0f;
        PeakRatio = 0f;
        PeakDb = 0f;
        PeakFreqHz = 0f;
        VppAdc = 0;
        ClippingCount = 0;
        EventCount = 0;
        KnockFlag = false;
        StatsFrameCount = 0;
        LastStatsUtc = default;
    }
}
