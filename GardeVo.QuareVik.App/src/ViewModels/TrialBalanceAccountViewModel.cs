/*
 * Holds one trial balance account row with its raw debit, credit and net amounts. It also holds
 * the contributing records behind them. All display labels are computed once in the constructor
 * with invariant formatting.
 */
using System.Collections.Generic;
using System.Globalization;

namespace GardeVo.QuareVik.App.ViewModels;

public sealed class TrialBalanceAccountViewModel
{
    public TrialBalanceAccountViewModel(
        string code,
        string name,
        string type,
        string accountClass,
        decimal debit,
        decimal credit,
        decimal net,
        int lineCount,
        IReadOnlyList<IReadOnlyDictionary<string, string>> contributingRecords)
    {
        Code = code;
        Name = name;
        Type = type;
        AccountClass = accountClass;
        Debit = debit;
        Credit = credit;
        Net = net;
        LineCount = lineCount;
        // An amount of 0.005 or less shows blank, which hides zero and negative sides. For
        // example, 0.004 gives "" while 0.01 gives "0.01".
        DebitLabel = debit > 0.005m ? debit.ToString("N2", CultureInfo.InvariantCulture) : "";
        CreditLabel = credit > 0.005m ? credit.ToString("N2", CultureInfo.InvariantCulture) : "";
        // The sign becomes a suffix. A net of -1234.5 shows as "1,234.50 Cr", and a net of zero
        // shows as "0.00 Dr".
        NetLabel = $"{Math.Abs(net).ToString("N2", CultureInfo.InvariantCulture)} {(net < 0m ? "Cr" : "Dr")}";
        LineCountLabel = lineCount.ToString("N0", CultureInfo.InvariantCulture);
        ContributingRecords = contributingRecords;
    }

    public string Code { get; }

    public string Name { get; }

    public string Type { get; }

    public string AccountClass { get; }

    public decimal Debit { get; }

    public decimal Credit { get; }

    public decimal Net { get; }

    public int LineCount { get; }

    public string DebitLabel { get; }

    public string CreditLabel { get; }

    public string NetLabel { get; }

    public string LineCountLabel { get; }

    public IReadOnlyList<IReadOnlyDictionary<string, string>> ContributingRecords { get; }
}
