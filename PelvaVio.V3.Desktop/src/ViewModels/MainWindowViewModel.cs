using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Media;
using Avalonia.Threading;
using PelvaVio.V3.Core;
using PelvaVio.V3.Protocol;
using PelvaVio.V3.Protocol.FwUpdate;
using PelvaVio.V3.Transport;
using PelvaVio.V3.Desktop.Services;
using PelvaVio.V3.Core.Audio;

namespace PelvaVio.V3.Desktop.ViewModels;

/// <summary>
/// Top-level view model for the shell. Owns the navigation list, the
/// connected state, the connection panel, and is the place where the
/// transport + parser instances live for the lifetime of the app session.
/// Sub-views read snapshots from here; per-tick state goes through
/// <see cref="V3FrameParser"/> events captured on the parser thread and
/// forwarded via <see cref="Dispatcher.UIThread"/>.
/// </summary>
public sealed class MainWindowViewModel : ViewModelBase, IDisposable
{
    /// <summary>UI snapshot tick rate: 100 ms, i.e. 10 Hz.</summary>
    private const int UiTickMs = 100;

    /// <summary>Time the connect-time `version` sniff gets before we give
    /// up. Short enough that the UI does not look hung, long enough to
    /// absorb USB enumeration / firmware boot latency.</summary>
    private const int VersionSniffWindowMs = 1000;

    /// <summary>Maximum bytes pulled per transport Read call. 8 KB is
    /// enough for one long stats line plus a burst of detection frames.</summary>
    private const int ReadChunkSize = 8192;

    private readonly DispatcherTimer uiTimer;
    private readonly V3FrameParser parser = new();
    private readonly SpectrumEngine spectrumEngine = new();
    private readonly object snapshotLock = new();

    private UsbCdcTransport? transport;
    private Thread? readerThread;
    private CancellationTokenSource? readerCts;

    // Snapshot state updated by parser events (parser thread) and read by
    // the UI tick (UI thread). Locking is a short critical section per
    // event to avoid contention; the tick path copies out under the lock
    // and renders without holding it.
    private DetectionFrame? latestDetection;
    private long seqGaps;
    private long streamRestarts;
    private int? lastSequence;
    // Latched DETECTION peak (does not clear). Stored as Hz.
    public float LatestPeakFreqHz { get; private set; }
    // 1024-pt brute-force peak frequency & magnitude (dB) from the latest
    // RAW line. Drives the Level view's secondary readout while
    // streaming. Zero / -200 dB before any RAW arrives or at device reset.
    public float LatestTopFreqHz { get; private set; }
    public float LatestTopMagDb { get; private set; } = -200.0f;

    // View-local weak-detection floor in dB. A readout below it is
    // labelled "weak" instead of showing its Hz, matching the V2
    // desktop's weakThreshold. Default -90 dB.
    public double DbFloor { get; private set; } = -90.0;

    // Latest spectrum magnitudes for the view-cursor lookup. Written by
    // OnParserRawFrame and read by PumpUi.
    private volatile float[]? latestMag;

    // Connection state.
    public ReadoutViewModel Readout { get; }
    public ReadoutViewModel Ks2Readout { get; }
    public StatusBarViewModel StatusBar { get; }
    public ObservableCollection<NavItem> NavItems { get; }

    /// <summary>Per-channel board state (KS1 / KS2) mirrored from the device.</summary>
    public ChannelRegistry Channels { get; } = new();

    // Active control values. Exposed so consumers like RecordingsViewModel
    // can default their knobs from live state, and so the desktop's
    // recorder can stamp a fresh `.kdlog` without a parallel round-trip.
    public int BandLowHz { get; private set; } = 5000;
    public int BandHighHz { get; private set; } = 8000;
    public float KnockThresholdRatio { get; private set; }   // no default
    public float KnockThresholdRatioCh2 { get; private set; } = 15f;

    /// <summary>Frame counters used by the status bar.</summary>
    public long DetectionFrameCount => parser.DetectionFrameCount;
    public long RawFrameCount => parser.RawFrameCount;
    /// <summary>0x06 DETECTION-class frames (tagged KS2 path; v2 2ch).</summary>
    public long TaggedDetectionFrameCount => parser.TaggedDetectionFrameCount;
    /// <summary>0x07 RAW-class frames (tagged KS2 path; v2 2ch).</summary>
    public long TaggedRawFrameCount => parser.TaggedRawFrameCount;
    public long CrcErrorCountStat => parser.CrcErrorCount;
    public long SeqGapCount { get { lock (snapshotLock) return seqGaps; } }
    public long StreamRestartCount { get { lock (snapshotLock) return streamRestarts; } }

    /// <summary>Live read-only state for the Diagnostics tab.</summary>
    public DateTime? ConnectedAtUtc { get; private set; }
    public string? CurrentPortName => transport?.PortName;

    // --- App update check --------------------------------------------------

    /// <summary>Raised on the UI thread when the launch-time check finds a
    /// newer app version.</summary>
    public event Action<AppUpdateManifest>? AppUpdateAvailable;

    /// <summary>Starts the background app-update check; called once at launch.</summary>
    public void StartLaunchUpdateCheck() => _ = CheckAppUpdateOnLaunchAsync();

    private async Task CheckAppUpdateOnLaunchAsync()
    {
        try
        {
            var service = new AppUpdateService();
            var result = await service.CheckAsync(CancellationToken.None);
            // The event is posted to the UI thread because the await may resume on a pool thread.
            if (result is AppCheckResult.Available available)
                Dispatcher.UIThread.Post(() => AppUpdateAvailable?.Invoke(available.Manifest));
        }
        catch { /* an update check never interrupts the app */ }
    }

    // Licence state (V3 licensing gate). Drives the connection-panel pill and
    // the command gate. Only Unlicensed gates.
    private LicenseState licenseState;
    public LicenseState LicenseState
    {
        get => licenseState;
        private set { if (Set(ref licenseState, value)) Raise(nameof(LicenseGateBlocks)); }
    }
    /// <summary>Only an EXPLICIT unlicensed answer gates. An unreadable licence
    /// command must NOT lock the user out — the gate fails open.</summary>
    public bool LicenseGateBlocks => licenseState == LicenseState.Unlicensed;

    private static readonly IBrush LicGreen = new SolidColorBrush(Color.FromRgb(0x5d, 0xca, 0xa5));
    private static readonly IBrush LicAmber = new SolidColorBrush(Color.FromRgb(0xe6, 0xc4, 0x6a));
    private static readonly IBrush LicGray = new SolidColorBrush(Color.FromRgb(0x7a, 0x82, 0x8f));

    private string licenseStatusText = "";
    public string LicenseStatusText { get => licenseStatusText; private set => Set(ref licenseStatusText, value); }

    private bool licenseStatusVisible;
    public bool LicenseStatusVisible { get => licenseStatusVisible; private set => Set(ref licenseStatusVisible, value); }

    private IBrush licenseStatusBrush = Brushes.Gray;
    public IBrush LicenseStatusBrush { get => licenseStatusBrush; private set => Set(ref licenseStatusBrush, value); }

    private LicenseDetails currentLicense = LicenseDetails.Unknown();
    /// <summary>Pushed for diagnostics / later panes; Unknown when disconnected.</summary>
    public LicenseDetails CurrentLicense { get => currentLicense; private set { if (Set(ref currentLicense, value)) Raise(nameof(CurrentLicense)); } }

    private bool? boardIsLicensed;
    public bool? BoardIsLicensed { get => boardIsLicensed; private set { if (Set(ref boardIsLicensed, value)) Raise(nameof(BoardIsLicensed)); } }

    private bool? boardAntiClone;
    public bool? BoardAntiClone { get => boardAntiClone; private set { if (Set(ref boardAntiClone, value)) Raise(nameof(BoardAntiClone)); } }

    private void ApplyLicenseResult(LicenseDetails r)
    {
        CurrentLicense = r;
        LicenseState = r.State;
        LicenseStatusVisible = true;
        switch (r.State)
        {
            case LicenseState.Licensed:
                // The serial is used only when it is a real value. The placeholder "—" and "UNSET"
                // fall back to the UID, then to "device".
                var serial = SerialNumber is { Length: > 0 } s && s != "—" && s != "UNSET" ? s : r.UidHex ?? "device";
                LicenseStatusText = $"● Licensed · {serial}";
                LicenseStatusBrush = LicGreen;
                break;
            case LicenseState.Unlicensed:
                LicenseStatusText = "⚠ Unlicensed device";
                LicenseStatusBrush = LicAmber;
                break;
            case LicenseState.Unknown:
                LicenseStatusText = "license unavailable";
                LicenseStatusBrush = LicGray;
                break;
            default:
                LicenseStatusVisible = false;
                break;
        }
    }

    /// Verbs an unlicensed board still accepts. Everything else (the
    /// capture surface) is dropped controller-side.
    private static readonly string[] GateAllowedVerbs =
    {
        "ping", "version", "uid", "get-settings", "stream-off"
    };

    /// When set, SendCommand forwards every command here instead of
    /// writing it to the USB transport.
    public Action<byte[]>? RemoteCommandSink { get; set; }

    /// Queue a V3 text command for the device. Silent no-op when disconnected
    /// so callers don't need to repeat the null check.
    public void SendCommand(byte[] cmd)
    {
        // Licence gate: only the remote-safe verbs pass; every
        // capture/settings/recovery command is dropped controller-side too.
        if (LicenseGateBlocks && !AllowedWhenGated(cmd)) return;
        // The sink is read into a local once, so a concurrent reset to null cannot turn into a
        // null invoke. Commands go either to the remote sink or to USB, never to both.
        var sink = RemoteCommandSink;
        if (sink != null) { sink(cmd); return; }
        // With no transport, the null-conditional makes this a no-op. Write errors are swallowed.
        try { transport?.Write(cmd); } catch { /* surfaced elsewhere */ }
    }

