using System.Globalization;
using System.Text.Json;
using GardeVo.QuareVik.Core;

namespace GardeVo.QuareVik.App.Services;

/// <summary>
/// Cell readers shared by the ledger, exception, back-dated, tracking and narrative reports.
/// </summary>
internal static class ReportRows
{
    /// <summary>
    /// The rows of a section with their position in the table; an absent section gives none.
    /// </summary>
    public static IEnumerable<(IReadOnlyDictionary<string, string> Row, int Index)> Rows(ReportData reportData, string section)
    {
        return reportData.Tables.TryGetValue(section, out var table)
            ? table.Rows.Select((row, index) => (row, index))
            : [];
    }

    /// <summary>
    /// The first of the fields with non-blank text, so alternate column spellings work; "" when
    /// none has any.
    /// </summary>
    public static string Value(IReadOnlyDictionary<string, string> row, params string[] fields)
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

    public static string FirstNonEmpty(params string[] values)
    {
        return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? "";
    }

    /// <summary>
    /// Dollar signs are dropped, then invariant NumberStyles.Any reads separators, signs and
    /// parenthesised negatives, so "$(1,234.50)" gives -1234.50. Anything else counts as zero.
    /// </summary>
    public static decimal ParseDecimal(string value)
    {
        return decimal.TryParse(value.Replace("$", "", StringComparison.Ordinal), NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : 0m;
    }

    /// <summary>
    /// The calendar day of a date or ISO timestamp; anything after 'T' is ignored, so an offset
    /// never moves the day. Blank or unreadable text gives null.
    /// </summary>
    public static DateTime? ParseDate(string value)
    {
        return !string.IsNullOrWhiteSpace(value) &&
               DateTime.TryParse(value.Split('T')[0], CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed)
            ? parsed.Date
            : null;
    }

    public static string Day(DateTime date) => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    public static string Money(decimal amount) => amount.ToString("N2", CultureInfo.InvariantCulture);

    public static bool Contains(string? value, string query)
    {
        return value is not null && value.Contains(query, StringComparison.OrdinalIgnoreCase);
    }

    public static string ShortId(string value)
    {
        return value.Length <= 8 ? value : value[..8];
    }

    /// <summary>
    /// The id of a transaction row: its Xero id, a plain id, or the id named after the section's
    /// record (InvoiceID, PaymentID, ...). ContactID is never taken.
    /// </summary>
    public static string RecordId(IReadOnlyDictionary<string, string> row)
    {
        return Value(row, "XeroId", "Id", "InvoiceID", "InvoiceId", "CreditNoteID", "BankTransactionID", "ManualJournalID",
            "PaymentID", "PurchaseOrderID", "QuoteID", "ReceiptID", "OverpaymentID", "PrepaymentID");
    }

    /// <summary>
    /// A record's snapshot versions from a batch timeline (section → record key → versions): the
    /// entry keyed by the record id, else the first whose versions carry that id. None without a
    /// timeline or id.
    /// </summary>
    public static IReadOnlyList<RecordVersion> Versions(
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, IReadOnlyList<RecordVersion>>>? timeline,
        string section,
        string recordId)
    {
        if (timeline is null || recordId.Length == 0 || !timeline.TryGetValue(section, out var records))
        {
            return [];
        }

        return records.TryGetValue(recordId, out var versions)
            ? versions
            : records.Values.FirstOrDefault(list => list.Any(version => RecordId(version.Data) == recordId)) ?? [];
    }

    /// <summary>
    /// Contact id → display name; a blank Name falls back to first and last name, and a later row
    /// with the same id wins.
    /// </summary>
    public static Dictionary<string, string> ContactNames(ReportData reportData)
    {
        var names = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (row, _) in Rows(reportData, "Contacts"))
        {
            var id = Value(row, "XeroId", "ContactID", "ContactId", "Id");
            var name = FirstNonEmpty(Value(row, "Name"), string.Join(" ", new[] { Value(row, "FirstName"), Value(row, "LastName") }.Where(part => part.Length > 0)));
            if (id.Length > 0 && name.Length > 0)
            {
                names[id] = name;
            }
        }

        return names;
    }

    /// <summary>
    /// The row's own ContactName wins; otherwise its contact id is looked up.
    /// </summary>
    public static string ContactName(IReadOnlyDictionary<string, string> row, IReadOnlyDictionary<string, string> contacts)
    {
        var name = Value(row, "ContactName");
        return name.Length > 0 || !contacts.TryGetValue(Value(row, "ContactID", "ContactId"), out var mapped) ? name : mapped;
    }

    /// <summary>
    /// Nested line items arrive as JSON text in a cell. Each object of the array becomes a row of
    /// string values (numbers keep their JSON text); blank, non-array or malformed JSON gives none.
    /// </summary>
    public static IReadOnlyList<IReadOnlyDictionary<string, string>> ParseObjects(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return [];
        }

        try
        {
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind != JsonValueKind.Array)
            {
                return [];
            }

            return document.RootElement.EnumerateArray()
                .Where(element => element.ValueKind == JsonValueKind.Object)
                .Select(element => (IReadOnlyDictionary<string, string>)element.EnumerateObject().ToDictionary(
                    property => property.Name,
                    property => property.Value.ValueKind switch
                    {
                        JsonValueKind.String => property.Value.GetString() ?? "",
                        JsonValueKind.Null => "",
                        _ => property.Value.GetRawText()
                    },
                    StringComparer.Ordinal))
                .ToList();
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException)
        {
            // A property named twice in one object fails the whole cell, like malformed JSON.
            return [];
        }
    }
}
