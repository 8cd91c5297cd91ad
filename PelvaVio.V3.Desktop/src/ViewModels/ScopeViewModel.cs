using System;
using Avalonia.Threading;
using PelvaVio.V3.Core;
using PelvaVio.V3.Protocol;

namespace PelvaVio.V3.Desktop.ViewModels;

/// <summary>
/// Scope screen: the last <see cref="WindowSamples"/> RAW samples per channel in a ring the plot
/// unwraps from <see cref="WriteIndex"/>. Samples arrive on the parser thread, optionally through
/// the display-only <see cref="ScopeBandPass"/>; <see cref="Updated"/> fires on the UI thread.
/// </summary>
public sealed class ScopeViewModel : LivePlotViewModelBase, IDisposable
{
    /// <summary>Ring length; the plot draws exactly this many samples.</summary>
    public const int WindowSamples = 4096;

    private readonly ScopeBandPass filter = new();
    private readonly ScopeBandPass filterKs2 = new();
    private readonly short[] scratch = new short[WindowSamples];
    private bool filterEnabled;
    private bool paused;
    private bool showKs1 = true;
    private bool showKs2 = true;
    private double gainKs1 = 1;
    private double gainKs2 = 1;

    /// <summary>Guards both rings and their write indexes.</summary>
    public object SamplesLock { get; } = new();
    public short[] Samples { get; } = new short[WindowSamples];
    public short[] SamplesKs2 { get; } = new short[WindowSamples];
    /// <summary>Next slot to write, so the oldest sample sits here.</summary>
    public int WriteIndex { get; private set; }
    public int WriteIndexKs2 { get; private set; }
    public bool HasData { get; private set; }
    public bool HasDataKs2 { get; private set; }


    public ScopeViewModel(MainWindowViewModel parent)
        : base(parent)
    {
        parent.RawFrameReceived += OnRawFrame;
        parent.TaggedRawFrameReceived += OnTaggedRawFrame;
        FollowKs2();
    }

    // ---- controls ----

    /// <summary>Display-only 1–10 kHz band-pass on the incoming samples; off = raw samples.</summary>
    public bool ScopeFilterEnabled
    {
        get => filterEnabled;
        set
        {
            lock (SamplesLock)
            {
                if (filterEnabled == value) return;
                filterEnabled = value;
                // Fresh filter history, so the first filtered samples carry no stale state.
                filter.Reset();
                filterKs2.Reset();
            }
            Raise(nameof(ScopeFilterEnabled));
            Raise(nameof(ScopeFilterLabel));
        }
    }

    public string ScopeFilterLabel => filterEnabled ? "1–10 kHz filter: ON" : "1–10 kHz filter: OFF";

    /// <summary>Frozen: incoming samples are dropped, the trace stays as it was.</summary>
    public bool ScopePaused
    {
        get => paused;
        set
        {
            if (Set(ref paused, value)) Raise(nameof(ScopePauseLabel));
        }
    }

    public string ScopePauseLabel => paused ? "▶ Run" : "❚❚ Pause";

    public double GainKs1
    {
        get => gainKs1;
        set
        {
            if (!Set(ref gainKs1, Math.Clamp(value, 1, 50))) return;
            Raise(nameof(ScopeGain1Label));
            RaiseUpdated();
        }
    }

    public double GainKs2
    {
        get => gainKs2;
        set
        {
            if (!Set(ref gainKs2, Math.Clamp(value, 1, 50))) return;
            Raise(nameof(ScopeGain2Label));
            RaiseUpdated();
        }
    }

    public string ScopeGain1Label => $"×{gainKs1:0.#}";
    public string ScopeGain2Label => $"×{gainKs2:0.#}";

    public bool ShowKs1
    {
        get => showKs1;
        set { if (Set(ref showKs1, value)) RaiseUpdated(); }
    }

    public bool ShowKs2
    {
        get => showKs2;
        set { if (Set(ref showKs2, value)) RaiseUpdated(); }
    }

    // ---- layout ----

    /// <summary>The second trace and its controls show with KS2.</summary>
    protected override void OnKs2ActiveChanged(bool active)
    {
        // The single layout has no KS1 trace toggle, so a hidden KS1 trace comes back.
        if (!active) ShowKs1 = true;
        RaiseUpdated();
    }

    // ---- feed (parser thread) ----

    private void OnRawFrame(RawFrame f)
    {
        if (Append(f.Samples, ks2: false)) PostUpdated();
    }

    private void OnTaggedRawFrame(byte channel, RawFrame f)
    {
        if (channel == 2 && Append(f.Samples, ks2: true)) PostUpdated();
    }

    /// <summary>Writes one frame into the channel's ring (through the filter when it is on);
    /// false when paused.</summary>
    private bool Append(short[] samples, bool ks2)
    {
        if (paused) return false;
        lock (SamplesLock)
        {
            var ring = ks2 ? SamplesKs2 : Samples;
            var at = ks2 ? WriteIndexKs2 : WriteIndex;
            // Only the newest window matters when a frame is longer than the ring.
            var src = samples.AsSpan(Math.Max(0, samples.Length - WindowSamples));
            if (filterEnabled)
            {
                var sr = (int)Math.Round(SpectrumEngine.CurrentSampleRateHz);
                (ks2 ? filterKs2 : filter).Process(src, scratch, sr);
                src = scratch.AsSpan(0, src.Length);
            }
            foreach (var s in src)
            {
                ring[at] = s;
                at = (at + 1) % WindowSamples;
            }
            if (ks2) { WriteIndexKs2 = at; HasDataKs2 = true; }
            else { WriteIndex = at; HasData = true; }
        }
        return true;
    }


    public void Dispose()
    {
        parent.RawFrameReceived -= OnRawFrame;
        parent.TaggedRawFrameReceived -= OnTaggedRawFrame;
        StopFollowingKs2();
    }
}