    private static bool AllowedWhenGated(byte[] cmd)
    {
        int end = 0;
        while (end < cmd.Length && cmd[end] != ' ' && cmd[end] != '\n') end++;
        string verb = Encoding.ASCII.GetString(cmd, 0, end);
        // Matching is exact and case-sensitive, and a command that starts with a space gives an
        // empty verb, which is rejected.
        return Array.IndexOf(GateAllowedVerbs, verb) >= 0;
    }

    public event Action<DetectionFrame>? DetectionFrameReceived;
    public event Action<RawFrame>? RawFrameReceived;
    public event Action<string>? AsciiLineReceived;

    /// A view's commanded band (set-band) changed — used to keep the
    /// listen bandpass in step with the band the user dialled in.
    public event Action<int, int>? BandChanged;

    // Tagged frames carry the PC channel (1 = KS1, 2 = KS2).
    public event Action<byte, DetectionFrame>? TaggedDetectionFrameReceived;
    public event Action<byte, RawFrame>? TaggedRawFrameReceived;

    /// <summary>Knock-threshold ratio changed, from the settings panel,
    /// a remote command or a device echo; the command itself goes out via
    /// <see cref="V3Commands.SetThreshold"/>.</summary>
    public event Action<float>? KnockThresholdChanged;
    /// <summary>Per-tick knock ratio and peak ratio for KS1 (legacy
    /// DETECTION) and KS2 (tagged detection).</summary>
    public event Action<float, float>? TickRatio;
    public event Action<float, float>? TickRatioCh2;
    public event Action<float>? KnockThresholdChangedCh2;

    // --- per-channel param setters ----------------------------

    /// <summary>User changed the KS2 Knock Threshold in the settings panel or remote command.</summary>
    public void RequestSetThresholdCh2(float threshold)
    {
        // Outgoing thresholds are clamped to between 1 and 1000. Inbound echoes in
        // NotifyKs2ThresholdFromSettings clamp to between 0 and 1000.
        var normalized = Math.Clamp(threshold, 1.0f, 1000.0f);
        if (Math.Abs(KnockThresholdRatioCh2 - normalized) > 0.0001f)
        {
            KnockThresholdRatioCh2 = normalized;
            Channels.Ks2.KnockThreshold = normalized;
            KnockThresholdChangedCh2?.Invoke(normalized);
        }
        // The command goes out even when the value did not move, so sending the same value again
        // still reaches the board.
        SendCommand(V3Commands.SetChThreshold(2, normalized));
    }

    private void NotifyKs2ThresholdFromSettings(float threshold)
    {
        // This compares against the value before clamping, so an out-of-range echo is clamped and
        // raised each time it arrives.
        if (Math.Abs(KnockThresholdRatioCh2 - threshold) < 0.0001f) return;
        KnockThresholdRatioCh2 = Math.Clamp(threshold, 0.0f, 1000.0f);
        KnockThresholdChangedCh2?.Invoke(KnockThresholdRatioCh2);
    }

    /// <summary>KS2 on screen = a board is there to show it (attached USB or a
    /// remote watch) AND it is enabled. Gates the readout/spectrum cards and
    /// the Settings control; fires changes only when the value flips.</summary>
    private bool ks2Active;
    public bool Ks2Active
    {
        get => ks2Active;
        private set
        {
            if (Set(ref ks2Active, value))
            {
                Raise(nameof(Ks1Only));
                Raise(nameof(ListenCanSelectKs2));
                if (!value)
                {
                    // This runs only when KS2 changes from active to inactive, so readout, monitor
                    // and listen channel fall back to KS1 together.
                    Ks2Readout.Reset();            // don't let a stale KS2 Hz show
                    ResetAudioMonitorChannelToKs1(); // monitor on KS1 only
                    if (listenChannel == 2) ListenChannel = 1;
                }
            }
        }
    }

    private void RecomputeKs2Active() =>
        Ks2Active = (IsConnected || IsRemoteWatching) && Channels.Ks2.Enabled;

    /// <summary>No KS2 on screen — KS1 takes the full view-pane width.
    /// Inverse of <see cref="Ks2Active"/> for the single-channel layout.</summary>
    public bool Ks1Only => !ks2Active;

    /// <summary>Settings toggle for KS2. Reads the channel's mirrored enable
    /// state; a change goes to the board as a channel-enable command.</summary>
    public bool Ks2EnabledToggle
    {
        get => Channels.Ks2.Enabled;
        set { if (value != Channels.Ks2.Enabled) RequestSetChannelEnabled(2, value); }
    }

    private int audioMonitorChannel = 1;
    /// <summary>Channel routed to the headphone audio monitor on the
    /// device. 1 = KS1, 2 = KS2.</summary>
    public bool MonitorIsKs1 => audioMonitorChannel == 1;
    public bool MonitorIsKs2 => audioMonitorChannel == 2;

    /// <summary>
    /// User chose the device's headphone channel
    /// (<c>set-audio-channel 1|2</c>). Independent of the desktop listen
    /// channel.
    /// </summary>
    public void RequestSetAudioMonitorChannel(int channel)
    {
        int c = channel == 2 ? 2 : 1;
        // The normalizing happens before the gate check, and while gated the local state is
        // left unchanged.
        if (LicenseGateBlocks) return;
        if (audioMonitorChannel == c) return;
        audioMonitorChannel = c;
        Raise(nameof(MonitorIsKs1));
        Raise(nameof(MonitorIsKs2));
        SendCommand(V3Commands.SetAudioChannel(c));
    }

    private void ResetAudioMonitorChannelToKs1()
    {
        if (audioMonitorChannel == 1) return;
        audioMonitorChannel = 1;
        Raise(nameof(MonitorIsKs1));
        Raise(nameof(MonitorIsKs2));
    }

    /// <summary>
    /// User changed the spectrum dB floor in the Level view; store the
    /// new value. No wire command — the floor is a view-local concept
    /// the device does not know about.
    /// </summary>
    public void RequestSetDbFloor(double newFloor) => DbFloor = newFloor;

    /// <summary>Look up the latest spectrum magnitude at <paramref name="hz"/>.
    /// Returns null if no spectrum has arrived yet or the frequency is
    /// out of range for the active sample rate.</summary>
    public float? MagnitudeDbAt(float hz)
    {
        var mag = latestMag;
        if (mag is null) return null;
        var idx = SpectrumEngine.HzToBin(hz);
        if (idx < 0 || idx >= mag.Length) return null;
        return mag[idx];
    }

    public NavItem? SelectedNavItem
    {
        get => selectedNavItem;
        set
        {
            // The remote tab is never disposed on navigation because its connection must outlive
            // tab switches. Other content is disposed when it is replaced.
            if (ReferenceEquals(selectedNavItem, value)) return;
            // Dispose outgoing content — but never the shared RemoteViewModel
            // (it must survive tab switches).
            if (!ReferenceEquals(ActiveTabContent, remoteTab))
                (ActiveTabContent as IDisposable)?.Dispose();
            selectedNavItem = value;
            Raise();
            ActiveTabContent = value?.CreateContent(this);
        }
    }

    /// <summary>
    /// The ONE long-lived RemoteViewModel. Its connection lives with the
    /// view model, so switching tabs must never dispose it. Lazily created.
    /// </summary>
    private RemoteViewModel? remoteTab;
    public RemoteViewModel GetRemoteTab() => remoteTab ??= new RemoteViewModel(this);

    /// <summary>Show a specific view model in the content pane, disposing
    /// the previous one.</summary>
    public void ShowContent(object content)
    {
        if (!ReferenceEquals(ActiveTabContent, remoteTab))
            (ActiveTabContent as IDisposable)?.Dispose();
        ActiveTabContent = content;
    }

    private object? activeTabContent;
    public object? ActiveTabContent
    {
        get => activeTabContent;
        private set => Set(ref activeTabContent, value);
    }

    private ObservableCollection<NavItem> BuildNavItems() => new()
    {
        new("Connect", "⏻", _ => new PlaceholderViewModel("Connect")),
        new("Level", "◉", p => new LevelViewModel(p, false)),
        new("Spectrum", "≋", p => new SpectrumViewModel(p, false)),
        new("Waterfall", "▦", p => new WaterfallViewModel(p, false)),
        new("Scope", "∿", p => new ScopeViewModel(p)),
        new("Settings", "✱", p => new SettingsViewModel(p)),
        new("LogView", "≡", p => new RecordingsViewModel(p)),
        new("Firmware", "⇧", p => new FirmwareViewModel(p)),
        new("Remote", "⇆", p => p.GetRemoteTab()),
        new("Diagnostics", "◈", p => new DiagnosticsViewModel(p)),
    };

    private NavItem? selectedNavItem;

