using System.Globalization;
using GardeVo.QuareVik.Core;
using static GardeVo.QuareVik.App.Services.ReportRows;

namespace GardeVo.QuareVik.App.Services;

/// <summary>
/// Flags general-ledger journal lines that break an integrity rule, reading the same lines as the
/// general ledger.
/// </summary>
public sealed class GlExceptionService
{
    /// <summary>
    /// A blank or unreadable threshold falls back to this amount.
    /// </summary>
    private const decimal DefaultLargeAmountThreshold = 10_000m;

    /// <summary>
    /// The order here is the order of the type filter; each type's severity is in Severities.
    /// </summary>
    public static readonly IReadOnlyList<GlExceptionTypeInfo> TypeInfos =
    [
        new("unbalanced-journal", "Unbalanced Journal"),
        new("unknown-account", "Unknown Account"),
        new("large-amount", "Large Amount"),
        new("invalid-date", "Missing or Invalid Date"),
        new("weekend-posting", "Weekend Posting"),
        new("round-amount", "Round Amount"),
    ];

    private static readonly IReadOnlyDictionary<string, string> Severities = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["unbalanced-journal"] = "high",
        ["unknown-account"] = "high",
        ["large-amount"] = "medium",
        ["invalid-date"] = "medium",
        ["weekend-posting"] = "info",
        ["round-amount"] = "info",
    };

    private static readonly string[] SeverityOrder = ["high", "medium", "info"];

    /// <summary>
    /// Empty dates, search text and type set mean no filter on that axis. sortField is "date",
    /// "journal", "account" or "amount" (by size, whatever the side); anything else sorts by
    /// severity, highest first when ascending. Ties keep the ledger's line order.
    /// </summary>
    public GlExceptionReport Build(
        ReportData reportData,
        string dateFrom,
        string dateTo,
        string searchText,
        string largeAmountThreshold,
        IReadOnlySet<string> selectedTypes,
        string sortField,
        bool sortDescending)
    {
        var detected = Detect(reportData, ParseThreshold(largeAmountThreshold));
        var from = ParseDate(dateFrom);
        var to = ParseDate(dateTo);
        var dated = detected.Where(row => GeneralLedgerService.InRange(row.JournalDate, from, to)).ToList();
        var counts = TypeInfos.ToDictionary(
            info => info.Type,
            info => dated.Count(row => row.ExceptionTypes.Contains(info.Type)),
            StringComparer.Ordinal);

        var query = searchText.Trim();
        var filtered = dated.Where(row =>
            (selectedTypes.Count == 0 || row.ExceptionTypes.Any(selectedTypes.Contains)) &&
            (query.Length == 0 ||
             Contains(row.JournalNumber, query) || Contains(row.AccountCode, query) || Contains(row.AccountName, query) ||
             Contains(row.Description, query) || Contains(row.Reference, query) || Contains(row.SourceType, query) ||
             row.ExceptionTypes.Any(type => Contains(TypeInfos.First(info => info.Type == type).Label, query))));
        var rows = (sortField switch
        {
            "date" => Sort(filtered, row => row.JournalDate, StringComparer.Ordinal, sortDescending),
            "journal" => Sort(filtered, row => row.JournalNumber, GeneralLedgerService.CodeComparer.Instance, sortDescending),
            "account" => Sort(filtered, row => row.AccountCode, GeneralLedgerService.CodeComparer.Instance, sortDescending),
            "amount" => Sort(filtered, row => Math.Abs(row.Amount), Comparer<decimal>.Default, sortDescending),
            _ => Sort(filtered, row => Array.IndexOf(SeverityOrder, row.Severity), Comparer<int>.Default, sortDescending),
        }).ToList();

        return new GlExceptionReport(
            rows,
            detected.Count,
            rows.Count(row => row.Severity == "high"),
            rows.Count(row => row.Severity == "medium"),
            rows.Count(row => row.Severity == "info"),
            counts);
    }

    private static List<GlExceptionRow> Detect(ReportData reportData, decimal threshold)
    {
        var accounts = GeneralLedgerService.ReadAccounts(reportData);
        var lines = GeneralLedgerService.ReadLines(reportData).ToList();
        // A journal is unbalanced when its lines do not net to zero within a cent; lines with no
        // journal number cannot be grouped and are never called unbalanced.
        var unbalanced = lines
            .Where(line => line.Entry.JournalNumber.Length > 0)
            .GroupBy(line => line.Entry.JournalNumber, StringComparer.Ordinal)
            .Where(group => Math.Abs(group.Sum(line => line.Entry.NetAmount)) >= 0.01m)
            .Select(group => group.Key)
            .ToHashSet(StringComparer.Ordinal);

        var rows = new List<GlExceptionRow>();
        foreach (var (code, lineAccountName, entry) in lines)
        {
            var amount = entry.NetAmount;
            var date = ParseDate(entry.JournalDate);
            var types = new List<string>();
            if (unbalanced.Contains(entry.JournalNumber)) types.Add("unbalanced-journal");
            // Without a chart of accounts no code can be called unknown.
            if (accounts.Count > 0 && !accounts.ContainsKey(code)) types.Add("unknown-account");
            if (Math.Abs(amount) >= threshold) types.Add("large-amount");
            if (date is null) types.Add("invalid-date");
            if (date?.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday) types.Add("weekend-posting");
            // Whole thousands only, so 2,000.00 is round and 2,500.00 is not.
            if (amount != 0m && amount % 1000m == 0m) types.Add("round-amount");
            if (types.Count == 0)
            {
                continue;
            }

            rows.Add(new GlExceptionRow(
                entry.JournalNumber,
                entry.JournalDate,
                code,
                accounts.TryGetValue(code, out var account) ? account.Name : lineAccountName,
                entry.Description,
                entry.Reference,
                entry.SourceType,
                amount,
                types,
                SeverityOrder.First(severity => types.Any(type => Severities[type] == severity)),
                entry.SourceSection,
                entry.RowIndex));
        }

        return rows;
    }

    /// <summary>
    /// Reads "25,000" or "25000.50"; blank, unreadable or non-positive text gives the default.
    /// </summary>
    private static decimal ParseThreshold(string value)
    {
        return decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var threshold) && threshold > 0m
            ? threshold
            : DefaultLargeAmountThreshold;
    }

    private static IEnumerable<GlExceptionRow> Sort<TKey>(
        IEnumerable<GlExceptionRow> rows,
        Func<GlExceptionRow, TKey> key,
        IComparer<TKey> comparer,
        bool descending)
    {
        return descending ? rows.OrderByDescending(key, comparer) : rows.OrderBy(key, comparer);
    }
}
