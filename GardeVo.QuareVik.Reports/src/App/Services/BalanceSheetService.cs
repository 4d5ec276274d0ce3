/*
 * Builds a balance sheet from a trial balance computed for an optional as-at date, placing each
 * account in the asset, liability or equity section by its account class or type code. Accounts
 * that fit none of the three sections are left out of every list and total. Each section is
 * sorted, summed and checked against assets equalling liabilities plus equity within one cent.
 */
using GardeVo.QuareVik.Core;

namespace GardeVo.QuareVik.App.Services;

public sealed class BalanceSheetService
{
    private readonly TrialBalanceService _trialBalanceService = new();

    // The trial balance owns semantic normalization. The balance sheet only
    // groups accounts by statement section and total.
    private static readonly HashSet<string> AssetTypes = new(StringComparer.Ordinal)
    {
        "BANK",
        "CURRENT",
        "FIXED",
        "INVENTORY",
        "NONCURRENT",
        "PREPAYMENT"
    };

    private static readonly HashSet<string> LiabilityTypes = new(StringComparer.Ordinal)
    {
        "CURRLIAB",
        "TERMLIAB",
        "LIABILITY",
        "NONCURRLIAB"
    };

    private static readonly HashSet<string> EquityTypes = new(StringComparer.Ordinal)
    {
        "EQUITY"
    };

    public BalanceSheetResult Build(ReportData reportData)
    {
        return Build(reportData, "");
    }

    public BalanceSheetResult Build(ReportData reportData, string asAtDate)
    {
        // The trial balance supplies each account already aggregated, with Net, LineCount and
        // ContributingLines that are copied unchanged into the rows built below.
        var trialBalance = _trialBalanceService.Build(reportData, "", asAtDate);
        if (trialBalance.Accounts.Count == 0)
        {
            // This early exit happens only when the trial balance has no accounts; if accounts
            // exist but none is classified, the result still has empty sections, zero totals and
            // Balanced true.
            return BalanceSheetResult.Empty;
        }

        var assets = new List<BalanceSheetAccount>();
        var liabilities = new List<BalanceSheetAccount>();
        var equity = new List<BalanceSheetAccount>();

        foreach (var account in trialBalance.Accounts)
        {
            // Uppercasing makes the ordinal set lookups case-insensitive. The class is tested
            // first, then the type, and the first match wins, so class "Asset" with type
            // "CURRLIAB" goes to assets.
            var normalizedType = account.Type.ToUpperInvariant();
            var normalizedClass = account.AccountClass.ToUpperInvariant();

            // TrialBalanceAccount.Net is debit-minus-credit. Liabilities and
            // equity are displayed as the absolute amount of the net.
            if (normalizedClass == "ASSET" || AssetTypes.Contains(normalizedType))
            {
                // Assets keep the signed Net, so a credit-balance asset with Net -50 lowers the
                // asset total by 50.
                assets.Add(ToBalanceSheetAccount(account, account.Net, BalanceSheetCategory.Asset));
                continue;
            }

            if (normalizedClass == "LIABILITY" || LiabilityTypes.Contains(normalizedType))
            {
                // A debit-balance liability with Net 30 still counts as +30 here, because the sign
                // is dropped.
                liabilities.Add(ToBalanceSheetAccount(account, Math.Abs(account.Net), BalanceSheetCategory.Liability));
                continue;
            }

            if (normalizedClass == "EQUITY" || EquityTypes.Contains(normalizedType))
            {
                equity.Add(ToBalanceSheetAccount(account, Math.Abs(account.Net), BalanceSheetCategory.Equity));
            }
        }

        assets = SortByBalance(assets);
        liabilities = SortByBalance(liabilities);
        equity = SortByBalance(equity);

        var assetTotal = assets.Sum(row => row.Balance);
        var liabilityTotal = liabilities.Sum(row => row.Balance);
        var equityTotal = equity.Sum(row => row.Balance);
        var liabilitiesAndEquity = liabilityTotal + equityTotal;
        // Example: assets 1000, liabilities 600 and equity 399.995 give a difference of 0.005,
        // which is flagged as balanced; a difference of exactly 0.01 is not.
        var difference = Math.Abs(assetTotal - liabilitiesAndEquity);

        return new BalanceSheetResult(
            assets,
            liabilities,
            equity,
            new BalanceSheetTotals(
                assets.Count,
                liabilities.Count,
                equity.Count,
                assetTotal,
                liabilityTotal,
                equityTotal,
                liabilitiesAndEquity,
                difference,
                difference < 0.01m));
    }

    private static BalanceSheetAccount ToBalanceSheetAccount(
        TrialBalanceAccount account,
        decimal balance,
        BalanceSheetCategory category)
    {
        // Balance is the section's display amount, signed or absolute, while RawTotal always keeps
        // the original debit-minus-credit Net.
        return new BalanceSheetAccount(
            account.Code,
            account.Name,
            account.Type,
            account.AccountClass,
            category,
            balance,
            account.Net,
            account.LineCount,
            account.ContributingLines);
    }

    private static List<BalanceSheetAccount> SortByBalance(IEnumerable<BalanceSheetAccount> accounts)
    {
        // Largest balance comes first; ties are ordered by ordinal name comparison, so "Cash"
        // sorts before "bank" because uppercase letters come first.
        return accounts
            .OrderByDescending(row => row.Balance)
            .ThenBy(row => row.Name, StringComparer.Ordinal)
            .ToList();
    }
}

/// <summary>Organized balance sheet accounts and statement-level reconciliation totals.</summary>
public sealed record BalanceSheetResult(
    IReadOnlyList<BalanceSheetAccount> Assets,
    IReadOnlyList<BalanceSheetAccount> Liabilities,
    IReadOnlyList<BalanceSheetAccount> Equity,
    BalanceSheetTotals Totals)
{
    /// <summary>
    /// Shared result for an empty trial balance: no rows, all totals zero, and Balanced set to
    /// true.
    /// </summary>
    public static BalanceSheetResult Empty { get; } = new(
        Array.Empty<BalanceSheetAccount>(),
        Array.Empty<BalanceSheetAccount>(),
        Array.Empty<BalanceSheetAccount>(),
        new BalanceSheetTotals(0, 0, 0, 0m, 0m, 0m, 0m, 0m, true));
}

/// <summary>A balance sheet presentation row derived from trial-balance semantics.</summary>
public sealed record BalanceSheetAccount(
    string Code,
    string Name,
    string Type,
    string AccountClass,
    BalanceSheetCategory Category,
    decimal Balance,
    decimal RawTotal,
    int LineCount,
    IReadOnlyList<IReadOnlyDictionary<string, string>> ContributingLines);

/// <summary>Statement totals and the fundamental accounting equation check.</summary>
public sealed record BalanceSheetTotals(
    int AssetAccounts,
    int LiabilityAccounts,
    int EquityAccounts,
    decimal Assets,
    decimal Liabilities,
    decimal Equity,
    decimal LiabilitiesAndEquity,
    decimal Difference,
    bool Balanced);
