namespace GardeVo.QuareVik.App.Services;

public sealed record PaymentAuditRow(
    int RowIndex,
    string PaymentType,
    string Status,
    string Date,
    string Amount,
    string Reference,
    string UpdatedDateUtc);

/// <summary>
/// FilteredPayments and FilteredAmount describe the rows after filtering, while TotalPayments
/// counts every payment before it.
/// </summary>
public sealed record PaymentAuditReport(
    int TotalPayments,
    int FilteredPayments,
    decimal FilteredAmount,
    IReadOnlyList<string> AvailableStatuses,
    IReadOnlyList<PaymentAuditRow> Rows);
