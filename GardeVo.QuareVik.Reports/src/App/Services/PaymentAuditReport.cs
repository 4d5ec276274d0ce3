namespace GardeVo.QuareVik.App.Services;

/// <summary>
/// Records a string-safe payment row for grids and exports.
/// </summary>
/// <param name="RowIndex">The original report row index for later detail lookup.</param>
/// <param name="PaymentType">The display payment type.</param>
/// <param name="Status">The display payment status.</param>
/// <param name="Date">The display payment date.</param>
/// <param name="Amount">The display amount, empty when missing.</param>
/// <param name="Reference">The display reference, empty when missing.</param>
/// <param name="UpdatedDateUtc">The display updated timestamp, empty when missing.</param>
public sealed record PaymentAuditRow(
    int RowIndex,
    string PaymentType,
    string Status,
    string Date,
    string Amount,
    string Reference,
    string UpdatedDateUtc);

/// <summary>
/// Records the Payment Audit screen result after filters are applied.
/// FilteredPayments and FilteredAmount describe the rows after filtering, while TotalPayments
/// counts every payment before it.
/// </summary>
/// <param name="TotalPayments">The total number of payment rows found in the loaded report.</param>
/// <param name="FilteredPayments">The number of rows remaining after filters are applied.</param>
/// <param name="FilteredAmount">The total amount for the filtered payment rows.</param>
/// <param name="AvailableStatuses">The distinct statuses available for the filter dropdown.</param>
/// <param name="Rows">The filtered payment rows to display.</param>
public sealed record PaymentAuditReport(
    int TotalPayments,
    int FilteredPayments,
    decimal FilteredAmount,
    IReadOnlyList<string> AvailableStatuses,
    IReadOnlyList<PaymentAuditRow> Rows);
