/*
 * Builds a trial balance from report tables. Each journal header is filtered by date and its
 * embedded JSON lines are totalled per account code. Rows in the separate JournalLines table are
 * then added too, unless a row matches the key of a line already counted from a header. Account
 * names, types and classes come from the Accounts table. The accounts are sorted by type rank and
 * then by code, optionally filtered by type, and summed into totals with a balanced flag. Each
 * account keeps copies of the line dictionaries that fed it.
 */
using System.Collections.Generic;
using System.Text.Json;
using GardeVo.QuareVik.Core;

namespace GardeVo.QuareVik.App.Services;

public sealed record TrialBalanceResult(
    IReadOnlyList<TrialBalanceAccount> Accounts,
    TrialBalanceTotals Totals)
{
    /// <summary>
    /// Zero accounts and zero sums, counted as balanced; Build returns this when neither journal
    /// table has rows.
    /// </summary>
    public static TrialBalanceResult Empty { get; } = new(
        Array.Empty<TrialBalanceAccount>(),
        new TrialBalanceTotals(0, 0m, 0m, 0m, true));
}

public sealed record TrialBalanceAccount(
            string Code,
            string Name,
            string Type,
            string AccountClass,
            decimal Debit,
            decimal Credit,
            decimal Net,
            int LineCount,
            IReadOnlyList<IReadOnlyDictionary<string, string>> ContributingLines
);

/// <summary>
/// Difference is the absolute gap between Debits and Credits; Balanced is true when that gap is
/// under 0.01.
/// </summary>
public sealed record TrialBalanceTotals(int Accounts, decimal Debits, decimal Credits, decimal Difference, bool Balanced);

public sealed record TransactionMissingLink(
    string Section,
    string Description,
    bool AccountingOnly);

public sealed class TrialBalanceService
{
    /// <summary>
    /// Rank used to order accounts and discovered types; a type not listed here gets 99, so it
    /// sorts after every listed type.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, int> TypeOrder = new Dictionary<string, int>(StringComparer.Ordinal)
    {
        ["BANK"] = 0,
        ["CURRENT"] = 1,
        ["FIXED"] = 2,
        ["INVENTORY"] = 3,
        ["NONCURRENT"] = 4,
        ["CURRLIAB"] = 5,
        ["TERMLIAB"] = 6,
        ["LIABILITY"] = 7,
        ["EQUITY"] = 8,
        ["REVENUE"] = 9,
        ["OTHERINCOME"] = 10,
        ["SALES"] = 11,
        ["DIRECTCOSTS"] = 12,
        ["EXPENSE"] = 13,
        ["OVERHEADS"] = 14,
        ["OTHEREXPENSE"] = 15
    };

    public TrialBalanceResult Build(ReportData reportData)
    {
        // Blank bounds mean no date filtering at all.
        return Build(reportData, "", "");
    }

    public TrialBalanceResult Build(ReportData reportData, string dateFrom, string dateTo)
    {
        // An empty set means every account type is kept.
        return Build(reportData, dateFrom, dateTo, new HashSet<string>(StringComparer.Ordinal));
    }

