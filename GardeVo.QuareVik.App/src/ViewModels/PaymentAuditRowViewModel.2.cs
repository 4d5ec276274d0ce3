/*
 * Copies one payment audit row for display. The two date fields go through FormatDate, and every
 * other value passes through unchanged, including Amount, which stays a string.
 */
using GardeVo.QuareVik.App.Services;

namespace GardeVo.QuareVik.App.ViewModels;

public sealed class PaymentAuditRowViewModel
{
    public PaymentAuditRowViewModel(PaymentAuditRow row)
    {
        RowIndex = row.RowIndex;
        PaymentType = row.PaymentType;
        Status = row.Status;
        Date = FormatDate(row.Date);
        Amount = row.Amount;
        Reference = row.Reference;
        UpdatedDateUtc = FormatDate(row.UpdatedDateUtc);
    }

    public int RowIndex { get; }

    public string PaymentType { get; }

    public string Status { get; }

    public string Date { get; }

    public string Amount { get; }

    public string Reference { get; }

    public string UpdatedDateUtc { get; }

    /// <summary>
    /// Null or blank input shows "-". Text that parses is cut down to year-month-day in invariant
    /// culture, which drops the time of day. Text that fails to parse is returned as given, so
    /// unusual source values still appear. AssumeLocal only affects values that have no offset.
    /// </summary>
    private static string FormatDate(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "-";
        }

        return DateTime.TryParse(
            value,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeLocal,
            out var date)
            ? date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)
            : value;
    }
}
