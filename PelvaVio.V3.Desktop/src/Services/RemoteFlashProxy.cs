using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using PelvaVio.V3.Desktop.ViewModels;
using PelvaVio.V3.Protocol.FwUpdate;
using PelvaVio.V3.Transport;

namespace PelvaVio.V3.Desktop.Services;

/// <summary>
/// Relay-side half of remote firmware update: enters the bootloader locally, opens
/// <see cref="BootloaderSerialLink"/> locally, and relays <c>FwCmdMsg</c> →
/// <c>BootloaderSerialLink.Send</c> → <c>FwRespMsg</c>, reporting outcomes back to the peer.
/// Only acts while this session is the sender.
/// </summary>
public sealed class RemoteFlashProxy : IDisposable
{
    private readonly MainWindowViewModel main;
    private readonly RemoteSession session;
    private BootloaderSerialLink? blLink;
    private readonly object gate = new();
    private bool disposed;

    public RemoteFlashProxy(MainWindowViewModel main, RemoteSession session)
    {
        this.main = main;
        this.session = session;
        session.FwBeginReceived += OnFwBegin;
        session.FwCmdReceived += OnFwCmd;
        session.FwEndReceived += OnFwEnd;
        session.FwAbortReceived += OnFwAbort;
    }

    private void OnFwBegin(FwBeginMsg m)
    {
        if (!session.IsSender) return;
        Task.Run(() => EnterBootloader(m));
    }

    private void EnterBootloader(FwBeginMsg m)
    {
        try
        {
            // If the board isn't already in the bootloader, suspend the local
            // connection so it enters update mode before the controller commands
            // anything.
            if (!UsbDeviceDiscovery.Scan().Any(e => e.IsBootloader)
                && main.IsConnected)
                Dispatcher.UIThread.Invoke(() => main.SuspendForFirmwareUpdate());

            // Every failure path still sends FwReady with false, so the peer always gets an answer
            // to ReqId.
            var target = WaitForBootloader(12000);
            if (target is null)
            {
                session.SendFwReadyAsync(m.ReqId, false, null, "board did not enter update mode");
                return;
            }

            // Open the link (the brief enumeration-settle window is handled inside).
            var link = OpenWithRetry(target, out var openErr);
            if (link is null)
            {
                session.SendFwReadyAsync(m.ReqId, false, null, "could not open update port: " + openErr);
                return;
            }

            if (!HandshakeWithRetry(link))
            {
                // The opened port is released before failing so a later retry can open it again.
                link.Dispose();
                session.SendFwReadyAsync(m.ReqId, false, null, "bootloader did not answer — ask the customer to unplug/replug and retry");
                return;
            }

            // The link is published under the gate only after the handshake succeeds, so commands
            // either see no link or a ready one. It replaces (and releases) an earlier link; a
            // proxy disposed meanwhile releases it at once.
            lock (gate)
            {
                blLink?.Dispose();
                blLink = disposed ? null : link;
                if (disposed) link.Dispose();
            }
            session.SendFwReadyAsync(m.ReqId, true, target.PortName, null);
        }
        catch (Exception ex)
        {
            session.SendFwReadyAsync(m.ReqId, false, null, ex.Message);
        }
    }

    private void OnFwCmd(FwCmdMsg m)
    {
        if (!session.IsSender) return;
        Task.Run(() =>
        {
            // Holding the gate across Send runs commands one at a time and keeps CloseLink from
            // disposing the link mid-transfer.
            lock (gate)
            {
                var link = blLink;
                if (link is null)
                {
                    // With no open link, the command is answered as a read failure.
                    session.SendFwRespAsync(m.Seq, "read_fail", null, null);
                    return;
                }
                var result = link.Send(m.Cmd, m.Payload, m.TimeoutMs);
                string outcome;
                int? status = null;
                byte[]? data = null;
                switch (result)
                {
                    case BootloaderResult.Ok ok:
                        outcome = "ok";
                        status = ok.Response.Status;
                        data = ok.Response.Data;
                        break;
                    case BootloaderResult.WriteFailed:
                        outcome = "write_fail";
                        break;
                    case BootloaderResult.ReadFailed:
                        outcome = "read_fail";
                        break;
                    // Any other result, including unknown ones, is reported as a timeout.
                    default:
                        outcome = "timeout";
                        break;
                }
                session.SendFwRespAsync(m.Seq, outcome, status, data);
            }
        });
    }

    private void OnFwEnd(FwEndMsg m)
    {
        if (!session.IsSender) return;
        Task.Run(() =>
        {
            // The bootloader port is closed first so the board can re-enumerate as the app.
            CloseLink();
            bool ok = false;
            string? firmwareVersion = null;
            var appEp = WaitForApp(15000);
            if (appEp is not null)
            {
                Thread.Sleep(800); // let the re-enumerated port settle
                Dispatcher.UIThread.Invoke(() => main.ConnectToPort(appEp));
                ok = main.IsConnected;
                // On success the fw field carries the board's firmware version.
                if (ok) firmwareVersion = main.FirmwareVersion;
            }
            session.SendFwDoneAsync(m.ReqId, ok, firmwareVersion);
        });
    }

    private void OnFwAbort(FwAbortMsg m)
    {
        if (!session.IsSender) return;
        // Best effort: release the port.
        CloseLink();
    }

    private void CloseLink()
    {
        lock (gate)
        {
            try { blLink?.Dispose(); } catch { }
            blLink = null;
        }
    }

    private static UsbDeviceEndpoint? WaitForBootloader(int timeoutMs)
        => WaitForRole(isBootloader: true, timeoutMs);

    private static UsbDeviceEndpoint? WaitForApp(int timeoutMs)
        => WaitForRole(isBootloader: false, timeoutMs);

    private static UsbDeviceEndpoint? WaitForRole(bool isBootloader, int timeoutMs)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (DateTime.UtcNow < deadline)
        {
            var hit = UsbDeviceDiscovery.Scan()
                .FirstOrDefault(e => e.IsBootloader == isBootloader && e.IsRuntime != isBootloader);
            if (hit is not null) return hit;
            Thread.Sleep(300);
        }
        return null;
    }

    private static BootloaderSerialLink? OpenWithRetry(UsbDeviceEndpoint initial, out string error)
    {
        // A settle window plus a re-scan before each attempt picks the port that is
        // actually usable once the board has just landed in the bootloader.
        error = "";
        Thread.Sleep(700);
        var portName = initial.PortName;
        // Up to 6 attempts after the 700 ms settle, 450 ms apart; each attempt re-scans because
        // the port name can change.
        for (int i = 1; i <= 6; i++)
        {
            var rescanned = UsbDeviceDiscovery.Scan().FirstOrDefault(e => e.IsBootloader);
            if (rescanned is not null) portName = rescanned.PortName;
            // The link is disposed on every failed open so the port is free for the next attempt.
            var link = new BootloaderSerialLink(portName, 115200);
            try
            {
                link.Open();
                return link;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                link.Dispose();
                Thread.Sleep(450);
            }
        }
        return null;
    }

    private static bool HandshakeWithRetry(BootloaderSerialLink link)
    {
        // Up to 4 handshakes, 200 ms apart.
        for (int attempt = 1; attempt <= 4; attempt++)
        {
            if (link.Handshake()) return true;
            Thread.Sleep(200);
        }
        return false;
    }

    public void Dispose()
    {
        session.FwBeginReceived -= OnFwBegin;
        session.FwCmdReceived -= OnFwCmd;
        session.FwEndReceived -= OnFwEnd;
        session.FwAbortReceived -= OnFwAbort;
        lock (gate) disposed = true;
        CloseLink();
    }
}
