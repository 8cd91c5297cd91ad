namespace PelvaVio.V3.Transport;

/// <summary>One attached board as found by <see cref="UsbDeviceDiscovery"/>.</summary>
/// <param name="PortName">The serial port to open.</param>
/// <param name="IsRuntime">True when the board runs its application firmware.</param>
/// <param name="IsBootloader">True when the board sits in its bootloader (recovery / update mode).</param>
public sealed record UsbDeviceEndpoint(string PortName, bool IsRuntime, bool IsBootloader);