    public TrialBalanceResult Build(
        ReportData reportData,
        string dateFrom,
        string dateTo,
        IReadOnlySet<string> accountTypeFilter)
    {
        // A missing table is treated as having no rows.
        var journals = reportData.Tables.TryGetValue("Journals", out var journalsTable)
            ? journalsTable.Rows
            : Array.Empty<IReadOnlyDictionary<string, string>>();
        var journalLines = reportData.Tables.TryGetValue("JournalLines", out var journalLinesTable)
            ? journalLinesTable.Rows
            : Array.Empty<IReadOnlyDictionary<string, string>>();

        // Returns Empty even when the Accounts table has rows, so accounts with no journal
        // activity never appear.
        if (journals.Count == 0 && journalLines.Count == 0)
        {
            return TrialBalanceResult.Empty;
        }

        // hasFromDate is tracked separately because DateIsInRange keeps undated rows only when no
        // from-date was given.
        var hasDateRange = !string.IsNullOrWhiteSpace(dateFrom) || !string.IsNullOrWhiteSpace(dateTo);
        var hasFromDate = !string.IsNullOrWhiteSpace(dateFrom);
        // A blank or unparseable bound leaves that side open.
        var fromDate = ParseDate(dateFrom) ?? DateTime.MinValue;
        // The to-date is moved to the last tick of its day, so every row dated that day is
        // included.
        var toDate = ParseDate(dateTo)?.Date.AddDays(1).AddTicks(-1) ?? DateTime.MaxValue;
        var accountMap = BuildAccountMap(reportData);
        var journalDateMap = BuildJournalDateMap(journals);
        var totals = new Dictionary<string, MutableTrialBalanceAccount>(StringComparer.Ordinal);
        var includedLineKeys = new HashSet<string>(StringComparer.Ordinal);

        // First pass: a whole journal is kept or skipped by its header date, and its embedded
        // lines follow that choice.
        foreach (var journal in journals)
        {
            var journalNumber = Value(journal, "JournalNumber");
            var journalDate = Value(journal, "JournalDate");
            if (!DateIsInRange(journalDate, hasDateRange, hasFromDate, fromDate, toDate))
            {
                continue;
            }

            // Blank, malformed or non-array JSON yields no lines, so that journal adds nothing in
            // this pass.
            var embeddedLines = ParseEmbeddedJournalLines(Value(journal, "JournalLines"));
            foreach (var line in embeddedLines)
            {
                var accountCode = Value(line, "AccountCode");
                if (string.IsNullOrWhiteSpace(accountCode))
                {
                    continue;
                }

                // The key is built from raw text, so the same amount written differently (for
                // example "100" and "100.00") gives different keys.
                var lineKey = MakeLineKey(journalNumber, accountCode, Value(line, "NetAmount"), Value(line, "Description"));
                includedLineKeys.Add(lineKey);
                // The stored copy takes the line's own non-blank JournalNumber, otherwise the
                // header's, and always the header's JournalDate.
                AddLine(totals, accountCode, Value(line, "NetAmount"), accountMap, WithValues(line,
                    ("JournalNumber", FirstValue(line, new[] { "JournalNumber" }, journalNumber)),
                    ("JournalDate", journalDate)));
            }
        }

        // Second pass over the flat JournalLines table; rows matching an embedded line's key are
        // skipped so that line counts once.
        foreach (var row in journalLines)
        {
            var accountCode = Value(row, "AccountCode");
            if (string.IsNullOrWhiteSpace(accountCode))
            {
                continue;
            }

            var journalNumber = Value(row, "JournalNumber");
            var lineKey = MakeLineKey(journalNumber, accountCode, Value(row, "NetAmount"), Value(row, "Description"));
            if (includedLineKeys.Contains(lineKey))
            {
                continue;
            }

            // The header's date wins over the row's own JournalDate whenever the journal number
            // appears in the header map.
            var journalDate = journalDateMap.TryGetValue(journalNumber, out var mappedDate)
                ? mappedDate
                : Value(row, "JournalDate");
            if (!DateIsInRange(journalDate, hasDateRange, hasFromDate, fromDate, toDate))
            {
                continue;
            }

            // The stored copy keeps the row's own non-blank JournalDate, even when the filter used
            // the header date.
            AddLine(totals, accountCode, Value(row, "NetAmount"), accountMap, WithValues(row,
                ("JournalDate", FirstValue(row, new[] { "JournalDate" }, journalDate))));
        }

        // Accounts are ordered by type rank, then by code with integer codes compared numerically.
        IReadOnlyList<TrialBalanceAccount> accounts = totals.Values
            .Select(account => account.ToReportAccount())
            .OrderBy(row => TypeOrder.TryGetValue(row.Type, out var order) ? order : 99)
            .ThenBy(row => row.Code, NaturalAccountCodeComparer.Instance)
            .ToList();

        // The type filter runs after sorting and before summing, so the totals cover only the kept
        // types.
        if (accountTypeFilter.Count > 0)
        {
            accounts = accounts.Where(row => accountTypeFilter.Contains(row.Type)).ToList();
        }

        var debitTotal = accounts.Sum(row => row.Debit);
        var creditTotal = accounts.Sum(row => row.Credit);
        // Example: debits 150.00 and credits 149.995 give a difference of 0.005, which counts as
        // balanced.
        var difference = Math.Abs(debitTotal - creditTotal);

        return new TrialBalanceResult(
            accounts,
            new TrialBalanceTotals(accounts.Count, debitTotal, creditTotal, difference, difference < 0.01m));
    }

