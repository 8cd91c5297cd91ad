// STAND-IN for the board's USB connection: a pseudo-terminal plays the CDC serial port and a
// /dev/serial/by-id style link plays udev's name for it. A mode change is a re-plug: the old pty
// goes away and a new one (with the other product name in its link) appears.
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace PelvaVio.Stubs.BoardSim;

/// <summary>
/// Connects a <see cref="SimBoard"/> to a pseudo-terminal. The app opens <see cref="PortName"/>
/// (the pty slave) with System.IO.Ports; a background thread routes the bytes it writes to the
/// board (application mode) or to <see cref="BootloaderSim"/> (bootloader mode) and writes back the
/// replies and the stream.
/// </summary>
public sealed class BoardHost : IDisposable
{
    private const string AppProduct = "PelvaVio_KnockDetector_V3";
    private const string BootloaderProduct = "PelvaVio_KnockDetector_V3_Bootloader";

    private readonly SimBoard board;
    private readonly BootloaderSim bootloader;
    private readonly string? byIdDir;
    private readonly bool createdByIdDir;
    private readonly object gate;
    private readonly Thread thread;
    private volatile bool disposed;
    private int master = -1;
    private string? linkPath;

    /// <summary>Opens the pty for <paramref name="board"/>; with <paramref name="byIdDir"/> also
    /// publishes the udev-style link there.</summary>
    public BoardHost(SimBoard board, string? byIdDir = null)
    {
        this.board = board;
        this.byIdDir = byIdDir;
        gate = board.Sync;
        bootloader = new BootloaderSim(board);
        if (byIdDir is not null && !Directory.Exists(byIdDir))
        {
            Directory.CreateDirectory(byIdDir);
            createdByIdDir = true;
        }
        PortName = "";
        Plug();
        board.ModeChanged += OnModeChanged;
        thread = new Thread(Run) { IsBackground = true, Name = "boardsim-host" };
        thread.Start();
    }

    /// <summary>The pty slave the app opens (changes on every re-plug).</summary>
    public string PortName { get; private set; }

    /// <summary>The published by-id link, or null without a by-id folder.</summary>
    public string? LinkPath => linkPath;

