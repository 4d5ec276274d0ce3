using System.Globalization;
using System.Text.Json;
using GardeVo.QuareVik.Core;

namespace GardeVo.QuareVik.App.Services;

/// <summary>Row-level filters for Explore sections.</summary>
public static class ExploreSectionFilters
{
    /// <summary>The field to total for this section's amount, or null when it has none.</summary>
    public static string? AmountField(string section) => section switch
    {
        "Journals" => "JournalLines",
        "ManualJournals" => "ManualJournalLineItems",
        "JournalLines" => "GrossAmount",
        "Invoices" or "Receipts" or "PurchaseOrders" or "Overpayments" or "ExpenseClaims"
            or "BankTransactions" or "CreditNotes" or "Prepayments" or "Quotes"
            or "RepeatingInvoices" => "Total",
        "Payments" or "BankTransfers" => "Amount",
        "BatchPayments" => "TotalAmount",
        _ => null
    };

    /// <summary>
    /// Invariant culture with grouping and sign: "1,234.5" parses as 1234.5, but "1e3" and currency
    /// symbols return null.
    /// </summary>
    public static decimal? Number(string value) =>
        decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var number)
            ? number
            : null;

    /// <summary>Journals and ManualJournals carry their lines as a JSON array in JournalLines/ManualJournalLineItems whose item key varies by section ("GrossAmount" or "LineAmount").
    /// Returns the sum of the positive line amounts; null when parsing fails.</summary>
    public static decimal? Amount(IReadOnlyDictionary<string, string> row, string field)
    {
        if (!row.TryGetValue(field, out var raw)) return null;
        if (field != "JournalLines" && field != "ManualJournalLineItems") return Number(raw);
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var itemKey = field == "JournalLines" ? "GrossAmount" : "LineAmount";
        try
        {
            using var doc = JsonDocument.Parse(raw);
            var lines = doc.RootElement;
            // An empty array yields null, not zero.
            if (lines.ValueKind != JsonValueKind.Array || lines.GetArrayLength() == 0) return null;
            var total = decimal.Zero;
            foreach (var line in lines.EnumerateArray())
            {
                if (line.ValueKind != JsonValueKind.Object || !line.TryGetProperty(itemKey, out var amount))
                    return null;
                // A single missing or non-numeric line voids the whole total instead of giving a
                // partial sum.
                if (Number(amount.ToString()) is not { } value) return null;
                total += Math.Max(value, decimal.Zero);
            }
            return total;
        }
        catch (JsonException)
        {
            return null;
        }
        catch (OverflowException)
        {
            return null;
        }
    }

    /// <summary>Sections whose history records the acting user.</summary>
    public static bool SupportsActors(string section) => section switch
    {
        "Accounts" or "Contacts" or "Invoices" or "Journals" or "Payments" or "Receipts" or
            "TaxRates" or "BankTransactions" or "BankTransfers" or "BatchPayments" or "ContactGroups" or
            "ExpenseClaims" or "BrandingThemes" or "ManualJournals" or "PurchaseOrders" or "Budgets" or
            "CreditNotes" or "Prepayments" or "Currencies" or "Employees" or "XeroUsers" or "Items" or
            "LinkedTransactions" or "TrackingCategories" or "Overpayments" or "Quotes" or
            "RepeatingInvoices" => true,
        _ => false
    };

    /// <summary>Candidate identifiers for a row in this section: Xero ids, plain ids and the ids named after the
    /// section's singular noun.</summary>
    public static IEnumerable<string> RecordIds(string section, IReadOnlyDictionary<string, string> row)
    {
        var noun = section switch
        {
            "TrackingCategories" => "TrackingCategory",
            "Currencies" => "Currency",
            "XeroUsers" => "User",
            _ => section.TrimEnd('s')
        };
        foreach (var field in new[] { "XeroId", "XeroID", "Id", "ID", noun + "Id", noun + "ID" })
            if (row.TryGetValue(field, out var value) && !string.IsNullOrWhiteSpace(value))
                yield return value.Trim();
    }

    /// <summary>Maps each user named in the history to the records of this section they touched, matched via any of the rows' identifiers.</summary>
    public static Dictionary<string, HashSet<string>> Actors(string section, TableData table, TableData? history)
    {
        var actors = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        if (history is null || !SupportsActors(section)) return actors;
        // History parent ids may match any identifier field of any row.
        var known = table.Rows.SelectMany(row => RecordIds(section, row)).ToHashSet(StringComparer.Ordinal);
        foreach (var entry in history.Rows)
        {
            if (entry.GetValueOrDefault("ParentSection")?.Trim() != section) continue;
            var user = entry.GetValueOrDefault("User")?.Trim();
            var parentId = First(entry, "ParentId", "ParentID", "ParentIdValue");
            // An empty parent id never matches, since RecordIds skips blank values.
            if (string.IsNullOrEmpty(user) || !known.Contains(parentId)) continue;
            if (!actors.TryGetValue(user, out var records)) actors[user] = records = new(StringComparer.Ordinal);
            records.Add(parentId);
        }
        return actors;
    }

    /// <summary>Resolves each journal line to its parent journal's single recorded date through documented identifiers;
    /// ambiguous or unresolved lines yield an empty string rather than a guessed day.</summary>
    public static Func<IReadOnlyDictionary<string, string>, string?> JournalLineDates(TableData? journals)
    {
        // The kind tag keeps namespaces apart, so a journal number "12" never collides with an id
        // "12".
        var dates = new Dictionary<(string Kind, string Value), string>();
        foreach (var row in journals?.Rows ?? [])
        {
            var date = JournalCalendarDate.Display(First(row, "JournalDate", "Date"));
            if (date.Length == 0) continue;
            AddDate("id", First(row, "Id"), date);
            AddDate("id", First(row, "JournalID", "JournalId"), date);
            AddDate("number", First(row, "JournalNumber"), date);
            AddDate("xero", First(row, "XeroId"), date);
        }
        return row =>
        {
            var value = First(row, "JournalDate", "Date");
            // A line's own date wins over any parent lookup.
            if (value.Length > 0) return value;
            // Keys are tried in order: id, then number, then Xero id. An ambiguous id returns its
            // empty string without falling through to the later keys.
            return dates.TryGetValue(("id", First(row, "JournalID", "JournalId")), out value) ? value
                : dates.TryGetValue(("number", First(row, "JournalNumber")), out value) ? value
                : dates.GetValueOrDefault(("xero", First(row, "JournalXeroId", "ParentXeroId")), "");
        };

        void AddDate(string kind, string value, string date)
        {
            if (value.Length == 0) return;
            var key = (kind, value);
            // A key seen with two different dates becomes empty and stays empty, because later
            // dates never equal the empty string. Lookups then return the empty string instead of
            // picking one date.
            dates[key] = dates.TryGetValue(key, out var seen) && seen != date ? "" : date;
        }
    }

    /// <summary>
    /// Returns an empty string instead of null so callers can test Length and use the result
    /// directly as a dictionary key.
    /// </summary>
    static string First(IReadOnlyDictionary<string, string> row, params string[] fields)
    {
        foreach (var field in fields)
            if (row.TryGetValue(field, out var value) && !string.IsNullOrWhiteSpace(value))
                return value.Trim();
        return "";
    }
}
