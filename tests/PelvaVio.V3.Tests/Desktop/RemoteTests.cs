using System.Buffers.Binary;
using System.Collections.Concurrent;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using PelvaVio.Stubs.BoardSim;
using PelvaVio.Stubs.RemoteHub;
using PelvaVio.V3.Desktop.Services;
using PelvaVio.V3.Desktop.ViewModels;
using PelvaVio.V3.Protocol.FwUpdate;
using PelvaVio.V3.Transport;
using Xunit;

namespace PelvaVio.V3.Tests.Desktop;

/// <summary>Runs alone: the flash relay takes whichever bootloader board /dev/serial/by-id lists.</summary>
[CollectionDefinition(nameof(RemoteTests), DisableParallelization = true)]
public sealed class RemoteCollection;

/// <summary>The Remote tab through the relay-hub stand-in: share, watch by code, and the
/// sharer-side firmware relay, each side a real <see cref="RemoteSession"/>.</summary>
[Collection(nameof(RemoteTests))]
public class RemoteTests
{
    /// <summary>Pumps the UI thread (session events arrive through Dispatcher.Post) until
    /// <paramref name="done"/> holds.</summary>
    private static void Until(Func<bool> done, int ms = 10000)
    {
        // The condition is checked before each pause, so a condition already true returns at once.
        // The timeout assert fires only when the condition is still false at the deadline, which
        // at the 10000 ms default is after about 500 sleep-and-pump rounds.
        for (var end = DateTime.UtcNow.AddMilliseconds(ms); !done();)
        {
            Assert.True(DateTime.UtcNow < end, "timed out");
            Thread.Sleep(20);
            // Running queued jobs after each sleep is what delivers posted session events, so
            // without it the condition would never change.
            Dispatcher.UIThread.RunJobs();
        }
    }

    private static HubServer Hub()
    {
        var hub = new HubServer();
        // The variable is process-wide, and each test sets it before it creates any view model or
        // session.
        Environment.SetEnvironmentVariable("PELVAVIO_REMOTE_HUB", hub.Url);
        return hub;
    }

    private static RemoteViewModel Share(MainWindowViewModel main, BoardHost host)
    {
        main.ConnectToPort(new UsbDeviceEndpoint(host.PortName, true, false));
        Assert.True(main.IsConnected);
        var tab = main.GetRemoteTab();
        tab.ShareCommand.Execute(null);
        // All is true on an empty string, so an empty Code also ends this wait. It is the length
        // check of 6 that rejects that case.
        Until(() => tab.Code.All(char.IsAsciiDigit));
        Assert.Equal(6, tab.Code.Length);
        return tab;
    }

    private static void Watch(RemoteViewModel tab, string code)
    {
        tab.CodeInput = code;
        tab.WatchCommand.Execute(null);
    }

    [AvaloniaFact]
    public void Share_and_watch_by_code_mirror_the_board_and_a_watcher_setting_reaches_it()
    {
        using var hub = Hub();
        var board = new SimBoard();
        board.MarkLicensed();
        using var host = new BoardHost(board);
        using var sharerMain = new MainWindowViewModel();
        var sharer = Share(sharerMain, host);

        using var watcherMain = new MainWindowViewModel();
        int frames = 0;
        // The count is incremented atomically and read with Volatile.Read while the wait loop
        // polls it between pumps.
        watcherMain.DetectionFrameReceived += _ => Interlocked.Increment(ref frames);
        var watcher = watcherMain.GetRemoteTab();
        Watch(watcher, sharer.Code);
        // The hello starts the mirror, then the board's own stream drives it.
        Until(() => watcherMain.IsRemoteWatching && Volatile.Read(ref frames) > 0);
        // The watcher has no board of its own, so a matching serial shows that the board's
        // identity came over the hub.
        Assert.Equal(board.Serial, watcherMain.SerialNumber);
        Assert.True(sharer.HasPeer);

        // The join opens Level on the sharer; after that, navigation at either end moves the other
        // to the same data view.
        Until(() => sharerMain.SelectedNavItem?.Title == "Level");
        sharerMain.SelectedNavItem = sharerMain.NavItems.First(n => n.Title == "Spectrum");
        Until(() => watcherMain.SelectedNavItem?.Title == "Spectrum");
        watcherMain.SelectedNavItem = watcherMain.NavItems.First(n => n.Title == "Scope");
        Until(() => sharerMain.SelectedNavItem?.Title == "Scope");

        // A setting changed on the watcher goes watcher → hub → sharer → the sharer's board.
        watcherMain.RequestSetThreshold(21f);
        // This waits on the board model itself first; only then does it check that the sharer's
        // view model shows the same value.
        Until(() => board.Channels[0].KnockThreshold == 21f);
        Assert.Equal(21f, sharerMain.KnockThresholdRatio);

        // A watcher leaving keeps the share open under the same code ...
        var code = sharer.Code;
        watcher.StopCommand.Execute(null);
        Until(() => !sharer.HasPeer);
        Assert.True(sharer.Sharing);
        Assert.False(watcherMain.IsRemoteWatching);
        // Rejoining with the saved code shows that the code stayed valid after the peer left.
        Watch(watcher, code);
        Until(() => watcherMain.IsRemoteWatching);

        // ... and the sharer ending it ends the watch.
        sharer.StopCommand.Execute(null);
        Until(() => watcher.Idle && !watcherMain.IsRemoteWatching);
        Assert.Equal("Sender disconnected.", watcher.StatusText);
    }

