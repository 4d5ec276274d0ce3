using GardeVo.QuareVik.Core;
using static GardeVo.QuareVik.App.Services.ReportRows;

namespace GardeVo.QuareVik.App.Services;

/// <summary>
/// TotalFlags counts every flag; Flags and the three count maps cover the flags passing the
/// filters.
/// </summary>
public sealed record BackDatedAdjustmentReport(
    IReadOnlyList<BackDatedFlag> Flags,
    int TotalFlags,
    IReadOnlyDictionary<string, int> CountsByRiskBand,
    IReadOnlyDictionary<string, int> CountsByReason,
    IReadOnlyDictionary<string, int> CountsBySection);

/// <summary>
/// Finds posted transactions changed after their accounting period closed, or whose date a later
/// snapshot moved back. A period closes at the end of the month after the transaction's month, so
/// a record dated 2024-03-10 closes on 2024-04-30.
/// </summary>
public sealed class BackDatedAdjustmentService
{
    private static readonly IReadOnlyList<string> Sections = ["Invoices", "CreditNotes", "BankTransactions", "ManualJournals", "Payments"];

    /// <summary>
    /// Empty sets and search text mean no filter on that axis. Flags come highest risk first, then
    /// largest gap.
    /// </summary>
    public BackDatedAdjustmentReport Build(
        ReportData reportData,
        string searchText,
        IReadOnlySet<string> selectedRiskBands,
        IReadOnlySet<string> selectedReasons,
        IReadOnlySet<string> selectedSections,
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, IReadOnlyList<RecordVersion>>>? timeline = null)
    {
        var contacts = ContactNames(reportData);
        var all = Sections
            .SelectMany(section => Rows(reportData, section).Select(item => Detect(section, item.Row, item.Index, contacts, timeline)))
            .OfType<BackDatedFlag>()
            .ToList();

        var query = searchText.Trim();
        var flags = all
            .Where(flag => (selectedRiskBands.Count == 0 || selectedRiskBands.Contains(flag.RiskBand)) &&
                           (selectedReasons.Count == 0 || selectedReasons.Contains(flag.Reason)) &&
                           (selectedSections.Count == 0 || selectedSections.Contains(flag.Section)) &&
                           (query.Length == 0 ||
                            Contains(flag.Identifier, query) || Contains(flag.ContactName, query) || Contains(flag.Section, query) ||
                            Contains(flag.Status, query) || Contains(flag.ReasonLabel, query) || Contains(flag.Detail, query)))
            .OrderByDescending(flag => flag.RiskScore)
            .ThenByDescending(flag => flag.GapDays)
            .ToList();

        return new BackDatedAdjustmentReport(flags, all.Count, Count(flags, flag => flag.RiskBand), Count(flags, flag => flag.Reason), Count(flags, flag => flag.Section));
    }

    /// <summary>
    /// Drafts and deleted records were never posted and are skipped, as is any record whose date or
    /// UpdatedDateUTC does not parse.
    /// </summary>
    private static BackDatedFlag? Detect(
        string section,
        IReadOnlyDictionary<string, string> row,
        int rowIndex,
        IReadOnlyDictionary<string, string> contacts,
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, IReadOnlyList<RecordVersion>>>? timeline)
    {
        var status = Value(row, "Status");
        var transaction = ParseDate(Value(row, "Date"));
        var updated = ParseDate(Value(row, "UpdatedDateUTC", "UpdatedDateUtc"));
        if (status.ToUpperInvariant() is "DRAFT" or "DELETED" || transaction is null || updated is null)
        {
            return null;
        }

        var recordId = RecordId(row);
        var versions = Versions(timeline, section, recordId);
        var pairs = versions.Zip(versions.Skip(1)).ToList();
        // The last snapshot step that moved the date earlier.
        var movedBack = pairs.LastOrDefault(pair => ParseDate(Value(pair.Second.Data, "Date")) < ParseDate(Value(pair.First.Data, "Date")));
        var close = new DateTime(transaction.Value.Year, transaction.Value.Month, 1).AddMonths(2).AddDays(-1);
        var afterClose = updated > close;
        if (!afterClose && movedBack.First is null)
        {
            return null;
        }

        var gap = (updated.Value - transaction.Value).Days;
        var amount = ParseDecimal(Value(row, "Total", "Amount"));
        var (reason, reasonLabel, baseScore, detail) = movedBack.First is null
            ? ("updated-after-close", "Updated after period close", 30,
                $"Updated {Day(updated.Value)}, {gap:N0} days after its {Day(transaction.Value)} date and after its period closed on {Day(close)}.")
            : ("date-moved-back", "Date moved back", 60,
                $"Date moved back from {Value(movedBack.First.Data, "Date")} to {Value(movedBack.Second.Data, "Date")}" +
                (afterClose ? $" after its period closed on {Day(close)}." : "."));
        // A tenth of the gap in days adds up to 30 points, and 10,000 or more either way adds 10.
        var score = Math.Min(100, baseScore + Math.Min(30, Math.Max(gap, 0) / 10) + (Math.Abs(amount) >= 10_000m ? 10 : 0));
        var (first, second) = movedBack.First is null ? pairs.LastOrDefault() : movedBack;

        return new BackDatedFlag(
            section,
            rowIndex,
            recordId,
            FirstNonEmpty(Value(row, "InvoiceNumber", "CreditNoteNumber", "Reference", "Narration"), ShortId(recordId)),
            ContactName(row, contacts),
            amount,
            status,
            Day(transaction.Value),
            Day(updated.Value),
            gap,
            afterClose ? "Period closed" : "Within period",
            afterClose ? Day(close) : null,
            afterClose ? "period-close" : null,
            reason,
            reasonLabel,
            score,
            score >= 80 ? "critical" : score >= 60 ? "high" : score >= 40 ? "medium" : "low",
            detail,
            first is null ? [] : Diff(first, second));
    }

    /// <summary>
    /// The fields a snapshot step changed (every field when it lists none), skipping "_" metadata.
    /// </summary>
    private static IReadOnlyList<BackDatedFieldDiff> Diff(RecordVersion before, RecordVersion after)
    {
        return (after.ChangedFields.Count > 0 ? after.ChangedFields : before.Data.Keys.Union(after.Data.Keys))
            .Where(field => !field.StartsWith('_'))
            .Select(field => new BackDatedFieldDiff(field, before.Data.GetValueOrDefault(field, ""), after.Data.GetValueOrDefault(field, "")))
            .Where(diff => diff.Before != diff.After)
            .ToList();
    }

    private static IReadOnlyDictionary<string, int> Count(IEnumerable<BackDatedFlag> flags, Func<BackDatedFlag, string> key)
    {
        return flags.GroupBy(key, StringComparer.Ordinal).ToDictionary(group => group.Key, group => group.Count(), StringComparer.Ordinal);
    }
}
