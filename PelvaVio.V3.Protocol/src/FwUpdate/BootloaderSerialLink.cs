using System.Buffers.Binary;
using System.IO.Ports;
using System.Text;

namespace PelvaVio.V3.Protocol.FwUpdate;

/// <summary>
/// The bootloader's serial port: sends one framed command at a time (<see cref="BootloaderProtocol"/>)
/// and waits for its reply.
/// </summary>
public sealed class BootloaderSerialLink : IDisposable
{
    private readonly string portName;
    private readonly int baud;
    private readonly List<byte> pending = new();
    private SerialPort? port;

    public BootloaderSerialLink(string portName, int baud)
    {
        this.portName = portName;
        this.baud = baud;
    }

    /// <summary>Opens the port; throws when it cannot be opened.</summary>
    public void Open()
    {
        var p = new SerialPort(portName, baud) { ReadTimeout = 50, WriteTimeout = 2000 };
        try
        {
            p.Open();
        }
        catch
        {
            p.Dispose();
            throw;
        }
        port = p;
    }

    /// <summary>True when the board answers <see cref="BootloaderProtocol.Hello"/> with "OKBL".</summary>
    public bool Handshake() =>
        Send(BootloaderProtocol.Hello, Array.Empty<byte>(), 500) is BootloaderResult.Ok ok
        && ok.Response.Status == BootloaderProtocol.StatusOk
        && Encoding.ASCII.GetString(ok.Response.Data) == BootloaderProtocol.HelloReply;

    /// <summary>Drops every byte received but not yet read (stale replies).</summary>
    public void ClearPending()
    {
        pending.Clear();
        try { port?.DiscardInBuffer(); } catch { }
    }

    /// <summary>Sends one command and waits up to <paramref name="timeoutMs"/> for its reply.</summary>
    public BootloaderResult Send(int cmd, byte[] payload, int timeoutMs)
    {
        var p = port;
        if (p is null) return new BootloaderResult.WriteFailed("port not open");
        try
        {
            var frame = BootloaderProtocol.EncodeRequest(cmd, payload);
            p.Write(frame, 0, frame.Length);
        }
        catch (Exception e)
        {
            return new BootloaderResult.WriteFailed(e.Message);
        }

        var deadline = Environment.TickCount64 + timeoutMs;
        var buf = new byte[4096];
        while (true)
        {
            var reply = TakeReply(out var error);
            if (error is not null) return new BootloaderResult.ReadFailed(error);
            // A reply to another command is a leftover of an earlier exchange: skip it.
            if (reply is not null && reply.Cmd == cmd) return new BootloaderResult.Ok(reply);
            if (reply is not null) continue;
            if (Environment.TickCount64 >= deadline) return new BootloaderResult.Timeout(timeoutMs);
            try
            {
                int n = p.Read(buf, 0, buf.Length);
                for (int i = 0; i < n; i++) pending.Add(buf[i]);
            }
            catch (TimeoutException)
            {
            }
            catch (Exception e)
            {
                return new BootloaderResult.ReadFailed(e.Message);
            }
        }
    }

    /// <summary>Takes one complete reply off <see cref="pending"/>; null when none is complete yet.</summary>
    private BootloaderResponse? TakeReply(out string? error)
    {
        error = null;
        int sof = pending.IndexOf(BootloaderProtocol.ReplySof);
        if (sof < 0)
        {
            pending.Clear();
            return null;
        }
        if (sof > 0) pending.RemoveRange(0, sof);
        if (pending.Count < 5) return null;

        var head = pending.GetRange(0, 5).ToArray();
        int len = BinaryPrimitives.ReadUInt16LittleEndian(head.AsSpan(3));
        int frameLen = 5 + len + 4;
        if (pending.Count < frameLen) return null;

        var frame = pending.GetRange(0, frameLen).ToArray();
        pending.RemoveRange(0, frameLen);
        uint crc = BinaryPrimitives.ReadUInt32LittleEndian(frame.AsSpan(5 + len));
        if (crc != Crc32.Compute(frame.AsSpan(1, 4 + len)))
        {
            error = "reply CRC mismatch";
            return null;
        }
        return new BootloaderResponse(frame[1], frame[2], frame.AsSpan(5, len).ToArray());
    }

    public void Dispose()
    {
        try { port?.Dispose(); } catch { }
        port = null;
    }
}