    // Connection panel state.
    private UsbDeviceEndpoint? selectedPort;
    private bool isConnected;
    private bool boardInRecoveryMode;
    private bool pendingRecovery;
    // Recovery-ready indicator poll: a bootloader board plugged in without a
    // serial session still lights the recovery indicator. Every 15 UI ticks
    // (~1.5 s), same enumeration the ⟳ button runs.
    private int recoveryScanTick;
    private const int RemoteStaleMs = 1500;
    private bool hasRemoteQuality;
    private int remoteQualityLevel;
    private DateTime lastRemoteFrameUtc;
    private bool remoteStalled;
    private string statusLine = "Disconnected.";
    private string deviceName = "Force Knock Detector";
    private string firmwareVersion = "—";
    private string serialNumber = "—";
    /// <summary>Hardware id from the device's `hw=` reply, or null when the
    /// device omitted or garbled it.</summary>
    public int? HwCompat { get; private set; }

    public ObservableCollection<UsbDeviceEndpoint> Ports { get; }

    public UsbDeviceEndpoint? SelectedPort
    {
        get => selectedPort;
        set
        {
            if (Set(ref selectedPort, value))
            {
                RaiseCommandStates();
            }
        }
    }

    /// <summary>True during any live capture session (USB or remote watch).
    /// Gates listening and recording.</summary>
    public bool IsLiveSession => IsConnected || IsRemoteWatching;

    // --- Remote link quality ---------------------------------------------
    // A single health figure + latency shown in the peer chip.

    public bool HasRemoteQuality {
        get => hasRemoteQuality;
        private set => Set(ref hasRemoteQuality, value);
    }

    /// <summary>Label for the link quality. Empty when no quality is shown.</summary>
    public string RemoteQualityLabel
    {
        get => remoteQualityLabel;
        private set => Set(ref remoteQualityLabel, value);
    }

    /// <summary>0 = offline, 1 = poor, 2 = ok, 3 = good.</summary>
    public int RemoteQualityLevel {
        get => remoteQualityLevel;
        private set => Set(ref remoteQualityLevel, value);
    }

    private Color remoteQualityColor = Color.FromRgb(0x91, 0xa0, 0xb7);

    public Color RemoteQualityColor
    {
        get => remoteQualityColor;
        private set { if (Set(ref remoteQualityColor, value)) Raise(nameof(RemoteQualityBrush)); }
    }

    /// A fresh solid brush of <see cref="RemoteQualityColor"/>.
    public IBrush RemoteQualityBrush => new SolidColorBrush(remoteQualityColor);

    /// <summary>Latency / throughput text for the link, or empty when
    /// unknown.</summary>
    public string RemoteLatencyText
    {
        get => remoteLatencyText;
        private set => Set(ref remoteLatencyText, value);
    }

    private string remoteQualityLabel = "";
    private string remoteLatencyText = "";

    public void SetRemoteQuality(bool has, string label, int level, Color color, string latency)
    {
        HasRemoteQuality = has;
        RemoteQualityLabel = label;
        RemoteQualityLevel = level;
        RemoteQualityColor = color;
        RemoteLatencyText = latency;
    }

    /// <summary>
    /// Enter remote watch once the owner's hello snapshot has arrived:
    /// every peer-controlled field (serial, fw, band, channels) lands
    /// together with the watching flag.
    /// </summary>
    public void StartRemoteWatch(RemoteHello snap)
    {
        // A watch over an open USB link would mix both boards' data;
        // Disconnect() cleans that up first.
        if (IsConnected) Disconnect();
        // Parser and snapshot state are cleared before the flag is set, so the first remote frame
        // starts from clean sequence tracking.
        parser.Reset();
        ResetSnapshot();
        Readout.Reset();
        Ks2Readout.Reset();
        DeviceName = string.IsNullOrWhiteSpace(snap.Name) ? "Force Knock Detector" : snap.Name;
        FirmwareVersion = string.IsNullOrWhiteSpace(snap.Fw) ? "—" : snap.Fw;
        SerialNumber = string.IsNullOrWhiteSpace(snap.Serial) ? "—" : snap.Serial;
        Channels.Ks2.Enabled = snap.Ks2;
        // A band is applied only when it is valid, meaning low is greater than 0 and high is
        // greater than low. Thresholds are applied only when positive, so zero means absent.
        if (snap.BandLow > 0 && snap.BandHigh > snap.BandLow)
        {
            BandLowHz = snap.BandLow;
            BandHighHz = snap.BandHigh;
            BandChanged?.Invoke(BandLowHz, BandHighHz);
        }
        if (snap.Thr1 > 0f)
        {
            KnockThresholdRatio = snap.Thr1;
            KnockThresholdChanged?.Invoke(snap.Thr1);
        }
        if (snap.Thr2 > 0f)
        {
            KnockThresholdRatioCh2 = snap.Thr2;
            KnockThresholdChangedCh2?.Invoke(snap.Thr2);
        }
        // The stale timer is started here so a new watch is not marked stalled right away.
        lastRemoteFrameUtc = DateTime.UtcNow;
        remoteStalled = false;
        ConnectedAtUtc = DateTime.UtcNow;
        IsRemoteWatching = true;
        StatusLine = "Watching " + SerialNumber + " live (remote).";
    }

    /// <summary>
    /// Re-apply a fresh hello WHILE watching: settings changed on the owner
    /// since the watch began, so this watcher's display follows the board
    /// instead of a stale connect-time snapshot. Band updates fire
    /// BandChanged, thresholds fire the changed events, the channel enable
    /// drives KS2 availability.
    /// </summary>
    public void UpdateRemoteWatchSnapshot(RemoteHello snap)
    {
        if (!IsRemoteWatching) return;
        if (!string.IsNullOrWhiteSpace(snap.Name)) DeviceName = snap.Name;
        if (!string.IsNullOrWhiteSpace(snap.Fw)) FirmwareVersion = snap.Fw;
        if (!string.IsNullOrWhiteSpace(snap.Serial)) SerialNumber = snap.Serial;
        Channels.Ks2.Enabled = snap.Ks2;
        if (snap.BandLow > 0 && snap.BandHigh > snap.BandLow)
        {
            BandLowHz = snap.BandLow;
            BandHighHz = snap.BandHigh;
            BandChanged?.Invoke(BandLowHz, BandHighHz);
        }
        if (snap.Thr1 > 0f)
        {
            KnockThresholdRatio = snap.Thr1;
            KnockThresholdChanged?.Invoke(snap.Thr1);
        }
        if (snap.Thr2 > 0f)
        {
            KnockThresholdRatioCh2 = snap.Thr2;
            KnockThresholdChangedCh2?.Invoke(snap.Thr2);
        }
        RecomputeKs2Active();
    }

    /// <summary>
    /// Tiny verb-protocol command from the remote peer, mirroring what
    /// the device already understands: `set-threshold <n>`, `set-band <lo>
    /// <hi>`, etc. Unknown or malformed commands are ignored.
    /// </summary>
    public void ApplyRemoteCommand(string cmd)
    {
        var line = (cmd ?? "").Trim();
        if (line.Length == 0) return;
        // Licence gate: gated remotes may not push setting
        // changes over the wire.
        if (LicenseGateBlocks) return;
        var parts = line.Split(' ');
        var inv = CultureInfo.InvariantCulture;
        // Argument parsing is strict, and a command that fails a when-guard falls to default with
        // no status change.
        switch (parts[0])
        {
            case "set-threshold" when parts.Length >= 2 && float.TryParse(parts[1], NumberStyles.Float, inv, out var t):
                RequestSetThreshold(t);
                break;

            case "set-ch-threshold" when parts.Length >= 3 && parts[1] == "2" &&
                                         float.TryParse(parts[2], NumberStyles.Float, inv, out var t2):
                RequestSetThresholdCh2(t2);
                break;

            case "set-band" when parts.Length >= 3 && int.TryParse(parts[1], out var lo) && int.TryParse(parts[2], out var hi):
                RequestSetBand(lo, hi);
                break;

            case "set-channel-enabled" when parts.Length >= 3 &&
                                            int.TryParse(parts[1], out var ch):
                RequestSetChannelEnabled(ch, parts[2] == "1");
                break;

            case "set-audio-channel" when parts.Length >= 2:
                RequestSetAudioMonitorChannel(parts[1] == "2" ? 2 : 1);
                break;

            case "save-settings":
                // Remote-initiated write to the board's flash — the verb
                // itself states the intent, so no user prompt.
                SendCommand(V3Commands.SaveSettings());
                break;

            default:
                return; // unknown to this protocol revision — silence, not garbage
        }
        StatusLine = DescribeRemoteCommand(line);
    }

    /// <summary>
    /// Human label for an incoming controller command, shown in the status
    /// line.
    /// </summary>
    private static string DescribeRemoteCommand(string cmd)
    {
        static string Num(string s)
        {
            if (!float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v)) return s;
            return v == MathF.Truncate(v)
                ? ((long)v).ToString()
                : v.ToString("0.#", CultureInfo.InvariantCulture);
        }

