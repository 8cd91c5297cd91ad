using System.Text.Json;
using System.Text.RegularExpressions;

namespace PelvaVio.V3.Protocol.FwUpdate;

/// <summary>
/// Firmware release manifest the update server publishes per hardware revision:
/// <c>{"latest":"3.2.0","notes":"…","sizeBytes":123,"releaseDate":"2026-12-01","url":"…","sha256":"…"}</c>.
/// </summary>
public sealed class FwUpdateManifest
{
    /// <summary>Version of the release, "x.y.z".</summary>
    public string Latest { get; init; } = "";

    /// <summary>Release notes (may be empty).</summary>
    public string Notes { get; init; } = "";

    /// <summary>Size of the .kdfw file in bytes.</summary>
    public long SizeBytes { get; init; }

    /// <summary>Release date as published (may be empty).</summary>
    public string ReleaseDate { get; init; } = "";

    /// <summary>Absolute URL of the .kdfw file.</summary>
    public string Url { get; init; } = "";

    /// <summary>Lower-case hex SHA-256 of the .kdfw file (empty: not published).</summary>
    public string Sha256 { get; init; } = "";

    /// <summary>
    /// <see cref="Latest"/> packed into one comparable number, 8 bits each for minor and patch:
    /// 1.4.2 gives (1 &lt;&lt; 16) | (4 &lt;&lt; 8) | 2.
    /// </summary>
    public long VersionRank
    {
        get
        {
            var (maj, min, pat) = ParseSemverTriplet(Latest);
            return ((long)maj << 16) | ((long)min << 8) | (long)pat;
        }
    }

    /// <summary>Parses a manifest; throws when the JSON is malformed or names no version or URL.</summary>
    public static FwUpdateManifest FromJson(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        var m = new FwUpdateManifest
        {
            Latest = ManifestJson.Str(root, "latest"),
            Notes = ManifestJson.Str(root, "notes"),
            SizeBytes = ManifestJson.Long(root, "sizeBytes"),
            ReleaseDate = ManifestJson.Str(root, "releaseDate"),
            Url = ManifestJson.Str(root, "url"),
            Sha256 = ManifestJson.Str(root, "sha256"),
        };
        if (m.Latest.Length == 0) throw new FormatException("manifest has no \"latest\" version");
        if (m.Url.Length == 0) throw new FormatException("manifest has no \"url\"");
        return m;
    }

    /// <summary>
    /// The first "major.minor.patch" in <paramref name="version"/> ("v3.2.0-rc1" gives 3, 2, 0);
    /// missing parts count as 0, and a string with no number gives 0.0.0.
    /// </summary>
    public static (int Major, int Minor, int Patch) ParseSemverTriplet(string version)
    {
        var m = Regex.Match(version ?? "", @"(\d+)(?:\.(\d+))?(?:\.(\d+))?");
        if (!m.Success) return (0, 0, 0);
        static int Part(Group g) => g.Success && int.TryParse(g.Value, out var v) ? v : 0;
        return (Part(m.Groups[1]), Part(m.Groups[2]), Part(m.Groups[3]));
    }
}

/// <summary>Field readers shared by the two manifest kinds.</summary>
internal static class ManifestJson
{
    internal static string Str(JsonElement root, string name) =>
        root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    internal static long Long(JsonElement root, string name) =>
        root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n) ? n : 0;
}