    /// <summary>Unplugs: closes the pty and removes the link.</summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        board.ModeChanged -= OnModeChanged;
        thread.Join(1000);
        lock (gate) Unplug();
        if (createdByIdDir && byIdDir is not null)
        {
            try
            {
                if (!Directory.EnumerateFileSystemEntries(byIdDir).Any()) Directory.Delete(byIdDir);
                var parent = Path.GetDirectoryName(byIdDir);
                if (parent is not null && !Directory.EnumerateFileSystemEntries(parent).Any()) Directory.Delete(parent);
            }
            catch (IOException) { }
        }
    }

    private void OnModeChanged(BoardMode mode)
    {
        lock (gate)
        {
            Unplug();
            if (!disposed) Plug();
        }
    }

    private void Plug()
    {
        int fd = Native.posix_openpt(Native.O_RDWR | Native.O_NOCTTY | Native.O_NONBLOCK);
        if (fd < 0 || Native.grantpt(fd) != 0 || Native.unlockpt(fd) != 0)
            throw new IOException($"cannot open a pseudo-terminal (errno {Marshal.GetLastPInvokeError()})");
        var name = new byte[128];
        if (Native.ptsname_r(fd, name, name.Length) != 0)
            throw new IOException("ptsname_r failed");
        var slave = System.Text.Encoding.ASCII.GetString(name, 0, Array.IndexOf(name, (byte)0));
        MakeRaw(slave);
        master = fd;
        PortName = slave;

        if (byIdDir is not null)
        {
            var product = board.Mode == BoardMode.Bootloader ? BootloaderProduct : AppProduct;
            linkPath = Path.Combine(byIdDir, $"usb-{product}_{board.Serial}-if00");
            Directory.CreateDirectory(byIdDir);
            if (File.Exists(linkPath) || new FileInfo(linkPath).LinkTarget is not null) File.Delete(linkPath);
            File.CreateSymbolicLink(linkPath, slave);
        }
    }

    private void Unplug()
    {
        if (linkPath is not null)
        {
            try { File.Delete(linkPath); } catch (IOException) { }
            linkPath = null;
        }
        if (master >= 0)
        {
            Native.close(master);
            master = -1;
        }
    }

    /// <summary>Raw mode on the slave, so bytes pass unchanged whichever program opens it.</summary>
    private static void MakeRaw(string slave)
    {
        int fd = Native.open(slave, Native.O_RDWR | Native.O_NOCTTY);
        if (fd < 0) return;
        var termios = new byte[256];
        if (Native.tcgetattr(fd, termios) == 0)
        {
            Native.cfmakeraw(termios);
            Native.tcsetattr(fd, 0, termios);
        }
        Native.close(fd);
    }

    private void Run()
    {
        var buf = new byte[4096];
        var pfd = new Native.PollFd[1];
        while (!disposed)
        {
            int fd;
            lock (gate) fd = master;
            if (fd < 0) { Thread.Sleep(5); continue; }

            pfd[0] = new Native.PollFd { fd = fd, events = Native.POLLIN };
            Native.poll(pfd, 1, 5);
            bool hostOpen = (pfd[0].revents & (Native.POLLHUP | Native.POLLERR | Native.POLLNVAL)) == 0;

            lock (gate)
            {
                if (fd != master) continue;
                if ((pfd[0].revents & Native.POLLIN) != 0)
                {
                    long n = Native.read(fd, buf, buf.Length);
                    if (n > 0)
                    {
                        var data = buf.AsSpan(0, (int)n);
                        var reply = board.Mode == BoardMode.App ? board.Feed(data) : bootloader.Feed(data);
                        // A reply after a mode change belonged to the unplugged port.
                        if (fd == master) WriteAll(fd, reply, ReplyPatienceMs);
                    }
                }
                if (fd == master && board.Mode == BoardMode.App)
                {
                    var stream = board.Pump();
                    // Nobody has the port open: like an unread USB endpoint, the data is lost.
                    if (hostOpen) WriteAll(fd, stream, StreamPatienceMs);
                }
            }
            if (!hostOpen) Thread.Sleep(10);
        }
    }

    // A slow reader loses stream data after a moment, as a full board buffer would, but command
    // replies wait longer so no echo is lost.
    private const int StreamPatienceMs = 200;
    private const int ReplyPatienceMs = 3000;

    private static void WriteAll(int fd, byte[] data, int patienceMs)
    {
        int off = 0;
        var sw = Stopwatch.StartNew();
        while (off < data.Length)
        {
            long n = Native.write(fd, data.AsSpan(off), data.Length - off);
            if (n > 0) { off += (int)n; continue; }
            // The app is not reading fast enough: give it a moment, then drop the rest.
            if (sw.ElapsedMilliseconds > patienceMs) return;
            Thread.Sleep(1);
        }
    }

    private static class Native
    {
        public const int O_RDWR = 0x2;
        public const int O_NOCTTY = 0x100;
        public const int O_NONBLOCK = 0x800;
        public const short POLLIN = 0x1;
        public const short POLLERR = 0x8;
        public const short POLLHUP = 0x10;
        public const short POLLNVAL = 0x20;

        [StructLayout(LayoutKind.Sequential)]
        public struct PollFd
        {
            public int fd;
            public short events;
            public short revents;
        }

        [DllImport("libc", SetLastError = true)] public static extern int posix_openpt(int flags);
        [DllImport("libc", SetLastError = true)] public static extern int grantpt(int fd);
        [DllImport("libc", SetLastError = true)] public static extern int unlockpt(int fd);
        [DllImport("libc", SetLastError = true)] public static extern int ptsname_r(int fd, byte[] buf, nint len);
        [DllImport("libc", SetLastError = true)] public static extern int open([MarshalAs(UnmanagedType.LPStr)] string path, int flags);
        [DllImport("libc", SetLastError = true)] public static extern int close(int fd);
        [DllImport("libc", SetLastError = true)] public static extern nint read(int fd, byte[] buf, nint count);
        [DllImport("libc", SetLastError = true)] public static extern int poll([In, Out] PollFd[] fds, nuint nfds, int timeout);
        [DllImport("libc", SetLastError = true)] public static extern int tcgetattr(int fd, byte[] termios);
        [DllImport("libc", SetLastError = true)] public static extern int tcsetattr(int fd, int actions, byte[] termios);
        [DllImport("libc")] public static extern void cfmakeraw(byte[] termios);

        [DllImport("libc", EntryPoint = "write", SetLastError = true)]
        private static extern unsafe nint WriteNative(int fd, byte* buf, nint count);

        public static unsafe long write(int fd, ReadOnlySpan<byte> data, int count)
        {
            fixed (byte* p = data) return WriteNative(fd, p, count);
        }
    }
}
