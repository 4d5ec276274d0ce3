using System.Collections.Generic;
using System.Text.Json;

namespace GardeVo.QuareVik.App.Services;

/// <summary>
/// One account's row in the trial balance, with the source lines that produced its totals.
/// </summary>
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
/// Totals across all accounts, with Balanced showing whether debits equal credits.
/// </summary>
public sealed record TrialBalanceTotals(int Accounts, decimal Debits, decimal Credits, decimal Difference, bool Balanced);
