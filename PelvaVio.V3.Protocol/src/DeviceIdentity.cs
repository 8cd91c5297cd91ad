using System.Text.RegularExpressions;

namespace PelvaVio.V3.Protocol;

/// <summary>
/// The board's answer to <c>version</c>: <c>&lt;name&gt; fw=&lt;x.y.z&gt; sn=&lt;serial&gt;</c>,
/// e.g. <c>Force Knock Detector V3 fw=1.4.2 sn=KD3A0001</c>.
/// </summary>
public sealed partial record DeviceIdentity(string Name, string FwVersion, string Serial)
{
    /// <summary>Product name this desktop drives.</summary>
    private const string ProductName = "Force Knock Detector V3";

    /// <summary>True only for this product's board (the name matches exactly).</summary>
    public bool IsForcePelvaVioor => Name == ProductName;

    /// <summary>Parses a version line; false when it is not in the identity form.</summary>
    public static bool TryParse(string versionLine, out DeviceIdentity identity)
    {
        identity = null!;
        if (versionLine is null) return false;
        var m = VersionLine().Match(versionLine.Trim());
        if (!m.Success) return false;
        identity = new DeviceIdentity(m.Groups["name"].Value, m.Groups["fw"].Value, m.Groups["sn"].Value);
        return true;
    }

    [GeneratedRegex(@"^(?<name>\S.*?) fw=(?<fw>\d+\.\d+\.\d+) sn=(?<sn>[A-Za-z0-9]+)$")]
    private static partial Regex VersionLine();
}
