// STAND-IN for the PelvaVio Knock Detector V3 board (USB CDC serial device). No real board is available
// here; this class answers the application firmware's text commands and produces its DETECTION/RAW
// stream from a synthetic sensor signal. It reports itself UNLICENSED: only a test's own in-process
// call to MarkLicensed() licenses it - no start option, setting or variable does.
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace PelvaVio.Stubs.BoardSim;

/// <summary>
/// The simulated board: identity, licence, settings and the stream. Bytes from the host go to
/// <see cref="Feed"/> (application mode); <see cref="Pump"/> returns the stream frames due so far.
/// </summary>
public sealed class SimBoard
{
    /// <summary>ADC sample rate of the board.</summary>
    public const int SampleRateHz = 44113;

    /// <summary>Product name in the version line.</summary>
    public const string ProductName = "Force Knock Detector V3";

    private const int MaxCatchUpBlocks = 16;

    private readonly StringBuilder lineBuf = new();
    private readonly Stopwatch clock = Stopwatch.StartNew();
    private readonly SimChannel[] saved;
    private volatile bool licensed;
    private BoardMode mode;

    private bool streaming;
    private long streamStartTicks;
    private long streamSamples;
    private uint streamStartMs;

    /// <summary>Creates a board with the given USB serial number and hardware id.</summary>
    public SimBoard(string serial = "KD3A0001", int hwId = 2)
    {
        Serial = serial;
        HwId = hwId;
        Channels = [new SimChannel(1, 6400, 0.75), new SimChannel(2, 7200, 1.1)];
        Channels[0].RawOn = true;
        Channels[1].KnockThreshold = 15f;
        saved = [new SimChannel(1, 6400, 0.75), new SimChannel(2, 7200, 1.1)];
        saved[1].KnockThreshold = 15f;
    }

    /// <summary>USB serial number (also in the version line and the by-id link).</summary>
    public string Serial { get; }

    /// <summary>Hardware compatibility id, answered as decimal <c>hw=</c>.</summary>
    public int HwId { get; }

    /// <summary>Running firmware version, "x.y.z".</summary>
    public string FwVersion { get; set; } = "1.4.2";

    /// <summary>KS1 and KS2.</summary>
    public SimChannel[] Channels { get; }

    /// <summary>Headphone output on.</summary>
    public bool Headphone { get; private set; }

    /// <summary>Channel routed to the headphone output.</summary>
    public int AudioChannel { get; private set; } = 1;

    /// <summary>True while the stream runs.</summary>
    public bool Streaming => streaming;

    /// <summary>The board's 96-bit unique id in hex (derived from the serial).</summary>
    public string UidHex => Convert.ToHexString(SHA256.HashData(Encoding.ASCII.GetBytes(Serial)).AsSpan(0, 12));

    /// <summary>Held by the host while it feeds or pumps the board, and by a mode change, so a reset
    /// never interleaves with traffic.</summary>
    internal object Sync { get; } = new();

    /// <summary>Raised whenever <see cref="Mode"/> is set to a new value.</summary>
    public event Action<BoardMode>? ModeChanged;

    /// <summary>Application or bootloader. Entering either one is a board reset: the stream stops and
    /// the application boots from the saved settings.</summary>
    public BoardMode Mode
    {
        get => mode;
        set
        {
            lock (Sync)
            {
                if (mode == value) return;
                mode = value;
                streaming = false;
                lineBuf.Clear();
                for (int i = 0; i < Channels.Length; i++) Channels[i].CopySettingsFrom(saved[i]);
                Channels[0].RawOn = true;
                Channels[1].RawOn = false;
                ModeChanged?.Invoke(value);
            }
        }
    }

    /// <summary>Licences this board. Tests only, in-process: the one way to licence the stand-in.</summary>
    public void MarkLicensed() => licensed = true;

