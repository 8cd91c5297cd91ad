using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using PelvaVio.Stubs.BoardSim;
using PelvaVio.Stubs.UpdateServer;
using PelvaVio.V3.Desktop.ViewModels;
using PelvaVio.V3.Protocol.FwUpdate;
using PelvaVio.V3.Transport;
using Xunit;

namespace PelvaVio.V3.Tests.Desktop;

/// <summary>The Firmware tab, board recovery and the app-update window against the update-server
/// and board stand-ins (the board published in /dev/serial/by-id, as udev would; the app takes the
/// first board listed there, so the serials sort first).</summary>
public sealed class FirmwareViewModelTests : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory("pelvavio-fwui-").FullName;
    private readonly UpdateServerHost server;

    public FirmwareViewModelTests()
    {
        server = new UpdateServerHost(dir);
        Environment.SetEnvironmentVariable("PELVAVIO_UPDATE_BASE", server.BaseUrl);
    }

    public void Dispose()
    {
        server.Dispose();
        Directory.Delete(dir, true);
    }

    /// <summary>Pumps the UI thread (the update service joins it through Dispatcher.Invoke) until
    /// <paramref name="done"/> holds.</summary>
    private static void Until(Func<bool> done, int ms = 30000)
    {
        // The deadline is checked only while done() is false, so a condition that already holds
        // returns without pumping once.
        for (var end = DateTime.UtcNow.AddMilliseconds(ms); !done();)
        {
            Assert.True(DateTime.UtcNow < end, "timed out");
            Thread.Sleep(20);
            // The test thread is the UI thread. Without draining its queue, work the update
            // service posts with Dispatcher.Invoke would never run.
            Dispatcher.UIThread.RunJobs();
        }
    }

    [AvaloniaFact]
    public void Update_flashes_the_connected_board_reconnects_and_posts_the_session_log()
    {
        // The release's hardware id 12 matches the board's hwId, so the board accepts the image.
        ReleaseBuilder.MakeFirmwareRelease(dir, 12, "1.5.0", "faster", 8 * 1024);
        // The leading "0" makes this serial sort ahead of other by-id entries, and the process id
        // keeps concurrent test processes from sharing a name.
        var board = new SimBoard("0FWUI" + Environment.ProcessId, hwId: 12);
        board.MarkLicensed();
        using var host = new BoardHost(board, UsbDeviceDiscovery.ByIdDir);
        using var main = new MainWindowViewModel();
        main.ConnectToPort(new UsbDeviceEndpoint(host.PortName, true, false));
        Assert.True(main.IsConnected);
        using var fw = new FirmwareViewModel(main);

        fw.CheckFwCommand.Execute(null);
        Until(() => fw.IsUpdateAvailable);
        Assert.Equal(("Update available: 1.5.0", "faster"), (fw.FwLatest, fw.FwNotes));

        fw.UpdateFwCommand.Execute(null);
        Until(() => fw.ResultVisible);
        Assert.Equal("Firmware updated", fw.ResultTitle);
        Assert.Contains("1.5.0 and has reconnected", fw.ResultDetail);
        Assert.All(fw.Steps, s => Assert.Equal(StepState.Done, s.State));
        Assert.Equal(("1.5.0", BoardMode.App), (board.FwVersion, board.Mode));
        Assert.Equal((true, board.Serial, "1.5.0"), (main.IsConnected, main.SerialNumber, main.FirmwareVersion));
        Assert.False(fw.IsUpdateAvailable);

        // The session log reaches the server after the result shows, so this waits for exactly one
        // file.
        Until(() => Directory.Exists(server.SessionLogDir) && Directory.GetFiles(server.SessionLogDir).Length == 1);
        var log = File.ReadAllText(Directory.GetFiles(server.SessionLogDir)[0]);
        Assert.Contains($"\"serial\":\"{board.Serial}\"", log);
        // 1.4.2 is the version the board starts on; the recover theory's rollback case relies on
        // it too.
        Assert.Contains("\"fromFw\":\"1.4.2\",\"toFw\":\"1.5.0\",\"outcome\":\"success\"", log);
    }

    [AvaloniaTheory]
    [InlineData("2.0.0", "Firmware updated")]
    [InlineData("1.4.2", "Update rejected (anti-rollback)")]
    public void Recover_opens_the_firmware_tab_which_flashes_a_board_left_in_its_bootloader(string release, string title)
    {
        ReleaseBuilder.MakeFirmwareRelease(dir, 2, release, "", 8 * 1024);
        var board = new SimBoard("0FWUIR" + Environment.ProcessId, hwId: 2) { Mode = BoardMode.Bootloader };
        using var host = new BoardHost(board, UsbDeviceDiscovery.ByIdDir);
        using var main = new MainWindowViewModel();
        // Recovery is offered with no connection at all, because the board sits in its bootloader.
        Assert.True(main.RecoverBoardCommand.CanExecute(null));

        main.RecoverBoardCommand.Execute(null);
        // Running the command switches the active tab straight away, before any flashing finishes.
        var fw = Assert.IsType<FirmwareViewModel>(main.ActiveTabContent);
        Until(() => fw.ResultVisible);

        Assert.Equal(title, fw.ResultTitle);
        if (release == "2.0.0")
        {
            // The board boots the new version a moment after it answered BOOT.
            Until(() => board.Mode == BoardMode.App);
            Assert.Equal("2.0.0", board.FwVersion);
        }
        else
        {
            // The erase step refused it: that step shows the error, the download keeps its tick,
            // and the board stays in its bootloader on its old version.
            Assert.Equal(new[] { StepState.Done, StepState.Error, StepState.Pending, StepState.Pending },
                fw.Steps.Select(s => s.State));
            Assert.Contains("already runs 1.4.2", fw.ResultDetail);
            Assert.Equal(("1.4.2", BoardMode.Bootloader), (board.FwVersion, board.Mode));
        }
    }

    [AvaloniaTheory]
    [InlineData(false)]
    [InlineData(true)]
    public void Launch_check_offers_a_newer_build_and_the_window_downloads_and_verifies_it(bool corrupt)
    {
        var installer = ReleaseBuilder.MakeAppRelease(dir, "1.0.15", 15, "New build");
        // Appending bytes changes the installer's hash, so it no longer matches the manifest's
        // sha256.
        if (corrupt) File.AppendAllText(installer, "tampered");
        using var main = new MainWindowViewModel();
        AppUpdateManifest? offered = null;
        main.AppUpdateAvailable += m => offered = m;

        main.StartLaunchUpdateCheck();
        Until(() => offered is not null);
        var vm = new UpdateWindowViewModel(offered!);
        Assert.Equal(("Version 1.0.15 is available", true, true), (vm.Headline, vm.HasNotes, vm.ShowActions));
        string? ready = null;
        vm.InstallReady += path => ready = path;

        vm.UpdateNowCommand.Execute(null);
        if (corrupt)
        {
            Until(() => vm.HasError);
            Assert.StartsWith("Download failed: checksum mismatch", vm.StatusText);
            Assert.Equal((false, true, null), (vm.IsDownloading, vm.ShowActions, ready));
            return;
        }
        Until(() => ready is not null);
        Assert.Equal(File.ReadAllBytes(installer), File.ReadAllBytes(ready!));
        // After InstallReady the window stays in its downloading state until it learns whether the
        // installer started.
        Assert.Equal((true, false, 100d), (vm.IsDownloading, vm.HasError, vm.ProgressPercent));
        File.Delete(ready!);

        // The window could not start it: the error shows and the buttons come back.
        vm.OnInstallLaunchFailed("no shell");
        Assert.Equal((false, true, true), (vm.IsDownloading, vm.HasError, vm.ShowActions));
    }

    [AvaloniaFact]
    public void An_app_download_from_a_server_that_never_answers_can_be_canceled()
    {
        ReleaseBuilder.MakeAppRelease(dir, "1.0.15", 15);
        // The installer's address takes the connection and never answers it.
        var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        var manifest = Path.Combine(dir, "pc-app", "manifest.json");
        var node = JsonNode.Parse(File.ReadAllText(manifest))!;
        node["url"] = $"http://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}/setup.exe";
        File.WriteAllText(manifest, node.ToJsonString());
        using var main = new MainWindowViewModel();
        using var fw = new FirmwareViewModel(main);

        fw.CheckAppCommand.Execute(null);
        Until(() => fw.IsAppUpdateAvailable && fw.IsIdle);
        // What a bound Cancel button shows: the gate as of the last change it was told of.
        bool cancelEnabled = false;
        // This subscribes before the download starts, so the change raised by starting it is
        // captured.
        fw.CancelCommand.CanExecuteChanged += (_, _) => cancelEnabled = fw.CancelCommand.CanExecute(null);
        fw.DownloadAppCommand.Execute(null);
        Assert.True(fw.IsBusy && cancelEnabled);
        // The download waits on the server.
        using var request = silent.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromSeconds(10)).Result;

        fw.CancelCommand.Execute(null);
        Until(() => fw.IsIdle);
        Assert.Equal("Download failed: canceled", fw.AppCheckText);
        silent.Stop();
    }
}
