/*
 * Runs the Remote tab, which is in one of three modes held in a string: idle, sharing or watching.
 * Sharing opens a RemoteSession as sender. When a watcher joins, it forwards this board's raw
 * bytes through parent.RawStreamSink and sends a HELLO snapshot, which it re-sends when threshold,
 * band, KS2 or connection state changes. Watching opens a receiver: the first HELLO starts a local
 * mirror, incoming frames feed it, and local commands go back as SCPI text. Both ends keep the
 * data view in step and grade link quality from heartbeat round-trips and missed beats. Most
 * session events are marshalled to the UI thread through Post, and every return to idle clears the
 * parent's sinks and disposes the session.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading;
using System.Windows.Input;
using Avalonia.Media;
using Avalonia.Threading;
using PelvaVio.V3.Desktop.Services;

namespace PelvaVio.V3.Desktop.ViewModels;

/// <summary>
/// The Remote feature's tab state. Either shares this board (broadcast →
/// live relay) or watches another one (drive a local mirror of it, where
/// remote/Flash ride the board control lane back as commands).
/// </summary>
public sealed class RemoteViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Source of board state and settings, and the owner of the sinks and mirror hooks this tab
    /// sets and clears.
    /// </summary>
    private readonly MainWindowViewModel parent;
    /// <summary>
    /// Null while idle. The HelloReceived handler compares it with the session that raised the
    /// event, so it can drop HELLOs from an ended session.
    /// </summary>
    private RemoteSession? session;
    /// <summary>
    /// Created once per session from the parent and that session, and disposed on every teardown
    /// path.
    /// </summary>
    private RemoteFlashProxy? flashProxy;
    /// <summary>
    /// True only while Stop runs; the Closed handler returns at once when it sees it set.
    /// </summary>
    private bool stopping;
    /// <summary>
    /// Set when a watcher joins (sharer) or the first HELLO arrives (watcher). It gates the quality
    /// display, view syncing and snapshot resends.
    /// </summary>
    private bool peerConnected;

    public RemoteViewModel(MainWindowViewModel parent)
    {
        this.parent = parent;

        // CanExecute is re-evaluated by SetMode and when the parent's IsConnected changes.
        ShareCommand = new RelayCommand(
            _ => StartSharing(),
            _ => Idle && parent.IsConnected);
        // Whitespace-only input counts as empty, matching the Trim in StartWatching.
        WatchCommand = new RelayCommand(
            _ => StartWatching(),
            _ => Idle && CodeInput.Trim().Length > 0);
        StopCommand = new RelayCommand(_ => Stop(), _ => !Idle);

        // Keep the peer's operating snapshot current while sharing: threshold/
        // band changes and the KS2 toggle re-send HELLO right away, so a
        // watcher sees how this board is set up *now*.
        parent.KnockThresholdChanged += OnSharedSetting;
        // Both channels use one handler because the float value is ignored; any change just
        // triggers a fresh snapshot.
        parent.KnockThresholdChangedCh2 += OnSharedSetting;
        parent.BandChanged += OnSharedBand;
        // One subscription serves two purposes: refreshing Share availability and syncing
        // navigation to the peer.
        parent.PropertyChanged += OnParentPropertyChanged;
    }

    // ---- Bindable state ----
    private string mode = "idle";
    /// <summary>
    /// SetMode is the only writer of mode, and it raises all three flags together.
    /// </summary>
    public bool Idle => mode == "idle";
    public bool Sharing => mode == "sharing";
    public bool Watching => mode == "watching";

    /// <summary>
    /// Placeholder shown whenever no session code is assigned.
    /// </summary>
    private string code = "——————";
    public string Code { get => code; private set => Set(ref code, value); }

    private string codeInput = "";
    public string CodeInput
    {
        get => codeInput;
        set
        {
            // Set returns true only on a real change, so Watch's CanExecute is re-checked only
            // then.
            if (Set(ref codeInput, value))
                ((RelayCommand)WatchCommand).RaiseCanExecuteChanged();
        }
    }

    private string statusText = "Connect a board, then Share — or enter a code to Watch.";
    public string StatusText { get => statusText; private set => Set(ref statusText, value); }

    private string peerInfo = "";
    public string PeerInfo { get => peerInfo; private set => Set(ref peerInfo, value); }
    /// <summary>
    /// Derived from peerInfo, so the PeerInfo setter doesn't notify it; callers raise HasPeer
    /// themselves after changing PeerInfo.
    /// </summary>
    public bool HasPeer => peerInfo.Length > 0;

    // ---- Connection quality (both instances can show it) ----
    private long rttMs = -1;                          // last round-trip reply, ms
    /// <summary>
    /// Overwritten with the count from LinkStalled and reset to 0 by every round-trip reply.
    /// </summary>
    private int missedBeats;                          // unanswered heartbeats right now
    private double throughputKBps;
    /// <summary>
    /// Written with Interlocked from the stream sink and from FrameReceived, which is not posted to
    /// the UI thread.
    /// </summary>
    private long bytesTransferred;                    // bytes over the data lane
    /// <summary>
    /// Counter and clock values at the previous sample; throughput is computed from the difference.
    /// </summary>
    private long lastRateBytes;
    private long lastRateMs;
    private readonly Stopwatch rateClock = Stopwatch.StartNew();
    private bool hasQuality;                          // peer link established
    private int qualityLevel;
    /// <summary>
    /// Last view sent to or applied from the peer. Matching it suppresses echoing a view back.
    /// </summary>
    private string lastSyncedView = "";

    public bool HasQuality
    {
        get => hasQuality;
        private set => Set(ref hasQuality, value);
    }

    private string roleText = "";
    public string RoleText { get => roleText; private set => Set(ref roleText, value); }

    private string qualityLabel = "";
    public string QualityLabel { get => qualityLabel; private set => Set(ref qualityLabel, value); }

    /// <summary>0–4 → number of lit bars in the indicator.</summary>
    public int QualityLevel { get => qualityLevel; private set => Set(ref qualityLevel, value); }

    /// <summary>
    /// The setter raises QualityBrush too, because that brush is rebuilt from the color on each
    /// read.
    /// </summary>
    private Color qualityColor = DimColor;
    public Color QualityColor
    {
        get => qualityColor;
        private set
        {
            if (Set(ref qualityColor, value))
                Raise(nameof(QualityBrush));
        }
    }
    public IBrush QualityBrush => new SolidColorBrush(qualityColor);

    /// <summary>
    /// Green, amber and red follow the RTT grades below; dim means no measurement yet.
    /// </summary>
    private static readonly Color GreenColor = Color.FromRgb(58, 178, 122);
    private static readonly Color AmberColor = Color.FromRgb(245, 199, 122);
    private static readonly Color RedColor = Color.FromRgb(232, 90, 82);
    private static readonly Color DimColor = Color.FromRgb(145, 160, 183);

    private string latencyText = "—";
    public string LatencyText { get => latencyText; private set => Set(ref latencyText, value); }

    private string rateText = "—";
    public string RateText { get => rateText; private set => Set(ref rateText, value); }

    /// <summary>Grade from RTT: &lt;80 excellent, &lt;200 good,
    /// &lt;500 fair, else poor; two or more missed beats read as weak.</summary>
    private string GradeLabel()
    {
        // Missed beats outrank RTT, so rtt 40 with 2 missed beats still reads "Weak".
        if (missedBeats >= 2) return "Weak";
        if (rttMs < 0) return "…";
        if (rttMs < 80) return "Excellent";
        if (rttMs < 200) return "Good";
        if (rttMs < 500) return "Fair";
        return "Poor";
    }

    private int GradeLevel()
    {
        // No reply yet gives 0 bars; a known RTT with 2 or more missed beats gives 1 bar. Example:
        // rtt 50, missed 3 gives 1.
        if (rttMs < 0 || missedBeats >= 2) return rttMs < 0 ? 0 : 1;
        if (rttMs < 80) return 4;
        if (rttMs < 200) return 3;
        if (rttMs < 500) return 2;
        return 1;
    }

    private Color GradeColor()
    {
        // Color has coarser steps than the label. For example, 120 ms is Good, 3 bars, green; 300
        // ms is Fair and amber; 600 ms is red.
        if (missedBeats >= 2) return RedColor;
        if (rttMs < 0) return DimColor;
        if (rttMs >= 200) return rttMs >= 500 ? RedColor : AmberColor;
        return GreenColor;
    }

    private void ResetQuality()
    {
        rttMs = -1;
        missedBeats = 0;
        throughputKBps = 0;
        // Interlocked because the counter is also written outside the UI thread.
        Interlocked.Exchange(ref bytesTransferred, 0);
        lastRateBytes = 0;
        // The rate baseline starts now, so the first sample covers only time since the peer
        // connected.
        lastRateMs = rateClock.ElapsedMilliseconds;
        RefreshQuality();
    }

    /// <summary>Turns the byte counter into KB/s on the heartbeat tick.</summary>
    private void SampleThroughput()
    {
        long now = rateClock.ElapsedMilliseconds;
        long dt = now - lastRateMs;
        // Guards the divide when two samples land in the same millisecond.
        if (dt <= 0) return;
        long cur = Interlocked.Read(ref bytesTransferred);
        // Example: 51200 new bytes over 500 ms is 50 KB / 0.5 s = 100.0 KB/s.
        throughputKBps = (cur - lastRateBytes) / 1024.0 / (dt / 1000.0);
        lastRateBytes = cur;
        lastRateMs = now;
    }

    private void RefreshQuality()
    {
        // With no peer, the indicator is hidden both here and in the parent's copy.
        if (!peerConnected)
        {
            HasQuality = false;
            parent.SetRemoteQuality(false, "", 0, DimColor, "");
            return;
        }
        RoleText = Sharing ? "Sharing" : "Watching";
        QualityLabel = GradeLabel();
        QualityLevel = GradeLevel();
        QualityColor = GradeColor();
        LatencyText = rttMs >= 0 ? $"{rttMs} ms" : "—";
        // At or below 0.05 KB/s the rate shows a dash rather than "0.0 KB/s".
        RateText = throughputKBps > 0.05 ? $"{throughputKBps:0.0} KB/s" : "—";
        HasQuality = true;
        parent.SetRemoteQuality(true, QualityLabel, QualityLevel, qualityColor, LatencyText);
    }

    public ICommand ShareCommand { get; }
    public ICommand WatchCommand { get; }
    public ICommand StopCommand { get; }

    // ---- Actions ----
    private void StartSharing()
    {
        // Repeats the CanExecute connection check but reports why, instead of silently doing
        // nothing.
        if (!parent.IsConnected)
        {
            StatusText = "Connect to a board first — Sharing streams that board.";
            return;
        }
        SetMode("sharing");
        // Stays a placeholder until the Joined event delivers the relay's code.
        Code = "……";
        PeerInfo = "";
        StatusText = "Opening session…";
        session = NewSession();
        // Fire-and-forget; success and failure arrive through the Joined, Errored and Closed
        // handlers wired in NewSession.
        _ = session.StartSenderAsync();
    }

    private void StartWatching()
    {
        string code = CodeInput.Trim();
        if (code.Length == 0) return;
        SetMode("watching");
        PeerInfo = "";
        StatusText = $"Connecting to session {code}…";
        session = NewSession();
        _ = session.StartReceiverAsync(code);
    }

    private void Stop()
    {
        // Stays set until the end of Stop, so the Closed handler returns early while teardown is
        // in progress.
        stopping = true;
        // This must run before SetMode("idle"), because TearDownDataPlane checks Watching to
        // decide whether to stop the mirror.
        TearDownDataPlane("Session ended.");
        flashProxy?.Dispose();
        flashProxy = null;
        session?.Dispose();
        session = null;
        SetMode("idle");
        Code = "——————";
        PeerInfo = "";
        Raise(nameof(HasPeer));
        StatusText = "Session ended.";
        stopping = false;
    }

    /// <summary>Detaches the data-plane hooks without touching the boards. In
    /// the watch role it also ends the mirror session.</summary>
    private void TearDownDataPlane(string watchStopReason)
    {
        // After this the parent no longer forwards board bytes or relays commands through this
        // tab.
        parent.RawStreamSink = null;
        parent.RemoteCommandSink = null;
        peerConnected = false;
        lastSyncedView = "";
        RefreshQuality();
        // Only the watcher drives a mirror; the sharer's board is left as it is.
        if (Watching) parent.StopRemoteWatch(watchStopReason);
    }

    /// <summary>Wire bytes → the SCPI text the device parser expects.</summary>
    private static string CommandText(byte[] cmd) =>
        System.Text.Encoding.ASCII.GetString(cmd).TrimEnd('\n', '\r');

    /// <summary>
    /// The handlers close over s rather than the field, so each reacts to the session that raised
    /// it.
    /// </summary>
    private RemoteSession NewSession()
    {
        var s = new RemoteSession();
        s.Joined += c => Post(() =>
        {
            Code = c;
            StatusText = "Share this code with the person who will watch.";
        });
        // Sharer side. Quality is reset first, then the snapshot goes out before streaming starts,
        // so the watcher can set up its mirror from it.
        s.PeerJoined += () => Post(() =>
        {
            peerConnected = true;
            PeerInfo = "A watcher is connected — streaming this board.";
            Raise(nameof(HasPeer));
            StatusText = "Watcher connected. They can now see this board live.";
            ResetQuality();
            _ = s.SendHelloAsync(BuildSnapshot());
            // Only the first n bytes of buf are valid; the counter and the forwarded span both use
            // n.
            parent.RawStreamSink = (buf, n) => { Interlocked.Add(ref bytesTransferred, n); s.ForwardFrame(buf.AsSpan(0, n)); };
            // Heartbeats produce the Rtt and LinkStalled events that feed the quality grade.
            s.StartHeartbeat();
        });
        s.HelloReceived += h => Post(() =>
        {
            // A HELLO still queued when the session was ended must not restart the watch.
            if (!ReferenceEquals(session, s)) return;
            // The first HELLO starts the mirror; any later HELLO only updates the snapshot.
            if (!peerConnected)
            {
                peerConnected = true;
                ResetQuality();
                s.StartHeartbeat();
                parent.StartRemoteWatch(h);
                // Reads the session field at call time; once the field is null, commands are
                // dropped.
                parent.RemoteCommandSink = bytes =>
                {
                    // → SCPI text → sender's existing command parser.
                    session?.SendCommandAsync(CommandText(bytes));
                };
                // Falls back to "level" when no data view is current, then sends the view so the
                // sharer follows the watcher.
                lastSyncedView = parent.CurrentDataView() ?? "level";
                parent.NavigateToView(lastSyncedView);
                s.SendViewAsync(lastSyncedView);
                StatusText = "Watching live — you're driving the board.";
            }
            else
            {
                // The sharing board re-sent its settings (threshold / band /
                // KS2 changed): re-tune.
                parent.UpdateRemoteWatchSnapshot(h);
            }
            // Rebuilt on every HELLO; " · KS2" is appended only when Ks2 is true.
            PeerInfo = $"Connected to peer · {h.Serial} · {h.Name} {h.Fw}" +
                       (h.Ks2 ? " · KS2" : "");
            Raise(nameof(HasPeer));
        });
        s.FrameReceived += bytes =>
        {
            // Not posted: the byte count is atomic, and frames go straight to the mirror on the
            // event's thread.
            Interlocked.Add(ref bytesTransferred, bytes.Length);
            parent.FeedRemoteBytes(bytes);
        };
        s.Rtt += ms => Post(() =>
        {
            // A reply proves the link is alive, so the missed-beat count clears.
            rttMs = ms;
            missedBeats = 0;
            SampleThroughput();
            RefreshQuality();
        });
        s.LinkStalled += m => Post(() =>
        {
            missedBeats = m;
            SampleThroughput();
            RefreshQuality();
        });
        s.ViewReceived += view => Post(() =>
        {
            // The peer navigated — mirror it (no echo: lastSyncedView guards).
            if (!peerConnected || string.IsNullOrEmpty(view) || view == lastSyncedView)
                return;
            // Recorded before applying, so a SelectedNavItem change caused by ApplyPeerView finds
            // the same view and sends nothing back.
            lastSyncedView = view;
            parent.ApplyPeerView(view);
        });
        s.CommandReceived += cmd =>
            Post(() =>
            {
                // Sharer side: watcher-relayed SCPI (remote changes, Flash
                // start) runs through the local VM exactly like a local GUI
                // change.
                if (Sharing) parent.ApplyRemoteCommand(cmd);
            });

        // Replaces any proxy left from an earlier session.
        flashProxy?.Dispose();
        flashProxy = new RemoteFlashProxy(parent, s);
        s.PeerLeft += role => Post(() =>
        {
            // The sender is gone, so the watcher gets the same full teardown as Stop.
            if (Watching)
            {
                TearDownDataPlane("Sender disconnected.");
                flashProxy?.Dispose();
                flashProxy = null;
                session?.Dispose();
                session = null;
                SetMode("idle");
                PeerInfo = "";
                Raise(nameof(HasPeer));
                StatusText = "Sender disconnected.";
            }
            else
            {
                // Sharer side: the watcher left — keep sharing for the next one
                // (a second watcher is accepted, and gets a fresh snapshot).
                parent.RawStreamSink = null;
                // The session stays open for the next watcher, but heartbeats stop so no stall is
                // graded while nobody is connected.
                session?.StopHeartbeat();
                peerConnected = false;
                RefreshQuality();
                PeerInfo = "";
                Raise(nameof(HasPeer));
                StatusText = "Watcher left. Share the code again, or End session.";
            }
        });
        s.Errored += reason => Post(() =>
        {
            // Stop ends the session, so an error always returns the tab to idle; it runs first so
            // its "Session ended." does not replace the reason.
            Stop();
            // Known relay reasons get specific text; any other reason is shown raw.
            StatusText = reason switch
            {
                "no-such-session" => "No active session with that code. Check the code and try again.",
                "session-full" => "That session already has a watcher.",
                "bad-join" => "Couldn't join the session (protocol error).",
                _ => $"Error: {reason}",
            };
        });
        s.Closed += () => Post(() =>
        {
            // Skips this when Stop is already running.
            if (stopping) return;
            TearDownDataPlane("Disconnected from the relay.");
            // Checked before SetMode, so the message appears only if a session was active.
            if (!Idle) StatusText = "Disconnected from the relay.";
            SetMode("idle");
            Code = "——————";
            PeerInfo = "";
            Raise(nameof(HasPeer));
        });
        return s;
    }

    /// <summary>
    /// Read fresh on each call, so every resend reflects the current settings.
    /// </summary>
    private RemoteHello BuildSnapshot() => new(
        parent.DeviceName,
        parent.FirmwareVersion,
        parent.SerialNumber,
        parent.Channels.Ks2.Enabled,
        parent.BandLowHz,
        parent.BandHighHz,
        parent.KnockThresholdRatio,
        parent.KnockThresholdRatioCh2);

    /// <summary>Pushes the current operating snapshot to the watcher while sharing.</summary>
    private void ResendSnapshotIfSharing()
    {
        // Only a sharer with a connected watcher resends; otherwise the call does nothing.
        if (Sharing && peerConnected)
            session?.SendHelloAsync(BuildSnapshot());
    }

    /// <summary>
    /// Posted, so the resend runs on the UI thread after the setting change.
    /// </summary>
    private void OnSharedSetting(float _) => Post(ResendSnapshotIfSharing);
    private void OnSharedBand(int _, int __) => Post(ResendSnapshotIfSharing);

    private void OnParentPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Either property can change whether Share is allowed and what the snapshot contains.
        if (e.PropertyName == nameof(MainWindowViewModel.Ks2Active) ||
            e.PropertyName == nameof(MainWindowViewModel.IsConnected))
            Post(() =>
            {
                ((RelayCommand)ShareCommand).RaiseCanExecuteChanged();
                ResendSnapshotIfSharing();
            });
        else if (e.PropertyName == nameof(MainWindowViewModel.SelectedNavItem) &&
                 peerConnected && session is { } s)
        {
            // Navigation at either end syncs: the paired view follows along.
            string? view = parent.CurrentDataView();
            // A null view (no current data view) is never sent.
            if (view is not null && view != lastSyncedView)
            {
                lastSyncedView = view;
                s.SendViewAsync(view);
            }
        }
    }

    private void SetMode(string m)
    {
        // Raises all three mode flags and re-evaluates all three commands, since each command's
        // CanExecute depends on Idle.
        mode = m;
        Raise(nameof(Idle));
        Raise(nameof(Sharing));
        Raise(nameof(Watching));
        ((RelayCommand)ShareCommand).RaiseCanExecuteChanged();
        ((RelayCommand)WatchCommand).RaiseCanExecuteChanged();
        ((RelayCommand)StopCommand).RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Queues the action on Avalonia's UI thread instead of running it inline.
    /// </summary>
    private static void Post(Action a) => Dispatcher.UIThread.Post(a);

    public void Dispose()
    {
        // Unsubscribing keeps the parent's events from calling into a disposed tab.
        parent.KnockThresholdChanged -= OnSharedSetting;
        parent.KnockThresholdChangedCh2 -= OnSharedSetting;
        parent.BandChanged -= OnSharedBand;
        parent.PropertyChanged -= OnParentPropertyChanged;
        // Clears the sinks directly, without stopping the mirror or changing mode.
        parent.RawStreamSink = null;
        parent.RemoteCommandSink = null;
        flashProxy?.Dispose();
        flashProxy = null;
        session?.Dispose();
        session = null;
    }
}
