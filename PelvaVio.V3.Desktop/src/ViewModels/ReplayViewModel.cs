/*
 * The constructor reads the whole log once and builds replay instances of the three pages. In one
 * time-ordered pass over the stats records it derives the knock list and the band-check verdict,
 * then subscribes to the player. From then on the player pushes spectrum rows, stats and raw audio
 * into the pages, the stats strip and the audio listener through the handlers below. Seeks from
 * the slider or from an event click go through player.Seek. Its SeekReset clears every page, the
 * strip and the queued audio first. ReplayStats turns one stats record into the strip's texts and
 * colours.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using Avalonia.Media;
using PelvaVio.V3.Core.Audio;
using PelvaVio.V3.Desktop.Services;
using PelvaVio.V3.Protocol.KdLog;

namespace PelvaVio.V3.Desktop.ViewModels;

/// <summary>
/// Replay of one <c>.kdlog</c> recording: a <see cref="KdLogPlayer"/> feeds the Level, Spectrum and
/// Waterfall pages (their replay instances), the stats strip and the recorded-audio listener. The
/// events list holds every recorded knock (a stats record whose board event count rose over the
/// previous one's, as the recorder counts them); clicking one seeks to it. Opening throws for a
/// file that is not a readable recording.
/// </summary>
public sealed class ReplayViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Playback rates cycled by CycleSpeedCommand; speedIndex starts at the index of 1.0, which is
    /// 2.
    /// </summary>
    private static readonly double[] Speeds = { 0.25, 0.5, 1.0, 2.0, 4.0 };

    private static readonly IBrush InBandBrush = new SolidColorBrush(Color.FromRgb(0x5d, 0xca, 0xa5));
    private static readonly IBrush OutOfBandBrush = new SolidColorBrush(Color.FromRgb(0xe6, 0xc4, 0x6a));
    private static readonly IBrush NeutralBrush = new SolidColorBrush(Color.FromRgb(0x91, 0xa0, 0xb7));
    private static readonly IBrush KnockDotBrush = new SolidColorBrush(Color.FromRgb(0xe3, 0x5a, 0x5a));
    private static readonly IBrush AudioActiveBrush = new SolidColorBrush(Color.FromRgb(0x38, 0xbd, 0xf8));
    private static readonly IBrush AudioInactiveBrush = new SolidColorBrush(Color.FromRgb(0x91, 0xa0, 0xb7));

    private readonly KdLogPlayer player;
    private readonly KdLogHeader header;
    private readonly LiveAudioPlayer audio = new();
    private readonly LevelViewModel level;
    private readonly SpectrumViewModel spectrum;
    private readonly WaterfallViewModel waterfall;
    private int speedIndex = Array.IndexOf(Speeds, 1.0);
    /// <summary>
    /// Holds one of level, spectrum or waterfall; the IsXxxPage flags compare against it by
    /// reference.
    /// </summary>
    private object currentPage;
    private bool audioEnabled;
    /// <summary>
    /// Percent on the 0-100 scale; 70 gives a gain of 1.4 once audio is enabled.
    /// </summary>
    private double volume = 70;
    private bool knockFocus;
    /// <summary>
    /// Either 1 or 2, compared with KdRawRecord.Channel in OnRaw; it starts on KS1.
    /// </summary>
    private int listenChannel = 1;

    public ReplayViewModel(MainWindowViewModel parent, string path)
    {
        var log = KdLogReader.Read(path);
        header = log.Header;
        player = new KdLogPlayer(log);

        level = new LevelViewModel(parent, replay: true);
        level.SetRecordedThreshold(header.Threshold);
        // The replay pages show the band the log was recorded with.
        spectrum = new SpectrumViewModel(parent, replay: true) { BandLowHz = header.BandLowHz, BandHighHz = header.BandHighHz };
        waterfall = new WaterfallViewModel(parent, replay: true) { BandLowHz = header.BandLowHz, BandHighHz = header.BandHighHz };
        currentPage = level;

        Title = Path.GetFileNameWithoutExtension(path);
        Subtitle = BuildSubtitle(header, player.DurationMs);

        // Sorting by time lets each stats record be compared with the one recorded just before it.
        // OrderBy is stable, so records with the same time keep their file order.
        var ordered = log.Records.OrderBy(r => r.TRelMs).ToList();
        int inBandKnocks = 0;
        // -1 means no earlier stats record, so the first record is never a knock, whatever its
        // count.
        long lastBoardEvents = -1;
        foreach (var st in ordered.OfType<KdStatsRecord>())
        {
            // A rise of any size counts as one knock. With counts 5, 5, 7, 8, the records holding
            // 7 and 8 become events.
            bool knock = lastBoardEvents >= 0 && st.EventCount > lastBoardEvents;
            lastBoardEvents = st.EventCount;
            if (!knock) continue;
            // Both band edges are inclusive.
            bool inBand = InBand(st.PeakFreqHz);
            if (inBand) inBandKnocks++;
            // Events are added in time order, and OnStats relies on that order when it counts
            // knocks.
            Events.Add(new ReplayEventItem
            {
                TRelMs = st.TRelMs,
                TimeLabel = FmtTime(st.TRelMs, tenths: true),
                FreqLabel = $"{st.PeakFreqHz:0} Hz" + (inBand ? "" : " · out of band"),
                KindLabel = $"Knock · {st.PeakRatio:F1}×",
                Dot = inBand ? KnockDotBrush : OutOfBandBrush,
            });
        }
        // HasMultipleChannels needs raw records on both channel 1 and channel 2. A log with
        // channel 2 only still has audio but no channel switch.
        HasAudio = ordered.Any(r => r is KdRawRecord);
        HasMultipleChannels = ordered.Any(r => r is KdRawRecord { Channel: 1 })
            && ordered.Any(r => r is KdRawRecord { Channel: 2 });
        (BandCheckText, BandCheckBrush) = BuildBandCheck(inBandKnocks);

        // The player is subscribed only after Events is complete, because OnStats reads it.
        player.SpectrumDispatched += OnSpectrum;
        player.StatsDispatched += OnStats;
        player.RawDispatched += OnRaw;
        player.StateChanged += OnPlayerState;
        player.SeekReset += OnSeekReset;

        BackCommand = new RelayCommand(_ => parent.ShowContent(new RecordingsViewModel(parent)));
        ShowLevelCommand = new RelayCommand(_ => CurrentPage = level);
        ShowSpectrumCommand = new RelayCommand(_ => CurrentPage = spectrum);
        ShowWaterfallCommand = new RelayCommand(_ => CurrentPage = waterfall);
        PlayPauseCommand = new RelayCommand(_ => player.TogglePlay());
        StepCommand = new RelayCommand(_ => player.StepFrame());
        CycleSpeedCommand = new RelayCommand(_ =>
        {
            // The index wraps, so a press at 4× goes back to 0.25×.
            speedIndex = (speedIndex + 1) % Speeds.Length;
            player.SetSpeed(Speeds[speedIndex]);
            Raise(nameof(SpeedLabel));
        });
        // The clicked item arrives as the command parameter; any other object is ignored.
        SeekEventCommand = new RelayCommand(o => { if (o is ReplayEventItem e) player.Seek(e.TRelMs); });
        CycleChannelCommand = new RelayCommand(_ =>
        {
            // The queued audio is dropped so samples from the previous channel do not play on
            // after the switch. The listen mode is then reapplied to the fresh buffer.
            listenChannel = listenChannel == 1 ? 2 : 1;
            audio.ClearBuffer();
            ApplyListenMode();
            Raise(nameof(ChannelLabel));
        });
    }

    // ---- header ----

    public string Title { get; }
    public string Subtitle { get; }

    // ---- pages ----

    public object CurrentPage
    {
        get => currentPage;
        private set
        {
            // Set returns false for the same page, so the three flags are raised only on a real
            // switch.
            if (!Set(ref currentPage, value)) return;
            Raise(nameof(IsLevelPage));
            Raise(nameof(IsSpectrumPage));
            Raise(nameof(IsWaterfallPage));
        }
    }

    public bool IsLevelPage => ReferenceEquals(currentPage, level);
    public bool IsSpectrumPage => ReferenceEquals(currentPage, spectrum);
    public bool IsWaterfallPage => ReferenceEquals(currentPage, waterfall);

    public ICommand BackCommand { get; }
    public ICommand ShowLevelCommand { get; }
    public ICommand ShowSpectrumCommand { get; }
    public ICommand ShowWaterfallCommand { get; }

    // ---- transport ----

    public ICommand PlayPauseCommand { get; }
    public ICommand StepCommand { get; }
    public ICommand CycleSpeedCommand { get; }

    public string PlayPauseGlyph => player.IsPlaying ? "⏸" : "▶";
    /// <summary>
    /// The "0.##" format gives 0.25×, 0.5×, 1×, 2× and 4×.
    /// </summary>
    public string SpeedLabel => $"{Speeds[speedIndex]:0.##}×";

    public double DurationSeconds => player.DurationMs / 1000.0;
    public string DurationLabel => FmtTime(player.DurationMs, tenths: false);
    public string PositionLabel => FmtTime(player.PositionMs, tenths: false);

    /// <summary>Slider position. Setting it seeks; the echo of the player's own position (within
    /// a millisecond) is ignored.</summary>
    public double PositionSeconds
    {
        get => player.PositionMs / 1000.0;
        set
        {
            // OnPlayerState raises PositionSeconds, and the slider writes back the value it just
            // read. For example, 12.345 s is 12345 ms against a position of 12345 ms, so the
            // difference is under 1 and no seek happens.
            if (Math.Abs(value * 1000.0 - player.PositionMs) < 1.0) return;
            player.Seek(value * 1000.0);
        }
    }

    // ---- events and band check ----

    public ObservableCollection<ReplayEventItem> Events { get; } = new();
    /// <summary>
    /// Events is filled only in the constructor, so this never needs a change notification.
    /// </summary>
    public bool HasEvents => Events.Count > 0;
    public ICommand SeekEventCommand { get; }

    public string BandCheckText { get; }
    public IBrush BandCheckBrush { get; }

    // ---- stats strip ----

    public ReplayStats Stats { get; } = new();

    // ---- recorded audio ----

    public bool HasAudio { get; }
    public bool HasMultipleChannels { get; }
    public ICommand CycleChannelCommand { get; }
    public string ChannelLabel => listenChannel == 2 ? "KS2" : "KS1";

    public bool IsAudioEnabled
    {
        get => audioEnabled;
        set
        {
            if (!Set(ref audioEnabled, value)) return;
            if (value)
            {
                // Arming comes first, then the current volume and listen mode are applied.
                // Settings changed while audio was off therefore take effect here.
                audio.Arm();
                audio.SetVolume((float)(volume / 50.0));
                ApplyListenMode();
            }
            else
            {
                audio.Disarm();
                audio.Stop();
            }
            Raise(nameof(AudioTooltip));
            Raise(nameof(AudioIconBrush));
        }
    }

    /// <summary>Volume 0-100 %, a gain of value / 50 as on the live listen path.</summary>
    public double Volume
    {
        get => volume;
        set
        {
            // The value is clamped before it is stored, so 150 becomes 100 and a gain of 2.0. The
            // gain reaches the audio player even while listening is off.
            if (!Set(ref volume, Math.Clamp(value, 0.0, 100.0))) return;
            audio.SetVolume((float)(volume / 50.0));
        }
    }

    public bool KnockFocus
    {
        get => knockFocus;
        set
        {
            if (!Set(ref knockFocus, value)) return;
            // The mode is pushed at once, even while audio is disabled; enabling applies it again.
            ApplyListenMode();
        }
    }

    /// <summary>
    /// A log without raw audio shows that message whatever the enabled state is.
    /// </summary>
    public string AudioTooltip =>
        !HasAudio ? "No raw audio in this log"
        : !audioEnabled ? "Listen to the recorded audio"
        : "Listening to the recorded audio (tap to mute)";

    public IBrush AudioIconBrush => audioEnabled ? AudioActiveBrush : AudioInactiveBrush;

    // ---- player feed (UI thread) ----

    private void OnSpectrum(float[] row)
    {
        // The same row feeds both pages, so Spectrum and Waterfall stay in step.
        spectrum.PushReplayRow(row);
        waterfall.PushReplayRow(row);
    }

    private void OnStats(KdStatsRecord st)
    {
        level.PushReplayStats(st.Ratio, st.PeakRatio);
        int knocks = 0;
        while (knocks < Events.Count && Events[knocks].TRelMs <= st.TRelMs) knocks++;
        Stats.Apply(st, header.Threshold, knocks);
    }

    private void OnRaw(KdRawRecord raw)
    {
        // Raw records from the channel not being listened to are dropped. The header's sample rate
        // and the record's time go along so the audio can be placed in time.
        if (raw.Channel != listenChannel) return;
        audio.PushRawTimed(raw.Samples, raw.Samples.Length, (int)header.SampleRateHz, raw.TRelMs);
    }

    /// <summary>Before a seek's prefill: the pages and the queued audio start over.</summary>
    private void OnSeekReset()
    {
        // Clearing comes before the prefill, so the records replayed up to the seek target rebuild
        // every page from empty.
        level.ResetTrend();
        spectrum.ClearReplay();
        waterfall.ClearReplay();
        Stats.Reset();
        audio.ClearBuffer();
    }

    private void OnPlayerState()
    {
        // The player's position and play state changed, so the glyph, the slider and the time
        // label are refreshed together.
        Raise(nameof(PlayPauseGlyph));
        Raise(nameof(PositionSeconds));
        Raise(nameof(PositionLabel));
    }

    /// <summary>
    /// Knock focus uses the band the log was recorded with, not the live board's band.
    /// </summary>
    private void ApplyListenMode() =>
        audio.SetListeningMode(knockFocus ? ListenMode.KnockFocus : ListenMode.Natural,
            header.BandLowHz, header.BandHighHz);

    // ---- helpers ----

    private bool InBand(float hz) => hz >= header.BandLowHz && hz <= header.BandHighHz;

    /// <summary>How many of the knocks peaked inside the band the log was recorded with.</summary>
    private (string, IBrush) BuildBandCheck(int inside)
    {
        var band = $"Recorded band {header.BandLowHz}–{header.BandHighHz} Hz";
        // With no knocks there is nothing to check, so the text takes the neutral colour.
        if (Events.Count == 0) return ($"{band}. No knocks to check.", NeutralBrush);
        // For example, 3 of 4 knocks inside the band reads "3 of 4" in the out-of-band colour;
        // only a full match is green.
        return inside == Events.Count
            ? ($"{band}: all {inside} knocks peaked inside it.", InBandBrush)
            : ($"{band}: {inside} of {Events.Count} knocks peaked inside it.", OutOfBandBrush);
    }

    private static string BuildSubtitle(KdLogHeader h, uint durationMs)
    {
        var parts = new List<string>();
        // A start time of 0 leaves the date out. "g" gives the short local date and time in the
        // current culture.
        if (h.StartUnixMs > 0)
            parts.Add(DateTimeOffset.FromUnixTimeMilliseconds(h.StartUnixMs).LocalDateTime.ToString("g"));
        parts.Add(FmtTime(durationMs, tenths: false));
        // Empty serial and firmware strings and a zero sample rate are left out. Duration and
        // threshold always appear.
        if (h.Serial.Length > 0) parts.Add($"S/N {h.Serial}");
        if (h.Firmware.Length > 0) parts.Add($"FW {h.Firmware}");
        if (h.SampleRateHz > 0) parts.Add($"{h.SampleRateHz} Hz");
        parts.Add($"threshold {h.Threshold:0.##}×");
        return string.Join("  ·  ", parts);
    }

    /// <summary>mm:ss (or h:mm:ss), with tenths for event times: 75300 ms is 01:15.3.</summary>
    private static string FmtTime(double ms, bool tenths)
    {
        // Durations of an hour or more show hours with no padding, so 3725000 ms is 1:02:05.
        var t = TimeSpan.FromMilliseconds(ms);
        var s = t.TotalHours >= 1
            ? $"{(int)t.TotalHours}:{t.Minutes:D2}:{t.Seconds:D2}"
            : $"{t.Minutes:D2}:{t.Seconds:D2}";
        // Tenths are truncated, not rounded, so 75399 ms is still 01:15.3.
        return tenths ? $"{s}.{t.Milliseconds / 100}" : s;
    }

    public void Dispose()
    {
        // Playback is paused before the player is disposed, so no dispatch reaches the pages as
        // they are disposed.
        player.Pause();
        player.Dispose();
        audio.Dispose();
        level.Dispose();
        spectrum.Dispose();
        waterfall.Dispose();
    }
}

/// <summary>The replay's stats strip: the latest recorded KS1 stats frame.</summary>
public sealed class ReplayStats : ViewModelBase
{
    private static readonly IBrush ValueBrush = new SolidColorBrush(Color.FromRgb(0xe6, 0xe9, 0xef));
    private static readonly IBrush DangerBrush = new SolidColorBrush(Color.FromRgb(0xe3, 0x5a, 0x5a));
    private static readonly IBrush IdleBrush = new SolidColorBrush(Color.FromRgb(0x52, 0x59, 0x64));

    /// <summary>
    /// These starting values match what Reset restores.
    /// </summary>
    private string ratioText = "—";
    private string peakText = "—";
    private IBrush peakBrush = ValueBrush;
    private int knockCount;
    private string stateText = "idle";
    private IBrush stateBrush = IdleBrush;
    private string bandPeakText = "—";

    public string RatioText { get => ratioText; private set => Set(ref ratioText, value); }
    public string PeakText { get => peakText; private set => Set(ref peakText, value); }
    public IBrush PeakBrush { get => peakBrush; private set => Set(ref peakBrush, value); }
    /// <summary>Knocks recorded up to the current position.</summary>
    public int KnockCount { get => knockCount; private set => Set(ref knockCount, value); }
    public string StateText { get => stateText; private set => Set(ref stateText, value); }
    public IBrush StateBrush { get => stateBrush; private set => Set(ref stateBrush, value); }
    public string BandPeakText { get => bandPeakText; private set => Set(ref bandPeakText, value); }

    /// <summary>Shows one stats record; a peak at or over the recorded threshold reads as danger.</summary>
    public void Apply(KdStatsRecord st, float threshold, int knocksSoFar)
    {
        RatioText = $"{st.Ratio:F2}";
        // A peak ratio of 0 or less shows as "—".
        PeakText = st.PeakRatio > 0 ? $"{st.PeakRatio:F2}" : "—";
        // A threshold of 0 or less never shows danger. With a threshold of 3.0, a peak of exactly
        // 3.0 turns red.
        PeakBrush = threshold > 0 && st.PeakRatio >= threshold ? DangerBrush : ValueBrush;
        KnockCount = knocksSoFar;
        // The state comes from the record's own knock flag, not from the event count used for
        // Events.
        StateText = st.KnockFlag ? "KNOCK" : "idle";
        StateBrush = st.KnockFlag ? DangerBrush : IdleBrush;
        // A peak frequency of 0 or less shows as "—".
        BandPeakText = st.PeakFreqHz > 0 ? $"{st.PeakFreqHz:0} Hz" : "—";
    }

    /// <summary>
    /// Called from OnSeekReset so the strip starts empty before the prefill.
    /// </summary>
    public void Reset()
    {
        RatioText = "—";
        PeakText = "—";
        PeakBrush = ValueBrush;
        KnockCount = 0;
        StateText = "idle";
        StateBrush = IdleBrush;
        BandPeakText = "—";
    }
}
