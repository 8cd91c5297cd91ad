/*
 * Holds two fixed knock channels and routes stats and text settings to them by number; ids other
 * than 1 and 2 match no channel, so their stats are dropped. Channel 1 starts enabled and channel
 * 2 disabled.
 */
using System.Globalization;

namespace PelvaVio.V3.Core;

/// <summary>
/// KS1/KS2 チャンネルのレジストリ。
/// </summary>
public sealed class ChannelRegistry
{
    public ChannelState Ks1 { get; } = new ChannelState(1, "KS1", ChannelKind.Knock, enabled: true);
    public ChannelState Ks2 { get; } = new ChannelState(2, "KS2", ChannelKind.Knock, enabled: false);

    public ChannelState? ById(int id) => id switch
    {
        1 => Ks1,
        2 => Ks2,
        _ => null,
    };

    public void ApplyStats(int channelId, float ratio, float peakRatio, float peakDb, float peakFreqHz,
                           ushort vppAdc, ushort clippingCount, uint eventCount, bool knockFlag)
    {
        ById(channelId)?.ApplyStats(ratio, peakRatio, peakDb, peakFreqHz, vppAdc, clippingCount, eventCount, knockFlag);
    }

    /// <summary>
    /// Lines with no '=' or an empty key are ignored, as are unknown keys and unparsable values,
    /// which leave the old setting. Example: "ch2.band_low_hz = 4500" sets Ks2.BandLowHz to 4500,
    /// and "knock_threshold=12.5" sets Ks1.
    /// </summary>
    public void ApplySettingsLine(string line)
    {
        if (line is null) return;
        var idx = line.IndexOf('=');
        if (idx <= 0) return;
        var key = line[..idx].Trim();
        var val = line[(idx + 1)..].Trim();

        ChannelState target;
        if (key.StartsWith("ch1.", StringComparison.Ordinal))
        {
            target = Ks1;
            key = key["ch1.".Length..];
        }
        else if (key.StartsWith("ch2.", StringComparison.Ordinal))
        {
            target = Ks2;
            key = key["ch2.".Length..];
        }
        else
        {
            // Unqualified keys fall back to ch1
            target = Ks1;
        }

        // Any other prefix stays in the key, so "ch3.enabled" matches no case.
        switch (key)
        {
            case "enabled":
                // Any nonzero integer enables the channel and zero disables it.
                if (int.TryParse(val, out var en)) target.Enabled = en != 0;
                break;
            case "band_low_hz":
                if (int.TryParse(val, NumberStyles.Integer, CultureInfo.InvariantCulture, out var lo)) target.BandLowHz = lo;
                break;
            case "band_high_hz":
                if (int.TryParse(val, NumberStyles.Integer, CultureInfo.InvariantCulture, out var hi)) target.BandHighHz = hi;
                break;
            case "knock_threshold":
                if (float.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out var th)) target.KnockThreshold = th;
                break;
            case "refractory_ms":
                if (int.TryParse(val, NumberStyles.Integer, CultureInfo.InvariantCulture, out var rf)) target.RefractoryMs = rf;
                break;
            case "digital_gain":
                if (float.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out var dg))
                    target.DigitalGain = dg;
                break;
        }
    }
}