    /// <summary>Feeds bytes from the host (application mode); returns the reply bytes.</summary>
    public byte[] Feed(ReadOnlySpan<byte> data)
    {
        var reply = new StringBuilder();
        foreach (var b in data)
        {
            if (b == (byte)'\n')
            {
                var cmd = lineBuf.ToString().Trim();
                lineBuf.Clear();
                if (cmd.Length == 0) continue;
                foreach (var line in Execute(cmd)) reply.Append(line).Append('\n');
                if (mode != BoardMode.App) break;   // rebooted into the bootloader: the rest is not ours
            }
            else if (b != (byte)'\r') lineBuf.Append((char)b);
        }
        return Encoding.ASCII.GetBytes(reply.ToString());
    }

    /// <summary>The stream frames due since the last call (empty when not streaming).</summary>
    public byte[] Pump()
    {
        if (!streaming || mode != BoardMode.App) return [];
        long due = (clock.ElapsedTicks - streamStartTicks) * SampleRateHz / Stopwatch.Frequency;
        if (due - streamSamples > MaxCatchUpBlocks * SimChannel.BlockSize)
            streamSamples = due - MaxCatchUpBlocks * SimChannel.BlockSize;   // host stalled: the data is lost
        using var ms = new MemoryStream();
        while (streamSamples + SimChannel.BlockSize <= due)
        {
            uint ts = streamStartMs + (uint)(streamSamples * 1000 / SampleRateHz);
            for (int c = 0; c < Channels.Length; c++)
            {
                var ch = Channels[c];
                if (!ch.Enabled) continue;
                var block = ch.Generate(streamSamples, SampleRateHz, out var clipping);
                var stats = ch.Analyse(block, streamSamples, SampleRateHz, clipping, ts);
                byte? wire = c == 0 ? null : (byte)c;
                ms.Write(SimFrames.EncodeDetection(stats, wire));
                if (ch.RawOn) ms.Write(SimFrames.EncodeRaw(ch.RawSeq++, ts, block, wire));
            }
            streamSamples += SimChannel.BlockSize;
        }
        return ms.ToArray();
    }

    private IEnumerable<string> Execute(string cmd)
    {
        var parts = cmd.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var verb = parts[0];
        var args = parts[1..];

        switch (verb)
        {
            case "ping": return ["pong"];
            case "version": return [$"{ProductName} fw={FwVersion} sn={Serial}"];
            case "uid": return [$"uid={UidHex}"];
            case "license": return [licensed ? "license=licensed" : "license=unlicensed"];
            case "is-licensed": return [licensed ? "is-licensed=1" : "is-licensed=0"];
            case "anticlone": return ["anticlone=1"];
            case "hw": return [$"hw={HwId.ToString(CultureInfo.InvariantCulture)}"];
            case "get-settings":
                return Channels[0].SettingsLines().Concat(Channels[1].SettingsLines())
                    .Append($"headphone={(Headphone ? 1 : 0)}").Append($"audio_channel={AudioChannel}").ToList();
            case "stream-off":
                streaming = false;
                return ["stream=0"];
            case "bootloader":
                Mode = BoardMode.Bootloader;
                return [];
        }

        bool gated = verb is "stream-on" or "stream-raw" or "save-settings" || verb.StartsWith("set-", StringComparison.Ordinal);
        if (!gated) return [$"err={verb} unknown"];
        if (!licensed) return [$"err={verb} unlicensed"];

        try
        {
            return verb switch
            {
                "stream-on" => StreamOn(args),
                "stream-raw" => StreamRaw(args),
                "save-settings" => SaveSettings(args),
                "set-band" => SetBand(Channels[0], args, 0),
                "set-ch-band" => SetBand(Channel(args), args, 1),
                "set-threshold" => SetThreshold(Channels[0], args, 0),
                "set-ch-threshold" => SetThreshold(Channel(args), args, 1),
                "set-refractory" => SetRefractory(Channel(args), args),
                "set-gain" => SetGain(Channel(args), args),
                "set-channel-enabled" => SetEnabled(Channel(args), args),
                "set-audio-channel" => SetAudioChannel(args),
                "set-headphone" => SetHeadphone(args),
                _ => [$"err={verb} unknown"],
            };
        }
        catch (ArgumentException ex)
        {
            return [$"err={verb} {ex.Message}"];
        }
    }

