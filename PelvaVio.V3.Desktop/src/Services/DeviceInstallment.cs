using System;

namespace PelvaVio.V3.Desktop.Services;

/// <summary>
/// One expected partial payment against a purchase — an entry in the instalment
/// <em>schedule</em>, as opposed to a payment that has actually arrived.
/// </summary>
/// <param name="DueDate">When the instalment is due, if known.</param>
/// <param name="AmountToman">Expected amount.</param>
/// <param name="Status">e.g. <c>pending</c>.</param>
/// <param name="ExpectedMethod">Best-effort label for how the payment is expected.</param>
public sealed record DeviceInstallment(
    DateTime? DueDate,
    long      AmountToman,
    string    Status,
    string    ExpectedMethod);
