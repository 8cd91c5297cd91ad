using System.Buffers.Binary;
using System.Text;

namespace PelvaVio.V3.Protocol;

/// <summary>
/// Splits the board's CDC byte stream into binary frames and ASCII lines.
/// </summary>
/// <remarks>
/// Wire layout of a binary frame (all multi-byte fields little-endian):
/// <c>A5 5A | type | len (u16) | payload (len bytes) | crc (u16)</c>, where the CRC is
/// CRC-16/CCITT-FALSE (poly 0x1021, init 0xFFFF) over type, len and payload.
/// Types: <see cref="TypeDetection"/> and <see cref="TypeRaw"/> are the legacy KS1 frames;
/// <see cref="TypeTaggedDetection"/> and <see cref="TypeTaggedRaw"/> carry a leading wire
/// channel byte (0 = CH1, 1 = CH2) before the same payload.
/// DETECTION payload (35 bytes): seq u16, sample rate u32, peak dB f32, peak Hz f32, Vpp u16,
/// clipping u16, ratio f32, flags u8 (bit 0 = knock), event count u32, peak ratio f32,
/// timestamp ms u32. RAW payload: seq u16, timestamp ms u32, then i16 samples.
/// Everything outside a frame is ASCII; a line ends in LF (a trailing CR is dropped).
/// A frame with a bad CRC is counted and scanning resumes one byte after its sync marker;
/// the bytes of the broken frame are searched for a sync marker but never read as ASCII.
/// </remarks>
public sealed class V3FrameParser
{
    /// <summary>First sync byte of a binary frame.</summary>
    public const byte Sync0 = 0xA5;
    /// <summary>Second sync byte of a binary frame.</summary>
    public const byte Sync1 = 0x5A;
    /// <summary>Legacy KS1 DETECTION frame.</summary>
    public const byte TypeDetection = 0x01;
    /// <summary>Legacy KS1 RAW frame.</summary>
    public const byte TypeRaw = 0x02;
    /// <summary>Tagged DETECTION frame (wire channel byte first).</summary>
    public const byte TypeTaggedDetection = 0x06;
    /// <summary>Tagged RAW frame (wire channel byte first).</summary>
    public const byte TypeTaggedRaw = 0x07;
    /// <summary>Length of a DETECTION payload without the channel byte.</summary>
    public const int DetectionPayloadLength = 35;
    /// <summary>Largest payload the parser accepts; anything longer is not a frame.</summary>
    public const int MaxPayloadLength = 8192;

    private const int HeaderLength = 5;   // sync (2) + type + len (2)
    private const int CrcLength = 2;

    private byte[] pending = new byte[4096];
    private int pendingCount;
    private readonly StringBuilder line = new();
    private int badFrameBytes;

    /// <summary>Raised for each legacy KS1 DETECTION frame.</summary>
    public event Action<DetectionFrame>? DetectionFrameReceived;
    /// <summary>Raised for each legacy KS1 RAW frame.</summary>
    public event Action<RawFrame>? RawFrameReceived;
    /// <summary>Raised for each LF-terminated ASCII line (without the terminator).</summary>
    public event Action<string>? AsciiLineReceived;
    /// <summary>Raised for each 0x06 tagged DETECTION frame with its wire channel.</summary>
    public event Action<byte, DetectionFrame>? TaggedDetectionFrameReceived;
    /// <summary>Raised for each 0x07 tagged RAW frame with its wire channel.</summary>
    public event Action<byte, RawFrame>? TaggedRawFrameReceived;

    /// <summary>Legacy DETECTION frames decoded since the last reset.</summary>
    public long DetectionFrameCount { get; private set; }
    /// <summary>Legacy RAW frames decoded since the last reset.</summary>
    public long RawFrameCount { get; private set; }
    /// <summary>Tagged DETECTION frames decoded since the last reset.</summary>
    public long TaggedDetectionFrameCount { get; private set; }
    /// <summary>Tagged RAW frames decoded since the last reset.</summary>
    public long TaggedRawFrameCount { get; private set; }
    /// <summary>Frames dropped for a CRC mismatch since the last reset.</summary>
    public long CrcErrorCount { get; private set; }

    /// <summary>Drops any partial frame or line and zeroes the counters.</summary>
    public void Reset()
    {
        pendingCount = 0;
        badFrameBytes = 0;
        line.Clear();
        DetectionFrameCount = 0;
        RawFrameCount = 0;
        TaggedDetectionFrameCount = 0;
        TaggedRawFrameCount = 0;
        CrcErrorCount = 0;
    }

