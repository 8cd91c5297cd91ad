using Avalonia.Media;
using PelvaVio.V3.Core;
using PelvaVio.V3.Protocol;

namespace PelvaVio.V3.Desktop.ViewModels;

/// <summary>
///   Live spectrum-analysis panel: per-frame counts + peak ratio + knock
///   state. Displays the latest DetectionFrame so the user can watch the
///   ratio climb in real time while knocking.
/// </summary>
public sealed class ReadoutViewModel : ViewModelBase
{
    /// <summary>How long after a knock event the KNOCK indicator stays lit.</summary>
    private static readonly TimeSpan KnockHoldTime = TimeSpan.FromMilliseconds(150);

    // Idle KNOCK indicator + neutral value text brushes — fixed tokens, never
    // recoloured. The KNOCK-active brush is built per-instance from the
    // <see cref="AccentColor"/> below so each reporter's box lights up in
    // its own colour.
    private static readonly IBrush IdleBrush         = new SolidColorBrush(Color.FromRgb(0x52, 0x59, 0x64));
    private static readonly IBrush KnockBrushRed     = new SolidColorBrush(Color.FromRgb(0xe3, 0x5a, 0x5a));
    private static readonly IBrush ValueNormalBrush  = new SolidColorBrush(Color.FromRgb(0xe6, 0xe9, 0xef));
    private static readonly IBrush FreqNormalBrush   = new SolidColorBrush(Color.FromRgb(0xe6, 0xe9, 0xef));
    private static readonly IBrush FreqInBandBrush   = new SolidColorBrush(Color.FromRgb(0xe3, 0x5a, 0x5a));

    /// <summary>Sky-blue default — used by the no-arg constructor.</summary>
    public ReadoutViewModel() : this(Color.FromRgb(0x38, 0xbd, 0xf8))
    {
    }

    public ReadoutViewModel(Color accent)
    {
        AccentColor    = accent;
        _knockActiveBrush = new SolidColorBrush(accent);
    }

    /// <summary>
    ///   Per-instance accent colour; the KNOCK-active brush is built from it.
    /// </summary>
    public Color AccentColor { get; }

    // Per-instance KNOCK-active brush, built in the (Color) ctor and
    // assigned in OnDetectionFrame while the knock-hold window is active.
    private readonly IBrush _knockActiveBrush;

    private string _bandPeakHz = "—";
    public string BandPeakHz
    {
        get => _bandPeakHz;
        private set => Set(ref _bandPeakHz, value);
    }

    private string _topFreqHz = "—";
    public string TopFreqHz
    {
        get => _topFreqHz;
        private set => Set(ref _topFreqHz, value);
    }

    private string _ratio = "—";
    public string Ratio
    {
        get => _ratio;
        private set => Set(ref _ratio, value);
    }

    private string _peakRatio = "—";
    public string PeakRatio
    {
        get => _peakRatio;
        private set => Set(ref _peakRatio, value);
    }

    private IBrush _peakRatioBrush = ValueNormalBrush;
    public IBrush PeakRatioBrush
    {
        get => _peakRatioBrush;
        private set => Set(ref _peakRatioBrush, value);
    }

    /// <summary>
    ///   Current threshold ratio. Surfaces alongside PeakRatio so the operator
    ///   can compute the margin at a glance: <c>margin = Peak − Threshold</c>.
    ///   Em-dash placeholder until a threshold is known.
    /// </summary>
    private string _thresholdRatio = "—";
    public string ThresholdRatio
    {
        get => _thresholdRatio;
        private set => Set(ref _thresholdRatio, value);
    }

    private string _eventCount = "0";
    public string EventCount
    {
        get => _eventCount;
        private set => Set(ref _eventCount, value);
    }

    // Equality guard for KnockPulse in OnDetectionFrame: frames repeating the
    // same EventCount must not fire a pulse. -1 sentinel = "no event observed
    // yet since reset".
    private long lastEventCount = -1;

    private string _knockState = "idle";
    public string KnockState
    {
        get => _knockState;
        private set => Set(ref _knockState, value);
    }

    private IBrush _knockBrush = Brushes.Gray;
    /// <summary>Bound by the KNOCK dot Ellipse Fill so the circle colors per state.</summary>
    public IBrush KnockBrush
    {
        get => _knockBrush;
        private set => Set(ref _knockBrush, value);
    }

    private IBrush _freqBrush = FreqNormalBrush;
    public IBrush FreqBrush
    {
        get => _freqBrush;
        private set => Set(ref _freqBrush, value);
    }

    /// <summary>
    ///   Fires once per fresh knock pulse, carrying a 0‑1 intensity derived
    ///   from how far above threshold the peak ratio was.
    /// </summary>
    public event Action<double>? KnockPulse;

