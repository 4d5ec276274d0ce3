/*
 * Shows bank movement per account for the loaded report data, narrowed by a date range and search
 * text. LoadReportData stores the data, and any change to DateFrom, DateTo or SearchText re-runs
 * BankSummaryService.Build over it. Refresh then rebuilds the account rows and reformats the
 * totals as strings for binding. A row's drill-down request is only passed on through
 * DrillDownRequested.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GardeVo.QuareVik.App.Services;
using GardeVo.QuareVik.Core;

namespace GardeVo.QuareVik.App.ViewModels.Features;

public partial class BankSummaryFeatureViewModel : ObservableObject
{
    private readonly BankSummaryService _service = new();
    /// <summary>
    /// Starts as ReportData.Empty so filter changes made before any load still build against a
    /// valid value.
    /// </summary>
    private ReportData _reportData = ReportData.Empty;

    public ObservableCollection<BankSummaryAccountViewModel> Accounts { get; } = [];

    [ObservableProperty]
    private string summary = "Import bank transactions to calculate bank movement.";

    [ObservableProperty]
    private string accountCount = "0";

    [ObservableProperty]
    private string transactionCount = "0";

    [ObservableProperty]
    private string received = "0.00";

    [ObservableProperty]
    private string spent = "0.00";

    [ObservableProperty]
    private string net = "0.00";

    [ObservableProperty]
    private string dateFrom = "";

    [ObservableProperty]
    private string dateTo = "";

    [ObservableProperty]
    private string searchText = "";

    public event Action<BankSummaryAccountViewModel>? DrillDownRequested;

    partial void OnDateFromChanged(string value) => Refresh();

    partial void OnDateToChanged(string value) => Refresh();

    partial void OnSearchTextChanged(string value) => Refresh();

    public void LoadReportData(ReportData reportData)
    {
        _reportData = reportData;
        Refresh();
    }

    public void ResetFilters()
    {
        // The generated setters refresh only when a value actually changes, so this causes up to
        // three refreshes, and none when every filter is already blank.
        DateFrom = "";
        DateTo = "";
        SearchText = "";
    }

    [RelayCommand]
    private void OpenDrillDown(BankSummaryAccountViewModel account)
    {
        DrillDownRequested?.Invoke(account);
    }

    private void Refresh()
    {
        // Cleared first so rows from the previous filter never linger alongside the new ones.
        Accounts.Clear();
        var result = _service.Build(_reportData, DateFrom, DateTo, SearchText);

        // Shows at most 25 rows, while the totals below are read from result.Totals rather than
        // summed from these rows.
        foreach (var account in result.Accounts.Take(25))
        {
            Accounts.Add(new BankSummaryAccountViewModel(
                account.AccountName,
                account.AccountCode,
                account.AccountId,
                account.Received,
                account.Spent,
                account.Net,
                account.TransactionCount,
                account.ContributingRecords));
        }

        AccountCount = result.Totals.Accounts.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);
        TransactionCount = result.Totals.Transactions.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);
        Received = result.Totals.Received.ToString("N2", System.Globalization.CultureInfo.InvariantCulture);
        Spent = result.Totals.Spent.ToString("N2", System.Globalization.CultureInfo.InvariantCulture);
        Net = result.Totals.Net.ToString("N2", System.Globalization.CultureInfo.InvariantCulture);
        // The interpolation here uses the current culture, unlike the invariant fields above; for
        // example, 1234 transactions over 3 accounts under en-US reads "1,234 bank transactions
        // across 3 accounts."
        Summary = result.Totals.Transactions == 0
            ? "No bank transactions found."
            : $"{result.Totals.Transactions:N0} bank transactions across {result.Totals.Accounts:N0} accounts.";
    }
}
