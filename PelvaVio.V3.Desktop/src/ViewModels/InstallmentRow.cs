using Avalonia.Media;

namespace PelvaVio.V3.Desktop.ViewModels;

/// <summary>
/// Installment line with due date, amount, status and the brush used to show the status.
/// </summary>
public sealed record InstallmentRow(string DueDate, string Amount, string Status, IBrush StatusBrush);
