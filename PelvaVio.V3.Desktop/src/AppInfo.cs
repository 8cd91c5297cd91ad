namespace PelvaVio.V3.Desktop;

/// <summary>Version of this desktop app: 1.0.14, build 14.</summary>
public static class AppInfo
{
    /// <summary>Version and build as shown on the Firmware tab.</summary>
    public const string VersionDisplay = "1.0.14 (build 14)";
}
