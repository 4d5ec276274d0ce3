/*
 * Holds main-window state as private fields that the CommunityToolkit source generator turns into
 * bindable properties. It covers XML import scan text, whether report data is loaded,
 * protected-export permission flags, standalone export results, appearance settings and mode
 * flags. Each generated setter raises PropertyChanged only when the new value differs. Some fields
 * also raise notifications for derived header properties, so bindings that read those refresh
 * together.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace GardeVo.QuareVik.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    [ObservableProperty]
    private string sourceXmlSummary;

    [ObservableProperty]
    private string xmlImportScanSummary;

    [ObservableProperty]
    private string xmlImportScanDetails;

    /// <summary>
    /// Setting HasReportData also notifies four derived properties, so the record and table counts,
    /// the empty state and the getting-started banner all re-read it. Dropping an attribute would
    /// leave that binding showing a stale value.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HeaderRecordCountText))]
    [NotifyPropertyChangedFor(nameof(HeaderTableCountText))]
    [NotifyPropertyChangedFor(nameof(HasNoReportData))]
    [NotifyPropertyChangedFor(nameof(ShowGettingStartedBanner))]
    private bool hasReportData;

    /// <summary>
    /// Each flag becomes a public property with the field name capitalised, for example
    /// ProtectedExportAllowDataImports. Like every bool field here, it is false until assigned.
    /// </summary>
    [ObservableProperty]
    private bool protectedExportAllowDataImports;

    [ObservableProperty]
    private bool protectedExportAllowCsvExports;

    [ObservableProperty]
    private bool protectedExportAllowDocumentExports;

    [ObservableProperty]
    private bool protectedExportAllowNarrativeTimelineExports;

    [ObservableProperty]
    private bool protectedExportAllowAttachmentDownloads;

    [ObservableProperty]
    private bool protectedExportAllowAttachmentEvidenceExport;

    [ObservableProperty]
    private bool protectedExportAllowProtectedReExport;

    [ObservableProperty]
    private bool protectedExportAllowInvoicePdfExport;

    [ObservableProperty]
    private bool protectedExportAllowInvoiceDataExport;

    [ObservableProperty]
    private bool protectedStandaloneIncludeAiStory;

    [ObservableProperty]
    private bool standaloneIncludeAiStory;

    [ObservableProperty]
    private string lastStandaloneExportVersion;

    [ObservableProperty]
    private bool wasLastStandaloneExportProtected;

    [ObservableProperty]
    private string lastStandaloneExportSummary;

    [ObservableProperty]
    private string registrationUrl;

    [ObservableProperty]
    private string gardeVoHomeUrl;

    /// <summary>
    /// The selected theme and the effective theme below both notify the same two header properties,
    /// so a change to either one refreshes the header's theme label and light-theme state.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HeaderThemeLabel))]
    [NotifyPropertyChangedFor(nameof(IsHeaderLightTheme))]
    private string selectedAppearanceTheme;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HeaderThemeLabel))]
    [NotifyPropertyChangedFor(nameof(IsHeaderLightTheme))]
    private string effectiveAppearanceTheme;

    /// <summary>
    /// Toggling greyscale refreshes only HeaderGreyscaleLabel.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HeaderGreyscaleLabel))]
    private bool isGreyscaleMode;

    [ObservableProperty]
    private bool isRowColorCodingEnabled;

    /// <summary>
    /// Toggling forensic mode refreshes only HeaderDataModeLabel.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HeaderDataModeLabel))]
    private bool isForensicMode;

    [ObservableProperty]
    private string appearanceSummary;

    [ObservableProperty]
    private string protectedStandaloneExpiryDate;

    [ObservableProperty]
    private bool isProtectedPackageMode;

    [ObservableProperty]
    private string protectedPackagePermissionSummary;
}