        var parts = cmd.Split(' ');
        return parts[0] switch
        {
            "set-threshold" => "Controller set threshold → " + (parts.Length > 1 ? Num(parts[1]) : "?"),
            "set-ch-threshold" => "Controller set KS2 threshold → " + (parts.Length > 2 ? Num(parts[2]) : "?"),
            "set-band" => "Controller set band → " + (parts.Length > 2 ? parts[1] + "–" + parts[2] : "?") + " Hz",
            "set-channel-enabled" => parts.Length > 2 && parts[2] == "1" ? "Controller enabled KS2" : "Controller disabled KS2",
            "set-audio-channel" => "Controller set headphone → " + (parts.Length > 1 && parts[1] == "2" ? "KS2" : "KS1"),
            "save-settings" => "Controller saved settings to your board",
            _ => "Controller changed a setting"
        };
    }

    // View-navigation family shared with the peer (level ↔ spectrum ↔
    // waterfall ↔ scope). Settings/Log/Firmware/Diagnostics/Remote/Connect
    // stay local.
    private static readonly string[] SyncViews = { "Level", "Spectrum", "Waterfall", "Scope" };

    /// <summary>Canonical lowercase name of the data view currently shown,
    /// or null when it is not one of the shared views.</summary>
    public string? CurrentDataView()
    {
        string? title = SelectedNavItem?.Title;
        if (title == null || Array.IndexOf(SyncViews, title) < 0) return null;
        return title.ToLowerInvariant();
    }

    /// <summary>
    /// Peer switched the shared data view: mirror it locally (silent when
    /// already shown).
    /// </summary>
    public void ApplyPeerView(string canonical)
    {
        var item = NavItemForView(canonical);
        if (item is null || ReferenceEquals(SelectedNavItem, item)) return;
        string actor = IsRemoteWatching ? "User" : "Controller";
        SelectedNavItem = item;
        StatusLine = actor + " switched to → " + item.Title;
    }

    /// <summary>Navigate to a shared view — no status line.</summary>
    public void NavigateToView(string canonical)
    {
        var item = NavItemForView(canonical);
        if (item is not null && !ReferenceEquals(SelectedNavItem, item))
            SelectedNavItem = item;
    }

    private NavItem? NavItemForView(string canonical)
    {
        var title = canonical switch { "level" => "Level", "spectrum" => "Spectrum", "waterfall" => "Waterfall", "scope" => "Scope", _ => "" };
        return title.Length == 0 ? null : NavItems.FirstOrDefault(n => n.Title == title);
    }

    /// <summary>One remote data datagram → the normal parser, so the
    /// ordinary event cascade runs unchanged. Ignored unless watching.</summary>
    public void FeedRemoteBytes(byte[] data)
    {
        // The receive time is updated for every datagram, which is what the stale gate in PumpUi
        // measures.
        if (!IsRemoteWatching) return;
        lastRemoteFrameUtc = DateTime.UtcNow;
        parser.Consume(data);
    }

    /// <summary>
    /// The remote link ended. A watcher drops back to idle; the reason
    /// (if any) lands in the status line.
    /// </summary>
    public void StopRemoteWatch(string? reason)
    {
        if (!IsRemoteWatching)
        {
            // Nothing live: only surface a reason when there is one.
            if (!string.IsNullOrEmpty(reason)) StatusLine = reason;
            return;
        }
        // The watch flag is cleared before the parser reset, so datagrams arriving late are
        // dropped by FeedRemoteBytes.
        IsRemoteWatching = false;
        parser.Reset();
        DeviceName = "—";
        FirmwareVersion = "—";
        SerialNumber = "—";
        ConnectedAtUtc = null;
        ResetSnapshot();
        Readout.Reset();
        Ks2Readout.Reset();
        RecomputeKs2Active();
        StatusLine = string.IsNullOrEmpty(reason) ? "Remote session ended." : reason;
    }

    public MainWindowViewModel()
    {
        Ports = new ObservableCollection<UsbDeviceEndpoint>();
        Readout = new ReadoutViewModel(Color.FromRgb(0x38, 0xbd, 0xf8));
        Ks2Readout = new ReadoutViewModel(Color.FromRgb(0xfb, 0x92, 0x3c));
        StatusBar = new StatusBarViewModel();
        NavItems = BuildNavItems();

        RefreshCommand = new RelayCommand(_ => Refresh(), _ => IsDisconnected);
        ConnectCommand = new RelayCommand(_ => Connect(), _ => IsDisconnected && SelectedPort is not null);
        DisconnectCommand = new RelayCommand(_ => Disconnect(), _ => IsConnected);
        ShowLicenseDetailsCommand = new RelayCommand(_ => ShowLicenseDetails());
        RecordCommand = new RelayCommand(_ => ToggleRecord(),
            _ => IsRecording || IsLiveSession);
        RecoverBoardCommand = new RelayCommand(_ => StartRecovery(), _ => IsDisconnected && BoardInRecoveryMode);

        ListenChannelCommand = new RelayCommand(_ => CycleListenChannel());

        parser.DetectionFrameReceived += OnParserDetectionFrame;
        parser.RawFrameReceived += OnParserRawFrame;
        parser.AsciiLineReceived += OnParserAsciiLine;
        parser.TaggedDetectionFrameReceived += OnParserTaggedDetectionFrame;
        parser.TaggedRawFrameReceived += OnParserTaggedRawFrame;

        uiTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(UiTickMs) };
        uiTimer.Tick += (_, _) => PumpUi();
        uiTimer.Start();

        // Default selection: the Level view.
        SelectedNavItem = NavItems[1];

        // Initial port scan so the combo isn't empty for Connect-time users.
        // The parser / reader thread is not started by a scan.
        Refresh();
    }

    public void Dispose()
    {
        uiTimer.Stop();
        StopRecording();
        if (listenOnDevice) listenOnDevice = false;
        liveAudio?.Dispose();
        liveAudio = null;
        if (!ReferenceEquals(ActiveTabContent, remoteTab)) (ActiveTabContent as IDisposable)?.Dispose();
        remoteTab?.Dispose();
        Disconnect();
    }

    // --- Connection / refresh ---------------------------------------------

    private void Refresh()
    {
        var prior = SelectedPort;
        Ports.Clear();
        foreach (var p in UsbDeviceDiscovery.Scan()) Ports.Add(p);

        // A bootloader port means the board is in recovery mode.
        if (!IsConnected) BoardInRecoveryMode = Ports.Any(p => p.IsBootloader);

        if (Ports.Count == 0)
        {
            StatusLine = "No board detected.";
            SelectedPort = null;
            return;
        }

        // Prefer whatever was selected before, else first runtime port,
        // else first port of any kind.
        var previous = prior is not null ? Ports.FirstOrDefault(p => p.PortName == prior.PortName) : null;
        SelectedPort = previous
            ?? Ports.FirstOrDefault(p => p.IsRuntime)
            ?? Ports.First();
        StatusLine = $"{Ports.Count} device(s) found.";
    }

    private void StartRecovery()
    {
        // Arm the Firmware view's recovery flow and navigate there;
        // FirmwareViewModel consumes the flag.
        pendingRecovery = true;
        var firmware = NavItems.FirstOrDefault(n => n.Title == "Firmware");
        if (firmware is not null) SelectedNavItem = firmware;
    }

    /// <summary>True once per navigation, when StartRecovery armed the
    /// recovery flow — consumed by FirmwareViewModel.</summary>
    public bool ConsumePendingRecovery()
    {
        bool pending = pendingRecovery;
        pendingRecovery = false;
        return pending;
    }

    private void Connect()
    {
        if (SelectedPort is null) return;

        // Bootloader port: nothing to attach a runtime session to, so
        // route to the recovery flow instead.
        if (SelectedPort.IsBootloader)
        {
            StatusLine = "This board is in recovery mode — opening the recovery flow…";
            BoardInRecoveryMode = true;
            StartRecovery();
            return;
        }

        try
        {
            transport = new UsbCdcTransport(SelectedPort.PortName);
            transport.Open();
        }
        catch (Exception ex)
        {
            StatusLine = $"Could not open {SelectedPort.PortName}: {ex.Message}";
            transport?.Dispose();
            transport = null;
            return;
        }

        StatusLine = $"Opened {SelectedPort.PortName}. Verifying device…";

        // This write and read are synchronous on the caller's thread, and the reader thread has
        // not started yet, so nothing else is consuming bytes. It can block for up to
        // VersionSniffWindowMs.
        var versionReply = TryVersionSniff(transport);
        if (versionReply is null)
        {
            StatusLine = "No reply within 1s. Not a Force Knock Detector.";
            transport.Dispose();
            transport = null;
            return;
        }

        if (!DeviceIdentity.TryParse(versionReply, out var identity) || !identity.IsForcePelvaVioor)
        {
            StatusLine = $"Device replied `{versionReply}` — not a Force Knock Detector.";
            transport.Dispose();
            transport = null;
            return;
        }

        DeviceName = identity.Name;
        FirmwareVersion = identity.FwVersion;
        SerialNumber = identity.Serial;

        // Licence + board-state read-back before the stream opens.
        var licenseReply = SendAndReadValue(transport, V3Commands.License(), "license=", 1500);
        var uidReply = SendAndReadValue(transport, V3Commands.Uid(), "uid=", 800);
        // Evaluate takes whatever came back, which may be null on timeout. An Unknown result
        // leaves LicenseGateBlocks false, so the gate fails open.
        ApplyLicenseResult(LicenseCheck.Evaluate(licenseReply, uidReply));

        BoardIsLicensed =
            SendAndReadValue(transport, V3Commands.IsLicensed(), "is-licensed=", 500) switch
            {
                "1" => true,
                "0" => false,
                _ => null,
            };
        BoardAntiClone =
            SendAndReadValue(transport, V3Commands.Anticlone(), "anticlone=", 500) switch
            {
                "1" => true,
                "0" => false,
                _ => null,
            };
        // V3: hw=<int> is a DECIMAL byte ("12"), unlike v2's "0x0C". Also
        // accept a "0x" prefix in case a future firmware reverts to v2 style.
        HwCompat = ParseHwCompat(
            SendAndReadValue(transport, V3Commands.Hwid(), "hw=", 500) ?? "");

        ResetSnapshot();
        Readout.Reset();
        StatusBar.Reset();
        ConnectedAtUtc = DateTime.UtcNow;
        // IsConnected is set before the reader starts and before the first command goes out, so
        // anything that reacts to the flag change already sees a connected session.
        IsConnected = true;

        readerCts = new CancellationTokenSource();
        readerThread = new Thread(() => ReaderLoop(readerCts.Token)) { IsBackground = true, Name = "v3-cdc-reader" };
        readerThread.Start();

        // An unlicensed board gets no stream-on or band push. get-settings below still goes out
        // because it is one of the gate-allowed verbs.
        if (!LicenseGateBlocks)
        {
            // A board that cannot take stream-on is gone: its port is released without
            // Disconnect's stream-off write (as in ReaderLoop) and the half-opened session is
            // torn down.
            try { transport.Write(V3Commands.StreamOn()); }
            catch { transport.Dispose(); transport = null; Disconnect(); return; }
            // Push the CURRENT band (defaults 5/8 kHz, or whatever the user
            // dialled in).
            try { transport.Write(V3Commands.SetBand(BandLowHz, BandHighHz)); }
            catch { }
        }

        // Authoritative board settings — the echoes update Channels.
        try { transport.Write(V3Commands.GetSettings()); }
        catch { }

        StatusLine = LicenseGateBlocks
            ? $"Connected to {SelectedPort.PortName} — UNLICENSED (features locked)."
            : $"Streaming from {SelectedPort.PortName}.";
    }

    private void Disconnect()
    {
        // The field is cleared before the reader is stopped, so the reader loop sees null on its
        // next pass and exits even if cancellation is slow.
        var t = transport;
        transport = null;
        // stream-off goes out before the reader is cancelled and the port disposed. Once the
        // transport is disposed the write would have nowhere to go.
        if (t != null) { try { t.Write(V3Commands.StreamOff()); } catch { } }

        readerCts?.Cancel();
        // The join waits at most 500 ms. If the reader is still inside a blocking Read, the
        // transport is disposed under it and the thread ends through the read exception.
        try { readerThread?.Join(500); } catch { }
        readerCts?.Dispose();
        readerCts = null;
        readerThread = null;
        t?.Dispose();

        IsConnected = false;
        DeviceName = "—";
        FirmwareVersion = "—";
        SerialNumber = "—";
        ConnectedAtUtc = null;
        CurrentLicense = LicenseDetails.Unknown();
        LicenseState = LicenseState.NotRead;
        LicenseStatusVisible = false;
        BoardIsLicensed = null;
        BoardAntiClone = null;
        HwCompat = null;
        StatusLine = "Disconnected.";
        Readout.Reset();
        Ks2Readout.Reset();
        StatusBar.Reset();
        if (listenOnDevice) { listenOnDevice = false; Raise(nameof(ListenOnDevice)); Raise(nameof(ListenIconBrush)); }
        liveAudio?.Disarm();
        liveAudio?.Stop();
        ClearKs2RawConsumers();
        RecomputeKs2Active();
    }

    // --- Firmware-update hand-off ------------------------------------------

    /// <summary>
    /// Sends the board into its bootloader and gives up the exclusive USB-CDC
    /// handle so the firmware updater can talk to it. Returns the released
    /// port name, or null if there was nothing to release.
    /// </summary>
    public string? SuspendForFirmwareUpdate()
    {
        // This follows the same order as Disconnect: clear the field, write, stop the reader, then
        // dispose. Here the write is the bootloader verb rather than stream-off.
        var t = transport;
        string? portName = t?.PortName;
        transport = null;
        if (t != null)
        {
            try { t.Write(V3Commands.Encode("bootloader")); } catch { }
            // Give the device a moment to flush before the port closes.
            Thread.Sleep(80);
        }

        readerCts?.Cancel();
        try { readerThread?.Join(500); } catch { }
        readerCts?.Dispose();
        readerCts = null;
        readerThread = null;
        // Disposing the transport releases the exclusive handle, so the updater can open the same
        // port by the returned name.
        t?.Dispose();

        IsConnected = false;
        ConnectedAtUtc = null;
        LicenseState = LicenseState.NotRead;
        LicenseStatusVisible = false;
        StatusLine = "Entering firmware update mode…";
        // Release the PC audio too.
        if (listenOnDevice) { listenOnDevice = false; Raise(nameof(ListenOnDevice)); Raise(nameof(ListenIconBrush)); }
        liveAudio?.Disarm();
        liveAudio?.Stop();
        ClearKs2RawConsumers();
        Readout.Reset();
        Ks2Readout.Reset();
        StatusBar.Reset();
        RecomputeKs2Active();
        return portName;
    }

    /// <summary>Hand a just-flashed port straight to Connect instead of
    /// making the user re-find it in the dropdown.</summary>
    public void ConnectToPort(UsbDeviceEndpoint endpoint)
    {
        SelectedPort = endpoint;
        Connect();
    }

    /// <summary>Re-enumerate ports without tearing the UI down, used after a
    /// firmware update's re-plug settles.</summary>
    public void RefreshPorts() => Refresh();

    // --- Remote stream sink -------------------------------------------------

    /// <summary>
    /// Off-UI-thread mirror of every CDC read (buffer, byte count), invoked
    /// by the reader loop after the bytes were parsed.
    /// </summary>
    public Action<byte[], int>? RawStreamSink { get; set; }

    // --- Remote watch ------------------------------------------------------

    /// <summary>True while driving the UI from a remote peer's stream instead
    /// of our own board.</summary>
    private bool isRemoteWatching;

    public bool IsRemoteWatching
    {
        get => isRemoteWatching;
        private set
        {
            if (Set(ref isRemoteWatching, value))
            {
                Raise(nameof(IsLiveSession));
                Raise(nameof(ListenCanToggle));
                Raise(nameof(ListenTooltip));
                Raise(nameof(ConnectionPill));
                RecomputeKs2Active();
            }
        }
    }

    public ICommand RefreshCommand { get; }
    public ICommand ConnectCommand { get; }
    public ICommand RecoverBoardCommand { get; }
    public ICommand DisconnectCommand { get; }
    public ICommand ShowLicenseDetailsCommand { get; }
    public ICommand RecordCommand { get; }

    public bool IsConnected
    {
        get => isConnected;
        private set
        {
            if (Set(ref isConnected, value))
            {
                Raise(nameof(IsDisconnected));
                Raise(nameof(IsLiveSession));
                Raise(nameof(ListenCanToggle));
                Raise(nameof(ListenTooltip));
                Raise(nameof(ConnectionPill));
                Raise(nameof(IndicatorBrush));
                RaiseCommandStates();
            }
        }
    }

    public bool IsDisconnected => !IsConnected;

    // True while an attached board is in the bootloader, i.e.
    // recovery mode.
    public bool BoardInRecoveryMode
    {
        get => boardInRecoveryMode;
        private set
        {
            if (Set(ref boardInRecoveryMode, value)) RaiseCommandStates();
        }
    }

    public string StatusLine
    {
        get => statusLine;
        private set { if (Set(ref statusLine, value)) Raise(nameof(ConnectionPill)); }
    }

    /// <summary>Set the status line from any sub-viewmodel.</summary>
    public void SetStatus(string s) => StatusLine = s;

    public string DeviceName
    {
        get => deviceName;
        private set { if (Set(ref deviceName, value)) Raise(nameof(ConnectionPill)); }
    }

    public string FirmwareVersion
    {
        get => firmwareVersion;
        private set { if (Set(ref firmwareVersion, value)) Raise(nameof(ConnectionPill)); }
    }

    public string SerialNumber
    {
        get => serialNumber;
        private set => Set(ref serialNumber, value);
    }

    /// <summary>One-line description of the currently open port:
    /// port · name fw, or "not connected".</summary>
    public string ConnectionPill => IsConnected
        ? $"{transport?.PortName ?? "—"}   ·   {DeviceName}  {FirmwareVersion}"
        : "not connected";

    /// <summary>Brush for the shell's connection dot: bright green when a
    /// board is open, muted when not.</summary>
    public IBrush IndicatorBrush => IsConnected
        ? new SolidColorBrush(Color.FromRgb(0x5d, 0xca, 0xa5))   // green-400
        : new SolidColorBrush(Color.FromRgb(0x52, 0x59, 0x64));  // muted

    /// <summary>Parse the device's `hw=` value into a number. v3 is DECIMAL
    /// ("hw=12"), unlike v2's hex ("hw=0x0C"). A "0x" prefix is still
    /// accepted. Anything else gives null.</summary>
    private static int? ParseHwCompat(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        // Only the part before a ';' or ',' is the number.
        string t = raw.Split(';', ',')[0].Trim();
        if (t.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            return int.TryParse(t.AsSpan(2), NumberStyles.HexNumber,
                CultureInfo.InvariantCulture, out var hex) ? hex : (int?)null;
        // With no "0x" prefix, the value parses as decimal in the current culture. For example,
        // "0C" gives null.
        return int.TryParse(t, out var v) ? v : (int?)null;
    }

    /// <summary>Write a one-command frame, then read CDC for up to
    /// <paramref name="windowMs"/> ms until a <c>line\n</c> matches the given
    /// prefix. Returns the remainder of that line (after the prefix, trimmed),
    /// or null on timeout / write or read failure.
    /// </summary>
    private static string? SendAndReadValue(UsbCdcTransport t, byte[] command, string prefix, int windowMs)
    {
        // A failed write returns null straight away rather than waiting out the window.
        try { t.Write(command); } catch { return null; }
        var deadline = DateTime.UtcNow.AddMilliseconds(windowMs);
        var buf = new byte[1024];
        var lineBuf = new StringBuilder();
        // Lines that don't match the prefix are discarded, and so is any other traffic that
        // arrives during the window.
        while (DateTime.UtcNow < deadline)
        {
            int n;
            try { n = t.Read(buf, readTimeoutMs: 50); }
            catch { return null; }
            for (int i = 0; i < n; i++)
            {
                byte b = buf[i];
                if (b == '\n') // 0x0A = LF, V3 ASCII terminator
                {
                    var line = lineBuf.ToString().TrimEnd('\r');
                    lineBuf.Clear();
                    if (line.StartsWith(prefix, StringComparison.Ordinal))
                        return line[prefix.Length..].Trim();
                    // Unmatched line — ignore, keep scanning for ours.
                }
                else if (b >= 0x20 && b < 0x7F) lineBuf.Append((char)b);
            }
        }
        return null;
    }

    /// <summary>
    /// Issue <c>version\n</c> once and read CDC for up to
    /// <see cref="VersionSniffWindowMs"/>. Returns the first non-empty
    /// printable-ASCII line that lands within the window, else null; the
    /// caller runs the strict identity check.
    /// </summary>
    private static string? TryVersionSniff(UsbCdcTransport t)
    {
        // As in SendAndReadValue, a failed write or read (e.g. the board unplugged) returns null,
        // so Connect closes the port it has opened.
        try { t.Write(V3Commands.Version()); } catch { return null; }
        var deadline = DateTime.UtcNow.AddMilliseconds(VersionSniffWindowMs);
        var buf = new byte[1024];
        var lineBuf = new StringBuilder();
        while (DateTime.UtcNow < deadline)
        {
            int n;
            try { n = t.Read(buf, readTimeoutMs: 50); }
            catch { return null; }
            for (var i = 0; i < n; i++)
            {
                var b = buf[i];
                if (b == '\n') // 0x0A = LF, V3 ASCII terminator
                {
                    var line = lineBuf.ToString().TrimEnd('\r');
                    // Empty lines, such as a bare CRLF, are skipped, and the first non-empty line
                    // is returned whatever its content. Identity checking is left to
                    // DeviceIdentity.TryParse.
                    if (line.Length > 0) return line;
                    lineBuf.Clear();
                }
                else if (b is >= 0x20 and < 0x7F)
                {
                    lineBuf.Append((char)b);
                }
            }
        }

        return null;
    }

    private void ReaderLoop(CancellationToken ct)
    {
        var buf = new byte[ReadChunkSize];
        // The loop re-reads the transport field each pass, so Disconnect or
        // SuspendForFirmwareUpdate setting it to null also ends the loop, even before the token is
        // checked.
        while (transport is { } t && !ct.IsCancellationRequested)
        {
            int n;
            // Any read failure (e.g. the board unplugged) ends the reader thread and, unless the
            // session already moved on, disconnects it; a new session needs a fresh Connect. The
            // dead port is released first, as Disconnect's stream-off write to it would never drain
            // and its Dispose would then wait for it forever.
            try { n = t.Read(buf, readTimeoutMs: 50); }
            catch
            {
                Dispatcher.UIThread.Post(() => { if (ReferenceEquals(transport, t)) { transport = null; t.Dispose(); Disconnect(); } });
                break;
            }
            if (n > 0)
            {
                // Parsing happens before the sink sees the bytes, so parser events for this chunk
                // have already fired by the time the sink runs.
                parser.Consume(buf.AsSpan(0, n));
                // The sink gets the shared read buffer and a byte count, and the next Read
                // overwrites that buffer. A sink that keeps the data must copy the first n bytes
                // before it returns.
                RawStreamSink?.Invoke(buf, n);
            }
        }
    }

    // --- Parser event handlers (parser thread) ----------------------------

    private void OnParserDetectionFrame(DetectionFrame f)
    {
        // Keep the global sample-rate constant in lock-step with the board
        // (spectrum / waterfall / listening filter read it).
        SpectrumEngine.SetSampleRate(f.SampleRateHz);

        // One lock covers the sequence check and the snapshot update, so PumpUi never sees a gap
        // count that disagrees with latestDetection.
        lock (snapshotLock)
        {
            // sequence + 1 == next, mod 2^16 → no gap. Anything else is a
            // dropped DETECTION line or a stream restart.
            if (lastSequence is { } prev)
            {
                // The device sequence is 16-bit, so the expected next value wraps: after 65535 the
                // next frame must be 0. Masking with 0xFFFF keeps that wrap from being counted as
                // a gap.
                var expected = (prev + 1) & 0xFFFF;
                if (f.Sequence != expected)
                {
                    // A sequence of 0 or 1 after a previous value of at least 2 is read as the
                    // board restarting its stream, not as lost frames. For example, prev 500 then
                    // 1 is a restart, but prev 1 then 0 is a gap.
                    if (f.Sequence <= 1 && prev >= 2)
                    {
                        // Stream restart — wipe the audio buffer so a stale
                        // tail isn't spliced onto a fresh segment.
                        streamRestarts++;
                        // The audio buffer is cleared while snapshotLock is held, so a
                        // LiveAudioPlayer callback that took the same lock would deadlock here.
                        liveAudio?.ClearBuffer();
                    }
                    else
                    {
                        seqGaps++;
                    }
                }
            }
            lastSequence = f.Sequence;
            latestDetection = f;
            LatestPeakFreqHz = f.PeakFreqHz;
        }

        // Board-level truth → the KS1 channel mirror.
        Channels.ApplyStats(1, f.Ratio, f.PeakRatio, f.PeakDb, f.PeakFreqHz,
            f.VppAdc, f.ClippingCount, f.EventCount, f.KnockFlag);

        recorder?.OnKs1Stats(f);    // Ch1 stats → recorder (no-op when not recording)

        DetectionFrameReceived?.Invoke(f);
    }

    // --- KS2 tagged path (0x06 / 0x07 class; v2 2ch) -----------------------
    // Wire channel_id → PC channel: CH1 = 0, CH2 = 1.

    private static byte WireToPcChannel(byte wireChannelId) => (byte)(wireChannelId + 1);

    private void OnParserTaggedDetectionFrame(byte wireChannelId, DetectionFrame f)
    {
        var pcCh = WireToPcChannel(wireChannelId);
        SpectrumEngine.SetSampleRate(f.SampleRateHz);
        Channels.ApplyStats(pcCh, f.Ratio, f.PeakRatio, f.PeakDb, f.PeakFreqHz,
            f.VppAdc, f.ClippingCount, f.EventCount, f.KnockFlag);
        TaggedDetectionFrameReceived?.Invoke(pcCh, f);
    }

    private void OnParserTaggedRawFrame(byte wireChannelId, RawFrame f)
    {
        var pcCh = WireToPcChannel(wireChannelId);
        TaggedRawFrameReceived?.Invoke(pcCh, f);
        recorder?.OnKs2Raw(f.Samples, f.TimestampMs);   // Ch2 raw frame → recorder
        // Sample rate read per frame so a retune is picked up immediately.
        int sr = (int)Math.Round(SpectrumEngine.CurrentSampleRateHz);
        liveAudio?.PushKs2(f.Samples, sr, f.Sequence, f.TimestampMs);
    }

    private void OnParserRawFrame(RawFrame f)
    {
        // Spectrum engine runs here on the parser thread so its FFT cost
        // doesn't compete with the UI thread. Only 1024-sample frames feed
        // the peak readout/spectrum; any other length is ignored by the
        // peak math rather than corrupting the 1024-pt engine input.
        if (f.Samples.Length == SpectrumEngine.FftSize)
        {
            var mag = spectrumEngine.Process(f.Samples);

            // Brute-force 1024-pt peak (bin 0 excluded as DC). Latch the
            // frequency and the magnitude in dB at that bin for the Level
            // view's secondary readout and dB floor.
            var topBin = 1;
            for (var i = 2; i < mag.Length; i++)
                if (mag[i] > mag[topBin]) topBin = i;
            LatestTopFreqHz = (float)SpectrumEngine.BinToHz(topBin);
            LatestTopMagDb = mag[topBin];

            // Stash the magnitudes so PumpUi can resolve the view-cursor
            // hover via MagnitudeDbAt(hz).
            latestMag = mag;               // reference swap; UI thread snapshots once per tick

            recorder?.OnKs1Spectrum(mag, f.TimestampMs);   // Ch1 FFT mag → recorder (no-op when not recording)
            recorder?.OnKs1Raw(f.Samples, f.TimestampMs);  // Ch1 RAW samples → recorder (no-op when not recording)
        }

        // The rate is read per frame, so the player follows a sample-rate change carried by a
        // DETECTION frame.
        int outRate = (int)Math.Round(SpectrumEngine.CurrentSampleRateHz);
        liveAudio?.PushKs1(f.Samples, outRate, f.Sequence, f.TimestampMs);  // RAW stream → listener

        RawFrameReceived?.Invoke(f);
    }

    private void OnParserAsciiLine(string line)
    {
        // Mirror every known settings echo into the channel registry.
        Channels.ApplySettingsLine(line);

        AsciiLineReceived?.Invoke(line);

        Dispatcher.UIThread.Post(() =>
        {
            // A watcher's StatusLine is owned by the remote session —
            // device echo noise never belongs there.
            if (!IsRemoteWatching)
                StatusLine = $"[firmware] {line}";
            // The KS2 threshold is read from Channels after ApplySettingsLine has already applied
            // this line on the parser thread; the KS1 one the same way.
            if (line.StartsWith("ch1.knock_threshold", StringComparison.Ordinal))
                NotifyKnockThresholdFromSettings(Channels.Ks1.KnockThreshold);
            else if (line.StartsWith("ch2.knock_threshold", StringComparison.Ordinal))
                NotifyKs2ThresholdFromSettings(Channels.Ks2.KnockThreshold);
            else if (line.StartsWith("ch2.enabled", StringComparison.Ordinal))
            {
                Raise(nameof(Ks2EnabledToggle));
                RecomputeKs2Active();
            }
        });
    }

    private void PumpUi()
    {
        // Re-probe for a bootloader board while unconnected. Throttled to
        // every 15th tick (~1.5 s) rather than enumerating every 100 ms.
        if (IsConnected)
            BoardInRecoveryMode = false;
        else if (++recoveryScanTick >= 15)
        {
            recoveryScanTick = 0;
            bool bootloaderAttached = UsbDeviceDiscovery.Scan().Any(e => e.IsBootloader);
            if (bootloaderAttached != BoardInRecoveryMode) BoardInRecoveryMode = bootloaderAttached;
        }
        // Recording indicator — elapsed MM:SS and written KB.
        {
            var rec = recorder;
            if (rec != null)
            {
                var ms = rec.ElapsedMs;
                // Elapsed ms becomes MM:SS and bytes become KB. For example, 125000 ms and 3072
                // bytes show as "02:05 · 3 KB".
                RecStatusText = $"● REC {ms / 60000:D2}:{ms / 1000 % 60:D2} · {rec.BytesWritten / 1024:N0} KB";
            }
        }

        DetectionFrame? d;
        long gaps;
        // Only the reference and the counter are copied under the lock. All rendering below runs
        // without holding it.
        lock (snapshotLock)
        {
            d = latestDetection;
            gaps = seqGaps;
            // Latched peak freq + brute-force top freq persist deliberately.
            // Reset is the Disconnect path.
        }

        // Ratio and peak ratio from the LATEST frame.
        var ratio = d?.Ratio ?? 0f;
        var peak = d?.PeakRatio ?? 0f;
        Readout.SetPeakRatio(peak, KnockThresholdRatio);
        TickRatio?.Invoke(ratio, peak);
        RecomputeKs2Active();  // idempotent, darkens KS2 when the device disables it

        // KS2 mirror (2ch): readout fed from the channel registry.
        if (Ks2Active)
        {
            var ks2 = Channels.Ks2;
            var ks2PeakLabel = ks2.PeakFreqHz > 0f ? $"{ks2.PeakFreqHz:F0}" : "—";
            // A DetectionFrame is built from the KS2 registry so the shared readout code can
            // render it, with sequence and sample-rate fields left at zero.
            var ks2Frame = new DetectionFrame(0, 0, ks2.PeakDb, ks2.PeakFreqHz, ks2.VppAdc,
                ks2.ClippingCount, ks2.Ratio, ks2.KnockFlag, ks2.EventCount, ks2.PeakRatio, 0);
            Ks2Readout.OnDetectionFrame(ks2Frame, ks2PeakLabel);
            Ks2Readout.SetPeakRatio(ks2.PeakRatio, KnockThresholdRatioCh2);
            TickRatioCh2?.Invoke(ks2.Ratio, ks2.PeakRatio);
        }

        if (d is { } detection)
        {
            // KS1 knock readout: DETECTION line's Hz, relabelled "weak"
            // when the RAW spectrum magnitude at that Hz is below the
            // floor, "—" when there is no spectrum to compare against.
            string label;
            if (detection.PeakFreqHz <= 0f) label = "—";
            else
            {
                // The DETECTION peak Hz is checked against the RAW spectrum magnitude. With no
                // spectrum yet, the label stays "—" rather than showing an unverified Hz.
                var peakDb = MagnitudeDbAt(detection.PeakFreqHz);
                if (peakDb is null) label = "—";
                else if (peakDb.Value < DbFloor) label = "weak";
                else label = $"{detection.PeakFreqHz:F0}";
            }
            Readout.OnDetectionFrame(detection, label);
        }

        // Brute-force top Hz from RAW, relabelled to "weak" when its
        // magnitude sits below the floor.
        string topLabel;
        if (LatestTopFreqHz <= 0f || latestMag is null) topLabel = "—";
        else if (LatestTopMagDb < DbFloor) topLabel = "weak";
        else topLabel = $"{LatestTopFreqHz:F0}";
        // Highlighted only when the top Hz sits inside the active
        // detection band.
        var topCrossed = LatestTopFreqHz > 0f
            && LatestTopFreqHz >= BandLowHz
            && LatestTopFreqHz <= BandHighHz;
        Readout.SetTopFreq(topLabel, topCrossed);

        // Remote-stale gate: while watching, a silent owner
        // must not leave frozen numbers up next to a normal status line.
        if (IsRemoteWatching)
        {
            // The readouts are reset and the status line changes only when the stalled state
            // flips, not on every tick. The stale limit is 1.5 s with no bytes received.
            bool stalled = (DateTime.UtcNow - lastRemoteFrameUtc).TotalMilliseconds > RemoteStaleMs;
            if (stalled != remoteStalled)
            {
                remoteStalled = stalled;
                if (stalled)
                {
                    Readout.Reset();
                    Ks2Readout.Reset();
                    StatusLine = "Watching " + SerialNumber + " — no data (sender's board stopped?).";
                }
                else StatusLine = "Watching " + SerialNumber + " live (remote).";
            }
        }

        // Status bar streaming block (live USB or a remote watch).
        StatusBar.OnTick(parser.DetectionFrameCount, parser.CrcErrorCount, gaps, IsLiveSession);
    }

    private void ResetSnapshot()
    {
        // The latched peak, top frequency and spectrum reference are cleared under the same lock
        // the parser uses, so a reset cannot land between a parser read and write.
        lock (snapshotLock)
        {
            latestDetection = null;
            seqGaps = 0;
            streamRestarts = 0;
            lastSequence = null;
            LatestPeakFreqHz = 0f;
            LatestTopFreqHz = 0f;
            LatestTopMagDb = -200.0f;
            latestMag = null;
        }
        Channels.Ks1.ResetStats();
        Channels.Ks2.ResetStats();
    }

    private void RaiseCommandStates()
    {
        ((RelayCommand)RefreshCommand).RaiseCanExecuteChanged();
        ((RelayCommand)ConnectCommand).RaiseCanExecuteChanged();
        ((RelayCommand)DisconnectCommand).RaiseCanExecuteChanged();
        ((RelayCommand)RecordCommand).RaiseCanExecuteChanged();
        ((RelayCommand)RecoverBoardCommand).RaiseCanExecuteChanged();
    }

    // --- Live Audio Listening & Capture ---

    public ICommand ListenChannelCommand { get; }

    /// <summary>The MM:SS + KB readout shown beside the REC button while a
    /// recording is live — driven from the UI tick.</summary>
    private string recStatusText = "";
    public string RecStatusText
    {
        get => recStatusText;
        private set => Set(ref recStatusText, value);
    }

    /// <summary>Shared <c>%LOCALAPPDATA%\PelvaVio\recordings</c> directory —
    /// where the REC button drops live captures.</summary>
    public static string RecordingsDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PelvaVio", "recordings");

    public bool IsRecording => recorder is not null;
    public string RecordButtonText => IsRecording ? "Stop Log" : "Start Log";

    private void ToggleRecord()
    {
        // Each Start Log creates a new file with a unique timestamped name;
        // Stop Log closes and finishes the file.
        if (IsRecording)
            StopRecording();
        else
            StartRecording();
    }

    /// <summary>
    /// Begin a new .kdlog at a fresh timestamped path. No-op if recording is
    /// already active.
    /// </summary>
    public void StartRecording()
    {
        if (recorder is not null)
            return;
        var filename = $"rec-{DateTime.Now:yyyyMMdd-HHmmss}.kdlog";
        var path = Path.Combine(RecordingsDir, filename);
        var serial = SerialNumber == "—" ? "" : SerialNumber;
        var fw = FirmwareVersion == "—" ? "" : FirmwareVersion;
        var sr = (uint)Math.Round(SpectrumEngine.CurrentSampleRateHz);
        try
        {
            recorder = new SpectrumLogRecorder(
                path, serial, fw, sr,
                KnockThresholdRatio, BandLowHz, BandHighHz);
        }
        catch (Exception ex)
        {
            StatusLine = $"Recording failed to start: {ex.Message}";
            return;
        }
        Raise(nameof(IsRecording));
        Raise(nameof(RecordButtonText));
        RecStatusText = "● REC 00:00 · 0 KB";
        RaiseCommandStates();
    }

    /// <summary>Close the current .kdlog (no-op if not recording).</summary>
    public void StopRecording()
    {
        var outgoing = recorder;
        recorder = null;
        Raise(nameof(IsRecording));
        Raise(nameof(RecordButtonText));
        RecStatusText = "";
        outgoing?.Stop();
        RaiseCommandStates();
    }

    private SpectrumLogRecorder? recorder;
    private LiveAudioPlayer? liveAudio;

    private bool listenOnDevice;
    /// <summary>Plays the board's signal on this PC. Toggling on arms the
    /// <see cref="LiveAudioPlayer"/>; toggling off disarms and stops it.</summary>
    public bool ListenOnDevice
    {
        get => listenOnDevice;
        set
        {
            if (!Set(ref listenOnDevice, value))
                return;
            if (value) StartListening();
            else StopListening();
            Raise(nameof(ListenTooltip));
            Raise(nameof(ListenIconBrush));
        }
    }

    public IBrush ListenIconBrush =>
        listenOnDevice ? ListenActiveBrush : ListenInactiveBrush;

    private static readonly IBrush ListenActiveBrush = new SolidColorBrush(Color.FromRgb(0x38, 0xbd, 0xf8));
    private static readonly IBrush ListenInactiveBrush = new SolidColorBrush(Color.FromRgb(0x91, 0xa0, 0xb7));

    private double listenVolume = 70;
    /// <summary>Volume 0-100 %, passed to the player as a gain of
    /// value / 50.</summary>
    public double ListenVolume
    {
        get => listenVolume;
        set
        {
            var clamped = Math.Clamp(value, 0.0, 100.0);
            // Changes smaller than 0.01 are ignored. The gain is value / 50, so the default of 70
            // gives 1.4.
            if (Math.Abs(clamped - listenVolume) < 0.01) return;
            listenVolume = clamped;
            // 0-100% → gain 0.0-2.0.
            liveAudio?.SetVolume((float)(clamped / 50.0));
        }
    }

    private ListenMode listenMode;
    /// <summary>KNOCK = bandpassed + gated around knock events.
    /// RAW = full RAW bandwidth, no gating.</summary>
    public bool ListenModeKnockFocus
    {
        get => listenMode == ListenMode.KnockFocus;
        set
        {
            var v = value ? ListenMode.KnockFocus : ListenMode.Natural;
            if (v == listenMode) return;
            listenMode = v;
            ApplyListenMode();
        }
    }

    private int listenChannel = 1;
    /// <summary>1 = KS1, 2 = KS2 for the live PC listen path.</summary>
    public int ListenChannel
    {
        get => listenChannel;
        set
        {
            var v = value == 2 ? 2 : 1;
            if (v == listenChannel) return;
            listenChannel = v;
            liveAudio?.SetChannel(v);
            ApplyListenMode();
            UpdateListenKs2Demand();
            Raise(nameof(ListenChannelLabel));
        }
    }

    public string ListenChannelLabel => listenChannel == 2 ? "KS2" : "KS1";

    private void CycleListenChannel()
    {
        // KS2 unavailable → stay on KS1.
        if (!Ks2Active && listenChannel != 2) return;
        ListenChannel = listenChannel == 1 ? 2 : 1;
    }

    /// <summary>Listening toggle is only meaningful during a live session
    /// (USB or remote watch).</summary>
    public bool ListenCanToggle => IsLiveSession;

    /// <summary>Tooltip text mirroring <see cref="ListenCanToggle"/> so the
    /// user gets a plain-English explanation on hover instead of a dead
    /// button.</summary>
    public string ListenTooltip =>
        !IsLiveSession ? "Listen on this device — start streaming first"
        : !listenOnDevice ? "Listen on this device"
        : "Listening on this device (tap to mute)";

    /// <summary>KS2 selectable only when Ch2 is active. Read-only helper.</summary>
    public bool ListenCanSelectKs2 => Ks2Active;

    private void StartListening()
    {
        if (!IsLiveSession)
        {
            // No live board/peer to listen to — silently revert the
            // toggle rather than spinning up audio that has nothing to
            // play.
            listenOnDevice = false;
            Raise(nameof(ListenOnDevice));
            return;
        }
        liveAudio ??= new LiveAudioPlayer();
        liveAudio.Arm();
        liveAudio.SetChannel(listenChannel);
        liveAudio.SetVolume((float)(listenVolume / 50.0));
        ApplyListenMode();
        UpdateListenKs2Demand();
    }

    private void StopListening()
    {
        liveAudio?.Disarm();
        liveAudio?.Stop();
        UpdateListenKs2Demand();
    }

    /// <summary>Holds the KS2 raw stream while listening to KS2.</summary>
    private void UpdateListenKs2Demand()
    {
        if (listenOnDevice && listenChannel == 2) AcquireKs2Raw(listenKs2Token);
        else ReleaseKs2Raw(listenKs2Token);
    }

    private void ApplyListenMode()
    {
        var lo = listenChannel == 2 ? Channels.Ks2.BandLowHz : BandLowHz;
        var hi = listenChannel == 2 ? Channels.Ks2.BandHighHz : BandHighHz;
        liveAudio?.SetListeningMode(listenMode, lo, hi);
    }

    private void OnBandChangedForListening()
    {
        if (listenOnDevice) ApplyListenMode();
    }

    private void ShowLicenseDetails()
    {
        var target = NavItems.FirstOrDefault(n => n.Title == "Diagnostics");
        if (target is not null) SelectedNavItem = target;
    }

    // --- V3 setting setters (called by view models) -------------------------

    /// <summary>Single emitter for a BAND change: the VM values are updated
    /// BEFORE the send, then BandChanged fires and the command goes out.</summary>
    public void RequestSetBand(int low, int high)
    {
        if (LicenseGateBlocks) return;
        // An invalid band is rejected before any state changes. For example, a low of 8000 with a
        // high of 5000 does nothing.
        if (low <= 0 || high <= low) return;
        BandLowHz = low;
        BandHighHz = high;
        BandChanged?.Invoke(low, high);
        OnBandChangedForListening();                // listen re-filter
        SendCommand(V3Commands.SetBand(low, high));
    }

    /// <summary>Single emitter for a threshold change, same pattern as
    /// <see cref="RequestSetBand"/>: the VM update wins BEFORE the send, and
    /// <see cref="KnockThresholdChanged"/> fires only when the value moved.</summary>
    public void RequestSetThreshold(float threshold)
    {
        var normalized = Math.Clamp(threshold, 1.0f, 1000.0f);
        if (Math.Abs(KnockThresholdRatio - normalized) > 0.0001f)
        {
            KnockThresholdRatio = normalized;
            KnockThresholdChanged?.Invoke(normalized);
        }
        SendCommand(V3Commands.SetThreshold(normalized));
    }

    /// <summary>Inbound echo path: the board's value becomes the slider
    /// value; no command is sent.</summary>
    public void NotifyKnockThresholdFromSettings(float threshold)
    {
        if (Math.Abs(KnockThresholdRatio - threshold) < 0.0001f) return;
        // This compares against the raw echo before clamping to between 0 and 1000.
        KnockThresholdRatio = Math.Clamp(threshold, 0.0f, 1000.0f);
        KnockThresholdChanged?.Invoke(KnockThresholdRatio);
    }

    /// <summary>
    /// User toggled a channel enable in the settings panel. KS1 cannot be
    /// switched off.
    /// </summary>
    public void RequestSetChannelEnabled(int channel, bool on)
    {
        // The toggle is raised even when blocked, so the view snaps back to the unchanged mirrored
        // state.
        if (LicenseGateBlocks) { Raise(nameof(Ks2EnabledToggle)); return; }
        if (channel == 1) return;
        // Optimistic local set first, so Ks2Active flips without waiting
        // for the device's echo.
        var state = Channels.ById(channel);
        if (state != null)
        {
            state.Enabled = on;
        }
        SendCommand(V3Commands.SetChannelEnabled(channel, on));
        if (channel == 2)
        {
            Raise(nameof(Ks2EnabledToggle));
            RecomputeKs2Active();
        }
    }

    /// <summary>
    /// Switch a channel's raw stream on or off on the board.
    /// </summary>
    public void RequestStreamRaw(int channel, bool on)
    {
        if (LicenseGateBlocks) return;
        try { transport?.Write(V3Commands.StreamRaw(channel, on)); }
        catch { }
    }

    /// <summary>
    /// Consumers of the KS2 raw stream. The first one to register switches
    /// <c>stream-raw 2</c> on; the last one to leave switches it off.
    /// </summary>
    private readonly HashSet<object> ks2RawConsumers = new();
    private readonly object listenKs2Token = new();
    private bool ks2RawStreamOn;

    public void AcquireKs2Raw(object consumer)
    {
        if (LicenseGateBlocks) return;
        // The stream command goes out only on changes from empty to non-empty or from non-empty to
        // empty. Adding the same consumer twice is harmless because the set ignores duplicates.
        lock (ks2RawConsumers)
        {
            bool hadAny = ks2RawConsumers.Count > 0;
            ks2RawConsumers.Add(consumer);
            if (!hadAny && ks2RawConsumers.Count > 0)
                SetKs2RawStream(true);
        }
    }

    public void ReleaseKs2Raw(object consumer)
    {
        lock (ks2RawConsumers)
        {
            bool hadAny = ks2RawConsumers.Count > 0;
            // Releasing a consumer that was never added, or releasing twice, sends nothing.
            ks2RawConsumers.Remove(consumer);
            if (hadAny && ks2RawConsumers.Count == 0)
                SetKs2RawStream(false);
        }
    }

    /// <summary>
    /// Idempotent: sends <c>stream-raw 2 on|off</c> only when the state
    /// actually changes.
    /// </summary>
    private void SetKs2RawStream(bool on)
    {
        // This is called under the consumer lock, so a write to the transport happens while the
        // lock is held.
        if (ks2RawStreamOn == on) return;
        ks2RawStreamOn = on;
        RequestStreamRaw(2, on);
    }

    /// <summary>
    /// Clears the KS2 raw-consumer set without sending stream-raw; used when
    /// the link goes away.
    /// </summary>
    private void ClearKs2RawConsumers()
    {
        lock (ks2RawConsumers)
        {
            // No stream-raw off is sent here because the link is already gone, and the flag is
            // reset so the next acquire turns the stream on again.
            ks2RawConsumers.Clear();
            ks2RawStreamOn = false;
        }
    }
}
