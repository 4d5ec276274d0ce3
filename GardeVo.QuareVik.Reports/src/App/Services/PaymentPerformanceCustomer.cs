using System.Collections.Generic;

namespace GardeVo.QuareVik.App.Services;

/// <summary>
/// One customer's payment behaviour across its receivable invoices. The averages and on-time
/// percentage cover paid invoices only; Invoices holds the invoices behind the figures.
/// </summary>
public sealed record PaymentPerformanceCustomer(
    string ContactId,
    string ContactName,
    int TotalInvoices,
    int PaidCount,
    int OverdueCount,
    double AvgDaysToPay,
    double AvgDaysLateEarly,
    double OnTimePercent,
    decimal TotalInvoiced,
    decimal TotalOutstanding,
    string Rating,
    IReadOnlyList<PaymentPerformanceInvoice> Invoices);

/// <summary>
/// One receivable invoice behind a customer's figures. The dates are the raw cell text; the day
/// counts are null when a date they need is missing or does not parse.
/// </summary>
public sealed record PaymentPerformanceInvoice(
    int RowIndex,
    string InvoiceNumber,
    string Date,
    string DueDate,
    string PaidDate,
    int? DaysToPay,
    int? DaysLateEarly,
    decimal Amount,
    string Status);
