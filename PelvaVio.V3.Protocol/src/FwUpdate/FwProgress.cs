namespace PelvaVio.V3.Protocol.FwUpdate;

/// <summary>Steps of a firmware update, in the order the Firmware tab lists them.</summary>
public enum FwStep
{
    Download,
    EnterUpdate,
    Writing,
    VerifyRestart,
}

/// <summary>State of one step row.</summary>
public enum StepState
{
    Pending,
    Active,
    Done,
    Error,
}

/// <summary>One progress report of a firmware update.</summary>
/// <param name="Step">Step the update is in.</param>
/// <param name="Message">Text for the user.</param>
/// <param name="BytesDone">Bytes handled so far in this step.</param>
/// <param name="BytesTotal">Bytes the step handles in all (0 when unknown).</param>
/// <param name="Indeterminate">True when the step has no measurable progress.</param>
public sealed record FwProgress(FwStep Step, string Message, long BytesDone, long BytesTotal, bool Indeterminate);
