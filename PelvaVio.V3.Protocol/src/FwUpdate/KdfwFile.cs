using System.Buffers.Binary;
using System.Text;

namespace PelvaVio.V3.Protocol.FwUpdate;

/// <summary>
/// A parsed <c>.kdfw</c> firmware release (all numbers little-endian):
/// <list type="bullet">
/// <item>Header, 32 bytes: "KDFW", format u16 (1), header length u16 (32), HW_COMPAT id u16,
/// major, minor, patch, reserved byte, reserved u16, image size u32, image CRC-32 u32,
/// reserved u32, header CRC-32 u32 (over the 28 bytes before it).</item>
/// <item>The application image, image-size bytes.</item>
/// <item>Signature block, 40 bytes: "KSIG", algorithm u16 (1 = HMAC-SHA256), length u16 (32),
/// the signature over HW_COMPAT id (u16), major, minor, patch and the image.</item>
/// </list>
/// The image CRC and the signature are checked by the board, not here.
/// </summary>
public sealed class KdfwFile
{
    private const int HeaderLength = 32;
    private const int SignatureBlockLength = 40;
    private const int SignatureLength = 32;
    private const ushort FormatVersion = 1;
    private const ushort SignatureAlgorithmHmacSha256 = 1;

    private KdfwFile(int hw, byte major, byte minor, byte patch, byte[] image, uint imageCrc, byte[] signature)
    {
        HwCompatId = hw;
        Major = major;
        Minor = minor;
        Patch = patch;
        Image = image;
        ImageCrc = imageCrc;
        Signature = signature;
    }

    /// <summary>Hardware revision (HW_COMPAT id) the image is built for.</summary>
    public int HwCompatId { get; }

    /// <summary>Firmware version, "major.minor.patch".</summary>
    public string VersionString => $"{Major}.{Minor}.{Patch}";

    /// <summary>Size of the application image written to the board, in bytes.</summary>
    public long TotalSize => Image.Length;

    internal byte Major { get; }
    internal byte Minor { get; }
    internal byte Patch { get; }
    internal byte[] Image { get; }
    internal uint ImageCrc { get; }
    internal byte[] Signature { get; }

    /// <summary>Parses a whole .kdfw file; throws <see cref="InvalidDataException"/> when it is not one.</summary>
    public static KdfwFile Parse(byte[] raw)
    {
        if (raw.Length < HeaderLength + SignatureBlockLength)
            throw new InvalidDataException($"file too short ({raw.Length} bytes)");
        var h = raw.AsSpan(0, HeaderLength);
        if (Encoding.ASCII.GetString(h[..4]) != "KDFW")
            throw new InvalidDataException("not a .kdfw file (bad magic)");
        if (BinaryPrimitives.ReadUInt32LittleEndian(h[28..]) != Crc32.Compute(h[..28]))
            throw new InvalidDataException("header CRC mismatch");
        var format = BinaryPrimitives.ReadUInt16LittleEndian(h[4..]);
        if (format != FormatVersion)
            throw new InvalidDataException($"unsupported .kdfw format {format}");
        if (BinaryPrimitives.ReadUInt16LittleEndian(h[6..]) != HeaderLength)
            throw new InvalidDataException("unexpected header length");

        long imageSize = BinaryPrimitives.ReadUInt32LittleEndian(h[16..]);
        long expected = HeaderLength + imageSize + SignatureBlockLength;
        if (raw.Length != expected)
            throw new InvalidDataException($"file is {raw.Length} bytes, header says {expected} (truncated or padded)");

        var sig = raw.AsSpan((int)(HeaderLength + imageSize), SignatureBlockLength);
        if (Encoding.ASCII.GetString(sig[..4]) != "KSIG"
            || BinaryPrimitives.ReadUInt16LittleEndian(sig[4..]) != SignatureAlgorithmHmacSha256
            || BinaryPrimitives.ReadUInt16LittleEndian(sig[6..]) != SignatureLength)
            throw new InvalidDataException("bad signature block");

        return new KdfwFile(
            BinaryPrimitives.ReadUInt16LittleEndian(h[8..]),
            h[10], h[11], h[12],
            raw.AsSpan(HeaderLength, (int)imageSize).ToArray(),
            BinaryPrimitives.ReadUInt32LittleEndian(h[20..]),
            sig[8..].ToArray());
    }
}
