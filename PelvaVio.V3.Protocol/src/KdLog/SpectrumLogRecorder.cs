using System.Diagnostics;
using System.Text;
using PelvaVio.V3.Protocol.KdLog;

namespace PelvaVio.V3.Protocol;

/// <summary>
/// Writes a live session into a new <c>.kdlog</c> (layout in <see cref="KdLogFormat"/>): KS1 stats,
/// KS1 spectrum rows and raw samples, KS2 raw samples. The On… calls come from the parser thread,
/// <see cref="ElapsedMs"/>/<see cref="BytesWritten"/> and <see cref="Stop"/> from the UI thread,
/// so every access takes the same lock. Records are timed by the PC's monotonic clock from the
/// start of the recording (board time restarts with the stream); the board timestamps are not
/// stored. <see cref="Stop"/> fills in the header's duration and event count and closes the file;
/// calls after it are ignored.
/// </summary>
public sealed class SpectrumLogRecorder
{
    /// <summary>Header bin count: the spectrum engine's 512 bins per row.</summary>
    private const int BinCount = 512;

    private readonly object gate = new();
    private readonly FileStream stream;
    private readonly BinaryWriter writer;
    private readonly Stopwatch clock = Stopwatch.StartNew();
    private readonly float dbFloor = KdLogFormat.DefaultDbFloor;
    private readonly float dbCeil = KdLogFormat.DefaultDbCeil;
    private uint eventCount;
    private long lastBoardEvents = -1;
    private long finalLength;
    private bool stopped;

    /// <summary>Creates the file (and its folder) and writes the header.</summary>
    public SpectrumLogRecorder(string path, string serial, string fw, uint rateHz, float threshold,
        int bandLow, int bandHigh)
    {
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read, 64 * 1024);
        writer = new BinaryWriter(stream, Encoding.UTF8);
        writer.Write(KdLogFormat.Magic);
        writer.Write(KdLogFormat.Version);
        writer.Write(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        writer.Write(0u); // duration, filled in by Stop
        writer.Write(0u); // event count, filled in by Stop
        writer.Write((ushort)BinCount);
        writer.Write(dbFloor);
        writer.Write(dbCeil);
        writer.Write(rateHz);
        writer.Write(threshold);
        writer.Write(bandLow);
        writer.Write(bandHigh);
        WriteString(serial);
        WriteString(fw);
    }

    /// <summary>Milliseconds since the recording started.</summary>
    public long ElapsedMs => clock.ElapsedMilliseconds;

    /// <summary>Bytes written to the file so far (buffered ones included).</summary>
    public long BytesWritten
    {
        get { lock (gate) return stopped ? finalLength : stream.Position; }
    }

    /// <summary>One KS1 DETECTION frame. A frame whose board event count rose over the previous
    /// frame's counts as one event; the first frame only sets the baseline, and a count that went
    /// down (stream restart) becomes the new one.</summary>
    public void OnKs1Stats(DetectionFrame f)
    {
        lock (gate)
        {
            if (!BeginRecord(KdLogFormat.TagStats)) return;
            writer.Write(f.Ratio);
            writer.Write(f.PeakRatio);
            writer.Write(f.PeakDb);
            writer.Write(f.PeakFreqHz);
            writer.Write(f.VppAdc);
            writer.Write(f.ClippingCount);
            writer.Write((byte)(f.KnockFlag ? 1 : 0));
            writer.Write(f.EventCount);
            if (lastBoardEvents >= 0 && f.EventCount > lastBoardEvents) eventCount++;
            lastBoardEvents = f.EventCount;
        }
    }

    /// <summary>One KS1 spectrum row in dB. The array is the engine's reused buffer; it is
    /// quantized before returning.</summary>
    public void OnKs1Spectrum(float[] magnitudesDb, uint boardTsMs)
    {
        lock (gate)
        {
            if (!BeginRecord(KdLogFormat.TagSpectrum)) return;
            writer.Write((ushort)magnitudesDb.Length);
            foreach (var db in magnitudesDb)
                writer.Write(KdLogFormat.QuantizeDb(db, dbFloor, dbCeil));
        }
    }

    public void OnKs1Raw(short[] samples, uint boardTsMs) => WriteRaw(KdLogFormat.TagRawKs1, samples);

    public void OnKs2Raw(short[] samples, uint boardTsMs) => WriteRaw(KdLogFormat.TagRawKs2, samples);

    /// <summary>Fills in duration and event count, then closes the file.</summary>
    public void Stop()
    {
        lock (gate)
        {
            if (stopped) return;
            stopped = true;
            var duration = (uint)clock.ElapsedMilliseconds;
            writer.Flush();
            finalLength = stream.Length;
            stream.Position = KdLogFormat.DurationOffset;
            writer.Write(duration);
            stream.Position = KdLogFormat.EventCountOffset;
            writer.Write(eventCount);
            writer.Dispose();
        }
    }

    private void WriteRaw(byte tag, short[] samples)
    {
        lock (gate)
        {
            if (!BeginRecord(tag)) return;
            writer.Write((ushort)samples.Length);
            foreach (var s in samples) writer.Write(s);
        }
    }

    /// <summary>Caller holds the lock. Writes the tag and time; false once stopped.</summary>
    private bool BeginRecord(byte tag)
    {
        if (stopped) return false;
        writer.Write(tag);
        writer.Write((uint)clock.ElapsedMilliseconds);
        return true;
    }

    private void WriteString(string s)
    {
        var bytes = Encoding.UTF8.GetBytes(s);
        // The length prefix is one byte, so longer text is cut to 255 bytes.
        writer.Write((byte)Math.Min(bytes.Length, 255));
        writer.Write(bytes, 0, Math.Min(bytes.Length, 255));
    }
}