    /// <summary>
    ///   Map a peak ratio to a pulse intensity between 0.25 and 1: 0.25 at or
    ///   below threshold, growing logarithmically up to 1 at 16× the threshold.
    ///   A threshold of 1 is assumed when none is known yet.
    /// </summary>
    private double KnockIntensity(float peakRatio)
    {
        // A threshold of zero or below (never set, or cleared by Reset) falls back to 1, so the
        // raw peak ratio is used as the multiple.
        double threshold = currentThreshold > 0f ? currentThreshold : 1.0;
        // Ratios below threshold clamp to 1 (t = 0, intensity 0.25) and anything past 16× clamps
        // to full intensity, so t stays in 0..1.
        double over = Math.Clamp(peakRatio / threshold, 1.0, 16.0);
        // Logarithmic scale over 1..16: a peak at 4× threshold gives t = log 4 / log 16 = 0.5, so
        // intensity 0.25 + 0.375 = 0.625; 2× gives 0.4375.
        double t = Math.Log(over) / Math.Log(16.0);
        // Floor at 0.25 so even a marginal knock gets a visible (if short) flash.
        return Math.Clamp(0.25 + 0.75 * t, 0.25, 1.0);
    }

    /// <summary>Last threshold passed to <see cref="SetPeakRatio"/>.</summary>
    private float currentThreshold;
    /// <summary>
    /// MinValue makes the hold-window test false until the first knock flag arrives.
    /// </summary>
    private DateTime lastKnockUtc = DateTime.MinValue;

    /// <summary>
    ///   Apply one detection frame to the panel. Updates the band peak, ratio,
    ///   event count and the live-knock indicator.
    /// </summary>
    public void OnDetectionFrame(DetectionFrame f, string bandPeakText)
    {
        BandPeakHz = bandPeakText;
        Ratio = $"{f.Ratio:F2}";
        EventCount = f.EventCount.ToString();

        // KnockPulse fires once per fresh event — i.e. on the rising edge of
        // EventCount past the previously-seen value. Frames carrying the same
        // EventCount as the last one do NOT trigger this branch.
        long n = f.EventCount;
        // The first frame after construction or Reset only records the count, so a stream that
        // starts mid-run with a nonzero count does not flash. A count that goes down is also
        // ignored, and the lower value becomes the new baseline.
        if (lastEventCount >= 0 && n > lastEventCount)
            KnockPulse?.Invoke(KnockIntensity(f.PeakRatio));
        lastEventCount = n;

        // The hold is measured from the last flagged frame, so the indicator only turns off when
        // another frame arrives after 150 ms; with no frames it stays lit.
        if (f.KnockFlag)
            lastKnockUtc = DateTime.UtcNow;

        // Top frequency and peak ratio are set separately through
        // SetTopFreq / SetPeakRatio; don't overwrite here.
        bool active = DateTime.UtcNow - lastKnockUtc < KnockHoldTime;
        KnockState = active ? "KNOCK" : "idle";
        KnockBrush  = active ? _knockActiveBrush : IdleBrush;
    }

    /// <summary>
    /// Set the Top Freq value + its colored brush.
    /// </summary>
    public void SetTopFreq(string topText, bool inBand)
    {
        TopFreqHz = topText;
        FreqBrush = inBand ? FreqInBandBrush : FreqNormalBrush;
    }

    /// <summary>
    /// Set the Peak ratio + threshold values + their colored brush.
    ///
    ///   - peak <= 0 (or non-finite) → "—" placeholder
    ///   - peak >= threshold → red "danger" brush
    ///   - otherwise → neutral brush
    /// </summary>
    public void SetPeakRatio(float peak, float threshold)
    {
        // Stored even when the peak is invalid, so KnockIntensity uses the latest threshold on the
        // next pulse.
        currentThreshold = threshold;
        ThresholdRatio = threshold > 0f ? $"{threshold:F2}" : "—";

        // The NaN and infinity check follows the zero test; NaN fails the <= comparison, so it
        // relies on IsFinite to reach the placeholder.
        if (peak <= 0f || !float.IsFinite(peak))
        {
            PeakRatio = "—";
            PeakRatioBrush = ValueNormalBrush;
            return;
        }
        PeakRatio = $"{peak:F2}";
        // With no known threshold (zero or below) the peak is never shown as danger, however
        // large.
        PeakRatioBrush = threshold > 0f && peak >= threshold
            ? KnockBrushRed
            : ValueNormalBrush;
    }

    /// <summary>Reset all live-readout fields to the between-runs idle state.</summary>
    public void Reset()
    {
        BandPeakHz      = "—";
        TopFreqHz       = "—";
        Ratio           = "—";
        PeakRatio       = "—";
        PeakRatioBrush  = ValueNormalBrush;
        ThresholdRatio  = "—";
        EventCount      = "0";
        KnockState      = "idle";
        KnockBrush      = IdleBrush;
        FreqBrush       = FreqNormalBrush;
        // The event-count baseline and threshold must be cleared along with the text; otherwise
        // the first frame of the next run could fire a pulse against the old count.
        lastKnockUtc    = DateTime.MinValue;
        lastEventCount = -1;
        currentThreshold   = 0f;
    }
}
