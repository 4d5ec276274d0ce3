using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GardeVo.QuareVik.Core.Exceptions;
using GardeVo.QuareVik.Core.Services;
using GardeVo.QuareVik.App.Services;
using GardeVo.QuareVik.Storage.Services;
using IOFile = System.IO.File;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using GardeVo.QuareVik.Import;
using GardeVo.QuareVik.Import.Configuration;
using GardeVo.QuareVik.Reports;
using Avalonia.Input.Platform;
using CommunityToolkit.Mvvm.Messaging;
using GardeVo.QuareVik.Core.Configuration;
using GardeVo.QuareVik.Storage.Persistence;
using ApplicationException = GardeVo.QuareVik.Core.Exceptions.ApplicationException;

namespace GardeVo.QuareVik.App.ViewModels;

/// <summary>
/// Top-level tabs of the main workspace.
/// </summary>
internal enum MainTab
{
    DataCollection,
    DataCleanup,
    Controls
}

/// <summary>
/// Screens the window can present, from the start screen to the trial balance.
/// </summary>
internal enum SurfaceScreen
{
    StartScreen,
    MainApp,
    ClientSpace,
    DataCollectionWorkspace,
    DataCleanupWorkspace,
    TrialBalance
}

/// <summary>
/// Immutable display row; all values arrive already formatted as text.
/// </summary>
internal class BalanceSheetAccountDisplayLine(string name, string code, string type, string balanceLabel)
{
    public string Name { get; } = name;

    public string Code { get; } = code;

    public string Type { get; } = type;

    public string BalanceLabel { get; } = balanceLabel;
}

/// <summary>
/// Snapshot of one balance sheet build. Totals, difference and labels are preformatted strings, so
/// nothing here recalculates figures. MatchedLineCount is the only numeric value.
/// </summary>
internal sealed class BalanceSheetSummaryState(
    string balanceSheetState,
    string asAtDate,
    string difference,
    string checkLabel,
    string assetsTotal,
    string liabilitiesTotal,
    string equityTotal,
    string liabilitiesAndEquityTotal,
    string summary,
    IList<BalanceSheetAccountDisplayLine> assets,
    IList<BalanceSheetAccountDisplayLine> liabilities,
    IList<BalanceSheetAccountDisplayLine> equity,
    int matchedLineCount)
{
    public string BalanceSheetState { get; } = balanceSheetState;

    public string AsAtDate { get; } = asAtDate;

    public string Difference { get; } = difference;

    public string CheckLabel { get; } = checkLabel;

    public string AssetsTotal { get; } = assetsTotal;

    public string LiabilitiesTotal { get; } = liabilitiesTotal;

    public string EquityTotal { get; } = equityTotal;

    public string LiabilitiesAndEquityTotal { get; } = liabilitiesAndEquityTotal;

    public string Summary { get; } = summary;

    public IList<BalanceSheetAccountDisplayLine> Assets { get; } = assets;

    public IList<BalanceSheetAccountDisplayLine> Liabilities { get; } = liabilities;

    public IList<BalanceSheetAccountDisplayLine> Equity { get; } = equity;

    public int MatchedLineCount { get; } = matchedLineCount;
}

internal class ProfitAndLossAccountDisplayLine(
    string name,
    string code,
    string type,
    string lineCountLabel,
    string amountLabel)
{
    public string Name { get; } = name;

    public string Code { get; } = code;

    public string Type { get; } = type;

    public string LineCountLabel { get; } = lineCountLabel;

    public string AmountLabel { get; } = amountLabel;
}

/// <summary>
/// Snapshot of one profit-and-loss build, preformatted like the balance sheet state.
/// MatchedLineCount is the only numeric value.
/// </summary>
internal sealed class ProfitAndLossSummaryState(
    string periodCoverage,
    string profitAndLossState,
    string salesTotal,
    string operatingExpensesTotal,
    string netOperatingProfit,
    string incomeAccountCountText,
    string expenseAccountCountText,
    string checkLabel,
    string summary,
    IList<ProfitAndLossAccountDisplayLine> incomeAccounts,
    IList<ProfitAndLossAccountDisplayLine> expenseAccounts,
    int matchedLineCount)
{
    public string PeriodCoverage { get; } = periodCoverage;

    public string ProfitAndLossState { get; } = profitAndLossState;

    public string SalesTotal { get; } = salesTotal;

    public string OperatingExpensesTotal { get; } = operatingExpensesTotal;

    public string NetOperatingProfit { get; } = netOperatingProfit;

    public string IncomeAccountCountText { get; } = incomeAccountCountText;

    public string ExpenseAccountCountText { get; } = expenseAccountCountText;

    public string CheckLabel { get; } = checkLabel;

    public string Summary { get; } = summary;

    public IList<ProfitAndLossAccountDisplayLine> IncomeAccounts { get; } = incomeAccounts;

    public IList<ProfitAndLossAccountDisplayLine> ExpenseAccounts { get; } = expenseAccounts;

    public int MatchedLineCount { get; } = matchedLineCount;
}

/// <summary>
/// Bound by the account templates in MainWindow.axaml. Every member is required, so an instance
/// cannot be created with a missing label.
/// </summary>
public class BalanceSheetAccountViewModel
{
    public BalanceSheetAccountViewModel(
        string code,
        string name,
        string type,
        string accountClass,
        decimal balance,
        int lineCount,
        IReadOnlyList<IReadOnlyDictionary<string, string>> contributingRecords)
    {
        Code = code;
        Name = name;
        Type = type;
        AccountClass = accountClass;
        BalanceLabel = balance.ToString("N2", System.Globalization.CultureInfo.InvariantCulture);
        LineCountLabel = lineCount.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);
        ContributingRecords = contributingRecords;
    }

    public string Code { get; }

    public string Name { get; }

    public string Type { get; }

    public string AccountClass { get; }

    public string BalanceLabel { get; }

    public string LineCountLabel { get; }

    public IReadOnlyList<IReadOnlyDictionary<string, string>> ContributingRecords { get; }
}

public partial class MainWindowViewModel : ViewModelBase
{
    public GardeVoMetadata? GardeVoMetadata { get; protected set; }

    public IAsyncRelayCommand? OpenDashboardCommand { get; private set; }
    public IRelayCommand? ShowBalanceSheetReportCommand { get; private set; }
    public IRelayCommand? ShowProfitAndLossReportCommand { get; private set; }
	public IRelayCommand? EditDashboardOrganisationDetailsCommand { get; private set; }
	public IRelayCommand? EditGardeVoMetadataCommand { get; private set; }
	public IAsyncRelayCommand? SaveGardeVoMetadataCommand { get; private set; }
	public IRelayCommand? CancelGardeVoMetadataCommand { get; private set; }
	public IRelayCommand? ShowTrialBalanceReportCommand { get; private set; }
    public IRelayCommand? RefreshRecentWorkspacesCommand { get; private set; }
    public IAsyncRelayCommand? OpenRecentWorkspaceLocationCommand { get; private set; }
}
