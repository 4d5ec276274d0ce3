/*
 * Wraps a payment audit row for display, copying its fields and turning both date fields into
 * yyyy-MM-dd text where they parse.
 */
using System.Globalization;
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
    /// Blank input shows "-", and text that does not parse, such as "pending", is returned
    /// unchanged. A value with a time part keeps only its date. A value with an offset is first
    /// converted to local time, so the shown day can differ from the source text.
    /// </summary>
    private static string FormatDate(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "-";
        }

        return DateTime.TryParse(
                value,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeLocal,
                out var date
            )
            ? date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            : value;
    }
}
