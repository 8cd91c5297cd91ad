// Stand-in for the knock-sensor board's bootloader (the firmware that takes a new application
// image over USB serial). It answers the bootloader protocol the desktop's BootloaderSerialLink and
// KdfwFlasher speak, written here independently of the Protocol project:
//   request  0xA5, cmd, len u16, payload, crc32 u32 (over cmd..payload)
//   reply    0x5A, cmd, status, len u16, data, crc32 u32 (over cmd..data)
// It stores the image written to it, computes its CRC-32, refuses an image for other hardware, a
// rollback (version not newer than the installed one) and a bad signature, and on BOOT switches the
// board back to its application with the new version. The "signature" is this project's stand-in:
// HMAC-SHA256 over (hw id u16, major, minor, patch, image) with a key the release builder stub
// (stubs/UpdateServer) holds too.
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace PelvaVio.Stubs.BoardSim;

/// <summary>The board's bootloader: feed it the bytes the host wrote, send back what it returns.</summary>
public sealed class BootloaderSim
{
    /// <summary>Stand-in signing key shared with the release builder stub.</summary>
    public static readonly byte[] SigningKey = Encoding.ASCII.GetBytes("PelvaVio-V3 stand-in release signing key");

    private const byte RequestSof = 0xA5;
    private const byte ReplySof = 0x5A;
    private const int MaxChunk = 1024;
    private const int MaxImage = 4 * 1024 * 1024;

    private const byte Hello = 0x01, Info = 0x02, Erase = 0x10, Write = 0x11, Verify = 0x12,
        Signature = 0x13, Finalize = 0x14, Boot = 0x15;

    private const byte Ok = 0x00, BadFrame = 0x01, UnknownCommand = 0x02, BadLength = 0x03,
        HwMismatch = 0x04, Rollback = 0x05, BadAddress = 0x06, CrcMismatch = 0x07,
        SignatureInvalid = 0x08, BadState = 0x09;

    private readonly SimBoard board;
    private readonly List<byte> rx = new();
    private byte[]? image;
    private byte[] incoming = new byte[3];
    private bool verified;
    private byte[]? signature;
    private bool finalized;

    public BootloaderSim(SimBoard board) => this.board = board;

    /// <summary>Takes bytes from the host; returns the replies to every complete request in them.</summary>
    public byte[] Feed(ReadOnlySpan<byte> data)
    {
        foreach (var b in data) rx.Add(b);
        var output = new List<byte>();
        while (true)
        {
            int sof = rx.IndexOf(RequestSof);
            if (sof < 0) { rx.Clear(); break; }
            if (sof > 0) rx.RemoveRange(0, sof);
            if (rx.Count < 4) break;
            int len = rx[2] | (rx[3] << 8);
            if (rx.Count < 4 + len + 4) break;
            var frame = rx.GetRange(0, 4 + len + 4).ToArray();
            rx.RemoveRange(0, frame.Length);
            byte cmd = frame[1];
            uint crc = BinaryPrimitives.ReadUInt32LittleEndian(frame.AsSpan(4 + len));
            if (crc != Crc32(frame.AsSpan(1, 3 + len)))
            {
                output.AddRange(Reply(cmd, BadFrame, []));
                continue;
            }
            var (status, reply) = Handle(cmd, frame.AsSpan(4, len));
            output.AddRange(Reply(cmd, status, reply));
        }
        return output.ToArray();
    }

