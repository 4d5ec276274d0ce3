/*
 * Declares bindable state for the main window view model. The CommunityToolkit source generator
 * turns each field marked ObservableProperty into a public property that raises change
 * notifications when it is set to a different value. Most fields are strings, and the two snapshot
 * flags also notify a dependent visibility property.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace GardeVo.QuareVik.App.ViewModels;

public partial class MainWindowViewModel
{
    /// <summary>
    /// The generator exposes this field as LinkedAttachmentFolder. Assign through that property,
    /// because writing the field directly raises no notification.
    /// </summary>
    [ObservableProperty]
    private string linkedAttachmentFolder;

    [ObservableProperty]
    private string attachmentLinkSummary;

    [ObservableProperty]
    private bool isAttachmentFolderBrowserVisible;

    [ObservableProperty]
    private string attachmentFolderBrowserSearchText;

    [ObservableProperty]
    private string attachmentFolderBrowserSummary;

    [ObservableProperty]
    private string attachmentFolderBrowserResultCount;

    [ObservableProperty]
    private string batchImportSummary;

    /// <summary>
    /// Setting this also raises PropertyChanged for IsSnapshotViewAsOfSelectorVisible, so bindings
    /// re-read that value. Without the attribute, that value would go stale.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSnapshotViewAsOfSelectorVisible))]
    private bool hasSnapshotOptions;

    [ObservableProperty]
    private string selectedSnapshotOption;

    /// <summary>
    /// Carries the same dependent notification as hasSnapshotOptions, so toggling this flag also
    /// refreshes the selector's visibility.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSnapshotViewAsOfSelectorVisible))]
    private bool isSnapshotCompareMode;

    [ObservableProperty]
    private string selectedSnapshotCompareA;

    [ObservableProperty]
    private string selectedSnapshotCompareB;

    [ObservableProperty]
    private string snapshotSummary;

    [ObservableProperty]
    private string sectionImportSummary;

    [ObservableProperty]
    private string globalSearchText;

    [ObservableProperty]
    private string globalSearchSummary;

    [ObservableProperty]
    private string saveSearchName;

    [ObservableProperty]
    private string advancedSearchMatchMode;

    [ObservableProperty]
    private string advancedSearchSummary;

    [ObservableProperty]
    private string advancedSearchSaveName;

    [ObservableProperty]
    private string salesReportSummary;

    /// <summary>
    /// Counts and totals are stored as strings, so any number formatting must happen before
    /// assignment.
    /// </summary>
    [ObservableProperty]
    private string salesReportCustomerCount;

    [ObservableProperty]
    private string salesReportInvoiceCount;

    [ObservableProperty]
    private string salesReportTotal;

    [ObservableProperty]
    private string agedReceivablesSummary;

    [ObservableProperty]
    private string agedReceivablesContactCount;

    [ObservableProperty]
    private string agedReceivablesCurrent;

    [ObservableProperty]
    private string agedReceivables30;

    [ObservableProperty]
    private string agedReceivablesTotal;

    [ObservableProperty]
    private string agedPayablesSummary;

    [ObservableProperty]
    private string agedPayablesContactCount;
}
