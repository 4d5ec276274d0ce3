/*
 * Picks rows out of the backup's Payments table by type, status and text filters and sums the
 * amounts of those that pass. Build first gathers a sorted list of distinct non-blank statuses
 * from every row, then runs each row, with its table position, through Matches and projects the
 * survivors into audit rows. FirstValue supplies every field read, so a missing or blank field
 * always reads as an empty string. A backup with no Payments table yields zero counts and empty
 * lists rather than an error.
 */
using System.Globalization;
using GardeVo.QuareVik.Core;

namespace GardeVo.QuareVik.App.Services;

public sealed class PaymentAuditService
{
    public PaymentAuditReport Build(
        ReportData reportData,
        string paymentTypeFilter,
        IReadOnlySet<string> statusFilter,
        string dateFilter,
        string amountFilter,
        string referenceFilter)
    {
        ArgumentNullException.ThrowIfNull(reportData);

        if (!reportData.Tables.TryGetValue("Payments", out var table))
        {
            return new PaymentAuditReport(0, 0, 0m, [], []);
        }

        // Statuses are taken from all rows, not only matching ones, so the offered choices do not
        // shrink as filters narrow the result.
        var statuses = table.Rows
            .Select(row => FirstValue(row, "Status"))
            .Where(status => !string.IsNullOrWhiteSpace(status))
            .Distinct(StringComparer.Ordinal)
            .Order(StringComparer.Ordinal)
            .ToList();

        // The index is paired before filtering, so RowIndex stays the row's position in the whole
        // table: if only the third row matches, it keeps index 2.
        var rows = table.Rows
            .Select((row, index) => (Row: row, RowIndex: index))
            .Where(item => Matches(
                item.Row,
                paymentTypeFilter,
                statusFilter,
                dateFilter,
                amountFilter,
                referenceFilter))
            .Select(item => new PaymentAuditRow(
                item.RowIndex,
                FirstValue(item.Row, "PaymentType"),
                FirstValue(item.Row, "Status"),
                FirstValue(item.Row, "Date"),
                FirstValue(item.Row, "Amount"),
                FirstValue(item.Row, "Reference"),
                FirstValue(item.Row, "UpdatedDateUTC", "UpdatedDateUtc")))
            .ToList();

        // Amounts that fail invariant parsing count as zero, so "n/a" adds nothing while
        // "1,250.00" adds 1250. Commas are read as thousands separators wherever they stand, so
        // "12,50" also adds 1250.
        var totalAmount = rows.Sum(row => ParseDecimal(row.Amount));

        return new PaymentAuditReport(
            table.RowCount,
            rows.Count,
            totalAmount,
            statuses,
            rows);
    }

    private static bool Matches(
        IReadOnlyDictionary<string, string> row,
        string paymentTypeFilter,
        IReadOnlySet<string> statusFilter,
        string dateFilter,
        string amountFilter,
        string referenceFilter)
    {
        // Payment type is a case-insensitive prefix test, and a blank filter or "ALL" in any
        // casing lets every row through.
        if (!string.IsNullOrWhiteSpace(paymentTypeFilter)
            && !string.Equals(paymentTypeFilter, "ALL", StringComparison.OrdinalIgnoreCase)
            && !FirstValue(row, "PaymentType").StartsWith(paymentTypeFilter, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Status needs an exact match under the set's own comparer, and an empty set keeps every
        // row.
        if (statusFilter.Count > 0
            && !statusFilter.Contains(FirstValue(row, "Status")))
        {
            return false;
        }

        // The last three filters are trimmed, case-insensitive substring tests, so "50" matches an
        // amount of "1,250.00".
        return Contains(FirstValue(row, "Date"), dateFilter)
            && Contains(FirstValue(row, "Amount"), amountFilter)
            && Contains(FirstValue(row, "Reference"), referenceFilter);
    }

    private static bool Contains(string value, string filter)
    {
        return string.IsNullOrWhiteSpace(filter)
               || value.Contains(filter.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Names are tried in order and the first non-blank value wins, which lets "UpdatedDateUTC" and
    /// "UpdatedDateUtc" both be read.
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

    private static decimal ParseDecimal(string value)
    {
        return decimal.TryParse(
            value,
            NumberStyles.Any,
            CultureInfo.InvariantCulture,
            out var amount)
            ? amount
            : 0m;
    }

    /// <summary>
    /// Lists the same fields, in the same order, that Build copies into each audit row after its
    /// index.
    /// </summary>
    public static readonly IReadOnlyList<string> VisibleColumns =
    [
        "PaymentType",
        "Status",
        "Date",
        "Amount",
        "Reference",
        "UpdatedDateUTC"
    ];
}
