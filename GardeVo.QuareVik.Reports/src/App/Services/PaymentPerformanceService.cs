/*
 * Turns the Invoices table of a loaded report into per-contact payment performance rows and
 * summary figures. Build walks each receivable invoice once and groups it by contact ID into a
 * MutableCustomerMetrics accumulator. Each accumulator then becomes a rated row, and the rows are
 * filtered by name search and rating, sorted, and averaged over customers with paid invoices.
 * Contact names come from the invoice row first, then from a lookup built from the Contacts table,
 * then "Unknown". The parsing helpers turn missing or malformed text into null dates or zero
 * amounts instead of throwing.
 */
using System.Globalization;
using GardeVo.QuareVik.Core;

namespace GardeVo.QuareVik.App.Services;

/// <summary>
/// Builds payment performance metrics from a persisted snapshot report.
/// </summary>
public sealed class PaymentPerformanceService
{
    /// <summary>
    /// Gets the rating filter options shown by the Payment Performance screen.
    /// </summary>
    public static readonly IReadOnlyList<string> Ratings =
    [
        "Excellent",
        "Good",
        "Fair",
        "Poor"
    ];

    /// <summary>
    /// Calculates customer payment performance metrics from cached accounts receivable invoices.
    /// </summary>
    /// <param name="reportData">The persisted Invoices and Contacts report data.</param>
    /// <param name="dateFrom">The optional inclusive invoice date start filter in yyyy-MM-dd format.</param>
    /// <param name="dateTo">The optional inclusive invoice date end filter in yyyy-MM-dd format.</param>
    /// <param name="searchText">The optional contact name search text.</param>
    /// <param name="ratingFilter">The selected performance ratings, or an empty set for all ratings.</param>
    /// <returns>The filtered payment performance report.</returns>
    public PaymentPerformanceReport Build(
        ReportData reportData,
        string? dateFrom,
        string? dateTo,
        string? searchText,
        IReadOnlySet<string> ratingFilter)
    {
        ArgumentNullException.ThrowIfNull(reportData);

        // Without an Invoices table there is nothing to measure, so the empty report is returned;
        // a missing Contacts table only loses name lookups.
        if (!reportData.Tables.TryGetValue("Invoices", out var invoices))
        {
            return PaymentPerformanceReport.Empty;
        }

        // Bounds are compared by calendar date only, so both ends are inclusive; a blank or
        // unparseable bound yields null and leaves that side open.
        var fromDate = ParseDate(dateFrom)?.Date;
        var toDate = ParseDate(dateTo)?.Date;
        var contactLookup = BuildContactLookup(reportData);
        // Keys are ordinal, so contact IDs that differ only in case form separate customers. All
        // invoices with no contact ID share the "" key and fold into one customer.
        var mutableRows = new Dictionary<string, MutableCustomerMetrics>(StringComparer.Ordinal);

        for (var index = 0; index < invoices.Rows.Count; index++)
        {
            var row = invoices.Rows[index];
            // Only receivable invoices (Type ACCREC, in any case) count; other types and rows
            // without a Type are skipped.
            if (!string.Equals(FirstValue(row, "Type"), "ACCREC", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var issueDate = ParseDate(FirstValue(row, "Date"));
            // An invoice whose Date is missing or unparseable skips the range check and is always
            // included.
            if (issueDate is not null)
            {
                if (fromDate is not null && issueDate.Value.Date < fromDate.Value)
                {
                    continue;
                }

                if (toDate is not null && issueDate.Value.Date > toDate.Value)
                {
                    continue;
                }
            }

            var contactId = FirstValue(row, "ContactId", "ContactID");
            var contactName = FirstNonEmpty(
                FirstValue(row, "ContactName", "Contact"),
                contactLookup.TryGetValue(contactId, out var lookupName) ? lookupName : "",
                "Unknown");
            // The first invoice seen for an ID fixes the customer's name; later rows with the same
            // ID but another name still join that customer.
            if (!mutableRows.TryGetValue(contactId, out var customer))
            {
                customer = new MutableCustomerMetrics(contactId, contactName);
                mutableRows[contactId] = customer;
            }

            var total = ParseDecimal(FirstValue(row, "Total"));
            var amountOutstanding = ParseDecimal(FirstValue(row, "AmountDue"));
            var dueDate = ParseDate(FirstValue(row, "DueDate"));
            var fullyPaidDate = ParseDate(FirstValue(row, "FullyPaidOnDate"));
            var status = FirstValue(row, "Status");
            // An invoice counts as paid by status or by having a FullyPaidOnDate. It counts as
            // overdue by explicit OVERDUE status, or by an unpaid invoice's due date falling
            // before the machine's local today, so the results shift from day to day.
            var isFullyPaid = string.Equals(status, "PAID", StringComparison.OrdinalIgnoreCase) || fullyPaidDate is not null;
            var isOverdue = string.Equals(status, "OVERDUE", StringComparison.OrdinalIgnoreCase)
                || (dueDate is not null && !isFullyPaid && dueDate.Value.Date < DateTime.Today);

            customer.TotalInvoices++;
            customer.TotalInvoiced += total;
            if (isFullyPaid)
            {
                customer.PaidCount++;
            }

            if (isOverdue)
            {
                customer.OverdueCount++;
            }

            // Half a cent or less is treated as settled, so rounding leftovers stay out of the
            // total; paid invoices never add to it, even with a nonzero AmountDue.
            if (!isFullyPaid && amountOutstanding > 0.005m)
            {
                customer.TotalOutstanding += amountOutstanding;
            }

            // Only paid invoices with an issue date feed days-to-pay; issued 1 March and paid 15
            // March gives 14.
            if (fullyPaidDate is not null && issueDate is not null)
            {
                customer.DaysToPay.Add(DaysBetween(issueDate.Value, fullyPaidDate.Value));
            }

            // Negative values mean early payment: due 10 March and paid 7 March gives -3. These
            // values feed both the lateness average and the on-time percentage.
            if (fullyPaidDate is not null && dueDate is not null)
            {
                customer.DaysLateEarly.Add(DaysBetween(dueDate.Value, fullyPaidDate.Value));
            }

            // index is the row's position in the Invoices table, kept for detail lookup. The
            // number falls back to Reference, then to a dash, and each day count is null when one
            // of its dates is missing.
            customer.Invoices.Add(new PaymentPerformanceInvoice(
                index,
                FirstNonEmpty(FirstValue(row, "InvoiceNumber"), FirstValue(row, "Reference"), "—"),
                FirstValue(row, "Date"),
                FirstValue(row, "DueDate"),
                FirstValue(row, "FullyPaidOnDate"),
                fullyPaidDate is null || issueDate is null ? null : DaysBetween(issueDate.Value, fullyPaidDate.Value),
                fullyPaidDate is null || dueDate is null ? null : DaysBetween(dueDate.Value, fullyPaidDate.Value),
                total,
                status));
        }

        // Search and rating filters run after aggregation, so a shown customer's figures cover all
        // of their in-range invoices. The search is a trimmed, case-insensitive substring match,
        // and sorting runs Excellent through Poor, then by name in ordinal order.
        var customers = mutableRows.Values
            .Select(customer => customer.ToRow())
            .Where(row => string.IsNullOrWhiteSpace(searchText)
                || row.ContactName.Contains(searchText.Trim(), StringComparison.OrdinalIgnoreCase))
            .Where(row => ratingFilter.Count == 0 || ratingFilter.Contains(row.Rating))
            .OrderBy(row => RatingOrder(row.Rating))
            .ThenBy(row => row.ContactName, StringComparer.Ordinal)
            .ToList();

        // Customers with no paid invoice are kept out of both averages, so their zero defaults
        // don't lower them; with no such customers, both are 0. The outstanding total sums every
        // filtered customer.
        var paidCustomers = customers.Where(row => row.PaidCount > 0).ToList();
        var averageDaysToPay = paidCustomers.Count == 0 ? 0 : paidCustomers.Average(row => row.AvgDaysToPay);
        var avgOnTimePercent = paidCustomers.Count == 0 ? 0 : paidCustomers.Average(row => row.OnTimePercent);
        var totalOutstanding = customers.Sum(row => row.TotalOutstanding);

        return new PaymentPerformanceReport(
            customers,
            customers.Count,
            (decimal)averageDaysToPay,
            (decimal)avgOnTimePercent,
            totalOutstanding);
    }

    /// <summary>
    /// The ID is the first non-blank of XeroId, ContactID, ContactId or Id, and the name is Name or
    /// else FirstName and LastName joined by a space. Rows missing either are skipped, and a
    /// repeated ID keeps the last row's name.
    /// </summary>
    private static IReadOnlyDictionary<string, string> BuildContactLookup(ReportData reportData)
    {
        var lookup = new Dictionary<string, string>(StringComparer.Ordinal);
        if (!reportData.Tables.TryGetValue("Contacts", out var contacts))
        {
            return lookup;
        }

        foreach (var row in contacts.Rows)
        {
            var id = FirstValue(row, "XeroId", "ContactID", "ContactId", "Id");
            var name = FirstNonEmpty(
                FirstValue(row, "Name"),
                string.Join(" ", new[] { FirstValue(row, "FirstName"), FirstValue(row, "LastName") }.Where(part => !string.IsNullOrWhiteSpace(part))));
            if (!string.IsNullOrWhiteSpace(id) && !string.IsNullOrWhiteSpace(name))
            {
                lookup[id] = name;
            }
        }

        return lookup;
    }

    /// <summary>
    /// Bands are checked from strictest to loosest and the first match wins. Averaging 5 days late
    /// with 80% on time fails Excellent and is Good; 5 days late with 70% on time is Fair.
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
    /// Any unrecognised rating sorts with Poor at the end.
    /// </summary>
    private static int RatingOrder(string rating)
    {
        return rating switch
        {
            "Excellent" => 0,
            "Good" => 1,
            "Fair" => 2,
            _ => 3
        };
    }

    private static int DaysBetween(DateTimeOffset from, DateTimeOffset to)
    {
        // The fractional day difference is floored, so time of day matters: -0.5 days gives -1,
        // and 23 hours gives 0.
        return (int)Math.Floor((to - from).TotalDays);
    }

    private static DateTimeOffset? ParseDate(string? value)
    {
        // AssumeLocal reads offset-less text such as yyyy-MM-dd as local time; null, empty or
        // invalid text yields null.
        return DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var date)
            ? date
            : null;
    }

    private static decimal ParseDecimal(string? value)
    {
        // NumberStyles.Any also accepts signs, thousands separators, exponents and parentheses for
        // negatives; anything unparseable counts as zero.
        return decimal.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var result)
            ? result
            : 0m;
    }

