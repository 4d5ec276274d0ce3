/*
 * Turns the rows of the "BankTransactions" table into received, spent and net totals for each bank
 * account. Build first drops rows outside an optional date range and groups the rest by account id
 * into mutable accumulators. Each row's amount goes to received or spent based on its type or its
 * sign. The accumulators then become immutable records sorted by name, which an optional
 * name-or-code search can narrow. The grand totals cover only the accounts that remain after that
 * search.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using GardeVo.QuareVik.Core;
using System.Linq;

namespace GardeVo.QuareVik.App.Services;

public sealed class BankSummaryService
{
    /// <summary>
    /// Type matching ignores case. Rows of these types count as received whatever the sign of their
    /// amount, because Math.Abs is applied.
    /// </summary>
    private static readonly HashSet<string> ReceiveTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        "RECEIVE",
        "RECEIVE-OVERPAYMENT",
        "RECEIVE-PREPAYMENT"
    };

    private static readonly HashSet<string> SpendTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        "SPEND",
        "SPEND-OVERPAYMENT",
        "SPEND-PREPAYMENT"
    };

    public BankSummaryResult Build(ReportData reportData)
    {
        // Empty strings turn off both the date filter and the search filter.
        return Build(reportData, "", "", "");
    }

    public BankSummaryResult Build(ReportData reportData, string dateFrom, string dateTo, string searchFilter)
    {
        // A report without this table yields the shared Empty result.
        switch (reportData.Tables.TryGetValue("BankTransactions", out TableData? table))
        {
            case false:
                return BankSummaryResult.Empty;
        }

        // Rows need a parsable Date only when at least one bound is given; otherwise undated rows
        // are kept.
        bool hasDateFilter = !string.IsNullOrWhiteSpace(dateFrom) || !string.IsNullOrWhiteSpace(dateTo);
        DateTime start = ParseDate(dateFrom) ?? DateTime.MinValue;
        // The upper bound moves to the last tick of its day, so the To day is included. A bound
        // that does not parse leaves that side open.
        DateTime end = ParseDate(dateTo)?.Date.AddDays(1).AddTicks(-1) ?? DateTime.MaxValue;
        Dictionary<string, MutableBankAccountSummary> accounts = new(StringComparer.Ordinal);

        foreach (IReadOnlyDictionary<string, string> row in table.Rows)
        {
            if (hasDateFilter)
            {
                DateTime? transactionDate = ParseDate(Value(row, "Date"));
                if (transactionDate is null || transactionDate.Value < start || transactionDate.Value > end)
                    continue;
            }

            string accountName = FirstValue(row, ["BankAccountName", "BankAccount"]);
            if (string.IsNullOrWhiteSpace(accountName))
                accountName = "Unknown Bank Account";

            string accountCode = Value(row, "BankAccountCode");
            string accountId = FirstValue(row, ["BankAccountId", "BankAccountID"]);
            // Without an id, the name becomes the key, so rows lacking both id and name merge into
            // one "Unknown Bank Account" entry.
            if (string.IsNullOrWhiteSpace(accountId))
                accountId = accountName;

            // The first row seen for an id fixes that account's name and code.
            if (!accounts.TryGetValue(accountId, out MutableBankAccountSummary? account))
            {
                account = new MutableBankAccountSummary(accountName, accountCode, accountId);
                accounts[accountId] = account;
            }

            // A blank Total falls back to SubTotal. An amount that does not parse counts as 0, but
            // the row still adds to TransactionCount.
            decimal amount = ParseAmount(FirstValue(row, ["Total", "SubTotal"])) ?? 0m;
            string type = Value(row, "Type");

            // For example, a "SPEND" row of -50 adds 50 to Spent. A row with no type and +20 adds
            // 20 to Received, and one of -5 adds 5 to Spent.
            if (ReceiveTypes.Contains(type))
                account.Received += Math.Abs(amount);
            else if (SpendTypes.Contains(type))
                account.Spent += Math.Abs(amount);
            else if (amount >= 0)
                account.Received += amount;
            else
                account.Spent += Math.Abs(amount);

            account.TransactionCount++;
            account.ContributingRecords.Add(row);
        }

        // Ordinal ordering puts uppercase names before lowercase ones.
        List<BankSummaryAccount> orderedAccounts = accounts.Values.Select(account => account.ToReportAccount()).OrderBy(account => account.AccountName, StringComparer.Ordinal).ToList();
        // The search runs after aggregation, so it hides whole accounts and never single rows.
        string query = searchFilter.Trim();
        if (query.Length > 0)
            orderedAccounts = orderedAccounts.Where(row => row.AccountName.Contains(query, StringComparison.OrdinalIgnoreCase) || row.AccountCode.Contains(query, StringComparison.OrdinalIgnoreCase)).ToList();

        // Totals are summed from the filtered list, not from every account built.
        BankSummaryTotals totals = new(orderedAccounts.Count, orderedAccounts.Sum(row => row.TransactionCount), orderedAccounts.Sum(row => row.Received), orderedAccounts.Sum(row => row.Spent), orderedAccounts.Sum(row => row.Net));
        return new BankSummaryResult(orderedAccounts, totals);
    }

    private static decimal? ParseAmount(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return 0m;

        // The parser strips '$', ',' and whitespace first, so "$1,234.50" parses as 1234.50. A
        // text it still cannot parse gives null.
        return decimal.TryParse(new string(value.Where(ch => ch is not '$' and not ',' && !char.IsWhiteSpace(ch)).ToArray()), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal parsed) ? parsed : null;
    }

    private static string Value(IReadOnlyDictionary<string, string> row, string key)
    {
        return row.TryGetValue(key, out string? value) ? value : "";
    }

    private static DateTime? ParseDate(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        // Only the text before the first 'T' is parsed, so ISO timestamps reduce to their date.
        // The result is cut to midnight.
        return DateTime.TryParse(value.Split('T')[0], CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out DateTime parsed) ? parsed.Date : null;
    }

    /// <summary>
    /// Returns the first non-blank value in key order, or "" if all are blank or absent.
    /// </summary>
    private static string FirstValue(IReadOnlyDictionary<string, string> row, IReadOnlyList<string> keys)
    {
        foreach (string key in keys)
        {
            string value = Value(row, key);
            if (!string.IsNullOrWhiteSpace(value))
                return value;
        }

        return "";
    }

    /// <summary>
    /// Holds one account's running totals and the source rows that fed them.
    /// </summary>
    private sealed class MutableBankAccountSummary
    {
        public MutableBankAccountSummary(string accountName, string accountCode, string accountId)
        {
            AccountName = accountName;
            AccountCode = accountCode;
            AccountId = accountId;
            ContributingRecords = new List<IReadOnlyDictionary<string, string>>();
        }

        public string AccountName { get; }

        public string AccountCode { get; }

        public string AccountId { get; }

        public decimal Received { get; set; }

        public decimal Spent { get; set; }

        public int TransactionCount { get; set; }

        public List<IReadOnlyDictionary<string, string>> ContributingRecords { get; }

        /// <summary>
        /// Net is derived here as Received minus Spent.
        /// </summary>
        public BankSummaryAccount ToReportAccount() => new(
            AccountName,
            AccountCode,
            AccountId,
            Received,
            Spent,
            Received - Spent,
            TransactionCount,
            ContributingRecords);
    }
}

public sealed record BankSummaryResult(
    IReadOnlyList<BankSummaryAccount> Accounts,
    BankSummaryTotals Totals)
{
    /// <summary>
    /// Returned when the transactions table is absent.
    /// </summary>
    public static BankSummaryResult Empty { get; } = new(
        Array.Empty<BankSummaryAccount>(),
        new BankSummaryTotals(0, 0, 0m, 0m, 0m));
}

public sealed record BankSummaryAccount(
    string AccountName,
    string AccountCode,
    string AccountId,
    decimal Received,
    decimal Spent,
    decimal Net,
    int TransactionCount,
    IReadOnlyList<IReadOnlyDictionary<string, string>> ContributingRecords);

public sealed record BankSummaryTotals(
    int Accounts,
    int Transactions,
    decimal Received,
    decimal Spent,
    decimal Net);
