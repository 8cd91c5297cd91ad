using System.IO.Ports;

namespace PelvaVio.V3.Transport;

/// <summary>
/// Finds the attached boards. On Linux udev lists them in <c>/dev/serial/by-id</c> as
/// <c>usb-PelvaVio_KnockDetector_V3_&lt;serial&gt;-if00</c> (application) and
/// <c>usb-PelvaVio_KnockDetector_V3_Bootloader_&lt;serial&gt;-if00</c> (bootloader); the
/// product part of the name tells the two apart, and the port is the device the link points to
/// (e.g. <c>/dev/ttyACM0</c>). Where that folder does not exist, every
/// port <see cref="SerialPort.GetPortNames"/> reports is offered as a runtime port.
/// </summary>
public static class UsbDeviceDiscovery
{
    /// <summary>Folder udev fills with one link per USB serial interface.</summary>
    public const string ByIdDir = "/dev/serial/by-id";

    private const string AppPrefix = "usb-PelvaVio_KnockDetector_V3_";
    private const string BootloaderPrefix = "usb-PelvaVio_KnockDetector_V3_Bootloader_";

    /// <summary>The attached boards, application ones first.</summary>
    public static IReadOnlyList<UsbDeviceEndpoint> Scan()
    {
        if (!Directory.Exists(ByIdDir))
            return SerialPort.GetPortNames().Select(p => new UsbDeviceEndpoint(p, true, false)).ToList();

        var found = new List<UsbDeviceEndpoint>();
        foreach (var link in Directory.EnumerateFiles(ByIdDir).Order(StringComparer.Ordinal))
        {
            var name = Path.GetFileName(link);
            var port = new FileInfo(link).ResolveLinkTarget(returnFinalTarget: true)?.FullName ?? link;
            if (name.StartsWith(BootloaderPrefix, StringComparison.Ordinal))
                found.Add(new UsbDeviceEndpoint(port, false, true));
            else if (name.StartsWith(AppPrefix, StringComparison.Ordinal))
                found.Add(new UsbDeviceEndpoint(port, true, false));
        }
        return found.OrderBy(e => e.IsBootloader).ToList();
    }
}
