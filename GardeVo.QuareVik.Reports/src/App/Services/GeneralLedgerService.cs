using System.Globalization;
using GardeVo.QuareVik.Core;
using static GardeVo.QuareVik.App.Services.ReportRows;

namespace GardeVo.QuareVik.App.Services;

/// <summary>
/// Builds one ledger per account from the journal lines embedded in Journals (a JSON array in the
/// JournalLines cell) and from the JournalLines table.
/// </summary>
public sealed class GeneralLedgerService
{
    /// <summary>
    /// Empty dates, search text and type set mean no filter on that axis. Totals and TypeCounts are
    /// computed from the returned accounts, so they always agree with them.
    /// </summary>
    public GeneralLedgerReport Build(
        ReportData reportData,
        string dateFrom,
        string dateTo,
        string searchText,
        IReadOnlySet<string> selectedTypes)
    {
        var accountInfo = ReadAccounts(reportData);
        var from = ParseDate(dateFrom);
        var to = ParseDate(dateTo);
        var query = searchText.Trim();

        var accounts = ReadLines(reportData)
            .Where(line => InRange(line.Entry.JournalDate, from, to))
            .GroupBy(line => line.AccountCode, StringComparer.Ordinal)
            .Select(group =>
            {
                // An account missing from the chart keeps the name its lines carry, else its code,
                // and has a blank type and class.
                var info = accountInfo.GetValueOrDefault(group.Key)
                    ?? new AccountInfo(FirstNonEmpty([.. group.Select(line => line.AccountName), group.Key]), "", "");
                var entries = group
                    .Select(line => line.Entry)
                    .Where(entry => query.Length == 0 ||
                                    Contains(group.Key, query) || Contains(info.Name, query) ||
                                    Contains(entry.JournalNumber, query) || Contains(entry.Reference, query) ||
                                    Contains(entry.Description, query) || Contains(entry.SourceType, query))
                    // Dates are ordered as text, which is chronological for ISO dates.
                    .OrderBy(entry => entry.JournalDate, StringComparer.Ordinal)
                    .ThenBy(entry => entry.JournalNumber, CodeComparer.Instance)
                    .ToList();
                var debits = entries.Sum(entry => entry.Debit);
                var credits = entries.Sum(entry => entry.Credit);
                return new GeneralLedgerAccount(group.Key, info.Name, info.Type, info.Class, entries, debits, credits, debits - credits);
            })
            .Where(account => account.Entries.Count > 0 && (selectedTypes.Count == 0 || selectedTypes.Contains(account.Type)))
            .OrderBy(account => account.Code, CodeComparer.Instance)
            .ToList();

        return new GeneralLedgerReport(
            accounts,
            new GeneralLedgerTotals(
                accounts.Count,
                accounts.Sum(account => account.TotalDebits),
                accounts.Sum(account => account.TotalCredits),
                accounts.Sum(account => account.Entries.Count)),
            accounts
                .Where(account => account.Type.Length > 0)
                .GroupBy(account => account.Type, StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.Count(), StringComparer.Ordinal));
    }

    /// <summary>
    /// The account types that have journal lines, in the trial balance's type order; both reports
    /// read the same lines and chart of accounts.
    /// </summary>
    public static IReadOnlyList<string> DiscoverAccountTypes(ReportData reportData)
    {
        return TrialBalanceService.DiscoverAccountTypes(reportData);
    }

    /// <summary>
    /// Every journal line with an account code. Embedded lines come first; a JournalLines row with
    /// the same journal number, account, amount text and description as an embedded line is the
    /// same line and is skipped. A table line takes its date, source type and reference from its
    /// journal when the journal number is known.
    /// </summary>
    internal static IEnumerable<(string AccountCode, string AccountName, GeneralLedgerEntry Entry)> ReadLines(ReportData reportData)
    {
        var journals = new Dictionary<string, IReadOnlyDictionary<string, string>>(StringComparer.Ordinal);
        var embeddedKeys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (journal, index) in Rows(reportData, "Journals"))
        {
            var number = Value(journal, "JournalNumber");
            if (number.Length > 0)
            {
                journals.TryAdd(number, journal);
            }

            foreach (var line in ParseObjects(Value(journal, "JournalLines")))
            {
                if (Value(line, "AccountCode").Length > 0)
                {
                    embeddedKeys.Add(LineKey(number, line));
                    yield return ToEntry(line, journal, number, "Journals", index);
                }
            }
        }

