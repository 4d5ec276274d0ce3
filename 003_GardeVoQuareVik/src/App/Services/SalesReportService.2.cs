using System.Globalization;
using GardeVo.QuareVik.Core;

namespace GardeVo.QuareVik.App.Services;

public sealed class SalesReportService
{
    /// <summary>
    /// Statuses an invoice may carry and still count as a sale, compared case-insensitively.
    /// </summary>
    private static readonly HashSet<string> DefaultSalesStatuses =
        new(StringComparer.OrdinalIgnoreCase) { "DRAFT", "SUBMITTED", "AUTHORISED", "PAID" };

    public SalesReportResult Build(ReportData reportData)
    {
        if (!reportData.Tables.TryGetValue("Invoices", out var invoices))
        {
            return SalesReportResult.Empty;
        }

        var contacts = BuildContactLookup(reportData);
        var customers = new Dictionary<string, SalesReportCustomer>(StringComparer.Ordinal);
        foreach (var row in invoices.Rows)
        {
            if (!string.Equals(Value(row, "Type"), "ACCREC", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            // Blank status is kept; any other status outside the default set drops the invoice.
            // Upper-casing is redundant with the ignore-case set but harmless.
            var status = Value(row, "Status").ToUpperInvariant();
            if (status.Length > 0 && DefaultSalesStatuses.Contains(status) is false)
            {
                continue;
            }
            var amount = ParseAmount(Value(row, "Total"));
            if (amount is null)
            {
                continue;
            }

            var contactId = FirstValue(row, "ContactId", "ContactID");
            var contactName = FirstValue(row, "ContactName", "Contact");
            var resolvedName = string.IsNullOrWhiteSpace(contactName)
                ? (!string.IsNullOrWhiteSpace(contactId) && contacts.TryGetValue(contactId, out var name) ? name : "Unknown")
                : contactName;
            // Invoices without a contact id are grouped by name under a "name:" prefix, which
            // keeps them apart from id keys; all unnamed ones merge under "Unknown".
            var key = string.IsNullOrWhiteSpace(contactId) ? "name:" + resolvedName : contactId;
            if (!customers.TryGetValue(key, out var current))
            {
                // The first invoice fixes the customer's name; later invoices with another name
                // for the same id do not change it.
                current = new SalesReportCustomer(contactId, resolvedName, 0, 0m, []);
                customers[key] = current;
            }

            // The list is shared by reference across the record copies made by "with", so rows
            // added here stay on the stored customer.
            current.ContributingRecords.Add(row);
            customers[key] = current with
            {
                InvoiceCount = current.InvoiceCount + 1,
                TotalSales = current.TotalSales + amount.Value
            };
        }

        var rows = customers.Values
            .OrderByDescending(customer => customer.TotalSales)
            .ThenBy(customer => customer.ContactName, StringComparer.Ordinal)
            .ToList();
        return new SalesReportResult(rows, new SalesReportTotals(rows.Count, rows.Sum(row => row.InvoiceCount), rows.Sum(row => row.TotalSales)));
    }

    private static Dictionary<string, string> BuildContactLookup(ReportData reportData)
    {
        var lookup = new Dictionary<string, string>(StringComparer.Ordinal);
        if (!reportData.Tables.TryGetValue("Contacts", out var contacts))
        {
            return lookup;
        }
        foreach (var row in contacts.Rows)
        {
            // The first non-blank id column wins; a later contact with the same id overwrites the
            // earlier name.
            var id = FirstValue(row, "XeroId", "ContactID", "Id");
            var name = FirstValue(row, "Name", "ContactName");
            if (string.IsNullOrWhiteSpace(name))
            {
                // Falls back to first and last name when no full name is given.
                name = string.Join(' ', new[] { Value(row, "FirstName"), Value(row, "LastName") }.Where(value => !string.IsNullOrWhiteSpace(value))).Trim();
            }
            if (!string.IsNullOrWhiteSpace(id) && !string.IsNullOrWhiteSpace(name))
            {
                lookup[id] = name;
            }
        }
        return lookup;
    }

    private static decimal? ParseAmount(string value)
    {
        // A blank total counts as zero, so the invoice still adds to the count; only unparsable
        // text returns null and skips the row.
        if (string.IsNullOrWhiteSpace(value)) return 0m;
        // Strips dollar signs, commas and whitespace before an invariant parse, so "$1,234.50"
        // becomes 1234.50.
        var text = new string(value.Where(ch => ch is not '$' and not ',' && !char.IsWhiteSpace(ch)).ToArray());
        return decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var amount) ? amount : null;
    }

    private static string Value(IReadOnlyDictionary<string, string> row, string key) =>
        row.TryGetValue(key, out var value) ? value : "";

    private static string FirstValue(IReadOnlyDictionary<string, string> row, params string[] keys)
    {
        foreach (var key in keys)
        {
            var value = Value(row, key);
            if (!string.IsNullOrWhiteSpace(value)) return value;
        }
        return "";
    }
}

public sealed record SalesReportResult(
    IReadOnlyList<SalesReportCustomer> Customers,
    SalesReportTotals Totals)
{
    public static SalesReportResult Empty { get; } = new([], new SalesReportTotals(0, 0, 0m));
}

public sealed record SalesReportCustomer(
    string ContactId,
    string ContactName,
    int InvoiceCount,
    decimal TotalSales,
    List<IReadOnlyDictionary<string, string>> ContributingRecords);

public sealed record SalesReportTotals(
    int Customers,
    int InvoiceCount,
    decimal TotalSales);
