using System.Diagnostics;
using System.Text;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using PelvaVio.V3.Desktop.ViewModels;
using Xunit;

namespace PelvaVio.V3.Tests.Desktop;

/// <summary>The main window's shell: navigation between tabs and the status bar's counters.</summary>
public class ShellTests
{
    /// <summary>Lets the UI dispatcher run its timers for <paramref name="ms"/>.</summary>
    private static async Task Pump(int ms)
    {
        for (var until = DateTime.UtcNow.AddMilliseconds(ms); DateTime.UtcNow < until;)
        {
            await Task.Delay(20);
            Dispatcher.UIThread.RunJobs();
        }
    }

    [AvaloniaFact]
    public async Task Navigation_swaps_the_tab_and_disposes_the_outgoing_one_except_Remote()
    {
        using var main = new MainWindowViewModel();
        var sent = new List<string>();
        Action<byte[]> sink = b => sent.Add(Encoding.ASCII.GetString(b).TrimEnd('\n'));
        main.RemoteCommandSink = sink;

        // Level opens first; a threshold edit waits for its debounce, which only Dispose flushes
        // here since no timer has run.
        var level = Assert.IsType<LevelViewModel>(main.ActiveTabContent);
        level.Threshold = 42;
        Assert.Empty(sent);

        // The licence pill's command opens Diagnostics; leaving Level disposed it.
        main.ShowLicenseDetailsCommand.Execute(null);
        Assert.Equal("Diagnostics", main.SelectedNavItem?.Title);
        var diag = Assert.IsType<DiagnosticsViewModel>(main.ActiveTabContent);
        Assert.Single(sent, s => s.StartsWith("set-threshold 42", StringComparison.Ordinal));

        // Diagnostics refreshes every value (an all-properties change) while shown and stops once
        // navigated away from.
        int refreshes = 0;
        diag.PropertyChanged += (_, e) => refreshes += e.PropertyName is null ? 1 : 0;
        await Pump(700);
        Assert.True(refreshes > 0);

        var remoteItem = main.NavItems.First(n => n.Title == "Remote");
        main.SelectedNavItem = remoteItem;
        var remote = Assert.IsType<RemoteViewModel>(main.ActiveTabContent);
        refreshes = 0;
        await Pump(700);
        Assert.Equal(0, refreshes);

        // Leaving Remote keeps it alive: its Dispose would clear the command sink, and coming back
        // shows the same instance.
        main.SelectedNavItem = main.NavItems.First(n => n.Title == "Scope");
        Assert.IsType<ScopeViewModel>(main.ActiveTabContent);
        Assert.Same(sink, main.RemoteCommandSink);
        main.SelectedNavItem = remoteItem;
        Assert.Same(remote, main.ActiveTabContent);
    }

    [Fact]
    public void Status_bar_counts_while_live_and_idles_otherwise()
    {
        var bar = new StatusBarViewModel();
        var outer = Stopwatch.StartNew();
        bar.OnTick(1000, 2, 1, live: true);

        // Inside the first second there is no rate yet; the error counts show at once.
        bar.OnTick(1200, 3, 4, live: true);
        Assert.True(bar.IsLive);
        Assert.Equal(0, bar.FramesPerSecond);
        Assert.Equal(3, bar.CrcErrors);
        Assert.Equal(4, bar.SeqGaps);

        Thread.Sleep(1050);
        bar.OnTick(1500, 3, 4, live: true);
        double seconds = outer.Elapsed.TotalSeconds;
        Assert.InRange(bar.FramesPerSecond, 500 / seconds, 500 / 1.0);

        // A counter that went back (a parser reset) starts a new window instead of a negative rate.
        bar.OnTick(10, 0, 0, live: true);
        Assert.True(bar.FramesPerSecond > 0);
        Thread.Sleep(1050);
        bar.OnTick(110, 0, 0, live: true);
        Assert.InRange(bar.FramesPerSecond, 1, 100);

        bar.OnTick(500, 9, 9, live: false);
        Assert.False(bar.IsLive);
        Assert.Equal(0, bar.FramesPerSecond);
        Assert.Equal(0, bar.CrcErrors);
        Assert.Equal(0, bar.SeqGaps);
    }
}
