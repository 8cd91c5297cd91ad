namespace PelvaVio.V3.Desktop.ViewModels;

/// <summary>
/// Keeps a low/high cursor pair ordered and inside the allowed frequency range.
/// </summary>
public static class BandConstraint
{
    public const int MinLowHz = 100;
    public const int MaxHighHz = 22_000;
    /// <summary>
    /// Lower bound of the separation enforced by Push, not ClampToRange; ClampToRange keeps only a
    /// one-Hz order.
    /// </summary>
    public const int MinGapHz = 1;

    /// <summary>
    /// The cursor that is not being moved yields so that the pair stays at least one Hz apart.
    /// </summary>
    public static (int Low, int High) Push(int requestedLow, int requestedHigh, Edge moving)
    {
        var low = requestedLow;
        var high = requestedHigh;

        if (moving == Edge.Low)
        {
            // Moving low onto or past high drags high up; e.g. low 5000, high 4000 gives high
            // 5001.
            if (low > high - MinGapHz)
                high = low + MinGapHz;
        }
        else if (high < low + MinGapHz)
        {
            low = high - MinGapHz;
        }

        // Clamping after pushing can move the cursor being dragged: low 21999 pushes high to
        // 22000; low 22000 ends at 21999.
        return ClampToRange(low, high);
    }

    public static (int Low, int High) ClampToRange(int low, int high)
    {
        var clampedHigh = Math.Clamp(high, MinLowHz + 1, MaxHighHz);
        var clampedLow = Math.Clamp(low, MinLowHz, clampedHigh - 1);
        return (clampedLow, clampedHigh);
    }

    public enum Edge
    {
        Low,
        High,
    }
}
