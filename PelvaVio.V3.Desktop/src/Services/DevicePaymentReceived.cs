using System;

namespace PelvaVio.V3.Desktop.Services;

/// <summary>
/// One payment that has actually been received against a device purchase.
/// </summary>
public sealed record DevicePaymentReceived(
    DateTime? PaidAt,
    long AmountToman,
    string Method,            // cash, transfer, …
    string Reference);        // receipt / ref code
