/*
 * A simulated board is published in UsbDeviceDiscovery.ByIdDir. The test checks that Scan lists it
 * as runtime, then exchanges ping and pong through UsbCdcTransport. After the board switches to
 * bootloader mode, a new Scan must report it as bootloader.
 */
using PelvaVio.Stubs.BoardSim;
using PelvaVio.V3.Transport;
using Xunit;

namespace PelvaVio.V3.Tests.Transport;

/// <summary>Finding the board the way udev lists it, and talking to it over the CDC port.</summary>
public class UsbDeviceDiscoveryTests
{
    [Fact]
    public void Board_is_listed_by_its_udev_name_as_runtime_then_as_bootloader_after_it_replugs()
    {
        // Adding the process id to the serial keeps the published name apart from other boards in
        // the shared folder.
        var board = new SimBoard(serial: "DISC" + Environment.ProcessId);
        using var host = new BoardHost(board, UsbDeviceDiscovery.ByIdDir);
        var app = Assert.Single(UsbDeviceDiscovery.Scan(), e => e.PortName == host.PortName);
        Assert.Equal((true, false), (app.IsRuntime, app.IsBootloader));

        using (var t = new UsbCdcTransport(app.PortName))
        {
            t.Open();
            var buf = new byte[256];
            Assert.Equal(0, t.Read(buf, readTimeoutMs: 50));   // nothing sent yet: a timeout reads 0
            t.Write("ping\n"u8.ToArray());
            var got = new List<byte>();
            // This polls at most 40 times with a 50 ms timeout, which is about two seconds, and
            // stops once five bytes have arrived.
            for (int i = 0; i < 40 && got.Count < 5; i++) got.AddRange(buf.Take(t.Read(buf, readTimeoutMs: 50)));
            Assert.Equal("pong\n"u8.ToArray(), got);
        }

        // Changing the mode of the running simulated board must be enough for the next Scan to
        // report it differently.
        board.Mode = BoardMode.Bootloader;
        var bl = Assert.Single(UsbDeviceDiscovery.Scan(), e => e.PortName == host.PortName);
        Assert.Equal((false, true), (bl.IsRuntime, bl.IsBootloader));
    }
}
