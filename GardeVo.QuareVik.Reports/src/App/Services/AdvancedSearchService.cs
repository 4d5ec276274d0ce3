/*
 * Filters the rows of a report's tables against field, operator and value conditions, and returns
 * up to 15 matches per section and 150 in all, each with a label and matched field snippets.
 * Search chooses the sections and drops conditions that lack a value. It then runs
 * EvaluateCondition on every row and combines the results by match mode. A condition's field
 * resolves to column aliases, to every searchable column for the any-field sentinel, or to items
 * inside JSON array cells for tracking fields. EvaluateValue picks date, numeric or
 * case-insensitive text comparison from the field name, and PII columns are skipped unless showPii
 * is set.
 */
using System.Globalization;
using System.Text.Json;
using GardeVo.QuareVik.Core;

namespace GardeVo.QuareVik.App.Services;

public sealed class AdvancedSearchService
{
    /// <summary>
    /// Sentinel field name meaning "search every searchable column"; DiscoverFields always puts it
    /// first in the list it returns.
    /// </summary>
    public const string AnyField = "__any__";
    /// <summary>
    /// Per-table cap: with ten or more large tables, ten tables of 15 matches reach the 150 total
    /// cap and later tables are not scanned.
    /// </summary>
    private const int MaxResultsPerSection = 15;
    private const int MaxTotalResults = 150;

    public IReadOnlyList<GlobalSearchMatch> Search(
        ReportData reportData,
        IReadOnlyList<AdvancedSearchCondition> conditions,
        string matchMode,
        IReadOnlySet<string> selectedSections,
        bool showPii)
    {
        if (reportData.TableCount == 0)
        {
            return [];
        }

        // A condition with a blank value is dropped unless it is a blank check, so {Total,
        // Contains, "  "} is ignored rather than matching nothing.
        var activeConditions = conditions
            .Where(condition => NoValueOperators.Contains(condition.Operator)
                || !string.IsNullOrWhiteSpace(condition.Value))
            .ToList();
        // With no active conditions but some sections selected, every row in those sections
        // matches (see isMatch), which lists records up to the caps.
        if (activeConditions.Count == 0 && selectedSections.Count == 0)
        {
            return [];
        }

        // Selected names that are not tables in the report are discarded; with none selected, all
        // tables are searched in the dictionary's key order.
        var sections = selectedSections.Count > 0
            ? selectedSections.Where(section => reportData.Tables.ContainsKey(section)).ToList()
            : reportData.Tables.Keys.ToList();
        var matches = new List<GlobalSearchMatch>();

        foreach (var section in sections)
        {
            // Checked before each table so that no further table is opened once the overall cap is
            // reached.
            if (matches.Count >= MaxTotalResults)
            {
                break;
            }

            var table = reportData.Tables[section];
            var sectionCount = 0;

            for (var index = 0; index < table.Rows.Count; index++)
            {
                if (matches.Count >= MaxTotalResults || sectionCount >= MaxResultsPerSection)
                {
                    break;
                }

                var row = table.Rows[index];
                var evaluations = activeConditions
                    .Select(condition => EvaluateCondition(condition, row, table, section, showPii))
                    .ToList();
                // "any" needs one matched condition, "none" needs no matched condition, and any
                // other mode string requires all of them; under "none" the matched-field list
                // below is therefore empty.
                var isMatch = activeConditions.Count == 0 || matchMode switch
                {
                    "any" => evaluations.Any(evaluation => evaluation.Matched),
                    "none" => evaluations.All(evaluation => !evaluation.Matched),
                    _ => evaluations.All(evaluation => evaluation.Matched),
                };
                if (!isMatch)
                {
                    continue;
                }

                // The same header and value reached by two conditions is kept once, and at most
                // six snippets are attached to a match.
                var matchedFields = evaluations
                    .Where(evaluation => evaluation.Matched)
                    .SelectMany(evaluation => evaluation.Fields)
                    .DistinctBy(field => field.Header + "::" + field.Value, StringComparer.Ordinal)
                    .Take(6)
                    .ToList();

                // The index is the row's position in table.Rows, so a caller can locate the
                // original row.
                matches.Add(new GlobalSearchMatch(
                    section,
                    index,
                    BuildRecordSummary(row, table.PiiColumns.ToHashSet(StringComparer.Ordinal), showPii),
                    matchedFields));
                sectionCount++;
            }
        }

        return matches;
    }