    private List<string> StreamOn(string[] a)
    {
        Expect(a, 0);
        if (!streaming)
        {
            streaming = true;
            streamStartTicks = clock.ElapsedTicks;
            streamStartMs = (uint)clock.ElapsedMilliseconds;
            streamSamples = 0;
            foreach (var ch in Channels) ch.StartStream();
        }
        return ["stream=1"];
    }

    private List<string> StreamRaw(string[] a)
    {
        Expect(a, 2);
        var ch = Channel(a);
        ch.RawOn = Bool(a[1]);
        return [ch.Line("raw", ch.RawOn ? "1" : "0")];
    }

    private List<string> SaveSettings(string[] a)
    {
        Expect(a, 0);
        for (int i = 0; i < Channels.Length; i++) saved[i].CopySettingsFrom(Channels[i]);
        return ["saved=1"];
    }

    private static List<string> SetBand(SimChannel ch, string[] a, int at)
    {
        Expect(a, at + 2);
        int lo = Int(a[at]), hi = Int(a[at + 1]);
        if (lo < 100 || hi > SampleRateHz / 2 || lo >= hi) throw new ArgumentException("out of range");
        ch.BandLowHz = lo;
        ch.BandHighHz = hi;
        return [ch.Line("band_low_hz", lo), ch.Line("band_high_hz", hi)];
    }

    private static List<string> SetThreshold(SimChannel ch, string[] a, int at)
    {
        Expect(a, at + 1);
        float x = Float(a[at]);
        if (x < 1f || x > 1000f) throw new ArgumentException("out of range");
        ch.KnockThreshold = x;
        return [ch.Line("knock_threshold", x)];
    }

    private static List<string> SetRefractory(SimChannel ch, string[] a)
    {
        Expect(a, 2);
        int ms = Int(a[1]);
        if (ms < 0 || ms > 1000) throw new ArgumentException("out of range");
        ch.RefractoryMs = ms;
        return [ch.Line("refractory_ms", ms)];
    }

    private static List<string> SetGain(SimChannel ch, string[] a)
    {
        Expect(a, 2);
        float g = Float(a[1]);
        if (g < 0.1f || g > 16f) throw new ArgumentException("out of range");
        ch.DigitalGain = g;
        return [ch.Line("digital_gain", g)];
    }

    private List<string> SetEnabled(SimChannel ch, string[] a)
    {
        Expect(a, 2);
        bool on = Bool(a[1]);
        if (ch == Channels[0] && !on) throw new ArgumentException("ch1 always on");
        ch.Enabled = on;
        return [ch.Line("enabled", on ? "1" : "0")];
    }

    private List<string> SetAudioChannel(string[] a)
    {
        Expect(a, 1);
        AudioChannel = Array.IndexOf(Channels, Channel(a)) + 1;
        return [$"audio_channel={AudioChannel}"];
    }

    private List<string> SetHeadphone(string[] a)
    {
        Expect(a, 1);
        Headphone = Bool(a[0]);
        return [$"headphone={(Headphone ? 1 : 0)}"];
    }

    private SimChannel Channel(string[] a) => a.Length > 0 && a[0] is "1" or "2"
        ? Channels[a[0][0] - '1']
        : throw new ArgumentException("bad channel");

    private static void Expect(string[] a, int count)
    {
        if (a.Length != count) throw new ArgumentException("bad arguments");
    }

    private static int Int(string s) => int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v)
        ? v : throw new ArgumentException("bad number");

    private static float Float(string s) => float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) && float.IsFinite(v)
        ? v : throw new ArgumentException("bad number");

    private static bool Bool(string s) => s switch
    {
        "1" => true,
        "0" => false,
        _ => throw new ArgumentException("bad switch"),
    };
}
