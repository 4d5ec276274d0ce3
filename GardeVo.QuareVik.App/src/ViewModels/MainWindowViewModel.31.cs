/*
 * Holds the main window's bindable state as private fields; the MVVM toolkit's source generator
 * turns each [ObservableProperty] field into a public property that raises change notification
 * when set. Some fields also raise notification for other named properties, so bindings on those
 * properties refresh when the field changes.
 */
#region

using CommunityToolkit.Mvvm.ComponentModel;
using GardeVo.QuareVik.Core;

#endregion

namespace GardeVo.QuareVik.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Generated setters compare old and new values and raise no notification when they are equal.
    /// </summary>
    [ObservableProperty]
    bool _isChangelogSurfaceVisible;
    [ObservableProperty]
    bool _isFeedbackSurfaceVisible;
    [ObservableProperty]
    bool _isXmlViewerSurfaceVisible;
    [ObservableProperty]
    FeatureGuidePersonaViewModel _selectedFeatureGuidePersona;
    [ObservableProperty]
    string _statusMessage;
    /// <summary>
    /// Replacing the report refreshes both header count texts; HasReportData notifies the same two,
    /// so the header refreshes whichever of them is set.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HeaderRecordCountText))]
    [NotifyPropertyChangedFor(nameof(HeaderTableCountText))]
    ReportData _currentReportData;
    [ObservableProperty]
    string _sourceXmlContent;
    [ObservableProperty]
    string _sourceXmlSummary;
    [ObservableProperty]
    string _xmlImportScanSummary;
    [ObservableProperty]
    string _xmlImportScanDetails;
    /// <summary>
    /// Also refreshes HasNoReportData and ShowGettingStartedBanner, so bindings on either follow
    /// this flag.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HeaderRecordCountText))]
    [NotifyPropertyChangedFor(nameof(HeaderTableCountText))]
    [NotifyPropertyChangedFor(nameof(HasNoReportData))]
    [NotifyPropertyChangedFor(nameof(ShowGettingStartedBanner))]
    bool _hasReportData;
    [ObservableProperty]
    bool _protectedExportAllowDataImports;
    [ObservableProperty]
    bool _protectedExportAllowCsvExports;
    [ObservableProperty]
    bool _protectedExportAllowDocumentExports;
    [ObservableProperty]
    bool _protectedExportAllowNarrativeTimelineExports;
    [ObservableProperty]
    bool _protectedExportAllowAttachmentDownloads;
    [ObservableProperty]
    bool _protectedExportAllowAttachmentEvidenceExport;
    [ObservableProperty]
    bool _protectedExportAllowProtectedReExport;
    [ObservableProperty]
    bool _protectedExportAllowInvoicePdfExport;
    [ObservableProperty]
    bool _protectedExportAllowInvoiceDataExport;
    [ObservableProperty]
    bool _protectedStandaloneIncludeAiStory;
    [ObservableProperty]
    bool _standaloneIncludeAiStory;
    [ObservableProperty]
    string _lastStandaloneExportVersion;
    [ObservableProperty]
    bool _wasLastStandaloneExportProtected;
    [ObservableProperty]
    string _lastStandaloneExportSummary;
    [ObservableProperty]
    string _registrationUrl;
    [ObservableProperty]
    string _gardeVoHomeUrl;
    /// <summary>
    /// Selected and effective theme both notify HeaderThemeLabel and IsHeaderLightTheme, so the
    /// header refreshes when either one is set.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HeaderThemeLabel))]
    [NotifyPropertyChangedFor(nameof(IsHeaderLightTheme))]
    string _selectedAppearanceTheme;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HeaderThemeLabel))]
    [NotifyPropertyChangedFor(nameof(IsHeaderLightTheme))]
    string _effectiveAppearanceTheme;
}
