using System.Globalization;
using Avalonia.Threading;

namespace PelvaVio.V3.Desktop.ViewModels;

/// <summary>
/// Diagnostics tab: a read-only view of the connection, the board's identity and licence answers,
/// and the parser's frame and error counters kept by <see cref="MainWindowViewModel"/>. Refreshed
/// twice a second while the tab is shown.
/// </summary>
public sealed class DiagnosticsViewModel : ViewModelBase, IDisposable
{
    private const int RefreshIntervalMs = 500;
    private const string None = "—";

    private readonly MainWindowViewModel parent;
    private readonly DispatcherTimer refreshTimer;

    public DiagnosticsViewModel(MainWindowViewModel parent)
    {
        this.parent = parent;
        refreshTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(RefreshIntervalMs) };
        // Every value below reads the parent on demand, so one all-properties change refreshes
        // the whole tab.
        refreshTimer.Tick += (_, _) => Raise(null);
        refreshTimer.Start();
    }

    public string Port => parent.CurrentPortName ?? None;

    /// <summary>Local start time of the session and how long it has run.</summary>
    public string ConnectedSince
    {
        get
        {
            if (parent.ConnectedAtUtc is not { } at) return None;
            var up = DateTime.UtcNow - at;
            return $"{at.ToLocalTime():yyyy-MM-dd HH:mm:ss}  ({(int)up.TotalHours:D2}:{up.Minutes:D2}:{up.Seconds:D2})";
        }
    }

    public string DeviceName => parent.DeviceName;
    public string FirmwareVersion => parent.FirmwareVersion;
    public string SerialNumber => parent.SerialNumber;
    public string HardwareId => parent.HwCompat?.ToString(CultureInfo.InvariantCulture) ?? None;

    public string LicenseState => parent.IsConnected ? parent.CurrentLicense.State.ToString() : None;
    public string LicenseUid => parent.CurrentLicense.UidHex is { Length: > 0 } uid ? uid : None;
    public string BoardIsLicensed => YesNo(parent.BoardIsLicensed);
    public string BoardAntiClone => YesNo(parent.BoardAntiClone);

    public long DetectionFrames => parent.DetectionFrameCount;
    public long RawFrames => parent.RawFrameCount;
    public long TaggedDetectionFrames => parent.TaggedDetectionFrameCount;
    public long TaggedRawFrames => parent.TaggedRawFrameCount;
    public long CrcErrors => parent.CrcErrorCountStat;
    public long SeqGaps => parent.SeqGapCount;
    public long StreamRestarts => parent.StreamRestartCount;

    private static string YesNo(bool? v) => v switch { true => "yes", false => "no", null => None };

    public void Dispose() => refreshTimer.Stop();
}
