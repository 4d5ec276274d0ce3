using System.Globalization;
using GardeVo.QuareVik.Core;

namespace GardeVo.QuareVik.App.Services;

public sealed class PaymentPerformanceService
{
    public static readonly IReadOnlyList<string> Ratings =
    [
        "Excellent",
        "Good",
        "Fair",
        "Poor"
    ];

    public PaymentPerformanceReport Build(
        ReportData reportData,
        string? dateFrom,
        string? dateTo,
        string? searchText,
        IReadOnlySet<string> ratingFilter)
    {
        ArgumentNullException.ThrowIfNull(reportData);

        if (!reportData.Tables.TryGetValue("Invoices", out var invoices))
        {
            return PaymentPerformanceReport.Empty;
        }

        var fromDate = ParseDate(dateFrom)?.Date;
        var toDate = ParseDate(dateTo)?.Date;
        var contactLookup = BuildContactLookup(reportData);
        var customerMetrics = new Dictionary<string, MutableCustomerMetrics>(StringComparer.Ordinal);

        for (var rowIndex = 0; rowIndex < invoices.Rows.Count; rowIndex++)
        {
            var row = invoices.Rows[rowIndex];
            // Only ACCREC rows are scored; all other invoice types are skipped.
            if (!string.Equals(FirstValue(row, "Type"), "ACCREC", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var invoiceDate = ParseDate(FirstValue(row, "Date"));
            // Invoices whose date fails to parse are never excluded by the date range; they always
            // pass the filter.
            if (invoiceDate is not null)
            {
                if (fromDate is not null && invoiceDate.Value.Date < fromDate.Value)
                {
                    continue;
                }

                if (toDate is not null && invoiceDate.Value.Date > toDate.Value)
                {
                    continue;
                }
            }

            var contactId = FirstValue(row, "ContactId", "ContactID");
            var contactName = FirstNonEmpty(
                FirstValue(row, "ContactName", "Contact"),
                contactLookup.TryGetValue(contactId, out var resolvedName) ? resolvedName : "",
                "Unknown");

            // Metrics are keyed by contact id, so every invoice with an empty id falls into one
            // shared customer named from the first such row.
            if (!customerMetrics.TryGetValue(contactId, out var customer))
            {
                customer = new MutableCustomerMetrics(contactId, contactName);
                customerMetrics[contactId] = customer;
            }

            var total = ParseDecimal(FirstValue(row, "Total"));
            var amountDue = ParseDecimal(FirstValue(row, "AmountDue"));
            var dueDate = ParseDate(FirstValue(row, "DueDate"));
            var paidDate = ParseDate(FirstValue(row, "FullyPaidOnDate"));
            var status = FirstValue(row, "Status");
            // An invoice counts as paid if either the status says PAID or a FullyPaidOnDate
            // parses, so a paid date alone is enough.
            var isPaid = string.Equals(status, "PAID", StringComparison.OrdinalIgnoreCase)
                         || paidDate is not null;
            // Overdue is derived from today's date when the status isn't OVERDUE, so the same data
            // can score differently on a later day.
            var isOverdue = string.Equals(status, "OVERDUE", StringComparison.OrdinalIgnoreCase)
                            || (dueDate is not null && !isPaid && dueDate.Value.Date < DateTime.Today);

            customer.TotalInvoices++;
            customer.TotalInvoiced += total;

            if (isPaid)
            {
                customer.PaidCount++;
            }

            if (isOverdue)
            {
                customer.OverdueCount++;
            }

            // The 0.005 threshold ignores sub-cent remainders, so a balance of 0.004 on an unpaid
            // invoice adds nothing to outstanding.
            if (!isPaid && amountDue > 0.005m)
            {
                customer.TotalOutstanding += amountDue;
            }

            if (paidDate is not null && invoiceDate is not null)
            {
                customer.DaysToPay.Add(DaysBetween(invoiceDate.Value, paidDate.Value));
            }

            if (paidDate is not null && dueDate is not null)
            {
                customer.DaysLateEarly.Add(DaysBetween(dueDate.Value, paidDate.Value));
            }

            customer.Invoices.Add(new PaymentPerformanceInvoice(
                rowIndex,
                FirstNonEmpty(FirstValue(row, "InvoiceNumber"), FirstValue(row, "Reference"), "—"),
                FirstValue(row, "Date"),
                FirstValue(row, "DueDate"),
                FirstValue(row, "FullyPaidOnDate"),
                paidDate is null || invoiceDate is null ? null : DaysBetween(invoiceDate.Value, paidDate.Value),
                paidDate is null || dueDate is null ? null : DaysBetween(dueDate.Value, paidDate.Value),
                total,
                status));
        }

        var customers = customerMetrics.Values
            .Select(customer => customer.ToRow())
            .Where(row => string.IsNullOrWhiteSpace(searchText) ||
                          row.ContactName.Contains(searchText.Trim(), StringComparison.OrdinalIgnoreCase))
            .Where(row => ratingFilter.Count == 0 || ratingFilter.Contains(row.Rating))
            .OrderBy(row => RatingOrder(row.Rating))
            .ThenBy(row => row.ContactName, StringComparer.Ordinal)
            .ToList();

        // Overall averages take only customers with at least one payment, so unpaid customers
        // don't pull the average days to zero.
        var customersWithPayments = customers.Where(row => row.PaidCount > 0).ToList();
        var avgDaysOverall = customersWithPayments.Count == 0
            ? 0
            : customersWithPayments.Average(row => row.AvgDaysToPay);
        var avgOnTime = customersWithPayments.Count == 0
            ? 0
            : customersWithPayments.Average(row => row.OnTimePercent);
        var totalOutstanding = customers.Sum(row => row.TotalOutstanding);

        return new PaymentPerformanceReport(
            customers,
            customers.Count,
            (decimal)avgDaysOverall,
            (decimal)avgOnTime,
            totalOutstanding);
    }

    private static IReadOnlyDictionary<string, string> BuildContactLookup(ReportData reportData)
    {
        var lookup = new Dictionary<string, string>(StringComparer.Ordinal);
        if (!reportData.Tables.TryGetValue("Contacts", out var contacts))
        {
            return lookup;
        }

        foreach (var row in contacts.Rows)
        {
            // Several id column names are tried because contact tables may name the key
            // differently; the first non-blank one wins.
            var id = FirstValue(row, "XeroId", "ContactID", "ContactId", "Id");
            var name = FirstNonEmpty(
                FirstValue(row, "Name"),
                string.Join(
                    " ",
                    new[]
                    {
                        FirstValue(row, "FirstName"),
                        FirstValue(row, "LastName")
                    }.Where(part => !string.IsNullOrWhiteSpace(part))));

            // Later rows with the same id overwrite earlier ones.
            if (!string.IsNullOrWhiteSpace(id) && !string.IsNullOrWhiteSpace(name))
            {
                lookup[id] = name;
            }
        }

        return lookup;
    }

    /// <summary>
    /// Thresholds are checked from strictest to loosest; e.g. 3 days late at 80% on time fails
    /// Excellent and returns Good.
    /// </summary>
    private static string CalculateRating(double avgDaysLate, double onTimePercent)
    {
        if (avgDaysLate <= 0 && onTimePercent >= 90)
        {
            return "Excellent";
        }

        if (avgDaysLate <= 7 && onTimePercent >= 75)
        {
            return "Good";
        }

        if (avgDaysLate <= 30 && onTimePercent >= 50)
        {
            return "Fair";
        }

        return "Poor";
    }

    /// <summary>
    /// Unknown ratings sort last alongside Poor.
    /// </summary>
    private static int RatingOrder(string rating) => rating switch
    {
        "Excellent" => 0,
        "Good" => 1,
        "Fair" => 2,
        _ => 3
    };

    /// <summary>
    /// Floor rounds partial days down; paying 36 hours after the due date gives 1, while 12 hours
    /// before it gives -1.
    /// </summary>
    private static int DaysBetween(DateTimeOffset from, DateTimeOffset to) =>
        (int)Math.Floor((to - from).TotalDays);

    /// <summary>
    /// Strings without an offset are read as local time, and anything unparseable or empty yields
    /// null rather than throwing.
    /// </summary>
    private static DateTimeOffset? ParseDate(string? value) =>
        DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var parsed)
            ? parsed
            : null;

    /// <summary>
    /// Unparseable or empty amounts count as zero, so they add nothing to totals.
    /// </summary>
    private static decimal ParseDecimal(string? value) =>
        decimal.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : 0;

    /// <summary>
    /// Returns the first field that is present and not blank, trying them in the given order; it
    /// returns an empty string when none match.
    /// </summary>
    private static string FirstValue(IReadOnlyDictionary<string, string> row, params string[] fields)
    {
        foreach (var field in fields)
        {
            if (row.TryGetValue(field, out var value) && !string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
        }

        return "";
    }

    private static string FirstNonEmpty(params string[] values) =>
        values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? "";

    private sealed class MutableCustomerMetrics
    {
        public MutableCustomerMetrics(
            string contactId,
            string contactName)
        {
            ContactId = contactId;
            ContactName = contactName;
            DaysToPay = [];
            DaysLateEarly = [];
            Invoices = [];
        }

        public string ContactId { get; }
        public string ContactName { get; }
        public int TotalInvoices { get; set; }
        public int PaidCount { get; set; }
        public int OverdueCount { get; set; }
        public decimal TotalInvoiced { get; set; }
        public decimal TotalOutstanding { get; set; }
        public List<int> DaysToPay { get; }
        public List<int> DaysLateEarly { get; }
        public List<PaymentPerformanceInvoice> Invoices { get; }

        public PaymentPerformanceCustomer ToRow()
        {
            var avgDaysToPay = DaysToPay.Count == 0 ? 0 : DaysToPay.Average();
            var avgDaysLateEarly = DaysLateEarly.Count == 0 ? 0 : DaysLateEarly.Average();
            // Paying on or before the due date counts as on time: zero or negative days late.
            var onTimeCount = DaysLateEarly.Count(days => days <= 0);
            // With no due-date comparisons, a customer who has paid anything scores 100% on time
            // and one who hasn't scores 0.
            var onTimePercent = DaysLateEarly.Count > 0
                ? (double)onTimeCount / DaysLateEarly.Count * 100d
                : PaidCount > 0 ? 100 : 0;

            return new PaymentPerformanceCustomer(
                ContactId,
                ContactName,
                TotalInvoices,
                PaidCount,
                OverdueCount,
                avgDaysToPay,
                avgDaysLateEarly,
                onTimePercent,
                TotalInvoiced,
                TotalOutstanding,
                CalculateRating(avgDaysLateEarly, onTimePercent),
                Invoices);
        }
    }
}
