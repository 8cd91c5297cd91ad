using System;
using System.Diagnostics;
using Avalonia.Threading;
using PelvaVio.V3.Core;
using PelvaVio.V3.Protocol;

namespace PelvaVio.V3.Desktop.ViewModels;

/// <summary>
/// Spectrum screen (live) and the replay's Spectrum page. Live: KS1 RAW frames and KS2 tagged RAW
/// frames go through their own <see cref="SpectrumEngine"/> and <see cref="PeakHold"/> on the
/// parser thread; the plot is told through <see cref="Updated"/> on the UI thread. Replay: rows
/// come from the replay view model through <see cref="PushReplayRow"/>.
/// </summary>
public sealed class SpectrumViewModel : LivePlotViewModelBase, IDisposable
{
    /// <summary>A dragged band goes to the board at most once per interval (the board rewrites
    /// its settings on every set-band).</summary>
    private const int BandFlushIntervalMs = 100;

    private readonly bool replay;
    private readonly SpectrumEngine engine = new();
    private readonly SpectrumEngine engineKs2 = new();
    private readonly PeakHold peakHold = new(SpectrumEngine.BinCount);
    private readonly PeakHold peakHoldKs2 = new(SpectrumEngine.BinCount);
    private readonly Stopwatch clock = Stopwatch.StartNew();
    private readonly DispatcherTimer bandFlushTimer;
    private (int Low, int High)? pendingBand;
    private int bandLowHz;
    private int bandHighHz;
    private double dbRange;

    /// <summary>Guards the four spectrum buffers; the plot copies them under it.</summary>
    public object SpectrumLock { get; } = new();

    /// <summary>Latest KS1 spectrum in dB, <see cref="SpectrumEngine.BinCount"/> bins; null before any.</summary>
    public float[]? LatestSpectrum { get; private set; }
    public float[]? LatestSpectrumKs2 { get; private set; }
    /// <summary>Peak-hold traces; null until the channel's first spectrum.</summary>
    public float[]? PeakHoldValues { get; private set; }
    public float[]? PeakHoldValuesKs2 { get; private set; }

    /// <summary>Board-reported peak frequency per channel; 0 = no peak.</summary>
    public float PeakFreqHz { get; private set; }
    public float PeakFreqHzKs2 { get; private set; }

    public bool IsReplay => replay;


