using PelvaVio.V3.Protocol.FwUpdate;

namespace PelvaVio.V3.Desktop.Services;

/// <summary>Outcome of an update check.</summary>
public abstract record FwCheckResult
{
    /// <summary>An update is available (server version strictly newer).</summary>
    public sealed record Available(FwUpdateManifest Manifest, string? BoardVersion) : FwCheckResult;
    /// <summary>The board is already on the latest (or newer) firmware.</summary>
    public sealed record UpToDate(string BoardVersion) : FwCheckResult;
    /// <summary>The release source had no release published.</summary>
    public sealed record NoRelease : FwCheckResult;
    /// <summary>The check failed (network / manifest integrity / version parse).</summary>
    public sealed record Failed(string Reason) : FwCheckResult;
}