        foreach (var (line, index) in Rows(reportData, "JournalLines"))
        {
            var number = Value(line, "JournalNumber");
            if (Value(line, "AccountCode").Length > 0 && !embeddedKeys.Contains(LineKey(number, line)))
            {
                yield return ToEntry(line, journals.GetValueOrDefault(number), number, "JournalLines", index);
            }
        }
    }

    private static (string AccountCode, string AccountName, GeneralLedgerEntry Entry) ToEntry(
        IReadOnlyDictionary<string, string> line,
        IReadOnlyDictionary<string, string>? journal,
        string journalNumber,
        string section,
        int rowIndex)
    {
        string Header(string field) => journal is null ? "" : Value(journal, field);

        // A positive net amount is a debit and a negative one a credit; text that does not parse
        // counts as zero, so the line is listed with no amount.
        var net = ParseDecimal(Value(line, "NetAmount"));
        return (Value(line, "AccountCode"), Value(line, "AccountName"), new GeneralLedgerEntry(
            journalNumber,
            FirstNonEmpty(Header("JournalDate"), Value(line, "JournalDate")),
            FirstNonEmpty(Value(line, "SourceType"), Header("SourceType")),
            FirstNonEmpty(Value(line, "Reference"), Header("Reference")),
            FirstNonEmpty(Value(line, "Description"), Header("Narration")),
            Math.Max(net, 0m),
            Math.Max(-net, 0m),
            net,
            ParseDecimal(Value(line, "TaxAmount")),
            Value(line, "TaxType"),
            section,
            rowIndex));
    }

    /// <summary>
    /// A blank or unreadable line date is kept only when there is no lower bound; the upper bound
    /// includes its whole day.
    /// </summary>
    internal static bool InRange(string journalDate, DateTime? from, DateTime? to)
    {
        if (from is null && to is null)
        {
            return true;
        }

        var date = ParseDate(journalDate);
        return date is null
            ? from is null
            : date >= (from ?? DateTime.MinValue) && date <= (to ?? DateTime.MaxValue);
    }

    private static string LineKey(string journalNumber, IReadOnlyDictionary<string, string> line)
    {
        return $"{journalNumber}|{Value(line, "AccountCode")}|{Value(line, "NetAmount")}|{Value(line, "Description")}";
    }

    internal static Dictionary<string, AccountInfo> ReadAccounts(ReportData reportData)
    {
        var accounts = new Dictionary<string, AccountInfo>(StringComparer.Ordinal);
        foreach (var (row, _) in Rows(reportData, "Accounts"))
        {
            var code = Value(row, "Code");
            if (code.Length > 0)
            {
                accounts[code] = new AccountInfo(FirstNonEmpty(Value(row, "Name"), code), Value(row, "Type"), Value(row, "Class"));
            }
        }

        return accounts;
    }

    internal sealed record AccountInfo(string Name, string Type, string Class);

    /// <summary>
    /// Two whole numbers compare by value, so "9" precedes "10"; anything else compares as text.
    /// </summary>
    internal sealed class CodeComparer : IComparer<string>
    {
        public static CodeComparer Instance { get; } = new();

        public int Compare(string? x, string? y)
        {
            return long.TryParse(x, NumberStyles.None, CultureInfo.InvariantCulture, out var left) &&
                   long.TryParse(y, NumberStyles.None, CultureInfo.InvariantCulture, out var right) && left != right
                ? left.CompareTo(right)
                : string.CompareOrdinal(x, y);
        }
    }
}
