using System.Text.Json;

namespace PelvaVio.V3.Protocol.FwUpdate;

/// <summary>
/// PC-app release manifest on the update server:
/// <c>{"latest":"1.0.15","build":15,"notes":"…","url":"…","sha256":"…","sizeBytes":123}</c>.
/// </summary>
public sealed class AppUpdateManifest
{
    /// <summary>Display version of the release.</summary>
    public string Latest { get; init; } = "";

    /// <summary>Build number; a release is newer when its build is higher than the running one.</summary>
    public int Build { get; init; }

    /// <summary>Release notes (may be empty).</summary>
    public string Notes { get; init; } = "";

    /// <summary>Absolute URL of the installer.</summary>
    public string Url { get; init; } = "";

    /// <summary>Lower-case hex SHA-256 of the installer (empty: not published).</summary>
    public string Sha256 { get; init; } = "";

    /// <summary>Size of the installer in bytes.</summary>
    public long SizeBytes { get; init; }

    /// <summary>Parses a manifest; throws when the JSON is malformed or names no build or URL.</summary>
    public static AppUpdateManifest FromJson(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        var m = new AppUpdateManifest
        {
            Latest = ManifestJson.Str(root, "latest"),
            Build = (int)ManifestJson.Long(root, "build"),
            Notes = ManifestJson.Str(root, "notes"),
            Url = ManifestJson.Str(root, "url"),
            Sha256 = ManifestJson.Str(root, "sha256"),
            SizeBytes = ManifestJson.Long(root, "sizeBytes"),
        };
        if (m.Build <= 0) throw new FormatException("manifest has no \"build\" number");
        if (m.Url.Length == 0) throw new FormatException("manifest has no \"url\"");
        return m;
    }
}
