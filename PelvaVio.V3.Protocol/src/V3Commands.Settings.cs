using System.Globalization;

namespace PelvaVio.V3.Protocol;

/// <summary>
/// The per-channel settings verbs the Settings view sends. Each accepted one is echoed by the
/// board as the changed <c>chN.</c> key line(s); a rejected one answers <c>err=&lt;verb&gt; &lt;reason&gt;</c>.
/// </summary>
public static partial class V3Commands
{
    /// <summary><c>set-ch-band &lt;ch&gt; &lt;lo&gt; &lt;hi&gt;</c>: knock band of channel 1 or 2, in Hz.</summary>
    public static byte[] SetChBand(int ch, int lo, int hi) =>
        Encode(string.Create(CultureInfo.InvariantCulture, $"set-ch-band {ch} {lo} {hi}"));

    /// <summary><c>set-refractory &lt;ch&gt; &lt;ms&gt;</c>: dead time after a knock event, in ms.</summary>
    public static byte[] SetRefractory(int ch, int ms) =>
        Encode(string.Create(CultureInfo.InvariantCulture, $"set-refractory {ch} {ms}"));

    /// <summary><c>set-gain &lt;ch&gt; &lt;g&gt;</c>: digital gain of the channel (invariant decimal point).</summary>
    public static byte[] SetGain(int ch, float g) =>
        Encode(string.Create(CultureInfo.InvariantCulture, $"set-gain {ch} {g}"));

    /// <summary><c>set-headphone &lt;0|1&gt;</c>: switches the board's headphone output.</summary>
    public static byte[] SetHeadphone(bool on) => Encode(on ? "set-headphone 1" : "set-headphone 0");
}
