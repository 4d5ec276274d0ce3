/*
 * Holds one contact's ageing buckets as decimals and as display strings. All values are fixed in
 * the constructor, with no setters and no recomputation. Each label uses the invariant culture, so
 * the text looks the same on every machine locale.
 */
using System.Collections.Generic;
using System.Globalization;

namespace GardeVo.QuareVik.App.ViewModels;

/// <summary>
/// One contact of the aged receivables or payables report. InvoiceType is "ACCREC" or "ACCPAY"
/// as passed in; the labels are the amounts formatted once with two decimals.
/// </summary>
public sealed class AgeingReportContactViewModel
{
    /// <summary>
    /// Total is stored as passed, not summed from the five buckets, so the caller decides what it
    /// covers.
    /// </summary>
    public AgeingReportContactViewModel(
        string contactId,
        string contactName,
        int invoiceCount,
        decimal current,
        decimal days30,
        decimal days60,
        decimal days90,
        decimal over90,
        decimal total,
        string invoiceType,
        IReadOnlyList<IReadOnlyDictionary<string, string>> contributingRecords)
    {
        ContactId = contactId;
        ContactName = contactName;
        InvoiceCount = invoiceCount;
        Current = current;
        Days30 = days30;
        Days60 = days60;
        Days90 = days90;
        Over90 = over90;
        Total = total;
        InvoiceType = invoiceType;
        // The list is kept by reference, not copied, so the drill-down shows whatever the caller's
        // list holds.
        ContributingRecords = contributingRecords;
        // N0 with the invariant culture adds comma grouping and no decimals: 1234 becomes "1,234".
        InvoiceCountLabel = invoiceCount.ToString("N0", CultureInfo.InvariantCulture);
        // N2 always shows two decimals with comma grouping: 1234.5 becomes "1,234.50" and 0
        // becomes "0.00". A negative amount keeps a leading minus sign.
        CurrentLabel = current.ToString("N2", CultureInfo.InvariantCulture);
        Days30Label = days30.ToString("N2", CultureInfo.InvariantCulture);
        Days60Label = days60.ToString("N2", CultureInfo.InvariantCulture);
        Days90Label = days90.ToString("N2", CultureInfo.InvariantCulture);
        Over90Label = over90.ToString("N2", CultureInfo.InvariantCulture);
        TotalLabel = total.ToString("N2", CultureInfo.InvariantCulture);
    }

    public string ContactId { get; }

    public string ContactName { get; }

    public int InvoiceCount { get; }

    public decimal Current { get; }

    public decimal Days30 { get; }

    public decimal Days60 { get; }

    public decimal Days90 { get; }

    public decimal Over90 { get; }

    public decimal Total { get; }

    public string InvoiceType { get; }

    public IReadOnlyList<IReadOnlyDictionary<string, string>> ContributingRecords { get; }

    public string InvoiceCountLabel { get; }

    public string CurrentLabel { get; }

    public string Days30Label { get; }

    public string Days60Label { get; }

    public string Days90Label { get; }

    public string Over90Label { get; }

    public string TotalLabel { get; }
}
