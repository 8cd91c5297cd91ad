namespace PelvaVio.V3.Protocol;

/// <summary>Result of <see cref="LicenseCheck.Evaluate"/>.</summary>
/// <param name="State">Evaluated licence state.</param>
/// <param name="UidHex">The board's unique id in upper-case hex, or null when unreadable.</param>
public sealed record LicenseDetails(LicenseState State, string? UidHex)
{
    /// <summary>Nothing known about the licence.</summary>
    public static LicenseDetails Unknown() => new(LicenseState.Unknown, null);
}
