/*
 * Fills the financial dashboard from imported report data. RefreshFinancialDashboard first resets
 * every dashboard collection and figure, then looks for a reference date and stops in an empty
 * state when none is found. Otherwise it takes the calendar month holding that date and the month
 * before it, and compares their profit and loss and bank totals for the KPI cards. It also builds
 * a twelve-month series of cash received and spent, then refreshes the chart geometry, owing
 * cards, top expenses and bank accounts, the last two over the same twelve-month window.
 */
using System.Globalization;
using Avalonia.Media;
using GardeVo.QuareVik.App.Services;
using GardeVo.QuareVik.Core;
using CoreValueParser = GardeVo.QuareVik.Core.ValueParser;

namespace GardeVo.QuareVik.App.ViewModels;

public partial class MainWindowViewModel
{
    private void RefreshFinancialDashboard(ReportData reportData)
    {
        // Every output is reset first, so an import with no usable dates leaves no figures from an
        // earlier dataset on screen.
        DashboardKpis.Clear();
        DashboardCashFlowPoints.Clear();
        DashboardTopExpenses.Clear();
        DashboardBankAccounts.Clear();
        DashboardCashInLineGeometry = "";
        DashboardCashInAreaGeometry = "";
        DashboardCashOutLineGeometry = "";
        DashboardCashOutAreaGeometry = "";
        DashboardReceivables = new DashboardOwingViewModel("Invoices Owing", 0m, 0, 0m, "#3B82F6");
        DashboardPayables = new DashboardOwingViewModel("Accounts Payable", 0m, 0, 0m, "#F59E0B");
        DashboardBankNetLabel = "$0";
        DashboardBankNetBrush = "#10B981";

        var referenceDate = DiscoverDashboardReferenceDate(reportData);
        HasFinancialDashboardData = referenceDate.HasValue;
        IsFinancialDashboardEmptyVisible = !HasFinancialDashboardData;
        // Without a reference date nothing below can be derived; the flags switch the view to its
        // empty state and the scale labels fall back to zero.
        if (!referenceDate.HasValue)
        {
            DashboardPerformanceSubtitle = "Import Xero XML containing journals, invoices, or bank transactions to populate the dashboard.";
            DashboardCashFlowScaleTop = "$0";
            DashboardCashFlowScaleMid = "$0";
            return;
        }

        // The period is the whole calendar month holding the reference date: a date on the 17th of
        // a 30-day month gives the 1st to the 30th, because AddMonths(1).AddDays(-1) lands on the
        // month's last day whatever its length.
        var periodStart = new DateTime(referenceDate.Value.Year, referenceDate.Value.Month, 1);
        var periodEnd = periodStart.AddMonths(1).AddDays(-1);
        var priorStart = periodStart.AddMonths(-1);
        var priorEnd = periodStart.AddDays(-1);
        // Going back eleven months, with the loop below ending inclusively at periodStart, gives
        // twelve months that end with the current one.
        var trendStart = periodStart.AddMonths(-11);
        DashboardPerformanceSubtitle = $"Figures for {periodStart.ToString("MMMM yyyy", CultureInfo.InvariantCulture)} - derived from imported Xero data";

        // One empty set is shared by both profit and loss builds and by the top-expenses refresh,
        // so all three run with the same exclusions.
        var excluded = new HashSet<string>(StringComparer.Ordinal);
        var current = _profitAndLossService.Build(reportData, DateKey(periodStart), DateKey(periodEnd), excluded);
        var prior = _profitAndLossService.Build(reportData, DateKey(priorStart), DateKey(priorEnd), excluded);
        var currentBank = _bankSummaryService.Build(reportData, DateKey(periodStart), DateKey(periodEnd), "");
        var priorBank = _bankSummaryService.Build(reportData, DateKey(priorStart), DateKey(priorEnd), "");
        DashboardKpis.Add(new DashboardKpiViewModel("Total Income", current.Totals.Revenue, PercentChange(current.Totals.Revenue, prior.Totals.Revenue), "#D1FAE5"));
        DashboardKpis.Add(new DashboardKpiViewModel("Total Expenses", current.Totals.Expenses, PercentChange(current.Totals.Expenses, prior.Totals.Expenses), "#FFE4E6"));
        DashboardKpis.Add(new DashboardKpiViewModel("Net Profit", current.Totals.NetProfit, PercentChange(current.Totals.NetProfit, prior.Totals.NetProfit), "#E0E7FF"));
        // Operating cash flow compares the bank summary's net, not a profit and loss figure.
        DashboardKpis.Add(new DashboardKpiViewModel("Operating Cash Flow", currentBank.Totals.Net, PercentChange(currentBank.Totals.Net, priorBank.Totals.Net), "#CCFBF1"));

        // Months are compared by their first day, so the loop adds exactly twelve points, in date
        // order.
        for (var month = trendStart; month <= periodStart; month = month.AddMonths(1))
        {
            var monthEnd = month.AddMonths(1).AddDays(-1);
            var summary = _bankSummaryService.Build(reportData, DateKey(month), DateKey(monthEnd), "");
            DashboardCashFlowPoints.Add(new DashboardCashFlowPointViewModel(
                                            month.ToString("MMM yy", CultureInfo.InvariantCulture),
                                            summary.Totals.Received,
                                            summary.Totals.Spent));
        }

        // The geometries are built from the points just added, so this call must follow the loop.
        BuildCashFlowGeometries(DashboardCashFlowPoints);
        RefreshDashboardTopExpenses(reportData, trendStart, periodEnd, excluded);
        RefreshDashboardOwingCards(reportData, referenceDate.Value);
        RefreshDashboardBankAccounts(reportData, trendStart, periodEnd);
    }
}
