/*
 * Backs a trial balance view: it holds imported report data, rebuilds the figures through
 * TrialBalanceService whenever the data or a filter changes, and exposes formatted totals and up
 * to 25 account rows for binding. The generated change hooks for the filters call Refresh, and
 * drill-down requests are passed outward through an event.
 */
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GardeVo.QuareVik.App.Services;
using GardeVo.QuareVik.Core;

namespace GardeVo.QuareVik.App.ViewModels.Features;

public partial class TrialBalanceFeatureViewModel : ObservableObject
{
    private readonly TrialBalanceService _service = new();
    private ReportData _reportData = ReportData.Empty;

    [ObservableProperty]
    private string summary = "Import journals or journal lines to calculate trial balance.";

    [ObservableProperty]
    private string accountCount = "0";

    [ObservableProperty]
    private string debits = "0.00";

    [ObservableProperty]
    private string credits = "0.00";

    [ObservableProperty]
    private string difference = "0.00";

    [ObservableProperty]
    private string state = "Balanced";

    [ObservableProperty]
    private string dateFrom = "";

    [ObservableProperty]
    private string dateTo = "";

    [ObservableProperty]
    private string selectedAccountType = "All";

    public ObservableCollection<TrialBalanceAccountViewModel> Accounts { get; } = [];
    public ObservableCollection<string> AccountTypes { get; } = ["All"];

    public event Action<TrialBalanceAccountViewModel>? DrillDownRequested;

    public void LoadReportData(ReportData reportData)
    {
        _reportData = reportData;
        // Types are rebuilt first so that a selection no longer present falls back to All; that
        // change can itself trigger a Refresh, so Refresh may run twice here.
        RefreshAccountTypes();
        Refresh();
    }

    public void ResetFilters()
    {
        // Each assignment that changes a value triggers its own Refresh, so a reset can rebuild up
        // to three times.
        DateFrom = "";
        DateTo = "";
        SelectedAccountType = "All";
    }

    [RelayCommand]
    private void OpenDrillDown(TrialBalanceAccountViewModel account)
    {
        // With no subscriber, the command does nothing.
        DrillDownRequested?.Invoke(account);
    }

    private void Refresh()
    {
        Accounts.Clear();
        // Blank or All becomes an empty set, and any other choice becomes a one-item set matched
        // ordinally.
        var accountTypes = SelectedAccountType is "" or "All"
            ? new HashSet<string>(StringComparer.Ordinal)
            : new HashSet<string>([SelectedAccountType], StringComparer.Ordinal);
        var result = _service.Build(_reportData, DateFrom, DateTo, accountTypes);
        // Only the first 25 accounts are listed, while the totals below cover the whole result.
        foreach (var account in result.Accounts.Take(25))
        {
            Accounts.Add(new TrialBalanceAccountViewModel(
                account.Code,
                account.Name,
                account.Type,
                account.AccountClass,
                account.Debit,
                account.Credit,
                account.Net,
                account.LineCount,
                account.ContributingLines));
        }

        AccountCount = result.Totals.Accounts.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);
        // Invariant culture fixes the separators, so 1234.5 shows as 1,234.50 whatever the user's
        // locale.
        Debits = result.Totals.Debits.ToString("N2", System.Globalization.CultureInfo.InvariantCulture);
        Credits = result.Totals.Credits.ToString("N2", System.Globalization.CultureInfo.InvariantCulture);
        Difference = result.Totals.Difference.ToString("N2", System.Globalization.CultureInfo.InvariantCulture);
        State = result.Totals.Balanced ? "Balanced" : "Difference";
        // The interpolated summary is formatted with the current culture, unlike the fields above.
        Summary = result.Totals.Accounts == 0
            ? "No journal data found."
            : $"{result.Totals.Accounts:N0} accounts with {result.Totals.Debits:N2} debits and {result.Totals.Credits:N2} credits.";
    }

    private void RefreshAccountTypes()
    {
        // Captured before clearing so it can be restored if the rebuilt list still contains it.
        var selected = SelectedAccountType;
        AccountTypes.Clear();
        AccountTypes.Add("All");
        foreach (var type in TrialBalanceService.DiscoverAccountTypes(_reportData))
        {
            AccountTypes.Add(type);
        }

        // Assigning a different value here fires OnSelectedAccountTypeChanged and so a Refresh.
        SelectedAccountType = AccountTypes.Contains(selected) ? selected : "All";
    }

    partial void OnDateFromChanged(string value)
    {
        Refresh();
    }

    partial void OnDateToChanged(string value)
    {
        Refresh();
    }

    partial void OnSelectedAccountTypeChanged(string value)
    {
        Refresh();
    }
}
