using System.IO.Ports;

namespace PelvaVio.V3.Transport;

/// <summary>
/// The board's USB CDC (virtual serial) link. The baud rate is nominal for CDC; reads are
/// bounded by a per-call timeout so the reader loop can stop promptly.
/// </summary>
public sealed class UsbCdcTransport : IDisposable
{
    private const int NominalBaud = 115200;

    private readonly SerialPort port;

    /// <summary>Creates the transport for a port name (e.g. <c>/dev/ttyACM0</c> or <c>COM5</c>); call <see cref="Open"/> next.</summary>
    public UsbCdcTransport(string portName)
    {
        PortName = portName;
        port = new SerialPort(portName, NominalBaud) { WriteTimeout = 1000 };
    }

    /// <summary>The port this transport talks to.</summary>
    public string PortName { get; }

    /// <summary>Opens the port; throws when it cannot be opened.</summary>
    public void Open() => port.Open();

    /// <summary>Writes a whole buffer.</summary>
    public void Write(byte[] data) => port.Write(data, 0, data.Length);

    /// <summary>Reads what is available into <paramref name="buf"/>, waiting up to
    /// <paramref name="readTimeoutMs"/>; returns the byte count, 0 on timeout.</summary>
    public int Read(byte[] buf, int readTimeoutMs)
    {
        port.ReadTimeout = readTimeoutMs;
        try { return port.Read(buf, 0, buf.Length); }
        catch (TimeoutException) { return 0; }
    }

    /// <summary>Closes the port. Its stream is closed first: SerialPort's own Dispose waits for
    /// every queued write, and a write queued after the board was unplugged never drains.</summary>
    public void Dispose()
    {
        if (port.IsOpen) port.BaseStream.Dispose();
        port.Dispose();
    }
}
