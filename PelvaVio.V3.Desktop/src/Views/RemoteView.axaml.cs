using Avalonia.Controls;

namespace PelvaVio.V3.Desktop.Views;

/// <summary>
/// Remote session: share this board's live data under a 6-digit code, or
/// enter a code to watch a remote board, with link quality, latency and
/// throughput of the running session.
/// </summary>
public partial class RemoteView : UserControl
{
    public RemoteView() { InitializeComponent(); }
}