    /// <summary>
    /// Counts header occurrences across all tables, keeps the 40 most frequent (ties by name), adds
    /// the pinned JSON fields, removes duplicates, sorts alphabetically and prepends AnyField.
    /// </summary>
    public static IReadOnlyList<string> DiscoverFields(ReportData reportData)
    {
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var table in reportData.Tables.Values)
        {
            foreach (var header in table.Headers)
            {
                // Snapshot bookkeeping columns and any header starting with an underscore are
                // never offered as fields.
                if (MetaFields.Contains(header) || header.StartsWith('_'))
                {
                    continue;
                }

                counts[header] = counts.GetValueOrDefault(header) + 1;
            }
        }

        var fields = counts
            .OrderByDescending(pair => pair.Value)
            .ThenBy(pair => pair.Key, StringComparer.Ordinal)
            .Take(40)
            .Select(pair => pair.Key)
            .Concat(PinnedJsonFields)
            .Distinct(StringComparer.Ordinal)
            .OrderBy(value => value, StringComparer.Ordinal)
            .ToList();
        fields.Insert(0, AnyField);
        return fields;
    }

    private static AdvancedConditionEvaluation EvaluateCondition(
        AdvancedSearchCondition condition,
        IReadOnlyDictionary<string, string> row,
        TableData table,
        string sectionName,
        bool showPii)
    {
        // Same rule as the filter in Search: a valueless condition that is not a blank check
        // cannot match.
        if (!NoValueOperators.Contains(condition.Operator)
            && string.IsNullOrWhiteSpace(condition.Value))
        {
            return AdvancedConditionEvaluation.Empty;
        }

        var piiColumns = table.PiiColumns.ToHashSet(StringComparer.Ordinal);
        if (condition.Field == AnyField)
        {
            return EvaluateAnyField(condition, row, table, piiColumns, showPii);
        }

        // Tries the field and then its aliases, and the first passing candidate wins; a missing
        // column reads as an empty string, so "Is blank" matches a table without that column.
        foreach (var candidate in FieldCandidates(condition.Field))
        {
            if (!showPii && piiColumns.Contains(candidate))
            {
                continue;
            }

            var value = row.TryGetValue(candidate, out var raw) ? raw : "";
            if (!EvaluateValue(value, condition.Operator, condition.Value, candidate))
            {
                continue;
            }

            // A blank value (only possible for "Is blank") matches with no snippet; otherwise the
            // span starts at offset 0 with the shorter of the two lengths, e.g. "Acme Ltd" against
            // "Acme" gives (0, 4).
            return new AdvancedConditionEvaluation(
                true,
                string.IsNullOrWhiteSpace(value)
                    ? []
                    : [new GlobalSearchFieldMatch(
                        candidate,
                        value,
                        0,
                        Math.Min(value.Length, condition.Value.Length))]);
        }

        // Tracking fields fall back to nested JSON arrays only when no direct column satisfied the
        // condition.
        if (PinnedJsonFields.Contains(condition.Field, StringComparer.Ordinal))
        {
            var jsonMatch = EvaluateJsonArrayFields(
                condition,
                row,
                table,
                sectionName,
                showPii);
            if (jsonMatch.Matched)
            {
                return jsonMatch;
            }
        }

        return AdvancedConditionEvaluation.Empty;
    }

    private static AdvancedConditionEvaluation EvaluateAnyField(
        AdvancedSearchCondition condition,
        IReadOnlyDictionary<string, string> row,
        TableData table,
        IReadOnlySet<string> piiColumns,
        bool showPii)
    {
        // Negation over all columns: the row matches only if no non-blank searchable column
        // contains the target, and a row with every searchable column blank does not match.
        if (condition.Operator == "Does not contain")
        {
            var sawValue = false;
            foreach (var header in SearchableHeaders(table, piiColumns, showPii))
            {
                var value = row.TryGetValue(header, out var raw) ? raw : "";
                if (string.IsNullOrWhiteSpace(value))
                {
                    continue;
                }

                sawValue = true;
                if (value.Contains(condition.Value, StringComparison.OrdinalIgnoreCase))
                {
                    return AdvancedConditionEvaluation.Empty;
                }
            }

            // A match here carries no snippets, since there is no matched text to show.
            return sawValue
                ? new AdvancedConditionEvaluation(true, [])
                : AdvancedConditionEvaluation.Empty;
        }

        // Other operators collect up to three matching columns as snippets.
        List<GlobalSearchFieldMatch> fields = [];
        var matchedBlankValue = false;
        foreach (var header in SearchableHeaders(table, piiColumns, showPii))
        {
            var value = row.TryGetValue(header, out var raw) ? raw : "";
            if (!EvaluateValue(value, condition.Operator, condition.Value, header))
            {
                continue;
            }

            if (!string.IsNullOrWhiteSpace(value))
            {
                fields.Add(new GlobalSearchFieldMatch(
                    header,
                    value,
                    0,
                    Math.Min(value.Length, condition.Value.Length)));
            }
            else if (NoValueOperators.Contains(condition.Operator))
            {
                // Reached only for "Is blank", because EvaluateValue rejects blank values for
                // every other operator; the empty snippet records which column was blank.
                fields.Add(new GlobalSearchFieldMatch(header, "", 0, 0));
                matchedBlankValue = true;
            }

            if (fields.Count >= 3)
            {
                break;
            }
        }

        return fields.Count > 0 || matchedBlankValue
            ? new AdvancedConditionEvaluation(true, fields)
            : AdvancedConditionEvaluation.Empty;
    }

    /// <summary>
    /// Yields the table's headers in order, leaving out meta columns, underscore-prefixed columns
    /// and, when PII is hidden, the table's PII columns.
    /// </summary>
    private static IEnumerable<string> SearchableHeaders(
        TableData table,
        IReadOnlySet<string> piiColumns,
        bool showPii)
    {
        foreach (var header in table.Headers)
        {
            if (MetaFields.Contains(header) || header.StartsWith('_'))
            {
                continue;
            }

            if (!showPii && piiColumns.Contains(header))
            {
                continue;
            }

            yield return header;
        }
    }

    /// <summary>
    /// Looks for the field inside cells holding JSON arrays of objects and returns the first item
    /// that satisfies the condition.
    /// </summary>
    private static AdvancedConditionEvaluation EvaluateJsonArrayFields(
        AdvancedSearchCondition condition,
        IReadOnlyDictionary<string, string> row,
        TableData table,
        string sectionName,
        bool showPii)
    {
        // The PII decision here comes from PiiFieldPolicy by section and field name, not from the
        // table's PiiColumns set.
        if (!showPii && PiiFieldPolicy.IsSensitiveField(sectionName, condition.Field))
        {
            return AdvancedConditionEvaluation.Empty;
        }

        foreach (var header in table.Headers)
        {
            // Only cells whose text, after leading whitespace, starts with '[' are parsed, which
            // avoids running the parser on plain values.
            if (!row.TryGetValue(header, out var raw) || !raw.TrimStart().StartsWith('['))
            {
                continue;
            }

            try
            {
                // Items must be objects with string values; a number or nested object makes
                // System.Text.Json throw JsonException, and that cell is skipped.
                var items = JsonSerializer.Deserialize<List<Dictionary<string, string>>>(raw);
                if (items is null)
                {
                    continue;
                }

                foreach (var item in items)
                {
                    // An item without the field reads as empty, so "Is blank" matches it.
                    var value = item.TryGetValue(condition.Field, out var itemValue) ? itemValue : "";
                    if (!EvaluateValue(value, condition.Operator, condition.Value, condition.Field))
                    {
                        continue;
                    }

                    return new AdvancedConditionEvaluation(
                        true,
                        string.IsNullOrWhiteSpace(value)
                            ? []
                            : [new GlobalSearchFieldMatch(
                                condition.Field,
                                value,
                                0,
                                Math.Min(value.Length, condition.Value.Length))]);
                }
            }
            catch (JsonException)
            {
                // Ignore malformed nested values.
            }
        }

        return AdvancedConditionEvaluation.Empty;
    }

    /// <summary>
    /// Order matters: blank checks come first, then a blank value fails every other operator, then
    /// date and numeric comparisons are tried before text.
    /// </summary>
    private static bool EvaluateValue(string rawValue, string operatorName, string target, string field)
    {
        if (operatorName == "Is blank")
        {
            return string.IsNullOrWhiteSpace(rawValue);
        }

        if (operatorName == "Is not blank")
        {
            return !string.IsNullOrWhiteSpace(rawValue);
        }

        if (string.IsNullOrWhiteSpace(rawValue))
        {
            return false;
        }

        // For a date field, an unparseable side fails outright instead of falling back to text;
        // "Is" exists only here, so it is false on non-date fields.
        if (IsDateField(field) && operatorName is "Is" or "Is before" or "Is after")
        {
            var left = ParseDate(rawValue);
            var right = ParseDate(target);
            if (left is null || right is null)
            {
                return false;
            }

            return operatorName switch
            {
                "Is" => left.Value.Date == right.Value.Date,
                "Is before" => left.Value.Date < right.Value.Date,
                "Is after" => left.Value.Date > right.Value.Date,
                _ => false,
            };
        }

        // Numeric "Equals" compares parsed amounts, so "$1,200.00" equals "1200"; if either side
        // fails to parse the result is false, with no text fallback.
        if (IsNumericField(field)
            && operatorName is "Equals" or "Greater than" or "Less than")
        {
            var left = ParseAmount(rawValue);
            var right = ParseAmount(target);
            if (left is null || right is null)
            {
                return false;
            }

            return operatorName switch
            {
                "Equals" => left.Value == right.Value,
                "Greater than" => left.Value > right.Value,
                "Less than" => left.Value < right.Value,
                _ => false,
            };
        }

        // Text operators ignore case using ordinal rules; an unknown operator never matches.
        return operatorName switch
        {
            "Contains" => rawValue.Contains(target, StringComparison.OrdinalIgnoreCase),
            "Does not contain" => !rawValue.Contains(target, StringComparison.OrdinalIgnoreCase),
            "Equals" => string.Equals(rawValue, target, StringComparison.OrdinalIgnoreCase),
            "Starts with" => rawValue.StartsWith(target, StringComparison.OrdinalIgnoreCase),
            "Ends with" => rawValue.EndsWith(target, StringComparison.OrdinalIgnoreCase),
            _ => false,
        };
    }

    private static DateTime? ParseDate(string value)
    {
        // Keeps only the part before 'T', so an ISO timestamp is compared by its date portion and
        // the time is discarded.
        var datePart = value.Split('T')[0];
        return DateTime.TryParse(
            datePart,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeLocal,
            out var parsed)
            ? parsed.Date
            : null;
    }

    private static decimal? ParseAmount(string value)
    {
        // Removes dollar signs, commas and whitespace before parsing: "$ 1,250.50" becomes
        // "1250.50" and parses as 1250.50.
        var normalized = new string(
            value.Where(ch => ch is not '$' and not ',' && !char.IsWhiteSpace(ch)).ToArray());
        return decimal.TryParse(normalized, NumberStyles.Number, CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : null;
    }

    /// <summary>
    /// Treats a field as a date when it is in DateFields or its name ends in "Date" or "DateUtc".
    /// </summary>
    private static bool IsDateField(string field)
        => DateFields.Contains(field)
            || field.EndsWith("Date", StringComparison.Ordinal)
            || field.EndsWith("DateUtc", StringComparison.Ordinal);

    /// <summary>
    /// Suffix rules catch unlisted names, e.g. "TaxRate" through "Rate"; "Discount" and
    /// "RemainingCredit" count as numeric only through AmountFields.
    /// </summary>
    private static bool IsNumericField(string field)
        => AmountFields.Contains(field)
            || field.EndsWith("Amount", StringComparison.Ordinal)
            || field.EndsWith("Total", StringComparison.Ordinal)
            || field.EndsWith("Tax", StringComparison.Ordinal)
            || field.EndsWith("Quantity", StringComparison.Ordinal)
            || field.EndsWith("Rate", StringComparison.Ordinal)
            || field.EndsWith("Balance", StringComparison.Ordinal);

    /// <summary>
    /// "Name" also tries ContactName and then AccountName, in that order.
    /// </summary>
    private static IEnumerable<string> FieldCandidates(string field)
    {
        yield return field;
        if (field == "Name")
        {
            yield return "ContactName";
            yield return "AccountName";
        }
    }

    /// <summary>
    /// The label is the first non-blank, visible value among the preferred keys, then the first
    /// non-blank visible value in the row's own order, and otherwise the literal "Record".
    /// </summary>
    private static string BuildRecordSummary(
        IReadOnlyDictionary<string, string> row,
        IReadOnlySet<string> piiColumns,
        bool showPii)
    {
        foreach (var key in new[]
        {
            "Name", "ContactName", "InvoiceNumber", "CreditNoteNumber",
            "ReceiptNumber", "Code", "Description"
        })
        {
            if (!showPii && piiColumns.Contains(key))
            {
                continue;
            }

            if (row.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
        }

        return row
            .Where(pair => showPii || !piiColumns.Contains(pair.Key))
            .Select(pair => pair.Value)
            .FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))
            ?? "Record";
    }

    /// <summary>
    /// Snapshot bookkeeping columns hidden from field discovery and from any-field searches.
    /// </summary>
    private static readonly HashSet<string> MetaFields = new(StringComparer.Ordinal)
    {
        "_snapshot", "_firstSeen", "_changeType", "_versions",
    };

    /// <summary>
    /// Date names that the suffix rules in IsDateField would not all catch.
    /// </summary>
    private static readonly HashSet<string> DateFields = new(StringComparer.Ordinal)
    {
        "Date", "DueDate", "JournalDate", "FullyPaidOnDate", "DeliveryDate",
        "ExpiryDate", "CreatedDateUtc", "UpdatedDateUtc",
        "Schedule_StartDate", "Schedule_NextScheduledDate", "Schedule_EndDate", "Schedule_DueDate",
    };

    private static readonly HashSet<string> AmountFields = new(StringComparer.Ordinal)
    {
        "Total", "Amount", "SubTotal", "TotalTax", "AmountDue", "RemainingCredit",
        "NetAmount", "GrossAmount", "TaxAmount", "CurrencyRate", "UnitAmount",
        "Quantity", "LineAmount", "Discount", "DiscountAmount",
    };

    /// <summary>
    /// Operators that need no comparison value; conditions using them stay active even when their
    /// value is blank.
    /// </summary>
    private static readonly HashSet<string> NoValueOperators = new(StringComparer.Ordinal)
    {
        "Is blank",
        "Is not blank",
    };

    /// <summary>
    /// Tracking fields that DiscoverFields always offers and that EvaluateCondition also searches
    /// for inside JSON array cells.
    /// </summary>
    private static readonly string[] PinnedJsonFields =
    [
        "TrackingOption1Name",
        "TrackingOption2Name",
        "TrackingOption1Id",
        "TrackingOption2Id",
        "TrackingCategoryId",
    ];
}

/// <summary>
/// Operator is compared with exact, case-sensitive strings such as "Contains" or "Is before"; any
/// other spelling never matches.
/// </summary>
public sealed record AdvancedSearchCondition(
    string Field,
    string Operator,
    string Value);

internal sealed record AdvancedConditionEvaluation(
    bool Matched,
    IReadOnlyList<GlobalSearchFieldMatch> Fields)
{
    /// <summary>
    /// Shared non-matching result with no snippets.
    /// </summary>
    public static AdvancedConditionEvaluation Empty { get; } = new(false, []);
}