    private (byte Status, byte[] Data) Handle(byte cmd, ReadOnlySpan<byte> p)
    {
        var installed = Installed();
        switch (cmd)
        {
            case Hello:
                return (Ok, Encoding.ASCII.GetBytes("OKBL"));

            case Info:
            {
                var d = new byte[7];
                BinaryPrimitives.WriteUInt16LittleEndian(d, (ushort)board.HwId);
                installed.CopyTo(d, 2);
                BinaryPrimitives.WriteUInt16LittleEndian(d.AsSpan(5), MaxChunk);
                return (Ok, d);
            }

            case Erase:
            {
                if (p.Length != 9) return (BadLength, []);
                uint size = BinaryPrimitives.ReadUInt32LittleEndian(p);
                int hw = BinaryPrimitives.ReadUInt16LittleEndian(p[4..]);
                image = null;
                verified = finalized = false;
                signature = null;
                if (hw != board.HwId) return (HwMismatch, []);
                if (Rank(p.Slice(6, 3)) <= Rank(installed)) return (Rollback, installed);
                if (size == 0 || size > MaxImage) return (BadLength, []);
                incoming = p.Slice(6, 3).ToArray();
                image = new byte[size];
                Array.Fill(image, (byte)0xFF);
                return (Ok, []);
            }

            case Write:
            {
                if (image is null) return (BadState, []);
                if (p.Length < 5 || p.Length - 4 > MaxChunk) return (BadLength, []);
                long offset = BinaryPrimitives.ReadUInt32LittleEndian(p);
                if (offset + p.Length - 4 > image.Length) return (BadAddress, []);
                p[4..].CopyTo(image.AsSpan((int)offset));
                verified = finalized = false;
                return (Ok, []);
            }

            case Verify:
            {
                if (image is null) return (BadState, []);
                if (p.Length != 4) return (BadLength, []);
                uint computed = Crc32(image);
                var d = new byte[4];
                BinaryPrimitives.WriteUInt32LittleEndian(d, computed);
                verified = computed == BinaryPrimitives.ReadUInt32LittleEndian(p);
                return (verified ? Ok : CrcMismatch, d);
            }

            case Signature:
                if (image is null) return (BadState, []);
                if (p.Length != 32) return (BadLength, []);
                signature = p.ToArray();
                return (Ok, []);

            case Finalize:
            {
                if (image is null || !verified || signature is null) return (BadState, []);
                var msg = new byte[5 + image.Length];
                BinaryPrimitives.WriteUInt16LittleEndian(msg, (ushort)board.HwId);
                incoming.CopyTo(msg, 2);
                image.CopyTo(msg, 5);
                finalized = CryptographicOperations.FixedTimeEquals(HMACSHA256.HashData(SigningKey, msg), signature);
                return (finalized ? Ok : SignatureInvalid, []);
            }

            case Boot:
            {
                if (!finalized) return (BadState, []);
                var version = $"{incoming[0]}.{incoming[1]}.{incoming[2]}";
                image = null;
                verified = finalized = false;
                signature = null;
                // The reply goes out first; then the board resets into its new application
                // (and re-enumerates on USB as the app port).
                _ = Task.Run(async () =>
                {
                    await Task.Delay(200);
                    board.FwVersion = version;
                    board.Mode = BoardMode.App;
                });
                return (Ok, []);
            }

            default:
                return (UnknownCommand, []);
        }
    }

    /// <summary>Installed application version as major, minor, patch bytes.</summary>
    private byte[] Installed()
    {
        var parts = board.FwVersion.Split('.');
        var v = new byte[3];
        for (int i = 0; i < 3 && i < parts.Length; i++)
            v[i] = byte.TryParse(parts[i], out var x) ? x : (byte)0;
        return v;
    }

    private static int Rank(ReadOnlySpan<byte> v) => (v[0] << 16) | (v[1] << 8) | v[2];

    private static byte[] Reply(byte cmd, byte status, byte[] data)
    {
        var f = new byte[5 + data.Length + 4];
        f[0] = ReplySof;
        f[1] = cmd;
        f[2] = status;
        BinaryPrimitives.WriteUInt16LittleEndian(f.AsSpan(3), (ushort)data.Length);
        data.CopyTo(f, 5);
        BinaryPrimitives.WriteUInt32LittleEndian(f.AsSpan(5 + data.Length), Crc32(f.AsSpan(1, 4 + data.Length)));
        return f;
    }

    private static uint Crc32(ReadOnlySpan<byte> data)
    {
        uint c = 0xFFFFFFFFu;
        foreach (var b in data)
        {
            c ^= b;
            for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
        }
        return c ^ 0xFFFFFFFFu;
    }
}
