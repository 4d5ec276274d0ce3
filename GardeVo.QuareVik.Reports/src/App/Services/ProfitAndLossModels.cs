using System;
using System.Collections.Generic;

namespace GardeVo.QuareVik.App.Services;

/// <summary>
/// Result of a Profit and Loss calculation.
/// </summary>
/// <param name="RevenueAccounts">Revenue accounts in deterministic account order.</param>
/// <param name="ExpenseAccounts">Expense accounts in deterministic account order.</param>
/// <param name="Totals">Totals and source metadata.</param>
/// <param name="SourceTypes">Normalized source transaction types that were included.</param>
public sealed record ProfitAndLossResult(
    IReadOnlyList<ProfitAndLossAccount> RevenueAccounts,
    IReadOnlyList<ProfitAndLossAccount> ExpenseAccounts,
    ProfitAndLossTotals Totals,
    IReadOnlyList<string> SourceTypes)
{
    /// <summary>
    /// Gets a stable empty Profit and Loss result.
    /// </summary>
    public static ProfitAndLossResult Empty { get; } = new(
        Array.Empty<ProfitAndLossAccount>(),
        Array.Empty<ProfitAndLossAccount>(),
        new ProfitAndLossTotals(0, 0, 0m, 0m, 0m),
        Array.Empty<string>());
}

/// <summary>
/// A single Profit and Loss account and its calculated amount.
/// </summary>
/// <param name="Code">The account code.</param>
/// <param name="Name">The account name.</param>
/// <param name="Type">The source account type.</param>
/// <param name="AccountClass">The source account class.</param>
/// <param name="Category">The Profit and Loss presentation category (Revenue or Expense).</param>
/// <param name="Amount">The calculated amount for the account in the reporting period.</param>
/// <param name="LineCount">The number of source ledger lines that contributed to the account.</param>
/// <param name="ContributingLines">Row snapshots that contributed to this account.</param>
public sealed record ProfitAndLossAccount(
    string Code,
    string Name,
    string Type,
    string AccountClass,
    ProfitAndLossCategory Category,
    decimal Amount,
    int LineCount,
    IReadOnlyList<IReadOnlyDictionary<string, string>> ContributingLines);

/// <summary>
/// Profit and Loss totals and source metadata.
/// </summary>
/// <param name="RevenueAccounts">The number of revenue accounts.</param>
/// <param name="ExpenseAccounts">The number of expense accounts.</param>
/// <param name="Revenue">The total calculated revenue.</param>
/// <param name="Expenses">The total calculated expenses.</param>
/// <param name="NetProfit">The net profit (Revenue minus Expenses).</param>
public sealed record ProfitAndLossTotals(
    int RevenueAccounts,
    int ExpenseAccounts,
    decimal Revenue,
    decimal Expenses,
    decimal NetProfit);

/// <summary>
/// A single calendar month bucket within a multi-month P&amp;L report.
/// </summary>
/// <param name="Label">Human-readable month label (e.g. <c>January 2026</c>).</param>
/// <param name="From">Start of the period in <c>yyyy-MM-dd</c>.</param>
/// <param name="To">End of the period in <c>yyyy-MM-dd</c>.</param>
public sealed record ProfitAndLossMonthBucket(
    string Label,
    string From,
    string To);

/// <summary>
/// Aggregated totals for one calendar month within a multi-month P&amp;L report.
/// </summary>
/// <param name="Label">Human-readable month label (e.g. <c>January 2026</c>).</param>
/// <param name="From">Start of the period in <c>yyyy-MM-dd</c>.</param>
/// <param name="To">End of the period in <c>yyyy-MM-dd</c>.</param>
/// <param name="Revenue">Total posted revenue for this calendar month.</param>
/// <param name="Expenses">Total posted expenses for this calendar month.</param>
/// <param name="NetProfit">Net profit for this calendar month (Revenue minus Expenses).</param>
public sealed record ProfitAndLossMonthlyResult(
    string Label,
    string From,
    string To,
    decimal Revenue,
    decimal Expenses,
    decimal NetProfit);
