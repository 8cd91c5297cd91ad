namespace PelvaVio.V3.Protocol.FwUpdate;

/// <summary>
/// Addresses of the update server: the PC-app manifest, the per-hardware firmware manifests and
/// the flash-session log. The base is the production server unless the environment variable
/// <c>PELVAVIO_UPDATE_BASE</c> names another one (e.g. <c>http://127.0.0.1:8787</c>).
/// </summary>
public static class UpdateEndpoints
{
    /// <summary>Environment variable that replaces the production base URL.</summary>
    public const string BaseVariable = "PELVAVIO_UPDATE_BASE";

    /// <summary>Production update server.</summary>
    private const string ProductionBase = "https://updates.pelvavio.example";

    /// <summary>Base URL in force, without a trailing slash.</summary>
    private static string Base
    {
        get
        {
            var env = Environment.GetEnvironmentVariable(BaseVariable);
            return (string.IsNullOrWhiteSpace(env) ? ProductionBase : env.Trim()).TrimEnd('/');
        }
    }

    /// <summary>Manifest of the latest PC-app installer.</summary>
    public static string PcManifestUrl => Base + "/pc-app/manifest.json";

    /// <summary>
    /// Firmware manifest for one hardware revision (HW_COMPAT id); <c>null</c> (unknown
    /// hardware) asks for the generic manifest.
    /// </summary>
    public static string FirmwareManifestUrlFor(int? hw) =>
        hw is null ? Base + "/firmware/manifest.json" : $"{Base}/firmware/hw{hw}/manifest.json";

    /// <summary>Where the outcome of a flash session is posted (JSON).</summary>
    public static string SessionLogUrl => Base + "/session-log";
}