    public SpectrumViewModel(MainWindowViewModel parent, bool replay = false)
        : base(parent)
    {
        this.replay = replay;
        bandLowHz = parent.BandLowHz;
        bandHighHz = parent.BandHighHz;
        dbRange = Math.Clamp(-parent.DbFloor, 30, 140);
        bandFlushTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(BandFlushIntervalMs) };
        bandFlushTimer.Tick += (_, _) => FlushBand();
        if (replay) return;
        parent.RawFrameReceived += OnRawFrame;
        parent.TaggedRawFrameReceived += OnTaggedRawFrame;
        parent.DetectionFrameReceived += OnDetectionFrame;
        parent.TaggedDetectionFrameReceived += OnTaggedDetectionFrame;
        parent.BandChanged += OnBandChanged;
        FollowKs2();
        bandFlushTimer.Start();
    }

    // ---- band ----

    /// <summary>KS1 detection band. Set by the plot's handle drag: the pair is kept ordered and in
    /// range by <see cref="BandConstraint"/> and then goes to the board. A replay page only shows
    /// the band it is given (the recording's).</summary>
    public int BandLowHz
    {
        get => bandLowHz;
        set => MoveBand(value, bandHighHz, BandConstraint.Edge.Low);
    }

    public int BandHighHz
    {
        get => bandHighHz;
        set => MoveBand(bandLowHz, value, BandConstraint.Edge.High);
    }

    /// <summary>KS2 band as mirrored from the board (not draggable).</summary>
    public int BandLowHzKs2 => parent.Channels.Ks2.BandLowHz;
    public int BandHighHzKs2 => parent.Channels.Ks2.BandHighHz;

    private void MoveBand(int low, int high, BandConstraint.Edge moving)
    {
        var (lo, hi) = BandConstraint.Push(low, high, moving);
        if (lo == bandLowHz && hi == bandHighHz) return;
        ApplyBand(lo, hi);
        if (!replay) pendingBand = (lo, hi);
    }

    private void ApplyBand(int low, int high)
    {
        bool lowChanged = Set(ref bandLowHz, low, nameof(BandLowHz));
        bool highChanged = Set(ref bandHighHz, high, nameof(BandHighHz));
        if (lowChanged || highChanged) RaiseUpdated();
    }

    private void FlushBand()
    {
        // Cleared before the send, so the BandChanged it raises is taken as the board's band.
        if (pendingBand is not { } b) return;
        pendingBand = null;
        parent.RequestSetBand(b.Low, b.High);
        // A band the parent did not take (licence gate, invalid) does not stay shown.
        if ((parent.BandLowHz, parent.BandHighHz) != b) ApplyBand(parent.BandLowHz, parent.BandHighHz);
    }

    private void OnBandChanged(int low, int high)
    {
        Dispatcher.UIThread.Post(() =>
        {
            // A drag not yet sent wins over an older band.
            if (pendingBand is null) ApplyBand(low, high);
        });
    }

    // ---- dB range ----

    /// <summary>Span of the dB axis below 0 dB (slider 30..140); the axis floor is its negative and,
    /// on the live screen, also becomes the parent's weak-readout floor.</summary>
    public double SpectrumDbRange
    {
        get => dbRange;
        set
        {
            var v = Math.Round(Math.Clamp(value, 30, 140));
            if (!Set(ref dbRange, v)) return;
            Raise(nameof(DbAxisFloor));
            Raise(nameof(SpectrumDbRangeLabel));
            Raise(nameof(SpectrumDbRangeInfo));
            if (!replay) parent.RequestSetDbFloor(DbAxisFloor);
            RaiseUpdated();
        }
    }

    public double DbAxisFloor => -dbRange;
    public string SpectrumDbRangeLabel => $"{dbRange:0} dB";
    public string SpectrumDbRangeInfo => $"axis {DbAxisFloor:0}…0 dB · weaker peaks read \"weak\"";

    // ---- live feed (parser thread) ----

    private void OnRawFrame(RawFrame f)
    {
        // Only 1024-sample frames fit the engine.
        if (f.Samples.Length != SpectrumEngine.FftSize) return;
        var mag = engine.Process(f.Samples);
        lock (SpectrumLock)
        {
            LatestSpectrum = Store(LatestSpectrum, mag);
            peakHold.Update(mag, clock.Elapsed.TotalSeconds);
            PeakHoldValues = Store(PeakHoldValues, peakHold.Values);
        }
        PostUpdated();
    }

    private void OnTaggedRawFrame(byte channel, RawFrame f)
    {
        if (channel != 2 || f.Samples.Length != SpectrumEngine.FftSize) return;
        var mag = engineKs2.Process(f.Samples);
        lock (SpectrumLock)
        {
            LatestSpectrumKs2 = Store(LatestSpectrumKs2, mag);
            peakHoldKs2.Update(mag, clock.Elapsed.TotalSeconds);
            PeakHoldValuesKs2 = Store(PeakHoldValuesKs2, peakHoldKs2.Values);
        }
        PostUpdated();
    }

    private void OnDetectionFrame(DetectionFrame f) => PeakFreqHz = f.PeakFreqHz;

    private void OnTaggedDetectionFrame(byte channel, DetectionFrame f)
    {
        if (channel == 2) PeakFreqHzKs2 = f.PeakFreqHz;
    }

    /// <summary>Copies into the channel's own buffer; the engines reuse theirs.</summary>
    private static float[] Store(float[]? dst, float[] src)
    {
        dst ??= new float[src.Length];
        Array.Copy(src, dst, Math.Min(src.Length, dst.Length));
        return dst;
    }


    // ---- replay feed (UI thread) ----

    /// <summary>One dB row from the recording (bins as the player dispatches them). The row is
    /// copied: the player reuses its buffer.</summary>
    public void PushReplayRow(float[] dbRow)
    {
        lock (SpectrumLock)
        {
            LatestSpectrum = Store(LatestSpectrum, dbRow);
            peakHold.Update(LatestSpectrum, clock.Elapsed.TotalSeconds);
            PeakHoldValues = Store(PeakHoldValues, peakHold.Values);
            // No stats frame rides with a row: the marker follows the row's top bin (DC excluded).
            var top = 1;
            for (var i = 2; i < dbRow.Length; i++)
                if (dbRow[i] > dbRow[top]) top = i;
            PeakFreqHz = dbRow.Length > 1 ? (float)SpectrumEngine.BinToHz(top) : 0f;
        }
        RaiseUpdated();
    }

    /// <summary>Empties the replay trace and its peak hold (after a seek reset).</summary>
    public void ClearReplay()
    {
        lock (SpectrumLock)
        {
            LatestSpectrum = null;
            PeakHoldValues = null;
            peakHold.Reset();
            PeakFreqHz = 0f;
        }
        RaiseUpdated();
    }

    public void Dispose()
    {
        bandFlushTimer.Stop();
        if (replay) return;
        // A drag still waiting goes out before the handlers detach.
        FlushBand();
        parent.RawFrameReceived -= OnRawFrame;
        parent.TaggedRawFrameReceived -= OnTaggedRawFrame;
        parent.DetectionFrameReceived -= OnDetectionFrame;
        parent.TaggedDetectionFrameReceived -= OnTaggedDetectionFrame;
        parent.BandChanged -= OnBandChanged;
        StopFollowingKs2();
    }
}