    /// <summary>
    /// Tries the candidate column names in order and returns the first non-blank value, so callers
    /// can accept alternative spellings; returns "" when none match.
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

    private static string FirstNonEmpty(params string?[] values)
    {
        return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? "";
    }

    /// <summary>
    /// Collects one contact's counts, totals and day differences while Build scans invoices; ToRow
    /// is called once scanning is complete.
    /// </summary>
    private sealed class MutableCustomerMetrics(string contactId, string contactName)
    {
        public string ContactId { get; } = contactId;

        public string ContactName { get; } = contactName;

        public int TotalInvoices { get; set; }

        public int PaidCount { get; set; }

        public int OverdueCount { get; set; }

        public decimal TotalInvoiced { get; set; }

        public decimal TotalOutstanding { get; set; }

        public List<int> DaysToPay { get; } = [];

        public List<int> DaysLateEarly { get; } = [];

        public List<PaymentPerformanceInvoice> Invoices { get; } = [];

        public PaymentPerformanceCustomer ToRow()
        {
            var avgDaysToPay = DaysToPay.Count == 0 ? 0 : DaysToPay.Average();
            var avgDaysLate = DaysLateEarly.Count == 0 ? 0 : DaysLateEarly.Average();
            var onTime = DaysLateEarly.Count(days => days <= 0);
            // The on-time share counts invoices paid on or before their due date among those with
            // both dates; day values -2, 0 and 5 give 2 of 3, about 66.7%. With no such invoices,
            // a customer with payments scores 100 and lateness 0, and so rates Excellent; a
            // customer without payments scores 0 and rates Poor.
            var onTimePercent = DaysLateEarly.Count > 0 ? onTime / (double)DaysLateEarly.Count * 100 : PaidCount > 0 ? 100 : 0;

            return new PaymentPerformanceCustomer(
                ContactId,
                ContactName,
                TotalInvoices,
                PaidCount,
                OverdueCount,
                avgDaysToPay,
                avgDaysLate,
                onTimePercent,
                TotalInvoiced,
                TotalOutstanding,
                CalculateRating(avgDaysLate, onTimePercent),
                Invoices);
        }
    }
}
