// STAND-IN for the PelvaVio Knock Detector V3 board, as a console program: publishes the simulated
// board as /dev/serial/by-id/usb-PelvaVio_KnockDetector_V3_<serial>-if00 (bootloader mode:
// ..._V3_Bootloader_<serial>-if00) on a pseudo-terminal until Ctrl+C. The board reports UNLICENSED.
//   dotnet run --project stubs/BoardSim -- [--bootloader] [--serial S]
using System.Runtime.InteropServices;
using PelvaVio.Stubs.BoardSim;

string serial = "KD3A0001";
bool startInBootloader = false;
for (int i = 0; i < args.Length; i++)
{
    switch (args[i])
    {
        case "--bootloader": startInBootloader = true; break;
        case "--serial" when i + 1 < args.Length: serial = args[++i]; break;
        default:
            Console.Error.WriteLine("usage: BoardSim [--bootloader] [--serial S]");
            return 2;
    }
}

var board = new SimBoard(serial);
if (startInBootloader) board.Mode = BoardMode.Bootloader;
using var host = new BoardHost(board, "/dev/serial/by-id");
void Show() => Console.WriteLine($"[{board.Mode}] fw {board.FwVersion}  {host.LinkPath} -> {host.PortName}");
board.ModeChanged += _ => Show();
Show();
Console.WriteLine("Board is UNLICENSED (stand-in). Ctrl+C to unplug.");

using var done = new ManualResetEventSlim();
using var sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; done.Set(); });
using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; done.Set(); });
done.Wait();
return 0;
