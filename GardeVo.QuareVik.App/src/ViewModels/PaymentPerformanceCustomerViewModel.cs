/*
 * Presents payment performance data as a customer row with a nested list of invoice rows, each
 * built by copying a service object. Every label uses invariant culture: counts as N0 with
 * thousands separators, averages as N1 and money as N2. The customer's average and on-time labels
 * depend on PaidCount, and its outstanding label on a small threshold, so customers with nothing
 * paid or nothing owed show blanks instead of zeros.
 */
using GardeVo.QuareVik.App.Services;

namespace GardeVo.QuareVik.App.ViewModels;

public sealed class PaymentPerformanceCustomerViewModel
{
    public PaymentPerformanceCustomerViewModel(PaymentPerformanceCustomer customer)
    {
        ContactId = customer.ContactId;
        ContactName = customer.ContactName;
        TotalInvoices = customer.TotalInvoices;
        PaidCount = customer.PaidCount;
        OverdueCount = customer.OverdueCount;
        AvgDaysToPay = customer.AvgDaysToPay;
        AvgDaysLateEarly = customer.AvgDaysLateEarly;
        OnTimePercent = customer.OnTimePercent;
        TotalInvoiced = customer.TotalInvoiced;
        TotalOutstanding = customer.TotalOutstanding;
        Rating = customer.Rating;
        // Each invoice view model is built once here into a new list. InvoiceDetailSummary counts
        // this snapshot, and later changes to the source collection are not seen.
        Invoices = customer.Invoices.Select(invoice => new PaymentPerformanceInvoiceViewModel(invoice)).ToList();
    }

    public string ContactId { get; }
    public string ContactName { get; }
    public int TotalInvoices { get; }
    public int PaidCount { get; }
    public int OverdueCount { get; }
    public double AvgDaysToPay { get; }
    public double AvgDaysLateEarly { get; }
    public double OnTimePercent { get; }
    public decimal TotalInvoiced { get; }
    public decimal TotalOutstanding { get; }
    public string Rating { get; }
    public IReadOnlyList<PaymentPerformanceInvoiceViewModel> Invoices { get; }
    /// <summary>
    /// Singular only for exactly one, e.g. 0 gives "0 invoices" and 1200 gives "1,200 invoices". It
    /// counts Invoices, not TotalInvoices, so the two figures can differ.
    /// </summary>
    public string InvoiceDetailSummary => Invoices.Count == 1 ? "1 invoice" : $"{Invoices.Count.ToString("N0", System.Globalization.CultureInfo.InvariantCulture)} invoices";
    public string InvoiceCountLabel => TotalInvoices.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);
    public string PaidCountLabel => PaidCount.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);
    public string OverdueCountLabel => OverdueCount.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// When PaidCount is zero or less, the average has no paid invoices behind it, so the label is
    /// empty instead of showing the stored value. With PaidCount 3 and 12.34 it reads "12.3".
    /// </summary>
    public string AvgDaysToPayLabel => PaidCount <= 0 ? "" : AvgDaysToPay.ToString("N1", System.Globalization.CultureInfo.InvariantCulture);
    public string AvgDaysLateEarlyLabel => PaidCount <= 0 ? "" : AvgDaysLateEarly.ToString("N1", System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// For example, 87.6 becomes "88%". The label is blank when PaidCount is zero or negative.
    /// </summary>
    public string OnTimePercentLabel => PaidCount <= 0 ? "" : OnTimePercent.ToString("N0", System.Globalization.CultureInfo.InvariantCulture) + "%";
    public string TotalInvoicedLabel => TotalInvoiced.ToString("N2", System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// Amounts of 0.005 or less, including negatives, give an empty label. An amount of 0.006 gives
    /// "0.01".
    /// </summary>
    public string TotalOutstandingLabel => TotalOutstanding > 0.005m ? TotalOutstanding.ToString("N2", System.Globalization.CultureInfo.InvariantCulture) : "";
}

public sealed class PaymentPerformanceInvoiceViewModel
{
    /// <summary>
    /// A plain copy of one invoice. The date fields stay as given, and only the label properties
    /// below shape them.
    /// </summary>
    public PaymentPerformanceInvoiceViewModel(PaymentPerformanceInvoice invoice)
    {
        RowIndex = invoice.RowIndex;
        InvoiceNumber = invoice.InvoiceNumber;
        Date = invoice.Date;
        DueDate = invoice.DueDate;
        PaidDate = invoice.PaidDate;
        DaysToPay = invoice.DaysToPay;
        DaysLateEarly = invoice.DaysLateEarly;
        Amount = invoice.Amount;
        Status = invoice.Status;
    }

    public int RowIndex { get; }
    public string InvoiceNumber { get; }
    public string Date { get; }
    public string DueDate { get; }
    public string PaidDate { get; }
    public int? DaysToPay { get; }
    public int? DaysLateEarly { get; }
    public decimal Amount { get; }
    public string Status { get; }
    public string DateLabel => LabelOrDash(Date);
    public string DueDateLabel => LabelOrDash(DueDate);
    public string PaidDateLabel => LabelOrDash(PaidDate);
    public string DaysToPayLabel => DaysToPay?.ToString("N0", System.Globalization.CultureInfo.InvariantCulture) ?? "-";
    /// <summary>
    /// Positive values get an explicit plus sign, negatives keep the minus sign from N0, and zero
    /// shows "0". For example 1500 gives "+1,500", -3 gives "-3" and null gives "-".
    /// </summary>
    public string DaysLateEarlyLabel => DaysLateEarly is { } value ? (value > 0 ? $"+{value.ToString("N0", System.Globalization.CultureInfo.InvariantCulture)}" : value.ToString("N0", System.Globalization.CultureInfo.InvariantCulture)) : "-";
    public string AmountLabel => Amount.ToString("N2", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Null, empty or whitespace dates read as "-", which matches how the null day counts display.
    /// </summary>
    private static string LabelOrDash(string value)
    {
        return string.IsNullOrWhiteSpace(value) ? "-" : value;
    }
}
