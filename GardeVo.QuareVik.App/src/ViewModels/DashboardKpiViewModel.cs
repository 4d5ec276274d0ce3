/*
 * Immutable display models for a dashboard: KPI tiles, cash-flow points, expense slices, amounts
 * owing and bank account balances. Each constructor takes raw numbers and fixes the derived labels
 * and brush strings at once, so nothing is recomputed later. Money labels use whole units with
 * grouping and the invariant culture, so they read the same on any machine. The cash-flow point
 * only stores its values, and the slice's Geometry string is kept as passed.
 */
using System.Globalization;

namespace GardeVo.QuareVik.App.ViewModels;

public sealed class DashboardKpiViewModel
{
    public DashboardKpiViewModel(string label, decimal value, decimal? change, string accentBrush)
    {
        Label = label;
        Value = value;
        ValueLabel = FormatCurrency(value);
        Change = change;
        // A sign is added only for zero and above, because a negative value already carries its
        // own minus: 12.34 gives "+12.3%", -5 gives "-5.0%", and a null change gives "--".
        ChangeLabel = change is null ? "--" : $"{(change.Value >= 0 ? "+" : "")}{change.Value.ToString("N1", CultureInfo.InvariantCulture)}%";
        // There are three cases: a null change takes a neutral brush, zero or more takes the
        // positive brush, and below zero takes the negative one.
        ChangeBrush = change is null ? "#94A3B8" : change.Value >= 0 ? "#10B981" : "#EF4444";
        AccentBrush = accentBrush;
    }

    public string Label { get; }
    public decimal Value { get; }
    public string ValueLabel { get; }
    public decimal? Change { get; }
    public string ChangeLabel { get; }
    public string ChangeBrush { get; }
    public string AccentBrush { get; }

    /// <summary>
    /// Rounds to whole units with grouping in the invariant culture and puts the minus before the
    /// dollar sign, so -1234.4 gives "-$1,234" and 1234.4 gives "$1,234". The same helper is
    /// repeated in DashboardOwingViewModel and DashboardBankAccountViewModel.
    /// </summary>
    private static string FormatCurrency(decimal value)
    {
        return value < 0
            ? "-$" + Math.Abs(value).ToString("N0", CultureInfo.InvariantCulture)
            : "$" + value.ToString("N0", CultureInfo.InvariantCulture);
    }
}

public sealed class DashboardCashFlowPointViewModel
{
    public DashboardCashFlowPointViewModel(string label, decimal moneyIn, decimal moneyOut)
    {
        Label = label;
        MoneyIn = moneyIn;
        MoneyOut = moneyOut;
    }

    public string Label { get; }
    public decimal MoneyIn { get; }
    public decimal MoneyOut { get; }
}

public sealed class DashboardExpenseSliceViewModel
{
    public DashboardExpenseSliceViewModel(string name, decimal amount, decimal percent, string color, string geometry)
    {
        Name = name;
        Amount = amount;
        AmountLabel = "$" + amount.ToString("N0", CultureInfo.InvariantCulture);
        Percent = percent;
        // The label rounds to a whole number, so 33.6 shows as "34%", while Percent keeps the
        // exact value.
        PercentLabel = percent.ToString("N0", CultureInfo.InvariantCulture) + "%";
        Color = color;
        Geometry = geometry;
    }

    public string Name { get; }
    public decimal Amount { get; }
    public string AmountLabel { get; }
    public decimal Percent { get; }
    public string PercentLabel { get; }
    public string Color { get; }
    public string Geometry { get; }
}

public sealed class DashboardOwingViewModel
{
    public DashboardOwingViewModel(string title, decimal total, int documentCount, decimal overdue, string accentBrush)
    {
        Title = title;
        Total = total;
        TotalLabel = FormatCurrency(total);
        DocumentCount = documentCount;
        // Unlike the money labels, this uses the current culture's grouping, so 1234 gives "1,234
        // documents outstanding" under an English culture.
        DocumentCountLabel = $"{documentCount:N0} documents outstanding";
        Overdue = overdue;
        OverdueLabel = FormatCurrency(overdue);
        // A total of zero or less yields 0, which avoids dividing by zero. Otherwise overdue 250
        // of total 1000 gives 25, and overdue above the total, such as 1500 of 1000, is clamped to
        // 100.
        OverduePercent = total <= 0 ? 0 : Math.Clamp((double)(overdue / total * 100m), 0, 100);
        AccentBrush = accentBrush;
    }

    public string Title { get; }
    public decimal Total { get; }
    public string TotalLabel { get; }
    public int DocumentCount { get; }
    public string DocumentCountLabel { get; }
    public decimal Overdue { get; }
    public string OverdueLabel { get; }
    public double OverduePercent { get; }
    public string AccentBrush { get; }

    private static string FormatCurrency(decimal value)
    {
        return value < 0
            ? "-$" + Math.Abs(value).ToString("N0", CultureInfo.InvariantCulture)
            : "$" + value.ToString("N0", CultureInfo.InvariantCulture);
    }
}

public sealed class DashboardBankAccountViewModel
{
    public DashboardBankAccountViewModel(string accountName, decimal net)
    {
        AccountName = accountName;
        Net = net;
        NetLabel = FormatCurrency(net);
        // A net of zero counts as non-negative and takes the same brush as a positive balance.
        NetBrush = net < 0 ? "#EF4444" : "#10B981";
    }

    public string AccountName { get; }
    public decimal Net { get; }
    public string NetLabel { get; }
    public string NetBrush { get; }

    private static string FormatCurrency(decimal value)
    {
        return value < 0
            ? "-$" + Math.Abs(value).ToString("N0", CultureInfo.InvariantCulture)
            : "$" + value.ToString("N0", CultureInfo.InvariantCulture);
    }
}
