// STAND-IN for the PelvaVio Knock Detector V3 board: the two USB personalities the board shows.
namespace PelvaVio.Stubs.BoardSim;

/// <summary>Which firmware the simulated board is running.</summary>
public enum BoardMode
{
    /// <summary>Application firmware: text commands and the DETECTION/RAW stream.</summary>
    App,
    /// <summary>Bootloader: the firmware-update protocol (handled by <see cref="BootloaderSim"/>).</summary>
    Bootloader,
}
