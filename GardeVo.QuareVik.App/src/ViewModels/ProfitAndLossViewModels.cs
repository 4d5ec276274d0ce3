/*
 * Two display rows for profit and loss output: one per account and one per monthly period. Both
 * keep the raw values and build invariant-culture labels in the constructor. All properties are
 * get-only, so a label always matches the numbers it was built from.
 */
namespace GardeVo.QuareVik.App.ViewModels;

public sealed class ProfitAndLossAccountViewModel
{
    public ProfitAndLossAccountViewModel(
        string code,
        string name,
        string type,
        string accountClass,
        decimal amount,
        int lineCount,
        IReadOnlyList<IReadOnlyDictionary<string, string>> contributingRecords)
    {
        Code = code;
        Name = name;
        Type = type;
        AccountClass = accountClass;
        Amount = amount;
        LineCount = lineCount;
        // N2 gives two decimals with thousands separators, e.g. 1234.5 becomes "1,234.50" and -80
        // becomes "-80.00".
        AmountLabel = amount.ToString("N2", System.Globalization.CultureInfo.InvariantCulture);
        LineCountLabel = lineCount.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);
        ContributingRecords = contributingRecords;
    }

    public string Code { get; }

    public string Name { get; }

    public string Type { get; }

    public string AccountClass { get; }

    public decimal Amount { get; }

    public int LineCount { get; }

    public string AmountLabel { get; }

    public string LineCountLabel { get; }

    /// <summary>
    /// Stored as the reference passed in, with no copy made. Each entry is a string-keyed map of
    /// field values.
    /// </summary>
    public IReadOnlyList<IReadOnlyDictionary<string, string>> ContributingRecords { get; }
}

public sealed class ProfitAndLossMonthlyViewModel
{
    public ProfitAndLossMonthlyViewModel(
        string label,
        string from,
        string to,
        decimal revenue,
        decimal expenses,
        decimal netProfit)
    {
        Label = label;
        From = from;
        To = to;
        Revenue = revenue;
        Expenses = expenses;
        NetProfit = netProfit;
        // From and To are joined as given, with no parsing, so an empty From produces text
        // beginning " to ".
        PeriodLabel = from + " to " + to;
        RevenueLabel = revenue.ToString("N2", System.Globalization.CultureInfo.InvariantCulture);
        ExpensesLabel = expenses.ToString("N2", System.Globalization.CultureInfo.InvariantCulture);
        NetProfitLabel = netProfit.ToString("N2", System.Globalization.CultureInfo.InvariantCulture);
    }

    public string Label { get; }

    public string From { get; }

    public string To { get; }

    public decimal Revenue { get; }

    public decimal Expenses { get; }

    public decimal NetProfit { get; }

    public string PeriodLabel { get; }

    public string RevenueLabel { get; }

    public string ExpensesLabel { get; }

    public string NetProfitLabel { get; }
}
