using System.Buffers.Binary;

namespace PelvaVio.V3.Protocol.FwUpdate;

/// <summary>
/// The board's bootloader protocol over its USB serial port (all numbers little-endian).
/// <list type="bullet">
/// <item>Request: <c>0xA5, cmd, len (u16), payload[len], crc32 (u32 over cmd..payload)</c>.</item>
/// <item>Reply: <c>0x5A, cmd, status, len (u16), data[len], crc32 (u32 over cmd..data)</c>.</item>
/// </list>
/// Commands, in the order a flash uses them: <see cref="Hello"/> (data "OKBL"), <see cref="Info"/>
/// (hw id u16, installed major/minor/patch, max chunk u16), <see cref="Erase"/> (image size u32,
/// hw id u16, major, minor, patch; a rollback answers <see cref="StatusRollback"/> with the installed
/// triplet), <see cref="Write"/> (offset u32 + bytes), <see cref="Verify"/> (expected CRC-32; data =
/// computed CRC-32), <see cref="Signature"/> (32-byte signature), <see cref="Finalize"/> (board checks
/// the signature) and <see cref="Boot"/> (board answers, then starts the new application).
/// </summary>
public static class BootloaderProtocol
{
    public const byte RequestSof = 0xA5;
    public const byte ReplySof = 0x5A;

    public const int Hello = 0x01;
    public const int Info = 0x02;
    public const int Erase = 0x10;
    public const int Write = 0x11;
    public const int Verify = 0x12;
    public const int Signature = 0x13;
    public const int Finalize = 0x14;
    public const int Boot = 0x15;

    public const int StatusOk = 0x00;
    public const int StatusBadFrame = 0x01;
    public const int StatusUnknownCommand = 0x02;
    public const int StatusBadLength = 0x03;
    public const int StatusHwMismatch = 0x04;
    public const int StatusRollback = 0x05;
    public const int StatusBadAddress = 0x06;
    public const int StatusCrcMismatch = 0x07;
    public const int StatusSignatureInvalid = 0x08;
    public const int StatusBadState = 0x09;

    /// <summary>Reply data of <see cref="Hello"/>.</summary>
    public const string HelloReply = "OKBL";

    /// <summary>Name of a reply status, for logs and error cards.</summary>
    public static string StatusName(int status) => status switch
    {
        StatusOk => "OK",
        StatusBadFrame => "BAD_FRAME",
        StatusUnknownCommand => "UNKNOWN_COMMAND",
        StatusBadLength => "BAD_LENGTH",
        StatusHwMismatch => "HW_MISMATCH",
        StatusRollback => "ROLLBACK",
        StatusBadAddress => "BAD_ADDRESS",
        StatusCrcMismatch => "CRC_MISMATCH",
        StatusSignatureInvalid => "SIGNATURE_INVALID",
        StatusBadState => "BAD_STATE",
        _ => $"STATUS_0x{status:X2}",
    };

    /// <summary>Builds one request frame.</summary>
    public static byte[] EncodeRequest(int cmd, ReadOnlySpan<byte> payload)
    {
        var frame = new byte[4 + payload.Length + 4];
        frame[0] = RequestSof;
        frame[1] = (byte)cmd;
        BinaryPrimitives.WriteUInt16LittleEndian(frame.AsSpan(2), (ushort)payload.Length);
        payload.CopyTo(frame.AsSpan(4));
        BinaryPrimitives.WriteUInt32LittleEndian(frame.AsSpan(4 + payload.Length),
            Crc32.Compute(frame.AsSpan(1, 3 + payload.Length)));
        return frame;
    }
}

/// <summary>CRC-32 (IEEE 802.3, reflected, init and final xor 0xFFFFFFFF) as the bootloader computes it.</summary>
internal static class Crc32
{
    private static readonly uint[] Table = BuildTable();

    private static uint[] BuildTable()
    {
        var t = new uint[256];
        for (uint i = 0; i < 256; i++)
        {
            uint c = i;
            for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            t[i] = c;
        }
        return t;
    }

    public static uint Compute(ReadOnlySpan<byte> data)
    {
        uint c = 0xFFFFFFFFu;
        foreach (var b in data) c = Table[(c ^ b) & 0xFF] ^ (c >> 8);
        return c ^ 0xFFFFFFFFu;
    }
}
