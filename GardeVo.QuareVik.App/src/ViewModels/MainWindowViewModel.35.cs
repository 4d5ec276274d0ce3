/*
 * Holds display state for aged receivables and payables, document attachment export, and profit
 * and loss as fields marked for the CommunityToolkit MVVM source generator. The generator turns
 * each marked field into a public property that raises change notifications when set. Code
 * elsewhere in this partial class must assign through those generated properties, because writing
 * a field directly sends no notification.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace GardeVo.QuareVik.App.ViewModels
{
    public partial class MainWindowViewModel : ViewModelBase
    {
        /// <summary>
        /// The generated property takes the field name with its first letter capitalised, here
        /// AgedReceivablesSummary. String fields stay null until something assigns them.
        /// </summary>
        [ObservableProperty]
        private string agedReceivablesSummary;
        [ObservableProperty]
        private string agedReceivablesContactCount;
        [ObservableProperty]
        private string agedReceivablesCurrent;
        /// <summary>
        /// The generated property is named AgedReceivables30.
        /// </summary>
        [ObservableProperty]
        private string agedReceivables30;
        [ObservableProperty]
        private string agedReceivablesTotal;
        [ObservableProperty]
        private string agedPayablesSummary;
        [ObservableProperty]
        private string agedPayablesContactCount;
        [ObservableProperty]
        private string agedPayablesCurrent;
        [ObservableProperty]
        private string agedPayables30;
        [ObservableProperty]
        private string agedPayablesTotal;
        [ObservableProperty]
        private string agedReportsAsOfDate;
        [ObservableProperty]
        private string selectedDocumentAttachmentExportType;
        /// <summary>
        /// Dates are held as text, so any parsing happens wherever these values are read.
        /// </summary>
        [ObservableProperty]
        private string documentAttachmentExportDateFrom;
        [ObservableProperty]
        private string documentAttachmentExportDateTo;
        [ObservableProperty]
        private string documentAttachmentExportContactSearch;
        [ObservableProperty]
        private string documentAttachmentExportSummary;
        [ObservableProperty]
        private string documentAttachmentExportLocalSummary;
        [ObservableProperty]
        private string profitAndLossSummary;
        [ObservableProperty]
        private string profitAndLossRevenue;
        [ObservableProperty]
        private string profitAndLossExpenses;
        [ObservableProperty]
        private string profitAndLossNetProfit;
        [ObservableProperty]
        private string profitAndLossRevenueAccountCount;
        [ObservableProperty]
        private string profitAndLossExpenseAccountCount;
        [ObservableProperty]
        private string profitAndLossDateFrom;
        [ObservableProperty]
        private string profitAndLossDateTo;
        [ObservableProperty]
        private string selectedProfitAndLossSourceType;
        /// <summary>
        /// Bool fields default to false, so this option starts switched off.
        /// </summary>
        [ObservableProperty]
        private bool showProfitAndLossMonthlyBreakdown;
        [ObservableProperty]
        private string profitAndLossMonthlySummary;
        /// <summary>
        /// The generator also emits partial OnCompareProfitAndLossPeriodsChanged hooks, which other
        /// parts of the class can implement to react when the value changes.
        /// </summary>
        [ObservableProperty]
        private bool compareProfitAndLossPeriods;
        [ObservableProperty]
        private string profitAndLossCompareDateFrom;
        [ObservableProperty]
        private string profitAndLossCompareDateTo;
    }
}
