namespace PelvaVio.V3.Protocol;

/// <summary>Licence state of the connected board.</summary>
public enum LicenseState
{
    /// <summary>Not read yet (no board, or not connected).</summary>
    NotRead = 0,
    /// <summary>The board reports a valid licence.</summary>
    Licensed,
    /// <summary>The board explicitly reports no licence; the desktop gates capture and settings.</summary>
    Unlicensed,
    /// <summary>The licence reply was missing or unreadable; the gate fails open.</summary>
    Unknown,
}
