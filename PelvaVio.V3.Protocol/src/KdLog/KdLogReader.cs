/*
 * Parses a .kdlog recording from disk, either just its header or the header plus every record.
 * Both public entry points open the file and share one BinaryReader, so the header is read first
 * and record reading starts where it ended. The header path turns any end-of-stream into
 * InvalidDataException, while the record loop treats end-of-stream as the end of usable data.
 * Short byte reads are turned into EndOfStreamException so both paths see a cut-off field the same
 * way.
 */
using System.Text;

namespace PelvaVio.V3.Protocol.KdLog;

/// <summary>Reads what <see cref="SpectrumLogRecorder"/> writes (layout in <see cref="KdLogFormat"/>).</summary>
public static class KdLogReader
{
    /// <summary>A whole recording: its header and every record in file order.</summary>
    public sealed record KdLog(KdLogHeader Header, IReadOnlyList<KdRecord> Records);

    /// <summary>Reads only the header. Throws <see cref="InvalidDataException"/> for a file that is
    /// not a recording of this format version, or whose header is cut short.</summary>
    public static KdLogHeader ReadHeader(string path)
    {
        using var fs = File.OpenRead(path);
        using var r = new BinaryReader(fs, Encoding.UTF8);
        return ReadHeader(r);
    }

    /// <summary>Reads the header and all records. A record cut short at the end (the recorder
    /// never stopped) is dropped; an unknown record tag throws <see cref="InvalidDataException"/>.</summary>
    public static KdLog Read(string path)
    {
        using var fs = File.OpenRead(path);
        using var r = new BinaryReader(fs, Encoding.UTF8);
        var header = ReadHeader(r);
        var records = new List<KdRecord>();
        // Each pass reads one whole record, stopping once the file has been consumed.
        while (fs.Position < fs.Length)
        {
            try
            {
                records.Add(ReadRecord(r));
            }
            catch (EndOfStreamException)
            {
                // A partial trailing record is dropped; all earlier records are kept. An unknown
                // tag is not caught here, so Read throws and returns nothing.
                break;
            }
        }
        return new KdLog(header, records);
    }

    private static KdLogHeader ReadHeader(BinaryReader r)
    {
        try
        {
            Span<byte> magic = stackalloc byte[KdLogFormat.Magic.Length];
            // A file shorter than four bytes returns fewer bytes than asked, so the count is
            // checked as well as the content.
            if (r.Read(magic) != magic.Length || !magic.SequenceEqual(KdLogFormat.Magic))
                throw new InvalidDataException("Not a .kdlog recording.");
            var version = r.ReadUInt16();
            if (version != KdLogFormat.Version)
                throw new InvalidDataException($"Unsupported .kdlog version {version}.");
            // C# evaluates named arguments in the order written, so this order must match the
            // header layout byte for byte.
            return new KdLogHeader(
                StartUnixMs: r.ReadInt64(),
                DurationMs: r.ReadUInt32(),
                EventCount: r.ReadUInt32(),
                BinCount: r.ReadUInt16(),
                DbFloor: r.ReadSingle(),
                DbCeil: r.ReadSingle(),
                SampleRateHz: r.ReadUInt32(),
                Threshold: r.ReadSingle(),
                BandLowHz: r.ReadInt32(),
                BandHighHz: r.ReadInt32(),
                Serial: ReadString(r),
                Firmware: ReadString(r));
        }
        catch (EndOfStreamException)
        {
            throw new InvalidDataException("The .kdlog header is cut short.");
        }
    }

    private static string ReadString(BinaryReader r)
    {
        // One length byte gives at most 255 bytes of text.
        int len = r.ReadByte();
        var bytes = r.ReadBytes(len);
        // ReadBytes returns a shorter array at end of file instead of throwing; throwing here lets
        // the caller's catch report a cut-short header.
        if (bytes.Length != len) throw new EndOfStreamException();
        return Encoding.UTF8.GetString(bytes);
    }

    private static KdRecord ReadRecord(BinaryReader r)
    {
        var tag = r.ReadByte();
        var t = r.ReadUInt32();
        switch (tag)
        {
            case KdLogFormat.TagSpectrum:
            {
                int n = r.ReadUInt16();
                var quant = r.ReadBytes(n);
                // Same short-read check as for strings, so Read drops a spectrum row cut off at
                // the end of the file.
                if (quant.Length != n) throw new EndOfStreamException();
                return new KdSpectrumRecord(t, quant);
            }
            case KdLogFormat.TagStats:
                // Fields are read in the written order of the named arguments, matching the stats
                // record layout.
                return new KdStatsRecord(t,
                    Ratio: r.ReadSingle(),
                    PeakRatio: r.ReadSingle(),
                    PeakDb: r.ReadSingle(),
                    PeakFreqHz: r.ReadSingle(),
                    VppAdc: r.ReadUInt16(),
                    ClippingCount: r.ReadUInt16(),
                    KnockFlag: r.ReadByte() != 0,
                    EventCount: r.ReadUInt32());
            case KdLogFormat.TagRawKs1:
            case KdLogFormat.TagRawKs2:
            {
                int n = r.ReadUInt16();
                var samples = new short[n];
                for (int i = 0; i < n; i++) samples[i] = r.ReadInt16();
                // Tag 4 gives channel 2; tag 3 gives channel 1.
                return new KdRawRecord(t, tag == KdLogFormat.TagRawKs2 ? 2 : 1, samples);
            }
            default:
                throw new InvalidDataException($"Unknown .kdlog record tag {tag}.");
        }
    }
}
