using Avalonia.Media;

namespace PelvaVio.V3.Desktop.ViewModels;

/// <summary>One captured knock, as displayed in the Replay event log.</summary>
public sealed class ReplayEventItem
{
    /// <summary>
    /// Time relative to the capture, in milliseconds.
    /// </summary>
    public double TRelMs { get; init; }
    public string TimeLabel { get; init; } = "";
    public string FreqLabel { get; init; } = "";
    public string KindLabel { get; init; } = "";
    public IBrush Dot { get; init; } = Brushes.Gray;
}
