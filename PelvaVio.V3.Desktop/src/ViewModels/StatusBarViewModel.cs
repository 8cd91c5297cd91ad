using System.Diagnostics;

namespace PelvaVio.V3.Desktop.ViewModels;

/// <summary>
/// Bottom status bar: while a session is live it shows the detection frame rate, the parser's CRC
/// error count and the sequence-gap count. Fed once per UI tick by <see cref="MainWindowViewModel"/>.
/// </summary>
public sealed class StatusBarViewModel : ViewModelBase
{
    /// <summary>The frame rate is re-measured over windows of at least this length.</summary>
    private const double RateWindowSeconds = 1.0;

    private bool hasWindow;
    private long windowStartTicks;
    private long windowStartFrames;

    private bool isLive;
    /// <summary>True while a live session (USB or remote watch) feeds the bar.</summary>
    public bool IsLive
    {
        get => isLive;
        private set => Set(ref isLive, value);
    }

    private double framesPerSecond;
    /// <summary>Detection frames per second over the last completed window; 0 until one completes.</summary>
    public double FramesPerSecond
    {
        get => framesPerSecond;
        private set => Set(ref framesPerSecond, value);
    }

    private long crcErrors;
    public long CrcErrors
    {
        get => crcErrors;
        private set => Set(ref crcErrors, value);
    }

    private long seqGaps;
    public long SeqGaps
    {
        get => seqGaps;
        private set => Set(ref seqGaps, value);
    }

    /// <summary>Back to the idle bar; the next live tick starts a fresh rate window.</summary>
    public void Reset()
    {
        hasWindow = false;
        IsLive = false;
        FramesPerSecond = 0;
        CrcErrors = 0;
        SeqGaps = 0;
    }

    /// <summary>
    /// One UI tick: <paramref name="frames"/> is the running detection-frame count,
    /// <paramref name="crcErrors"/> and <paramref name="gaps"/> the running error counts. Not live
    /// means idle: the bar goes back to its reset state.
    /// </summary>
    public void OnTick(long frames, long crcErrors, long gaps, bool live)
    {
        if (!live)
        {
            if (IsLive || hasWindow) Reset();
            return;
        }
        IsLive = true;
        CrcErrors = crcErrors;
        SeqGaps = gaps;

        long now = Stopwatch.GetTimestamp();
        // A count that went down means the counter was reset under us: start a new window from
        // the current count rather than showing a negative rate.
        if (!hasWindow || frames < windowStartFrames)
        {
            hasWindow = true;
            windowStartTicks = now;
            windowStartFrames = frames;
            return;
        }
        double seconds = (now - windowStartTicks) / (double)Stopwatch.Frequency;
        if (seconds < RateWindowSeconds) return;
        FramesPerSecond = (frames - windowStartFrames) / seconds;
        windowStartTicks = now;
        windowStartFrames = frames;
    }
}