    /// <summary>
    /// Runs an undated, unfiltered build and returns distinct non-blank types in rank order, with
    /// unlisted types ordinal-sorted after them; codes missing from Accounts have an empty type and
    /// drop out.
    /// </summary>
    public static IReadOnlyList<string> DiscoverAccountTypes(ReportData reportData)
    {
        var service = new TrialBalanceService();
        var result = service.Build(reportData);
        return result.Accounts
            .Select(account => account.Type)
            .Where(type => !string.IsNullOrWhiteSpace(type))
            .Distinct(StringComparer.Ordinal)
            .OrderBy(type => TypeOrder.TryGetValue(type, out var order) ? order : 99)
            .ThenBy(type => type, StringComparer.Ordinal)
            .ToList();
    }

    private sealed record AccountInfo(string Name, string Type, string Class);

    /// <summary>
    /// Per-code accumulator used during Build; Debit and Credit both hold non-negative sums.
    /// </summary>
    private sealed class MutableTrialBalanceAccount
    {
        public MutableTrialBalanceAccount(string code, string name, string type, string accountClass)
        {
            Code = code;
            Name = name;
            Type = type;
            AccountClass = accountClass;
            ContributingLines = new List<IReadOnlyDictionary<string, string>>();
        }

        public string Code { get; }

        public string Name { get; }

        public string Type { get; }

        public string AccountClass { get; }

        public decimal Debit { get; set; }

        public decimal Credit { get; set; }

        public int LineCount { get; set; }

        public List<IReadOnlyDictionary<string, string>> ContributingLines { get; }

        /// <summary>
        /// Net is Debit minus Credit; for example Debit 500 and Credit 200 give Net 300.
        /// </summary>
        public TrialBalanceAccount ToReportAccount()
        {
            return new TrialBalanceAccount(
                Code,
                Name,
                Type,
                AccountClass,
                Debit,
                Credit,
                Debit - Credit,
                LineCount,
                ContributingLines);
        }
    }

    /// <summary>
    /// Compares two codes numerically when both parse as integers and differ, otherwise ordinally.
    /// For example "200" sorts before "1000", whereas plain ordinal order would put "1000" first.
    /// Codes that parse to the same number fall back to ordinal order, so "090" sorts before "90".
    /// </summary>
    private sealed class NaturalAccountCodeComparer : IComparer<string>
    {
        public static NaturalAccountCodeComparer Instance { get; } = new();

        public int Compare(string? x, string? y)
        {
            x ??= "";
            y ??= "";
            var xIsNumber = int.TryParse(x, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var xNumber);
            var yIsNumber = int.TryParse(y, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var yNumber);
            if (xIsNumber && yIsNumber && xNumber != yNumber)
            {
                return xNumber.CompareTo(yNumber);
            }

            return string.Compare(x, y, StringComparison.Ordinal);
        }
    }

    private static void AddLine(
        Dictionary<string, MutableTrialBalanceAccount> totals,
        string accountCode,
        string netAmountText,
        IReadOnlyDictionary<string, AccountInfo> accounts,
        IReadOnlyDictionary<string, string> line)
    {
        // The account is created on first use, with the code as its name and an empty type and
        // class when Accounts has no row for it.
        if (!totals.TryGetValue(accountCode, out var account))
        {
            accounts.TryGetValue(accountCode, out var info);
            account = new MutableTrialBalanceAccount(accountCode, info?.Name ?? accountCode, info?.Type ?? "", info?.Class ?? "");
            totals[accountCode] = account;
        }

        // Unparseable text counts as 0, but the line is still counted and recorded.
        var amount = ParseAmount(netAmountText) ?? 0m;
        // Only positive amounts are debits; a negative amount such as -75 adds 75 to Credit, and
        // zero adds nothing.
        if (amount > 0m)
        {
            account.Debit += amount;
        }
        else
        {
            account.Credit += Math.Abs(amount);
        }

        account.LineCount++;
        account.ContributingLines.Add(line);
    }

    /// <summary>
    /// Rows with a blank code are ignored, a later row with the same code replaces an earlier one,
    /// and a blank Name falls back to the code.
    /// </summary>
    private static Dictionary<string, AccountInfo> BuildAccountMap(ReportData reportData)
    {
        var accounts = new Dictionary<string, AccountInfo>(StringComparer.Ordinal);
        if (!reportData.Tables.TryGetValue("Accounts", out var table))
        {
            return accounts;
        }

        foreach (var row in table.Rows)
        {
            var code = Value(row, "Code");
            if (string.IsNullOrWhiteSpace(code))
            {
                continue;
            }

            accounts[code] = new AccountInfo(
                FirstValue(row, new[] { "Name" }, code),
                Value(row, "Type"),
                Value(row, "Class"));
        }

        return accounts;
    }