    /// <summary>Feeds a chunk of received bytes; events fire synchronously on the caller's thread.</summary>
    public void Consume(ReadOnlySpan<byte> data)
    {
        if (pendingCount + data.Length > pending.Length)
            Array.Resize(ref pending, Math.Max(pending.Length * 2, pendingCount + data.Length));
        data.CopyTo(pending.AsSpan(pendingCount));
        pendingCount += data.Length;

        int i = 0;
        while (i < pendingCount)
        {
            byte b = pending[i];
            if (b != Sync0)
            {
                if (badFrameBytes > 0) badFrameBytes--;
                else if (b == (byte)'\n')
                {
                    if (line.Length > 0 && line[^1] == '\r') line.Length--;
                    var text = line.ToString();
                    line.Clear();
                    AsciiLineReceived?.Invoke(text);
                }
                else if (b == (byte)'\r' || b is >= 0x20 and < 0x7F) line.Append((char)b);
                i++;
                continue;
            }

            int avail = pendingCount - i;
            if (avail < 2) break;
            if (pending[i + 1] != Sync1) { Skip(ref i); continue; }
            if (avail < HeaderLength) break;
            byte type = pending[i + 2];
            int len = BinaryPrimitives.ReadUInt16LittleEndian(pending.AsSpan(i + 3, 2));
            if (!IsValidHeader(type, len)) { Skip(ref i); continue; }
            int total = HeaderLength + len + CrcLength;
            if (avail < total) break;

            ushort expected = BinaryPrimitives.ReadUInt16LittleEndian(pending.AsSpan(i + HeaderLength + len, 2));
            if (Crc16(pending.AsSpan(i + 2, 3 + len)) != expected)
            {
                // Resync one byte past this sync marker; the rest of the broken frame is searched
                // for the next sync marker only, never read as ASCII.
                CrcErrorCount++;
                badFrameBytes = total - 1;
                i++;
                continue;
            }

            Dispatch(type, pending.AsSpan(i + HeaderLength, len));
            badFrameBytes = 0;
            i += total;
        }

        if (i > 0)
        {
            Array.Copy(pending, i, pending, 0, pendingCount - i);
            pendingCount -= i;
        }
    }

    /// <summary>CRC-16/CCITT-FALSE (poly 0x1021, init 0xFFFF, no reflection, no final xor).</summary>
    public static ushort Crc16(ReadOnlySpan<byte> data)
    {
        ushort crc = 0xFFFF;
        foreach (var b in data)
        {
            crc ^= (ushort)(b << 8);
            for (int k = 0; k < 8; k++)
                crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
        }
        return crc;
    }

    private void Skip(ref int i)
    {
        if (badFrameBytes > 0) badFrameBytes--;
        i++;
    }

    private static bool IsValidHeader(byte type, int len) => type switch
    {
        TypeDetection => len == DetectionPayloadLength,
        TypeTaggedDetection => len == DetectionPayloadLength + 1,
        TypeRaw => len >= 6 && len <= MaxPayloadLength && len % 2 == 0,
        TypeTaggedRaw => len >= 7 && len <= MaxPayloadLength && len % 2 == 1,
        _ => false,
    };

    private void Dispatch(byte type, ReadOnlySpan<byte> payload)
    {
        switch (type)
        {
            case TypeDetection:
                DetectionFrameCount++;
                DetectionFrameReceived?.Invoke(ReadDetection(payload));
                break;
            case TypeRaw:
                RawFrameCount++;
                RawFrameReceived?.Invoke(ReadRaw(payload));
                break;
            case TypeTaggedDetection:
                TaggedDetectionFrameCount++;
                TaggedDetectionFrameReceived?.Invoke(payload[0], ReadDetection(payload[1..]));
                break;
            case TypeTaggedRaw:
                TaggedRawFrameCount++;
                TaggedRawFrameReceived?.Invoke(payload[0], ReadRaw(payload[1..]));
                break;
        }
    }

    private static DetectionFrame ReadDetection(ReadOnlySpan<byte> p) => new(
        Sequence: BinaryPrimitives.ReadUInt16LittleEndian(p),
        SampleRateHz: BinaryPrimitives.ReadUInt32LittleEndian(p[2..]),
        PeakDb: BinaryPrimitives.ReadSingleLittleEndian(p[6..]),
        PeakFreqHz: BinaryPrimitives.ReadSingleLittleEndian(p[10..]),
        VppAdc: BinaryPrimitives.ReadUInt16LittleEndian(p[14..]),
        ClippingCount: BinaryPrimitives.ReadUInt16LittleEndian(p[16..]),
        Ratio: BinaryPrimitives.ReadSingleLittleEndian(p[18..]),
        KnockFlag: (p[22] & 0x01) != 0,
        EventCount: BinaryPrimitives.ReadUInt32LittleEndian(p[23..]),
        PeakRatio: BinaryPrimitives.ReadSingleLittleEndian(p[27..]),
        TimestampMs: BinaryPrimitives.ReadUInt32LittleEndian(p[31..]));

    private static RawFrame ReadRaw(ReadOnlySpan<byte> p)
    {
        var samples = new short[(p.Length - 6) / 2];
        for (int k = 0; k < samples.Length; k++)
            samples[k] = BinaryPrimitives.ReadInt16LittleEndian(p[(6 + 2 * k)..]);
        return new RawFrame(
            BinaryPrimitives.ReadUInt16LittleEndian(p),
            BinaryPrimitives.ReadUInt32LittleEndian(p[2..]),
            samples);
    }
}
