// Stand-in for the vendor's release pipeline: builds signed .kdfw firmware releases and PC-app
// installer releases, with the manifests the update server publishes. The .kdfw layout and the
// signature (HMAC-SHA256 with the stand-in key the board stand-in's bootloader also holds) are
// written here independently of the desktop's Protocol project:
//   header 32 bytes: "KDFW", format u16 = 1, header length u16 = 32, hw id u16, major, minor, patch,
//     0, u16 0, image size u32, image crc32 u32, u32 0, header crc32 u32 (over the 28 bytes before)
//   image
//   signature block 40 bytes: "KSIG", algorithm u16 = 1, length u16 = 32,
//     HMAC-SHA256(key, hw u16 | major | minor | patch | image)
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PelvaVio.Stubs.UpdateServer;

/// <summary>Builds releases into an update-server folder.</summary>
public static class ReleaseBuilder
{
    /// <summary>Stand-in signing key (the board stand-in's bootloader holds the same one).</summary>
    public static readonly byte[] SigningKey = Encoding.ASCII.GetBytes("PelvaVio-V3 stand-in release signing key");

    /// <summary>A signed .kdfw file carrying <paramref name="image"/> for hardware <paramref name="hw"/>.</summary>
    public static byte[] BuildKdfw(int hw, string version, byte[] image)
    {
        var v = ParseVersion(version);
        var file = new byte[32 + image.Length + 40];
        var h = file.AsSpan(0, 32);
        Encoding.ASCII.GetBytes("KDFW").CopyTo(h);
        BinaryPrimitives.WriteUInt16LittleEndian(h[4..], 1);
        BinaryPrimitives.WriteUInt16LittleEndian(h[6..], 32);
        BinaryPrimitives.WriteUInt16LittleEndian(h[8..], (ushort)hw);
        v.CopyTo(h[10..]);
        BinaryPrimitives.WriteUInt32LittleEndian(h[16..], (uint)image.Length);
        BinaryPrimitives.WriteUInt32LittleEndian(h[20..], Crc32(image));
        BinaryPrimitives.WriteUInt32LittleEndian(h[28..], Crc32(h[..28]));
        image.CopyTo(file, 32);

        var msg = new byte[5 + image.Length];
        BinaryPrimitives.WriteUInt16LittleEndian(msg, (ushort)hw);
        v.CopyTo(msg, 2);
        image.CopyTo(msg, 5);
        var sig = file.AsSpan(32 + image.Length);
        Encoding.ASCII.GetBytes("KSIG").CopyTo(sig);
        BinaryPrimitives.WriteUInt16LittleEndian(sig[4..], 1);
        BinaryPrimitives.WriteUInt16LittleEndian(sig[6..], 32);
        HMACSHA256.HashData(SigningKey, msg).CopyTo(sig[8..]);
        return file;
    }

    /// <summary>
    /// Writes <c>firmware/hw&lt;hw&gt;/pelvavio-fw-hw&lt;hw&gt;-&lt;version&gt;.kdfw</c> (a made-up image of
    /// <paramref name="imageBytes"/> bytes) and that folder's <c>manifest.json</c>; returns the .kdfw path.
    /// </summary>
    public static string MakeFirmwareRelease(string dir, int hw, string version, string notes = "", int imageBytes = 96 * 1024)
    {
        var image = new byte[imageBytes];
        new Random(HashCode.Combine(hw, version.GetHashCode(StringComparison.Ordinal))).NextBytes(image);
        var kdfw = BuildKdfw(hw, version, image);
        var folder = Path.Combine(dir, "firmware", $"hw{hw}");
        Directory.CreateDirectory(folder);
        var name = $"pelvavio-fw-hw{hw}-{version}.kdfw";
        var path = Path.Combine(folder, name);
        File.WriteAllBytes(path, kdfw);
        WriteJson(Path.Combine(folder, "manifest.json"), new
        {
            latest = version,
            notes,
            sizeBytes = kdfw.Length,
            releaseDate = DateTime.UtcNow.ToString("yyyy-MM-dd"),
            url = name,
            sha256 = Sha256Hex(kdfw),
        });
        return path;
    }

    /// <summary>
    /// Writes <c>pc-app/PelvaVio-&lt;version&gt;-setup.exe</c> (a stand-in installer) and
    /// <c>pc-app/manifest.json</c>; returns the installer path.
    /// </summary>
    public static string MakeAppRelease(string dir, string version, int build, string notes = "")
    {
        var folder = Path.Combine(dir, "pc-app");
        Directory.CreateDirectory(folder);
        var name = $"PelvaVio-{version}-setup.exe";
        var path = Path.Combine(folder, name);
        var bytes = Encoding.UTF8.GetBytes(
            $"Stand-in installer for PelvaVio V3 Desktop {version} (build {build}); it installs nothing.\n");
        File.WriteAllBytes(path, bytes);
        WriteJson(Path.Combine(folder, "manifest.json"), new
        {
            latest = version,
            build,
            notes,
            url = name,
            sha256 = Sha256Hex(bytes),
            sizeBytes = bytes.Length,
        });
        return path;
    }

    private static void WriteJson(string path, object value) =>
        File.WriteAllText(path, JsonSerializer.Serialize(value, new JsonSerializerOptions { WriteIndented = true }));

    private static string Sha256Hex(byte[] data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

    private static byte[] ParseVersion(string version)
    {
        var parts = version.Split('.');
        if (parts.Length != 3) throw new ArgumentException($"version must be x.y.z: {version}");
        return parts.Select(p => byte.Parse(p)).ToArray();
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
