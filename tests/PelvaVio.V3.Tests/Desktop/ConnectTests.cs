using System.Runtime.InteropServices;
using System.Text;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using PelvaVio.Stubs.BoardSim;
using PelvaVio.V3.Desktop.ViewModels;
using PelvaVio.V3.Protocol;
using PelvaVio.V3.Transport;
using Xunit;

namespace PelvaVio.V3.Tests.Desktop;

/// <summary>Connect / Disconnect against the board stand-in on its pseudo-terminal.</summary>
public class ConnectTests
{
    /// <summary>
    /// Polls every 20 ms and runs pending UI jobs, so updates dispatched to the headless UI thread
    /// are applied. It fails once ms have passed.
    /// </summary>
    private static async Task Until(Func<bool> done, int ms = 5000)
    {
        for (var end = DateTime.UtcNow.AddMilliseconds(ms); !done();)
        {
            Assert.True(DateTime.UtcNow < end, "timed out");
            await Task.Delay(20);
            Dispatcher.UIThread.RunJobs();
        }
    }

    private static void Connect(MainWindowViewModel main, string port)
    {
        main.ConnectToPort(new UsbDeviceEndpoint(port, true, false));
    }

    [AvaloniaFact]
    public async Task Licensed_board_streams_into_the_KS1_readout_until_Disconnect()
    {
        var board = new SimBoard("CONN0001");
        board.MarkLicensed();
        using var host = new BoardHost(board);
        using var main = new MainWindowViewModel();

        Connect(main, host.PortName);

        Assert.True(main.IsConnected);
        Assert.Equal((LicenseState.Licensed, true, (int?)board.HwId), (main.LicenseState, main.BoardIsLicensed, main.HwCompat));
        Assert.Equal(("Force Knock Detector V3", "1.4.2", "CONN0001"), (main.DeviceName, main.FirmwareVersion, main.SerialNumber));
        Assert.Equal("● Licensed · CONN0001", main.LicenseStatusText);

        // Knocks come every 750 ms: the event count moves, the band peak is the knock's frequency,
        // and the board's own KS1 threshold (get-settings echo) reaches the readout.
        await Until(() => main.Readout.EventCount != "0" && main.Readout.BandPeakHz is not ("—" or "weak"));
        // The simulated knocks peak inside the board's default band of 5000–8000 Hz.
        Assert.InRange(float.Parse(main.Readout.BandPeakHz), 5000, 8000);
        Assert.NotEqual("—", main.Readout.Ratio);
        Assert.Equal("12.00", main.Readout.ThresholdRatio);
        Assert.Equal(12f, main.KnockThresholdRatio);
        Assert.True(main.DetectionFrameCount > 0 && main.TaggedDetectionFrameCount > 0);
        Assert.Equal(0, main.CrcErrorCountStat);

        main.DisconnectCommand.Execute(null);
        Assert.False(main.IsConnected);
        Assert.Equal(LicenseState.NotRead, main.LicenseState);
        await Until(() => !board.Streaming);
    }

    [AvaloniaFact]
    public async Task Unlicensed_board_connects_with_the_gate_closed_and_no_stream()
    {
        var board = new SimBoard("CONN0002");
        using var host = new BoardHost(board);
        using var main = new MainWindowViewModel();

        Connect(main, host.PortName);

        Assert.True(main.IsConnected);
        Assert.True(main.LicenseGateBlocks);
        Assert.Equal("⚠ Unlicensed device", main.LicenseStatusText);
        Assert.Equal($"Connected to {host.PortName} — UNLICENSED (features locked).", main.StatusLine);

        // get-settings still answers; nothing is streamed and a band edit never reaches the board.
        await Until(() => main.Channels.Ks2.KnockThreshold == 15f && main.KnockThresholdRatio == 12f);
        main.RequestSetBand(4000, 9000);
        // This asserts that something does not happen, so it waits a fixed time instead of polling
        // with Until.
        await Task.Delay(300);
        Dispatcher.UIThread.RunJobs();
        Assert.False(board.Streaming);
        Assert.Equal(0, main.DetectionFrameCount);
        // The board's channel keeps its band low edge of 5000 Hz; the 4000 Hz edit was not
        // applied.
        Assert.Equal(5000, board.Channels[0].BandLowHz);
    }

