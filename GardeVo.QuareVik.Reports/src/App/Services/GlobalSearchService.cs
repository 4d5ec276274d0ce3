/*
 * Finds rows in every table of a loaded report whose visible cell text contains a query, ignoring
 * case, and returns one match per row with its matched fields and a short summary. Search walks
 * the tables in the order the report yields them and collects field hits from FindFieldMatches.
 * When PII may be shown, it also adds a hit on the contact name, resolved through a map built once
 * from the Contacts table. Columns flagged as PII are left out of both matching and summaries
 * unless showPii is true. Results stop at five rows per section and fifty in total.
 */
using GardeVo.QuareVik.Core;

namespace GardeVo.QuareVik.App.Services;

/// <summary>
/// Searches a loaded report workspace across all report tables.
/// </summary>
public sealed class GlobalSearchService
{
    private const int MaxResultsPerSection = 5;
    private const int MaxTotalResults = 50;

    private static readonly HashSet<string> MetaFields = new(StringComparer.Ordinal)
    {
        "_snapshot",
        "_firstSeen",
        "_changeType",
        "_versions"
    };

    /// <summary>
    /// A query that trims to fewer than two characters returns an empty list, so " a " finds
    /// nothing.
    /// </summary>
    public IReadOnlyList<GlobalSearchMatch> Search(ReportData reportData, string query, bool showPii)
    {
        var normalizedQuery = query.Trim();
        if (normalizedQuery.Length < 2 || reportData.TableCount == 0)
            return [];

        var matches = new List<GlobalSearchMatch>();
        var lowerQuery = normalizedQuery.ToLowerInvariant();
        // Built once per search, so the Contacts table is scanned once rather than once for every
        // row.
        var contactMap = BuildContactMap(reportData);

        foreach (var (section, table) in reportData.Tables)
        {
            // The cap is checked both here and per row, so a section that fills the last slot also
            // ends the outer loop; with 48 matches so far, the next section adds at most 2.
            if (matches.Count >= MaxTotalResults)
                break;

            var sectionMatches = 0;
            var piiColumns = table.PiiColumns.ToHashSet(StringComparer.Ordinal);

            for (var rowIndex = 0; rowIndex < table.Rows.Count; rowIndex++)
            {
                if (matches.Count >= MaxTotalResults || sectionMatches >= MaxResultsPerSection)
                    break;

                var row = table.Rows[rowIndex];
                // Materialised into a list so that AddContactNameMatch can append to it.
                var fieldMatches = FindFieldMatches(table, row, piiColumns, lowerQuery, normalizedQuery.Length, showPii).ToList();

                if (showPii)
                    AddContactNameMatch(row, contactMap, lowerQuery, normalizedQuery.Length, fieldMatches);

                // A row counts only if at least one field or the contact name matched; rowIndex is
                // its position in table.Rows.
                if (fieldMatches.Count == 0)
                    continue;

                var summary = BuildRecordSummary(row, piiColumns, showPii);
                matches.Add(new GlobalSearchMatch(section, rowIndex, summary, fieldMatches));
                sectionMatches++;
            }
        }

        return matches;
    }

    private static IEnumerable<GlobalSearchFieldMatch> FindFieldMatches(
        TableData table,
        IReadOnlyDictionary<string, string> row,
        IReadOnlySet<string> piiColumns,
        string lowerQuery,
        int queryLength,
        bool showPii)
    {
        foreach (var header in table.Headers)
        {
            // Any header that begins with an underscore is skipped as well as the listed meta
            // fields.
            if (MetaFields.Contains(header) || header.StartsWith('_'))
                continue;

            if (!showPii && piiColumns.Contains(header))
                continue;

            if (!row.TryGetValue(header, out var value) || string.IsNullOrWhiteSpace(value))
                continue;

            // Both sides are lowercased with the invariant culture and compared ordinally, so
            // "ACME" matches "acme"; the end offset is the start plus the trimmed query length.
            var matchStart = value.ToLowerInvariant().IndexOf(lowerQuery, StringComparison.Ordinal);
            if (matchStart == -1)
                continue;

            yield return new GlobalSearchFieldMatch(header, value, matchStart, matchStart + queryLength);
        }
    }

    private static void AddContactNameMatch(
        IReadOnlyDictionary<string, string> row,
        IReadOnlyDictionary<string, string> contactMap,
        string lowerQuery,
        int queryLength,
        List<GlobalSearchFieldMatch> fieldMatches)
    {
        // Both spellings of the id column are tried. A contact name found here can make a row
        // match even when none of its own cells contains the query.
        var contactId = FirstValue(row, ["ContactId", "ContactID"]);
        if (string.IsNullOrWhiteSpace(contactId) || !contactMap.TryGetValue(contactId, out var contactName))
            return;

        var matchStart = contactName.ToLowerInvariant().IndexOf(lowerQuery, StringComparison.Ordinal);
        if (matchStart == -1)
            return;

        fieldMatches.Add(new GlobalSearchFieldMatch("Contact", contactName, matchStart, matchStart + queryLength));
    }

    private static Dictionary<string, string> BuildContactMap(ReportData reportData)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        if (!reportData.Tables.TryGetValue("Contacts", out var contacts))
            return result;

        foreach (var row in contacts.Rows)
        {
            // Rows lacking a non-blank id or name are left out, and a later row with the same id
            // overwrites an earlier one.
            var id = FirstValue(row, ["XeroId", "ContactID", "Id"]);
            var name = FirstValue(row, ["Name", "ContactName"]);
            if (!string.IsNullOrWhiteSpace(id) && !string.IsNullOrWhiteSpace(name))
                result[id] = name;
        }

        return result;
    }

    private static string BuildRecordSummary(
        IReadOnlyDictionary<string, string> row,
        IReadOnlySet<string> piiColumns,
        bool showPii)
    {
        // Preferred columns are tried in this order, and the first non-blank one that may be shown
        // becomes the summary.
        foreach (var key in new[]
                 {
                     "Name",
                     "ContactName",
                     "InvoiceNumber",
                     "CreditNoteNumber",
                     "ReceiptNumber",
                     "Code",
                     "Description"
                 })
        {
            if (!showPii && piiColumns.Contains(key))
                continue;

            if (row.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value))
                return value;
        }

        // Otherwise the summary is the first non-blank visible value in the row's own enumeration
        // order, or the literal "Record" if there is none.
        return row.Where(pair => showPii || !piiColumns.Contains(pair.Key))
            .Select(pair => pair.Value)
            .FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? "Record";
    }

    /// <summary>
    /// Returns an empty string when no key has a non-blank value; callers treat that as absent by
    /// testing with IsNullOrWhiteSpace.
    /// </summary>
    private static string FirstValue(IReadOnlyDictionary<string, string> row, IReadOnlyList<string> keys)
    {
        foreach (var key in keys)
        {
            if (row.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value))
                return value;
        }

        return "";
    }
}

public sealed record GlobalSearchMatch(
    string Section,
    int RowIndex,
    string Summary,
    IReadOnlyList<GlobalSearchFieldMatch> Fields);

public sealed record GlobalSearchFieldMatch(
    string Header,
    string Value,
    int MatchStart,
    int MatchEnd);