    [AvaloniaFact]
    public void Watching_a_code_with_no_session_reports_it_and_returns_to_idle()
    {
        using var hub = Hub();
        using var main = new MainWindowViewModel();
        var tab = main.GetRemoteTab();
        Watch(tab, "000000");
        // Watching is already true right after the command, before the hub replies; the wait that
        // follows covers the refusal.
        Assert.True(tab.Watching);
        Until(() => tab.Idle);
        Assert.StartsWith("No active session with that code", tab.StatusText);
        Assert.False(main.IsRemoteWatching);
    }

    [AvaloniaFact]
    public void A_hub_that_refuses_the_code_and_closes_ends_the_session_once()
    {
        using var hub = Hub();
        using var session = new RemoteSession();
        string? reason = null;
        int closed = 0;
        session.Errored += r => reason = r;
        session.Closed += () => Interlocked.Increment(ref closed);

        session.StartReceiverAsync("000000").Wait();
        Until(() => Volatile.Read(ref closed) > 0);
        // The extra 300 ms gives a second Closed time to arrive, so the tuple check can prove
        // there was exactly one close along with the reason.
        Thread.Sleep(300);
        Assert.Equal(("no-such-session", 1), (reason, Volatile.Read(ref closed)));
    }

    [AvaloniaFact]
    public void Flash_relay_puts_the_shared_board_in_its_bootloader_and_relays_its_reply()
    {
        using var hub = Hub();
        var board = new SimBoard("KD3REMOTE9", hwId: 12);
        // Passing ByIdDir publishes the board in the by-id folder, which is where the relay looks
        // for a bootloader board.
        using var host = new BoardHost(board, UsbDeviceDiscovery.ByIdDir);
        using var main = new MainWindowViewModel();
        var sharer = Share(main, host);

        using var peer = new RemoteSession();
        var resps = new ConcurrentDictionary<int, FwRespMsg>();
        FwReadyMsg? ready = null;
        peer.FwRespReceived += m => resps[m.Seq] = m;
        peer.FwReadyReceived += m => ready = m;
        peer.StartReceiverAsync(sharer.Code).Wait();

        // No bootloader link yet: the frame is answered as a read failure.
        _ = peer.SendFwCmdAsync(1, BootloaderProtocol.Info, [], 1000);
        Until(() => resps.ContainsKey(1));
        Assert.Equal(("read_fail", null, null), (resps[1].Result, resps[1].Status, resps[1].Data));

        _ = peer.SendFwBeginAsync(7, null);
        // The ready reply gets 20000 ms, twice the default wait.
        Until(() => ready is not null, 20000);
        Assert.Equal((7, true, null), (ready!.ReqId, ready.Ok, ready.Error));
        Assert.Equal(BoardMode.Bootloader, board.Mode);
        Assert.False(main.IsConnected);

        _ = peer.SendFwCmdAsync(2, BootloaderProtocol.Info, [], 1000);
        Until(() => resps.ContainsKey(2));
        var info = resps[2];
        Assert.Equal(("ok", BootloaderProtocol.StatusOk), (info.Result, info.Status));
        // The Info data is read as a little-endian hardware id in bytes 0 and 1, so hwId 12
        // arrives as 0x0C then 0x00. Bytes 2 to 4 are compared as the three dotted parts of
        // FwVersion.
        Assert.Equal(board.HwId, BinaryPrimitives.ReadUInt16LittleEndian(info.Data));
        Assert.Equal(board.FwVersion, $"{info.Data![2]}.{info.Data[3]}.{info.Data[4]}");
    }
}
