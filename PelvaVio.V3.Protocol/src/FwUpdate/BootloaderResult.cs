namespace PelvaVio.V3.Protocol.FwUpdate;

/// <summary>A decoded bootloader reply.</summary>
/// <param name="Cmd">Command the reply answers.</param>
/// <param name="Status">Status byte (<see cref="BootloaderProtocol.StatusOk"/> on success).</param>
/// <param name="Data">Reply data.</param>
public sealed record BootloaderResponse(int Cmd, int Status, byte[] Data);

/// <summary>Result of one <see cref="BootloaderSerialLink.Send"/>.</summary>
public abstract record BootloaderResult
{
    /// <summary>A well-formed reply arrived (its status may still be an error).</summary>
    public sealed record Ok(BootloaderResponse Response) : BootloaderResult;

    /// <summary>The request could not be written to the port.</summary>
    public sealed record WriteFailed(string Reason) : BootloaderResult;

    /// <summary>Reading failed, or the reply was malformed.</summary>
    public sealed record ReadFailed(string Reason) : BootloaderResult;

    /// <summary>No complete reply within the timeout.</summary>
    public sealed record Timeout(int TimeoutMs) : BootloaderResult;
}
