using System.Globalization;
using System.Text;

namespace PelvaVio.V3.Protocol;

/// <summary>
/// The board's text commands. Each method returns one ASCII command line terminated by LF,
/// ready to write to the CDC port. Replies are <c>key=value</c> lines.
/// </summary>
public static partial class V3Commands
{
    /// <summary>Encodes a raw command as ASCII plus LF.</summary>
    public static byte[] Encode(string command) => Encoding.ASCII.GetBytes(command + "\n");

    /// <summary><c>version</c>: one identity line (see <see cref="DeviceIdentity"/>).</summary>
    public static byte[] Version() => Encode("version");

    /// <summary><c>license</c>: answers <c>license=licensed|unlicensed</c>.</summary>
    public static byte[] License() => Encode("license");

    /// <summary><c>uid</c>: answers <c>uid=&lt;hex&gt;</c>, the MCU unique id.</summary>
    public static byte[] Uid() => Encode("uid");

    /// <summary><c>is-licensed</c>: answers <c>is-licensed=0|1</c>.</summary>
    public static byte[] IsLicensed() => Encode("is-licensed");

    /// <summary><c>anticlone</c>: answers <c>anticlone=0|1</c>.</summary>
    public static byte[] Anticlone() => Encode("anticlone");

    /// <summary><c>hw</c>: answers <c>hw=&lt;decimal&gt;</c>, the hardware compatibility id.</summary>
    public static byte[] Hwid() => Encode("hw");

    /// <summary><c>stream-on</c>: starts DETECTION/RAW streaming.</summary>
    public static byte[] StreamOn() => Encode("stream-on");

    /// <summary><c>stream-off</c>: stops streaming.</summary>
    public static byte[] StreamOff() => Encode("stream-off");

    /// <summary><c>stream-raw &lt;ch&gt; &lt;0|1&gt;</c>: switches a channel's RAW frames.</summary>
    public static byte[] StreamRaw(int ch, bool on) =>
        Encode(string.Create(CultureInfo.InvariantCulture, $"stream-raw {ch} {(on ? 1 : 0)}"));

    /// <summary><c>get-settings</c>: the board echoes every <c>chN.</c> key plus headphone and audio channel.</summary>
    public static byte[] GetSettings() => Encode("get-settings");

    /// <summary><c>set-band &lt;lo&gt; &lt;hi&gt;</c>: KS1 knock band in Hz.</summary>
    public static byte[] SetBand(int lo, int hi) =>
        Encode(string.Create(CultureInfo.InvariantCulture, $"set-band {lo} {hi}"));

    /// <summary><c>set-threshold &lt;x&gt;</c>: KS1 knock threshold ratio (invariant decimal point).</summary>
    public static byte[] SetThreshold(float x) =>
        Encode(string.Create(CultureInfo.InvariantCulture, $"set-threshold {x}"));

    /// <summary><c>set-ch-threshold &lt;ch&gt; &lt;x&gt;</c>: knock threshold ratio of channel 1 or 2.</summary>
    public static byte[] SetChThreshold(int ch, float x) =>
        Encode(string.Create(CultureInfo.InvariantCulture, $"set-ch-threshold {ch} {x}"));

    /// <summary><c>set-channel-enabled &lt;ch&gt; &lt;0|1&gt;</c>.</summary>
    public static byte[] SetChannelEnabled(int ch, bool on) =>
        Encode(string.Create(CultureInfo.InvariantCulture, $"set-channel-enabled {ch} {(on ? 1 : 0)}"));

    /// <summary><c>set-audio-channel &lt;ch&gt;</c>: channel routed to the board's headphone output.</summary>
    public static byte[] SetAudioChannel(int ch) =>
        Encode(string.Create(CultureInfo.InvariantCulture, $"set-audio-channel {ch}"));

    /// <summary><c>save-settings</c>: stores the current settings on the board; answers <c>saved=1</c>.</summary>
    public static byte[] SaveSettings() => Encode("save-settings");
}
