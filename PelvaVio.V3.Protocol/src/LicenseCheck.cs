namespace PelvaVio.V3.Protocol;

/// <summary>
/// Evaluates the board's own licence report. The <c>license</c> reply value is
/// <c>licensed</c> or <c>unlicensed</c>; anything else (including no reply) is Unknown.
/// </summary>
public static class LicenseCheck
{
    /// <summary>Evaluates the values after <c>license=</c> and <c>uid=</c> (either may be null on timeout).</summary>
    public static LicenseDetails Evaluate(string? licenseReply, string? uidReply)
    {
        var uid = uidReply?.Trim();
        var uidHex = !string.IsNullOrEmpty(uid) && uid.All(Uri.IsHexDigit) ? uid.ToUpperInvariant() : null;
        var state = licenseReply?.Trim() switch
        {
            "licensed" => LicenseState.Licensed,
            "unlicensed" => LicenseState.Unlicensed,
            _ => LicenseState.Unknown,
        };
        return new LicenseDetails(state, uidHex);
    }
}