    [AvaloniaTheory]
    [InlineData("OK", "Device replied `OK` — not a Force Knock Detector.")]
    [InlineData(null, "No reply within 1s. Not a Force Knock Detector.")]
    public void A_port_that_is_not_the_board_is_refused(string? answer, string status)
    {
        using var device = new OtherSerialDevice(answer);
        using var main = new MainWindowViewModel();

        Connect(main, device.PortName);

        Assert.False(main.IsConnected);
        Assert.Equal(status, main.StatusLine);
    }

    [AvaloniaFact]
    public void A_board_unplugged_while_its_version_is_asked_is_refused_like_a_silent_port()
    {
        // No using here: the delayed task disposes the device while the connect is still waiting
        // for the version reply.
        var device = new OtherSerialDevice(null);
        using var main = new MainWindowViewModel();
        // The device closes 300 ms into the one-second version wait, before it would have timed
        // out.
        _ = Task.Delay(300).ContinueWith(_ => device.Dispose());

        Connect(main, device.PortName);

        Assert.False(main.IsConnected);
        Assert.Equal("No reply within 1s. Not a Force Knock Detector.", main.StatusLine);
    }

    /// <summary>Some other serial device on a pseudo-terminal: answers every line with one fixed
    /// line, or stays silent.</summary>
    private sealed class OtherSerialDevice : IDisposable
    {
        private readonly int master;
        private readonly Thread thread;
        private volatile bool stop;

        /// <summary>
        /// Opens a pseudo-terminal through libc, so this helper only works where libc provides
        /// posix_openpt, grantpt, unlockpt and ptsname_r.
        /// </summary>
        public OtherSerialDevice(string? answer)
        {
            master = posix_openpt(0x2 | 0x100);
            Assert.True(master >= 0 && grantpt(master) == 0 && unlockpt(master) == 0);
            var name = new byte[128];
            Assert.Equal(0, ptsname_r(master, name, name.Length));
            // ptsname_r writes a zero-terminated name; the port name is the text up to the first
            // zero byte.
            PortName = Encoding.ASCII.GetString(name, 0, Array.IndexOf(name, (byte)0));
            var reply = answer is null ? null : Encoding.ASCII.GetBytes(answer + "\r\n");
            thread = new Thread(() =>
            {
                var buf = new byte[256];
                var fds = new PollFd[] { new() { Fd = master, Events = 1 } };
                while (!stop)
                {
                    // poll waits at most 20 ms, so a stop request is seen within about that time.
                    if (poll(fds, 1, 20) <= 0 || (fds[0].Revents & 1) == 0) { Thread.Sleep(5); continue; }
                    var n = read(master, buf, buf.Length);
                    // One reply per read that contains a newline, however many lines arrived in
                    // that read.
                    if (reply is not null && n > 0 && Array.IndexOf(buf, (byte)'\n', 0, (int)n) >= 0)
                        write(master, reply, reply.Length);
                }
            }) { IsBackground = true };
            thread.Start();
        }

        public string PortName { get; }

        public void Dispose()
        {
            stop = true;
            // The thread is joined before the descriptor is closed, so it never polls or reads a
            // closed descriptor.
            thread.Join();
            close(master);
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct PollFd { public int Fd; public short Events; public short Revents; }

        [DllImport("libc")] private static extern int posix_openpt(int flags);
        [DllImport("libc")] private static extern int grantpt(int fd);
        [DllImport("libc")] private static extern int unlockpt(int fd);
        [DllImport("libc")] private static extern int ptsname_r(int fd, byte[] buf, nint len);
        [DllImport("libc")] private static extern int poll([In, Out] PollFd[] fds, nuint n, int timeoutMs);
        [DllImport("libc")] private static extern nint read(int fd, byte[] buf, nint count);
        [DllImport("libc")] private static extern nint write(int fd, byte[] buf, nint count);
        [DllImport("libc")] private static extern int close(int fd);
    }
}