    /// <summary>
    /// Keeps the first non-blank date per journal number; a blank date stays only until a later row
    /// supplies one.
    /// </summary>
    private static Dictionary<string, string> BuildJournalDateMap(IReadOnlyList<IReadOnlyDictionary<string, string>> journals)
    {
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var row in journals)
        {
            var journalNumber = Value(row, "JournalNumber");
            if (string.IsNullOrWhiteSpace(journalNumber))
            {
                continue;
            }

            var date = Value(row, "JournalDate");
            if (!map.TryGetValue(journalNumber, out var existing) || string.IsNullOrWhiteSpace(existing))
            {
                map[journalNumber] = date;
            }
        }

        return map;
    }

    /// <summary>
    /// Turns a JSON array of objects into string dictionaries. Elements that are not objects are
    /// skipped, and for a repeated property name the last value wins. Any JSON parse error returns
    /// an empty list rather than throwing.
    /// </summary>
    private static IReadOnlyList<Dictionary<string, string>> ParseEmbeddedJournalLines(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return Array.Empty<Dictionary<string, string>>();
        }

        try
        {
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind != JsonValueKind.Array)
            {
                return Array.Empty<Dictionary<string, string>>();
            }

            var lines = new List<Dictionary<string, string>>();
            foreach (var element in document.RootElement.EnumerateArray())
            {
                if (element.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                var line = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (var property in element.EnumerateObject())
                {
                    line[property.Name] = JsonElementToString(property.Value);
                }

                lines.Add(line);
            }

            return lines;
        }
        catch (JsonException)
        {
            return Array.Empty<Dictionary<string, string>>();
        }
    }

    /// <summary>
    /// Numbers keep their raw text, so "1.50" stays "1.50"; null becomes blank, and objects or
    /// arrays become their raw JSON.
    /// </summary>
    private static string JsonElementToString(JsonElement element)
    {
        return element.ValueKind switch
        {
            JsonValueKind.String => element.GetString() ?? "",
            JsonValueKind.Number => element.GetRawText(),
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            JsonValueKind.Null or JsonValueKind.Undefined => "",
            _ => element.GetRawText()
        };
    }

    private static string MakeLineKey(string journalNumber, string accountCode, string netAmount, string description)
    {
        return $"{journalNumber}|{accountCode}|{netAmount}|{description}";
    }

    /// <summary>
    /// Copies the row, then sets or overwrites each given key.
    /// </summary>
    private static Dictionary<string, string> WithValues(IReadOnlyDictionary<string, string> row, params (string Key, string Value)[] values)
    {
        var result = new Dictionary<string, string>(row, StringComparer.Ordinal);
        foreach (var (key, value) in values)
        {
            result[key] = value;
        }

        return result;
    }

    /// <summary>
    /// Blank text counts as 0, not as a failure. Dollar signs, commas and whitespace are removed
    /// first, so "$1,234.50" parses as 1234.50. Parentheses are not accepted, so "(100)" returns
    /// null.
    /// </summary>
    private static decimal? ParseAmount(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return 0m;
        }

        var clean = new string(value.Where(ch => ch is not '$' and not ',' && !char.IsWhiteSpace(ch)).ToArray());
        return decimal.TryParse(clean, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : null;
    }

    private static string Value(IReadOnlyDictionary<string, string> row, string key)
    {
        return row.TryGetValue(key, out var value) ? value : "";
    }

    /// <summary>
    /// With no range every row is kept; an unparseable date passes only when no from-date was
    /// given.
    /// </summary>
    private static bool DateIsInRange(string value, bool hasDateRange, bool hasFromDate, DateTime fromDate, DateTime toDate)
    {
        if (!hasDateRange)
        {
            return true;
        }

        var date = ParseDate(value);
        if (date is null)
        {
            return !hasFromDate;
        }

        return date.Value >= fromDate && date.Value <= toDate;
    }

    /// <summary>
    /// Everything from the first 'T' is dropped and the time part is discarded, so an ISO timestamp
    /// compares by its date alone.
    /// </summary>
    private static DateTime? ParseDate(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        var clean = value.Split('T')[0];
        return DateTime.TryParse(clean, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeLocal, out var parsed)
            ? parsed.Date
            : null;
    }

    /// <summary>
    /// Returns the value of the first key whose value is non-blank, otherwise the fallback.
    /// </summary>
    private static string FirstValue(IReadOnlyDictionary<string, string> row, IReadOnlyList<string> keys, string fallback = "")
    {
        foreach (var key in keys)
        {
            var value = Value(row, key);
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
        }

        return fallback;
    }
}
