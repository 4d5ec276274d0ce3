using CommunityToolkit.Mvvm.ComponentModel;

namespace GardeVo.QuareVik.App.ViewModels;

/// <summary>
/// View model for the main workspace window.
/// </summary>
public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Gets the observable Profit and Loss compare comparison summary.
    /// </summary>
    [ObservableProperty]
    private string profitAndLossCompareSummary;

    /// <summary>
    /// Gets the observable balance sheet report summary.
    /// </summary>
    [ObservableProperty]
    private string balanceSheetSummary;

    /// <summary>
    /// Gets the current total asset amount as a display string.
    /// </summary>
    [ObservableProperty]
    private string balanceSheetAssetsTotal;

    /// <summary>
    /// Gets the current total liability amount as a display string.
    /// </summary>
    [ObservableProperty]
    private string balanceSheetLiabilitiesTotal;

    /// <summary>
    /// Gets the current total equity amount as a display string.
    /// </summary>
    [ObservableProperty]
    private string balanceSheetEquityTotal;

    /// <summary>
    /// Gets the displayed liabilities-plus-equity total.
    /// </summary>
    [ObservableProperty]
    private string balanceSheetLiabilitiesAndEquityTotal;

    /// <summary>
    /// Gets the displayed balance difference.
    /// </summary>
    [ObservableProperty]
    private string balanceSheetDifference;

    /// <summary>
    /// Gets the displayed balance-sheet state.
    /// </summary>
    [ObservableProperty]
    private string balanceSheetState;

    /// <summary>
    /// Gets the displayed balance-sheet check label.
    /// </summary>
    [ObservableProperty]
    private string balanceSheetCheckLabel;

    /// <summary>
    /// Gets the observable balance sheet as-at date.
    /// </summary>
    [ObservableProperty]
    private string balanceSheetAsAtDate;

    /// <summary>
    /// Gets the observable attachment report summary.
    /// </summary>
    [ObservableProperty]
    private string attachmentReportSummary;

    /// <summary>
    /// Gets the total attachment report record count.
    /// </summary>
    [ObservableProperty]
    private string attachmentReportTotalRecords;

    /// <summary>
    /// Gets the number of attachment report records with attachments.
    /// </summary>
    [ObservableProperty]
    private string attachmentReportWithAttachments;

    /// <summary>
    /// Gets the number of attachment report records without attachments.
    /// </summary>
    [ObservableProperty]
    private string attachmentReportMissingAttachments;

    /// <summary>
    /// Gets the displayed attachment report coverage.
    /// </summary>
    [ObservableProperty]
    private string attachmentReportCoverage;

    /// <summary>
    /// Gets or sets the currently selected attachment report list mode.
    /// </summary>
    [ObservableProperty]
    private string selectedAttachmentReportMode;

    /// <summary>
    /// Gets or sets the attachment report search text.
    /// </summary>
    [ObservableProperty]
    private string attachmentReportSearchText;

    /// <summary>
    /// Gets the displayed attachment report result count.
    /// </summary>
    [ObservableProperty]
    private string attachmentReportResultCount;

    /// <summary>
    /// Gets the number of selected attachment report rows.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedAttachmentReportRows))]
    [NotifyPropertyChangedFor(nameof(AttachmentReportSelectionSummary))]
    [NotifyPropertyChangedFor(nameof(AreAllSelectableAttachmentReportRowsSelected))]
    private int selectedAttachmentReportRowCount;

    /// <summary>
    /// Gets the number of attachment report rows that can be selected for export.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectableAttachmentReportRows))]
    [NotifyPropertyChangedFor(nameof(AttachmentReportSelectionSummary))]
    [NotifyPropertyChangedFor(nameof(AreAllSelectableAttachmentReportRowsSelected))]
    private int selectableAttachmentReportRowCount;

    /// <summary>
    /// Gets the observable payment audit summary.
    /// </summary>
    [ObservableProperty]
    private string paymentAuditSummary;

    /// <summary>
    /// Gets the total payment-audit count.
    /// </summary>
    [ObservableProperty]
    private string paymentAuditTotalPayments;

    /// <summary>
    /// Gets the filtered payment-audit count.
    /// </summary>
    [ObservableProperty]
    private string paymentAuditFilteredPayments;

    /// <summary>
    /// Gets the filtered payment-audit amount.
    /// </summary>
    [ObservableProperty]
    private string paymentAuditFilteredAmount;

    /// <summary>
    /// Gets the selected payment-audit type filter.
    /// </summary>
    [ObservableProperty]
    private string selectedPaymentAuditType;

    /// <summary>
    /// Gets the current payment-audit date filter.
    /// </summary>
    [ObservableProperty]
    private string paymentAuditDateFilter;

    /// <summary>
    /// Gets the current payment-audit amount filter.
    /// </summary>
    [ObservableProperty]
    private string paymentAuditAmountFilter;

    /// <summary>
    /// Gets the current payment-audit reference filter.
    /// </summary>
    [ObservableProperty]
    private string paymentAuditReferenceFilter;

    /// <summary>
    /// Gets the observable chain-fracture summary.
    /// </summary>
    [ObservableProperty]
    private string chainFractureSummary;
}
