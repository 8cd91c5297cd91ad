namespace PelvaVio.V3.Desktop.Services;

/// <summary>
/// Result of a firmware flash attempt.
/// </summary>
public abstract record FwFlashResult
{
    /// <summary>
    /// Flash succeeded. Reconnected is a separate flag, so a Success can still carry Reconnected
    /// false.
    /// </summary>
    public sealed record Success(string NewVersion, bool Reconnected) : FwFlashResult;

    /// <summary>
    /// Flash failed. <paramref name="BoardInBootloader"/> is <c>true</c> only when
    /// BOOTSEL mode was actually entered (so the user's UF2 hunt should proceed).
    /// </summary>
    public sealed record Failed(string Title, string Detail, bool BoardInBootloader) : FwFlashResult;
}
