/*
 * Builds an accounts-receivable or accounts-payable ageing report from the tabular data in a
 * ReportData. Both public entry points call Build with an invoice type code. Build filters the
 * Invoices rows and assigns each outstanding amount to an age bucket by days past due. It adds the
 * amounts into per-contact accumulators and fills blank contact names from a lookup built over the
 * Contacts table. The accumulators are then turned into immutable records, sorted and summed into
 * grand totals. Column reads are lenient: a missing key reads as an empty string, and alternative
 * column names are tried in order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GardeVo.QuareVik.Core;

namespace GardeVo.QuareVik.App.Services;

public sealed class AgeingReportService
{
    public AgeingReportResult BuildReceivables(ReportData reportData, DateTime asOfDate)
    {
        return Build(reportData, "ACCREC", asOfDate);
    }

    public AgeingReportResult BuildPayables(ReportData reportData, DateTime asOfDate)
    {
        return Build(reportData, "ACCPAY", asOfDate);
    }

    private static AgeingReportResult Build(ReportData reportData, string invoiceType, DateTime asOfDate)
    {
        // With no Invoices table the shared empty result is returned. A missing Contacts table
        // only leaves names unfilled.
        if (!reportData.Tables.TryGetValue("Invoices", out var invoices))
        {
            return AgeingReportResult.Empty;
        }

        var contactNames = BuildContactLookup(reportData);
        var rows = new Dictionary<string, MutableAgeingContact>(StringComparer.Ordinal);
        // This is the last tick of the as-of day. Due dates are midnight values, so an invoice due
        // on the as-of date gives about 0.9999 days, which floors to 0 and lands in Current.
        var asOfEndOfDay = asOfDate.Date.AddDays(1).AddTicks(-1);

        foreach (var row in invoices.Rows)
        {
            if (!string.Equals(Value(row, "Type"), invoiceType, StringComparison.Ordinal))
            {
                continue;
            }

            var status = Value(row, "Status");
            // Any other status, including an empty one, excludes the row.
            if (status != "AUTHORISED" && status != "OVERDUE")
            {
                continue;
            }

            // FirstValue skips blank values, so a blank AmountDue falls back to Total.
            var outstanding = ParseAmount(FirstValue(row, ["AmountDue", "Total"]));
            // ParseAmount returns null for unparseable text and 0 for blank text. Those rows, and
            // any amount of half a cent or less, negatives included, are dropped.
            if (outstanding is null or <= 0.005m)
            {
                continue;
            }

            // A row with no parseable due date or invoice date is dropped rather than bucketed.
            var dueDate = ParseDate(FirstValue(row, ["DueDate", "Date"]));
            if (dueDate is null)
            {
                continue;
            }

            var contactId = FirstValue(row, ["ContactId", "ContactID"]);
            var contactName = FirstValue(row, ["ContactName", "Contact"]);
            // The name on the invoice wins. The contact lookup only fills a blank name, and the
            // lookup needs a non-blank id.
            if (string.IsNullOrWhiteSpace(contactName) && !string.IsNullOrWhiteSpace(contactId) &&
                contactNames.TryGetValue(contactId, out var fullContactName))
            {
                contactName = fullContactName;
            }

            if (string.IsNullOrWhiteSpace(contactName))
            {
                contactName = "Unknown";
            }

            // Rows are grouped by contact id. Invoices with an empty id are grouped by contact
            // name instead, under a key that cannot match any id.
            var key = string.IsNullOrWhiteSpace(contactId) ? "\0" + contactName : contactId;
            if (!rows.TryGetValue(key, out var contact))
            {
                // The first invoice seen for a key fixes the contact's name. Later invoices with
                // the same id but a different name do not change it.
                contact = new MutableAgeingContact(contactId, contactName);
                rows[key] = contact;
            }

            // A due date in the future gives a negative count and falls into Current. An invoice
            // due 45 days before the as-of date gives 45.99, floors to 45 and lands in Days60.
            var daysOverdue = (int)Math.Floor((asOfEndOfDay - dueDate.Value).TotalDays);
            if (daysOverdue <= 0)
            {
                contact.Current += outstanding.Value;
            }
            else if (daysOverdue <= 30)
            {
                contact.Days30 += outstanding.Value;
            }
            else if (daysOverdue <= 60)
            {
                contact.Days60 += outstanding.Value;
            }
            else if (daysOverdue <= 90)
            {
                contact.Days90 += outstanding.Value;
            }
            else
            {
                contact.Over90 += outstanding.Value;
            }

            contact.Total += outstanding.Value;
            contact.InvoiceCount += 1;
            // Each counted row is kept by reference alongside the sums.
            contact.ContributingRecords.Add(row);
        }

        // Totals are sorted largest first. Ties are broken by ordinal name comparison, so the
        // order is stable across cultures.
        var contacts = rows.Values
            .Select(contact => contact.ToReportContact())
            .OrderByDescending(contact => contact.Total)
            .ThenBy(contact => contact.ContactName, StringComparer.Ordinal)
            .ToList();

        // Grand totals are summed from the per-contact figures. The first value counts contacts,
        // not invoices.
        return new AgeingReportResult(contacts, new AgeingReportTotals(
            contacts.Count,
            contacts.Sum(row => row.Current),
            contacts.Sum(row => row.Days30),
            contacts.Sum(row => row.Days60),
            contacts.Sum(row => row.Days90),
            contacts.Sum(row => row.Over90),
            contacts.Sum(row => row.Total)));
    }

    /// <summary>
    /// Maps contact id to display name. A row with a blank Name and ContactName falls back to the
    /// non-blank first and last names joined by a space. A later row with the same id overwrites an
    /// earlier one, and rows lacking either id or name are skipped.
    /// </summary>
    private static Dictionary<string, string> BuildContactLookup(ReportData reportData)
    {
        var names = new Dictionary<string, string>(StringComparer.Ordinal);
        if (!reportData.Tables.TryGetValue("Contacts", out var contacts))
        {
            return names;
        }

        foreach (var row in contacts.Rows)
        {
            var id = FirstValue(row, ["XeroId", "ContactID", "Id"]);
            var name = FirstValue(row, ["Name", "ContactName"]);
            if (string.IsNullOrWhiteSpace(name))
            {
                name = string.Join(' ', new[] { Value(row, "FirstName"), Value(row, "LastName") }
                    .Where(value => !string.IsNullOrWhiteSpace(value))).Trim();
            }

            if (!string.IsNullOrWhiteSpace(id) && !string.IsNullOrWhiteSpace(name))
            {
                names[id] = name;
            }
        }

        return names;
    }

    private static DateTime? ParseDate(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // Everything after the first 'T' is discarded, so only the date part of a timestamp is
        // parsed, with invariant culture. The result is truncated to midnight.
        return DateTime.TryParse(value.Split('T')[0], System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeLocal, out var parsed)
            ? parsed.Date
            : null;
    }

    private static decimal? ParseAmount(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return 0;
        }

        // Dollar signs, commas and whitespace are stripped first, so "$1,234.50" parses as
        // 1234.50. Text that still fails, such as an amount in parentheses, yields null.
        var text = new string(value.Where(ch => ch is not '$' and not ',' && !char.IsWhiteSpace(ch)).ToArray());
        return decimal.TryParse(text, System.Globalization.NumberStyles.Number,
            System.Globalization.CultureInfo.InvariantCulture, out var amount)
            ? amount
            : null;
    }

    private static string Value(IReadOnlyDictionary<string, string> row, string key)
    {
        return row.TryGetValue(key, out var value) ? value : "";
    }

    /// <summary>
    /// Returns the first non-blank value among the keys in the given order, or an empty string if
    /// none is found.
    /// </summary>
    private static string FirstValue(IReadOnlyDictionary<string, string> row, IReadOnlyList<string> keys)
    {
        foreach (var key in keys)
        {
            var value = Value(row, key);
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
        }

        return "";
    }

    /// <summary>
    /// Per-contact accumulator that Build changes in place. ToReportContact hands its
    /// ContributingRecords list to the record directly.
    /// </summary>
    private sealed class MutableAgeingContact
    {
        public MutableAgeingContact(string contactId, string contactName)
        {
            ContactId = contactId;
            ContactName = contactName;
        }

        public string ContactId { get; }
        public string ContactName { get; }
        public int InvoiceCount { get; set; }
        public decimal Current { get; set; }
        public decimal Days30 { get; set; }
        public decimal Days60 { get; set; }
        public decimal Days90 { get; set; }
        public decimal Over90 { get; set; }
        public decimal Total { get; set; }
        public List<IReadOnlyDictionary<string, string>> ContributingRecords { get; } = [];

        public AgeingReportContact ToReportContact() => new(
            ContactId,
            ContactName,
            InvoiceCount,
            Current,
            Days30,
            Days60,
            Days90,
            Over90,
            Total,
            ContributingRecords);
    }
}

public sealed record AgeingReportResult(
    IReadOnlyList<AgeingReportContact> Contacts,
    AgeingReportTotals Totals)
{
    /// <summary>
    /// A single shared instance with zero totals and no contacts.
    /// </summary>
    public static AgeingReportResult Empty { get; } = new([], new AgeingReportTotals(0, 0, 0, 0, 0, 0, 0));
}

public sealed record AgeingReportContact(
    string ContactId,
    string ContactName,
    int InvoiceCount,
    decimal Current,
    decimal Days30,
    decimal Days60,
    decimal Days90,
    decimal Over90,
    decimal Total,
    IReadOnlyList<IReadOnlyDictionary<string, string>> ContributingRecords);

public sealed record AgeingReportTotals(
    int Contacts,
    decimal Current,
    decimal Days30,
    decimal Days60,
    decimal Days90,
    decimal Over90,
    decimal Total);
