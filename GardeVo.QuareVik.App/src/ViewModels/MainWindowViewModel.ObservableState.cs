/*
 * Holds the main window view model's constants, private working fields and observable state. Each
 * field marked [ObservableProperty] is turned by the CommunityToolkit.Mvvm source generator into a
 * public PascalCase property, and bindings read that property. The generated setter does nothing
 * when the new value equals the old one. Otherwise it stores the value and raises PropertyChanged,
 * plus one extra notification for each [NotifyPropertyChangedFor] name, so computed properties
 * re-evaluate. Fields with an underscore prefix are plain fields, so assigning them raises no
 * notification.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using GardeVo.QuareVik.App.Services;
using GardeVo.QuareVik.Core;
using GardeVo.QuareVik.Export;
using GardeVo.QuareVik.Import;
using GardeVo.QuareVik.Reports;

namespace GardeVo.QuareVik.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// HTML panel with an embedded script, kept as one string. It defines a hidden details element
    /// holding a search box and a results area, plus a showHelp(articles) function. showHelp makes
    /// every keystroke rebuild the results, renders once, then unhides the panel. An article is
    /// listed when the lowercased query is a substring of its title, summary and body joined by
    /// spaces, so an empty query lists every article. Text goes in through textContent, so it is
    /// shown literally and never parsed as markup.
    /// </summary>
    private const string OfflineHelpPanel = "<details id=\"offline-help\" hidden><summary>Help articles</summary>\n<input id=\"help-query\" type=\"search\" aria-label=\"Search Help\" placeholder=\"Search Help\">\n<div id=\"help-results\"></div></details>\n<script>\nfunction showHelp(articles) {\n    const panel = document.getElementById('offline-help');\n    const query = document.getElementById('help-query');\n    const results = document.getElementById('help-results');\n    function renderHelp() {\n        results.replaceChildren();\n        for (const article of articles) {\n            if (![article.title, article.summary, article.body].join(' ').toLowerCase().includes(query.value.toLowerCase())) continue;\n            const title = document.createElement('h3');\n            const body = document.createElement('p');\n            title.textContent = article.title;\n            body.style.whiteSpace = 'pre-wrap';\n            body.textContent = [article.summary, article.body].filter(Boolean).join('\\n\\n');\n            results.append(title, body);\n        }\n    }\n    query.oninput = renderHelp;\n    renderHelp();\n    panel.hidden = false;\n}\n</script>";
    /// <summary>
    /// Number of rows on one page of paged results.
    /// </summary>
    private const int PageSize = 20;
    /// <summary>
    /// Upper bound on the number of recent-workspace entries.
    /// </summary>
    private const int MaxRecentWorkspaces = 6;
    /// <summary>
    /// Byte limit for the saved-searches file: 5,242,880 = 5 × 1024 × 1024, exactly 5 MiB.
    /// </summary>
    private const long MaxSavedSearchesFileBytes = 5242880L;
    private const string DefaultRegistrationUrl = "https://vendor.example/buynow";
    private const string DefaultGardeVoHomeUrl = "https://vendor.example";
    /// <summary>
    /// Byte lengths for the protected standalone export's key, salt, IV and tag. A 32-byte key is
    /// 256 bits and a 16-byte tag is 128 bits.
    /// </summary>
    private const int ProtectedStandaloneKeySizeBytes = 32;
    private const int ProtectedStandaloneSaltSizeBytes = 16;
    private const int ProtectedStandaloneIvSizeBytes = 12;
    private const int ProtectedStandaloneTagSizeBytes = 16;
    /// <summary>
    /// Iteration count for the protected standalone export, written as a compile-time constant.
    /// </summary>
    private const int ProtectedStandaloneIterations = 600000;
    /// <summary>
    /// Marker text for an expiry date. Its leading and trailing double underscores keep it apart
    /// from any ordinary date text.
    /// </summary>
    private const string InvalidProtectedStandaloneExpiryDate = "__invalid_expiry__";
    /// <summary>
    /// Fixed replacement text of six asterisks, so its length never depends on the value it stands
    /// in for.
    /// </summary>
    private const string MaskedValue = "******";
    /// <summary>
    /// Readonly, so it can be assigned only in a constructor or initializer and keeps that
    /// reference afterwards.
    /// </summary>
    private readonly NavigationItemViewModel _defaultItem;
    private readonly INarrativeAiStoryService _narrativeAiStoryService;
    private const string FeedbackEmailAddress = "support@vendor.example";
    /// <summary>
    /// Default email subject and HTML body. In the body the ampersand is written as &amp;amp; so
    /// that mail clients render a single "&amp;".
    /// </summary>
    private const string DefaultEmailTemplateSubject = "GardeVo QuareVik Off-line backapp";
    private const string DefaultEmailTemplateBody = "<p>Please find the attached standalone report viewer file. Open the HTML file in any browser to explore your Xero backup data offline.</p><p><strong>What's New in This Release</strong></p><ul><li>Interactive data tables across all Xero backup sections</li><li>Detailed record views with cross-references and related data navigation</li><li>Full attachment support for linked downloaded attachment folders</li><li>XML source viewer, PII masking, History &amp; Notes extraction, CSV/XML imports, and protected offline exports</li></ul><p>Download QuareVik Backapp Off-line Data Viewer: https://vendor.example/sdm_downloads/quarevik-backapp-off-line-data-viewer/</p><p>Have a suggestion or found a bug? Visit https://vendor.example/featurerequestsnexgen/ to share your feedback.</p><p>Sent from GardeVo QuareVik backapp</p>";
    private SectionSummaryViewModel _selectedSection;
    /// <summary>
    /// One row held as string-to-string pairs. Being read-only through this interface, it cannot be
    /// edited through this field.
    /// </summary>
    private IReadOnlyDictionary<string, string> _selectedRecordSourceRow;
    /// <summary>
    /// Two string keys lead to a read-only list of RecordVersion entries, so lookups go outer key,
    /// then inner key, then list.
    /// </summary>
    private IReadOnlyDictionary<string, IReadOnlyDictionary<string, IReadOnlyList<RecordVersion>>> _currentBatchTimeline;
    /// <summary>
    /// Kept apart from the observable CurrentPageNumber. Assigning this index raises no change
    /// notification.
    /// </summary>
    private int _currentPageIndex;
    /// <summary>
    /// Plain fields, so the workspace path and passphrase never reach bindings through change
    /// notification.
    /// </summary>
    private string _currentWorkspaceDatabasePath;
    private string _currentWorkspacePassphrase;
    /// <summary>
    /// Plain boolean flags. Setting them raises no PropertyChanged, and nothing in these
    /// declarations resets them.
    /// </summary>
    private bool _isLoadingMenuPreferences;
    private bool _isLoadingOnboardingPreferences;
    private bool _isApplyingWorkspacePrivacyPreferences;
    private bool _isRefreshingHistoryFilterSections;
    private bool _isRefreshingTableSectionFilterOptions;
    private bool _isApplyingSnapshotSelection;

    /// <summary>
    /// Replacing the invoice detail also raises notifications for HasSelectedInvoiceDetail and both
    /// selected-record-detail flags. Changes made inside the existing object raise notifications on
    /// that object, not here.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedInvoiceDetail))]
    [NotifyPropertyChangedFor(nameof(HasDesignedSelectedRecordDetail))]
    [NotifyPropertyChangedFor(nameof(HasGenericSelectedRecordDetail))]
    private InvoiceRecordDetailViewModel selectedInvoiceDetail;

    /// <summary>
    /// Each balance-sheet group has a positive and a negative flag. Neither one notifies for the
    /// other, so setting one leaves the other's value as it was.
    /// </summary>
    [ObservableProperty]
    private bool hasBalanceSheetAssets;

    [ObservableProperty]
    private bool hasNoBalanceSheetAssets;

    [ObservableProperty]
    private bool hasBalanceSheetLiabilities;

    [ObservableProperty]
    private bool hasNoBalanceSheetLiabilities;

    [ObservableProperty]
    private bool hasBalanceSheetEquity;

    [ObservableProperty]
    private bool hasNoBalanceSheetEquity;

    /// <summary>
    /// Email subject and body as observable text, separate from the DefaultEmailTemplate constants
    /// above.
    /// </summary>
    [ObservableProperty]
    private string emailTemplateSubject;

    [ObservableProperty]
    private string emailTemplateBody;

    [ObservableProperty]
    private bool isNavigationMenuPinned;

    /// <summary>
    /// Also raises ShowGettingStartedBanner. HasReportData raises the same name, so the banner
    /// re-evaluates when either of the two changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowGettingStartedBanner))]
    private bool isGettingStartedDismissed;

    [ObservableProperty]
    private bool isPrivacyNoticeAcknowledged;

    /// <summary>
    /// Changing the workspace name also re-raises HeaderWorkspaceName.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HeaderWorkspaceName))]
    private string workspaceName;

    [ObservableProperty]
    private string workspaceState;

    /// <summary>
    /// Expanding or collapsing also re-raises StorageSummaryDisclosureGlyph, so the glyph follows
    /// the expanded state.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StorageSummaryDisclosureGlyph))]
    private bool isStorageSummaryExpanded;

    [ObservableProperty]
    private string selectedTitle;

    [ObservableProperty]
    private string selectedDescription;

    /// <summary>
    /// Independent flags for the two export formats, so PDF and XLSX can be enabled separately.
    /// </summary>
    [ObservableProperty]
    private bool canExportCurrentReportPdf;

    [ObservableProperty]
    private bool canExportCurrentReportXlsx;

    /// <summary>
    /// Each surface has its own visibility flag, and none notifies another. Several can therefore
    /// be true at once unless each one is assigned.
    /// </summary>
    [ObservableProperty]
    private bool isWorkspaceSurfaceVisible;

    [ObservableProperty]
    private bool isDashboardSurfaceVisible;

    /// <summary>
    /// The empty and loaded dashboard states are separate flags with no link between them.
    /// </summary>
    [ObservableProperty]
    private bool isDashboardEmptySurfaceVisible;

    [ObservableProperty]
    private bool isDashboardLoadedSurfaceVisible;

    [ObservableProperty]
    private bool hasFinancialDashboardData;

    [ObservableProperty]
    private bool isFinancialDashboardEmptyVisible;

    [ObservableProperty]
    private string dashboardPerformanceSubtitle;

    /// <summary>
    /// Chart shapes and scale labels are stored as strings, so they arrive here already in text
    /// form.
    /// </summary>
    [ObservableProperty]
    private string dashboardCashInLineGeometry;

    [ObservableProperty]
    private string dashboardCashInAreaGeometry;

    [ObservableProperty]
    private string dashboardCashOutLineGeometry;

    [ObservableProperty]
    private string dashboardCashOutAreaGeometry;

    [ObservableProperty]
    private string dashboardCashFlowScaleTop;

    [ObservableProperty]
    private string dashboardCashFlowScaleMid;

    [ObservableProperty]
    private string dashboardBankNetLabel;

    /// <summary>
    /// Brush stored as a string, not as a brush object.
    /// </summary>
    [ObservableProperty]
    private string dashboardBankNetBrush;

    /// <summary>
    /// Receivable and payable summaries are objects. Notification here fires only when a different
    /// instance is assigned.
    /// </summary>
    [ObservableProperty]
    private DashboardOwingViewModel dashboardReceivables;

    [ObservableProperty]
    private DashboardOwingViewModel dashboardPayables;

    [ObservableProperty]
    private bool isSearchSurfaceVisible;

    [ObservableProperty]
    private bool isDataTablesSurfaceVisible;

    [ObservableProperty]
    private bool isOrganisationDetailsSurfaceVisible;

    [ObservableProperty]
    private bool isGardeVoMetadataSurfaceVisible;

    [ObservableProperty]
    private bool isNarrativeTimelineSurfaceVisible;

    [ObservableProperty]
    private bool isGlExceptionsSurfaceVisible;

    [ObservableProperty]
    private bool isGeneralLedgerSurfaceVisible;

    [ObservableProperty]
    private bool isTransactionTrailSurfaceVisible;

    [ObservableProperty]
    private bool isTrackingUsageSurfaceVisible;

    [ObservableProperty]
    private bool isAttachmentComplianceSurfaceVisible;

    [ObservableProperty]
    private bool isPaymentAuditSurfaceVisible;

    [ObservableProperty]
    private bool isChainFracturesSurfaceVisible;

    [ObservableProperty]
    private bool isBackDatedSurfaceVisible;

    [ObservableProperty]
    private bool isPaymentPerformanceSurfaceVisible;

    [ObservableProperty]
    private bool isSalesSurfaceVisible;

    [ObservableProperty]
    private bool isAgedReportsSurfaceVisible;

    [ObservableProperty]
    private bool isAgedReceivablesSurfaceVisible;

    [ObservableProperty]
    private bool isAgedPayablesSurfaceVisible;

    [ObservableProperty]
    private bool isBankSummarySurfaceVisible;

    [ObservableProperty]
    private bool isTrialBalanceSurfaceVisible;

    [ObservableProperty]
    private bool isProfitAndLossSurfaceVisible;

    [ObservableProperty]
    private bool isBalanceSheetSurfaceVisible;

    [ObservableProperty]
    private bool isProtectedExportSurfaceVisible;

    [ObservableProperty]
    private bool isStandaloneSurfaceVisible;

    [ObservableProperty]
    private bool isFeatureAnalysisSurfaceVisible;

    [ObservableProperty]
    private bool isFeatureGuideSurfaceVisible;

    [ObservableProperty]
    private bool isAuditExploreNarrativesSurfaceVisible;

    [ObservableProperty]
    private bool isHelpInstructionsSurfaceVisible;

    [ObservableProperty]
    private bool isHelpIndexSurfaceVisible;

    [ObservableProperty]
    private bool isTechnicalNoteSurfaceVisible;

    [ObservableProperty]
    private bool isPrivacySurfaceVisible;

    [ObservableProperty]
    private bool isSettingsSurfaceVisible;

    [ObservableProperty]
    private bool isChangelogSurfaceVisible;

    [ObservableProperty]
    private bool isFeedbackSurfaceVisible;

    [ObservableProperty]
    private bool isXmlViewerSurfaceVisible;

    /// <summary>
    /// Raised only when a different persona is assigned.
    /// </summary>
    [ObservableProperty]
    private FeatureGuidePersonaViewModel selectedFeatureGuidePersona;

    [ObservableProperty]
    private string statusMessage;

    /// <summary>
    /// Replacing the report data also re-raises the header record and table counts, MappingSummary
    /// and ReviewHint. Assigning a value that compares equal raises nothing.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HeaderRecordCountText))]
    [NotifyPropertyChangedFor(nameof(HeaderTableCountText))]
    [NotifyPropertyChangedFor(nameof(MappingSummary))]
    [NotifyPropertyChangedFor(nameof(ReviewHint))]
    private ReportData currentReportData;

    /// <summary>
    /// Source XML and the import scan results are stored as display text.
    /// </summary>
    [ObservableProperty]
    private string sourceXmlContent;

    [ObservableProperty]
    private string sourceXmlSummary;

    [ObservableProperty]
    private string xmlImportScanSummary;

    [ObservableProperty]
    private string xmlImportScanDetails;

    /// <summary>
    /// Also re-raises the header counts, HasNoReportData, ShowGettingStartedBanner and
    /// HasDashboardData, so all of them refresh together when report data appears or goes away.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HeaderRecordCountText))]
    [NotifyPropertyChangedFor(nameof(HeaderTableCountText))]
    [NotifyPropertyChangedFor(nameof(HasNoReportData))]
    [NotifyPropertyChangedFor(nameof(ShowGettingStartedBanner))]
    [NotifyPropertyChangedFor(nameof(HasDashboardData))]
    private bool hasReportData;

    /// <summary>
    /// One independent flag per export permission. None notifies another, so every combination of
    /// values can occur.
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

    /// <summary>
    /// Separate AI-story options for protected and unprotected standalone exports. Setting one
    /// leaves the other unchanged.
    /// </summary>
    [ObservableProperty]
    private bool protectedStandaloneIncludeAiStory;

    [ObservableProperty]
    private bool standaloneIncludeAiStory;

    /// <summary>
    /// Version, protection state and summary of the last standalone export, each stored separately.
    /// </summary>
    [ObservableProperty]
    private string lastStandaloneExportVersion;

    [ObservableProperty]
    private bool wasLastStandaloneExportProtected;

    [ObservableProperty]
    private string lastStandaloneExportSummary;

    /// <summary>
    /// Observable link properties, separate from the Default…Url constants above.
    /// </summary>
    [ObservableProperty]
    private string registrationUrl;

    [ObservableProperty]
    private string gardeVoHomeUrl;

    /// <summary>
    /// Both the selected theme and the effective theme re-raise HeaderThemeLabel and
    /// IsHeaderLightTheme, so the header refreshes when either one changes.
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
    /// Toggling greyscale re-raises HeaderGreyscaleLabel.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HeaderGreyscaleLabel))]
    private bool isGreyscaleMode;

    [ObservableProperty]
    private bool isRowColorCodingEnabled;

    /// <summary>
    /// Toggling forensic mode re-raises HeaderDataModeLabel.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HeaderDataModeLabel))]
    private bool isForensicMode;

    [ObservableProperty]
    private string appearanceSummary;

    /// <summary>
    /// The expiry date is stored as a string, not as a date type.
    /// </summary>
    [ObservableProperty]
    private string protectedStandaloneExpiryDate;

    [ObservableProperty]
    private bool isProtectedPackageMode;

    [ObservableProperty]
    private string protectedPackagePermissionSummary;

    /// <summary>
    /// Changing the selected table re-raises five dependents, among them the invoice-record flag,
    /// both selected-record-detail flags, IsHistoryNotesTableSelected and
    /// SelectedTableFilterHeading.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedInvoiceRecord))]
    [NotifyPropertyChangedFor(nameof(HasDesignedSelectedRecordDetail))]
    [NotifyPropertyChangedFor(nameof(HasGenericSelectedRecordDetail))]
    [NotifyPropertyChangedFor(nameof(IsHistoryNotesTableSelected))]
    [NotifyPropertyChangedFor(nameof(SelectedTableFilterHeading))]
    private string selectedTableName;

    [ObservableProperty]
    private string selectedTableSummary;

    [ObservableProperty]
    private string organisationDetailsSummary;

    [ObservableProperty]
    private string gardeVoMetadataSummary;

    [ObservableProperty]
    private string gardeVoManifestSummary;

    /// <summary>
    /// Flags for whether manifest fields and metadata snapshots exist, kept apart from the summary
    /// texts.
    /// </summary>
    [ObservableProperty]
    private bool hasGardeVoManifestFields;

    [ObservableProperty]
    private bool hasGardeVoMetadataSnapshots;

    /// <summary>
    /// Free-text filter plus a chosen column and that column's own filter text.
    /// </summary>
    [ObservableProperty]
    private string tableFilterText;

    [ObservableProperty]
    private string selectedColumnFilter;

    [ObservableProperty]
    private string columnFilterText;

    /// <summary>
    /// Each History &amp; Notes date bound exists twice, as a string and as a nullable
    /// DateTimeOffset. Each is a separate observable property with its own notification.
    /// </summary>
    [ObservableProperty]
    private string historyNotesDateFrom;

    [ObservableProperty]
    private DateTimeOffset? historyNotesDateFromValue;

    [ObservableProperty]
    private string historyNotesDateTo;

    [ObservableProperty]
    private DateTimeOffset? historyNotesDateToValue;

    [ObservableProperty]
    private string historyNotesSearchText;

    [ObservableProperty]
    private string historyNotesFilterSummary;

    /// <summary>
    /// Visibility of the table-section filter as a whole, with a separate flag for each control
    /// inside it.
    /// </summary>
    [ObservableProperty]
    private bool isTableSectionFilterVisible;

    [ObservableProperty]
    private string selectedTableSectionStatus;

    [ObservableProperty]
    private string selectedTableSectionType;

    /// <summary>
    /// Table-section date bounds are also held as text/DateTimeOffset? pairs, each notifying on its
    /// own.
    /// </summary>
    [ObservableProperty]
    private string tableSectionDateFrom;

    [ObservableProperty]
    private DateTimeOffset? tableSectionDateFromValue;

    [ObservableProperty]
    private string tableSectionDateTo;

    [ObservableProperty]
    private DateTimeOffset? tableSectionDateToValue;

    [ObservableProperty]
    private string tableSectionContactSearch;

    [ObservableProperty]
    private string tableSectionReferenceSearch;

    [ObservableProperty]
    private string tableSectionFilterSummary;

    [ObservableProperty]
    private bool isTableSectionStatusFilterVisible;

    [ObservableProperty]
    private bool isTableSectionTypeFilterVisible;

    [ObservableProperty]
    private bool isTableSectionDateFilterVisible;

    [ObservableProperty]
    private bool isTableSectionPrimarySearchVisible;

    [ObservableProperty]
    private bool isTableSectionSecondarySearchVisible;

    /// <summary>
    /// Labels and placeholders for the two table-section search boxes are observable, so bound
    /// captions follow whatever text is assigned.
    /// </summary>
    [ObservableProperty]
    private string tableSectionPrimarySearchLabel;

    [ObservableProperty]
    private string tableSectionPrimarySearchPlaceholder;

    [ObservableProperty]
    private string tableSectionSecondarySearchLabel;

    [ObservableProperty]
    private string tableSectionSecondarySearchPlaceholder;

    /// <summary>
    /// A page-number change re-raises both CanGoToPreviousPage and CanGoToNextPage.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanGoToPreviousPage))]
    [NotifyPropertyChangedFor(nameof(CanGoToNextPage))]
    private int currentPageNumber;

    /// <summary>
    /// Only CanGoToNextPage is re-raised here. A binding to CanGoToPreviousPage therefore refreshes
    /// when the page number changes, not when the total changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanGoToNextPage))]
    private int totalPages;

    [ObservableProperty]
    private string pageSummary;

    /// <summary>
    /// Sort column, direction and summary text are three separate properties.
    /// </summary>
    [ObservableProperty]
    private string sortHeader;

    [ObservableProperty]
    private bool isSortDescending;

    [ObservableProperty]
    private string sortSummary;

    [ObservableProperty]
    private string selectedRecordTitle;

    [ObservableProperty]
    private string selectedRecordSummary;

    /// <summary>
    /// Each popup has its own visibility flag, so showing one does not hide another.
    /// </summary>
    [ObservableProperty]
    private bool isSearchResultPopupVisible;

    [ObservableProperty]
    private bool isRecordNarrativePopupVisible;

    [ObservableProperty]
    private bool isRecordAttachmentsPopupVisible;

    [ObservableProperty]
    private bool isReportDrillDownPopupVisible;

    /// <summary>
    /// Drill-down title, search, summary, file base and source section, all held as text.
    /// </summary>
    [ObservableProperty]
    private string reportDrillDownTitle;

    [ObservableProperty]
    private string reportDrillDownSubtitle;

    [ObservableProperty]
    private string reportDrillDownSearchText;

    [ObservableProperty]
    private string reportDrillDownSummary;

    [ObservableProperty]
    private string reportDrillDownFileBase;

    [ObservableProperty]
    private string reportDrillDownSourceSection;

    [ObservableProperty]
    private bool isQuickSearchPopupVisible;

    /// <summary>
    /// Toggling the missing-sections list also re-raises MissingSectionsToggleLabel.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MissingSectionsToggleLabel))]
    private bool isMissingSectionsListVisible;

    [ObservableProperty]
    private string missingSectionsSummary;

    [ObservableProperty]
    private string missingSectionsDetail;

    [ObservableProperty]
    private string searchResultPopupTitle;

    [ObservableProperty]
    private string searchResultPopupSubtitle;

    /// <summary>
    /// Whether version history exists and its summary are stored separately.
    /// </summary>
    [ObservableProperty]
    private bool hasSelectedRecordVersionHistory;

    [ObservableProperty]
    private string selectedRecordVersionHistorySummary;

    /// <summary>
    /// Linked attachment folder and browser state. The browser's result count is a string, not a
    /// number.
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
    /// HasSnapshotOptions and IsSnapshotCompareMode both re-raise
    /// IsSnapshotViewAsOfSelectorVisible, so the selector re-evaluates when either one changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSnapshotViewAsOfSelectorVisible))]
    private bool hasSnapshotOptions;

    [ObservableProperty]
    private string selectedSnapshotOption;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSnapshotViewAsOfSelectorVisible))]
    private bool isSnapshotCompareMode;

    /// <summary>
    /// The two snapshot choices compared in compare mode.
    /// </summary>
    [ObservableProperty]
    private string selectedSnapshotCompareA;

    [ObservableProperty]
    private string selectedSnapshotCompareB;

    [ObservableProperty]
    private string snapshotSummary;

    [ObservableProperty]
    private string sectionImportSummary;

    /// <summary>
    /// Global search text, saved-search names and advanced-search match mode.
    /// </summary>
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

    /// <summary>
    /// Report figures are typed as strings, so counts and totals arrive here already formatted for
    /// display.
    /// </summary>
    [ObservableProperty]
    private string salesReportSummary;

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

    [ObservableProperty]
    private string agedPayablesCurrent;

    [ObservableProperty]
    private string agedPayables30;

    [ObservableProperty]
    private string agedPayablesTotal;

    [ObservableProperty]
    private string agedReportsAsOfDate;

    /// <summary>
    /// Inputs for document attachment export. The date bounds are plain strings, unlike the
    /// DateTimeOffset? pairs above.
    /// </summary>
    [ObservableProperty]
    private string selectedDocumentAttachmentExportType;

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

    /// <summary>
    /// Each of these profit and loss values re-raises a differently named display property, for
    /// example Revenue re-raises ProfitAndLossSalesTotal.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ProfitAndLossSalesTotal))]
    private string profitAndLossRevenue;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ProfitAndLossOperatingExpensesTotal))]
    private string profitAndLossExpenses;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ProfitAndLossNetOperatingProfit))]
    private string profitAndLossNetProfit;

    /// <summary>
    /// The account counts re-raise their …CountText counterparts.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ProfitAndLossIncomeAccountCountText))]
    private string profitAndLossRevenueAccountCount;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ProfitAndLossExpenseAccountCountText))]
    private string profitAndLossExpenseAccountCount;

    [ObservableProperty]
    private string profitAndLossState;

    [ObservableProperty]
    private string profitAndLossPeriodCoverage;

    [ObservableProperty]
    private string profitAndLossCheckLabel;

    /// <summary>
    /// The has/has-no income and expense flags are independent pairs, and neither member notifies
    /// the other.
    /// </summary>
    [ObservableProperty]
    private bool hasProfitAndLossIncomeAccounts;

    [ObservableProperty]
    private bool hasNoProfitAndLossIncomeAccounts;

    [ObservableProperty]
    private bool hasProfitAndLossExpenseAccounts;

    [ObservableProperty]
    private bool hasNoProfitAndLossExpenseAccounts;

    /// <summary>
    /// The profit and loss period, source type and monthly breakdown toggle.
    /// </summary>
    [ObservableProperty]
    private string profitAndLossDateFrom;

    [ObservableProperty]
    private string profitAndLossDateTo;

    [ObservableProperty]
    private string selectedProfitAndLossSourceType;

    [ObservableProperty]
    private bool showProfitAndLossMonthlyBreakdown;

    [ObservableProperty]
    private string profitAndLossMonthlySummary;

    /// <summary>
    /// Comparison mode, with a second period, its totals and the variances, all stored as text.
    /// </summary>
    [ObservableProperty]
    private bool compareProfitAndLossPeriods;

    [ObservableProperty]
    private string profitAndLossCompareDateFrom;

    [ObservableProperty]
    private string profitAndLossCompareDateTo;

    [ObservableProperty]
    private string profitAndLossCompareRevenue;

    [ObservableProperty]
    private string profitAndLossCompareExpenses;

    [ObservableProperty]
    private string profitAndLossCompareNetProfit;

    [ObservableProperty]
    private string profitAndLossRevenueVariance;

    [ObservableProperty]
    private string profitAndLossExpensesVariance;

    [ObservableProperty]
    private string profitAndLossNetProfitVariance;

    [ObservableProperty]
    private string profitAndLossCompareSummary;

    /// <summary>
    /// Balance sheet totals, difference, state, check label and as-at date, all as display strings.
    /// </summary>
    [ObservableProperty]
    private string balanceSheetSummary;

    [ObservableProperty]
    private string balanceSheetAssetsTotal;

    [ObservableProperty]
    private string balanceSheetLiabilitiesTotal;

    [ObservableProperty]
    private string balanceSheetEquityTotal;

    [ObservableProperty]
    private string balanceSheetLiabilitiesAndEquityTotal;

    [ObservableProperty]
    private string balanceSheetDifference;

    [ObservableProperty]
    private string balanceSheetState;

    [ObservableProperty]
    private string balanceSheetCheckLabel;

    [ObservableProperty]
    private string balanceSheetAsAtDate;

    /// <summary>
    /// Attachment coverage figures plus the mode, search and result count for the attachment
    /// report.
    /// </summary>
    [ObservableProperty]
    private string attachmentReportSummary;

    [ObservableProperty]
    private string attachmentReportTotalRecords;

    [ObservableProperty]
    private string attachmentReportWithAttachments;

    [ObservableProperty]
    private string attachmentReportMissingAttachments;

    [ObservableProperty]
    private string attachmentReportCoverage;

    [ObservableProperty]
    private string selectedAttachmentReportMode;

    [ObservableProperty]
    private string attachmentReportSearchText;

    [ObservableProperty]
    private string attachmentReportResultCount;

    /// <summary>
    /// Both the selected count and the selectable count re-raise AttachmentReportSelectionSummary
    /// and AreAllSelectableAttachmentReportRowsSelected. Those flags refresh when either count
    /// moves.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedAttachmentReportRows))]
    [NotifyPropertyChangedFor(nameof(AttachmentReportSelectionSummary))]
    [NotifyPropertyChangedFor(nameof(AreAllSelectableAttachmentReportRowsSelected))]
    private int selectedAttachmentReportRowCount;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectableAttachmentReportRows))]
    [NotifyPropertyChangedFor(nameof(AttachmentReportSelectionSummary))]
    [NotifyPropertyChangedFor(nameof(AreAllSelectableAttachmentReportRowsSelected))]
    private int selectableAttachmentReportRowCount;

    /// <summary>
    /// Payment audit totals and filters. The date, amount and reference filters are all raw text.
    /// </summary>
    [ObservableProperty]
    private string paymentAuditSummary;

    [ObservableProperty]
    private string paymentAuditTotalPayments;

    [ObservableProperty]
    private string paymentAuditFilteredPayments;

    [ObservableProperty]
    private string paymentAuditFilteredAmount;

    [ObservableProperty]
    private string selectedPaymentAuditType;

    [ObservableProperty]
    private string paymentAuditDateFilter;

    [ObservableProperty]
    private string paymentAuditAmountFilter;

    [ObservableProperty]
    private string paymentAuditReferenceFilter;

    /// <summary>
    /// Chain fracture total and one count per fracture kind, plus search text.
    /// </summary>
    [ObservableProperty]
    private string chainFractureSummary;

    [ObservableProperty]
    private string chainFractureTotal;

    [ObservableProperty]
    private string chainFractureUnlinkedPayments;

    [ObservableProperty]
    private string chainFractureUnrecognisedRevenue;

    [ObservableProperty]
    private string chainFractureUnpostedBills;

    [ObservableProperty]
    private string chainFractureOrphanCredits;

    [ObservableProperty]
    private string chainFractureSearchText;

    /// <summary>
    /// Payment performance figures and filter inputs, all as strings.
    /// </summary>
    [ObservableProperty]
    private string paymentPerformanceSummary;

    [ObservableProperty]
    private string paymentPerformanceCustomerCount;

    [ObservableProperty]
    private string paymentPerformanceAverageDaysToPay;

    [ObservableProperty]
    private string paymentPerformanceAverageOnTime;

    [ObservableProperty]
    private string paymentPerformanceTotalOutstanding;

    [ObservableProperty]
    private string paymentPerformanceDateFrom;

    [ObservableProperty]
    private string paymentPerformanceDateTo;

    [ObservableProperty]
    private string paymentPerformanceSearchText;

    /// <summary>
    /// Back-dated flag counts split by severity, from critical down to low.
    /// </summary>
    [ObservableProperty]
    private string backDatedSummary;

    [ObservableProperty]
    private string backDatedTotalFlags;

    [ObservableProperty]
    private string backDatedCriticalFlags;

    [ObservableProperty]
    private string backDatedHighFlags;

    [ObservableProperty]
    private string backDatedMediumFlags;

    [ObservableProperty]
    private string backDatedLowFlags;

    [ObservableProperty]
    private string backDatedSearchText;

    /// <summary>
    /// Tracking usage figures, search text and the caption for the expand-all control.
    /// </summary>
    [ObservableProperty]
    private string trackingUsageSummary;

    [ObservableProperty]
    private string trackingUsageSlots;

    [ObservableProperty]
    private string trackingUsageOptions;

    [ObservableProperty]
    private string trackingUsageTrackedLineItems;

    [ObservableProperty]
    private string trackingUsageNetAmount;

    [ObservableProperty]
    private string trackingUsageSearchText;

    [ObservableProperty]
    private string trackingUsageExpandAllLabel;

    /// <summary>
    /// Transaction trail chain counts, total value, search text and view mode.
    /// </summary>
    [ObservableProperty]
    private string transactionTrailSummary;

    [ObservableProperty]
    private string transactionTrailTotalChains;

    [ObservableProperty]
    private string transactionTrailCompleteChains;

    [ObservableProperty]
    private string transactionTrailPartialChains;

    [ObservableProperty]
    private string transactionTrailOrphanedChains;

    [ObservableProperty]
    private string transactionTrailTotalValue;

    [ObservableProperty]
    private string transactionTrailSearchText;

    [ObservableProperty]
    private string selectedTransactionTrailViewMode;

    [ObservableProperty]
    private string transactionTrailViewModeSummary;

    /// <summary>
    /// Narrative timeline counts by event kind, all as display strings.
    /// </summary>
    [ObservableProperty]
    private string narrativeTimelineSummary;

    [ObservableProperty]
    private string narrativeTimelineTotalEvents;

    [ObservableProperty]
    private string narrativeTimelineCreatedEvents;

    [ObservableProperty]
    private string narrativeTimelineModifiedEvents;

    [ObservableProperty]
    private string narrativeTimelineStatusChangedEvents;

    [ObservableProperty]
    private string narrativeTimelinePaymentEvents;

    [ObservableProperty]
    private string narrativeTimelineVoidedEvents;

    [ObservableProperty]
    private string narrativeTimelineHistoryEvents;

    [ObservableProperty]
    private string narrativeTimelineSearchText;

    /// <summary>
    /// Raised only when a different contact filter object is assigned.
    /// </summary>
    [ObservableProperty]
    private NarrativeContactFilterViewModel selectedNarrativeTimelineContact;

    /// <summary>
    /// Nullable date bounds for the narrative timeline.
    /// </summary>
    [ObservableProperty]
    private DateTimeOffset? narrativeTimelineDateFrom;

    [ObservableProperty]
    private DateTimeOffset? narrativeTimelineDateTo;

    /// <summary>
    /// Narrative paging follows the same pattern as table paging. The current page re-raises both
    /// navigation flags, and the total re-raises only the next-page flag.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanGoToPreviousNarrativePage))]
    [NotifyPropertyChangedFor(nameof(CanGoToNextNarrativePage))]
    private int narrativeTimelineCurrentPage;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanGoToNextNarrativePage))]
    private int narrativeTimelineTotalPages;

    [ObservableProperty]
    private string narrativeTimelinePageSummary;

    [ObservableProperty]
    private string narrativeTimelineShareInput;

    /// <summary>
    /// Revealing names re-raises NarrativeTimelineNameState, which IsPiiVisible also re-raises.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NarrativeTimelineNameState))]
    private bool areNarrativeNamesRevealed;

    [ObservableProperty]
    private string narrativeTimelineSnapshotState;

    /// <summary>
    /// Both the focused section and the focused record id re-raise HasNarrativeRecordFocus.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNarrativeRecordFocus))]
    private string narrativeTimelineFocusedSection;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNarrativeRecordFocus))]
    private string narrativeTimelineFocusedRecordId;

    [ObservableProperty]
    private string narrativeTimelineFocusLabel;

    [ObservableProperty]
    private bool isNarrativeSingleRecordMode;

    /// <summary>
    /// Story audience, whether History &amp; Notes are included, and the prompt preview.
    /// </summary>
    [ObservableProperty]
    private string selectedNarrativeStoryAudience;

    [ObservableProperty]
    private bool includeNarrativeHistoryNotesInStory;

    [ObservableProperty]
    private string narrativeStoryPromptPreview;

    [ObservableProperty]
    private string narrativeOpenAiKey;

    /// <summary>
    /// New story text re-raises NarrativeStoryDisplayText. Status and error messages are stored
    /// separately.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NarrativeStoryDisplayText))]
    private string narrativeStoryText;

    [ObservableProperty]
    private string narrativeStoryStatus;

    [ObservableProperty]
    private string narrativeStoryError;

    /// <summary>
    /// General ledger totals, date bounds, search text and expand-all caption.
    /// </summary>
    [ObservableProperty]
    private string generalLedgerSummary;

    [ObservableProperty]
    private string generalLedgerAccountCount;

    [ObservableProperty]
    private string generalLedgerDebits;

    [ObservableProperty]
    private string generalLedgerCredits;

    [ObservableProperty]
    private string generalLedgerEntryCount;

    [ObservableProperty]
    private string generalLedgerDateFrom;

    [ObservableProperty]
    private string generalLedgerDateTo;

    [ObservableProperty]
    private string generalLedgerSearchText;

    [ObservableProperty]
    private string generalLedgerExpandAllLabel;

    /// <summary>
    /// GL exception counts by level, filters, large-amount threshold and sort state. The threshold
    /// is held as text.
    /// </summary>
    [ObservableProperty]
    private string glExceptionSummary;

    [ObservableProperty]
    private string glExceptionTotal;

    [ObservableProperty]
    private string glExceptionHigh;

    [ObservableProperty]
    private string glExceptionMedium;

    [ObservableProperty]
    private string glExceptionInfo;

    [ObservableProperty]
    private string glExceptionDateFrom;

    [ObservableProperty]
    private string glExceptionDateTo;

    [ObservableProperty]
    private string glExceptionSearchText;

    [ObservableProperty]
    private string glExceptionLargeAmountThreshold;

    [ObservableProperty]
    private string glExceptionSortField;

    [ObservableProperty]
    private bool isGlExceptionSortDescending;

    [ObservableProperty]
    private string glExceptionSortSummary;

    /// <summary>
    /// Changing the attachment path re-raises HasSelectedAttachmentFile.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedAttachmentFile))]
    private string selectedAttachmentPath;

    /// <summary>
    /// Also re-raises the invoice-record flag and both selected-record-detail flags, the same set
    /// that SelectedTableName touches.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedInvoiceRecord))]
    [NotifyPropertyChangedFor(nameof(HasDesignedSelectedRecordDetail))]
    [NotifyPropertyChangedFor(nameof(HasGenericSelectedRecordDetail))]
    private bool hasSelectedRecord;

    /// <summary>
    /// Toggling PII visibility re-raises PiiStateLabel, PiiStateWarning and
    /// NarrativeTimelineNameState.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PiiStateLabel))]
    [NotifyPropertyChangedFor(nameof(PiiStateWarning))]
    [NotifyPropertyChangedFor(nameof(NarrativeTimelineNameState))]
    private bool isPiiVisible;

    /// <summary>
    /// Readonly, so the dictionary instance stays fixed while its entries can still change.
    /// </summary>
    private readonly Dictionary<string, string> _sectionSearches;
    /// <summary>
    /// The ReportData object that the section searches were built against.
    /// </summary>
    private ReportData _sectionSearchData;
    private bool _refreshingActorOptions;
    private TableData _actorTable;
    private TableData _actorHistory;
    private string _actorSection;
    /// <summary>
    /// Each string key maps to a HashSet, so repeated values under one key are stored once.
    /// </summary>
    private Dictionary<string, HashSet<string>> _actors;
    private TableData _parentJournalTable;
    /// <summary>
    /// Delegate that reads a row's string pairs and returns one string. It is null until assigned.
    /// </summary>
    private Func<IReadOnlyDictionary<string, string>, string> _lineDate;

    /// <summary>
    /// Amount bounds are typed as text, with a flag and a label describing the range.
    /// </summary>
    [ObservableProperty]
    private string tableAmountMinimum;

    [ObservableProperty]
    private string tableAmountMaximum;

    [ObservableProperty]
    private bool hasAmountRange;

    [ObservableProperty]
    private string amountRangeLabel;

    [ObservableProperty]
    private bool hasActorFilter;

    /// <summary>
    /// The options list notifies only when a different list instance is assigned, not when items
    /// change.
    /// </summary>
    [ObservableProperty]
    private IReadOnlyList<string> actorFilterOptions;

    [ObservableProperty]
    private string selectedHistoryActor;

    [ObservableProperty]
    private bool hasAttachmentFilter;

    [ObservableProperty]
    private string selectedAttachmentState;

    /// <summary>
    /// Published articles are stored as an array and package articles as a read-only list.
    /// </summary>
    private HelpArticle[] _publishedArticles;
    private IReadOnlyList<HelpArticle> _packageArticles;

    /// <summary>
    /// Protected package options for audit history and review annotations.
    /// </summary>
    [ObservableProperty]
    private bool protectedPackageIncludeAuditHistory;

    [ObservableProperty]
    private bool protectedExportAllowReviewAnnotations;

    /// <summary>
    /// Help search, endpoint, status, token and draft fields. All are nullable strings.
    /// </summary>
    [ObservableProperty]
    private string? helpQuery;

    [ObservableProperty]
    private string? helpEndpoint;

    [ObservableProperty]
    private string? helpArticleStatus;

    [ObservableProperty]
    private string? helpAdminToken;

    [ObservableProperty]
    private string? draftTitle;

    [ObservableProperty]
    private string? draftSummary;

    [ObservableProperty]
    private string? draftBody;

    /// <summary>
    /// The chosen help article, separate from the id kept while editing below.
    /// </summary>
    [ObservableProperty]
    private HelpArticle? selectedHelpArticle;
    private string? _editingHelpId;

    /// <summary>
    /// Reversal filter inputs. Dates here use DateTime? rather than DateTimeOffset?.
    /// </summary>
    [ObservableProperty]
    private bool isJournalReversalsVisible;

    [ObservableProperty]
    private string reversalCategory;

    [ObservableProperty]
    private string reversalState;

    [ObservableProperty]
    private bool unresolvedReversalsOnly;

    /// <summary>
    /// Notification fires only when a different list instance is assigned.
    /// </summary>
    [ObservableProperty]
    private IReadOnlyList<string> reversalSources;

    [ObservableProperty]
    private DateTime? reversalFrom;

    [ObservableProperty]
    private DateTime? reversalTo;

    [ObservableProperty]
    private string reversalSide;

    [ObservableProperty]
    private string reversalScope;

    [ObservableProperty]
    private string reversalReview;

    [ObservableProperty]
    private string reversalReviewNote;

    [ObservableProperty]
    private string reversalSummary;

    [ObservableProperty]
    private string selectedReversalDetails;

    [ObservableProperty]
    private string reversalEvidenceSummary;

    /// <summary>
    /// Lists of reversal items and activities, with the current selection in each.
    /// </summary>
    [ObservableProperty]
    private IReadOnlyList<ReversalListItem> reversalItems;

    [ObservableProperty]
    private IReadOnlyList<ReversalActivityItem> reversalActivities;

    [ObservableProperty]
    private ReversalListItem selectedReversal;

    [ObservableProperty]
    private ReversalActivityItem selectedReversalActivity;

    /// <summary>
    /// Separate sources for reversal loading and evidence loading, so cancelling one leaves the
    /// other's token untouched.
    /// </summary>
    private CancellationTokenSource _reversalLoad;
    private CancellationTokenSource _evidenceLoad;
    /// <summary>
    /// Findings, the reviewer anchor and the full activity list, plus the current activity page at
    /// 20 items per page.
    /// </summary>
    private IReadOnlyList<ReversalFinding> _findings;
    private ReversalActivity _reviewerAnchor;
    private IReadOnlyList<ReversalActivityItem> _allReversalActivities;
    private int _activityPage;
    private const int ActivityPageSize = 20;

    [ObservableProperty]
    private string reversalPageSummary;

    private string _reviewKey;
    /// <summary>
    /// ConditionalWeakTable keys by ReportData reference and does not keep that object alive. When
    /// a ReportData is collected, its review dictionary becomes collectable too.
    /// </summary>
    private readonly ConditionalWeakTable<ReportData, Dictionary<string, ReviewState>> _sessionReviews;
    private ReviewState _reviews;
    /// <summary>
    /// Readonly, so the same semaphore instance is kept for the life of the view model.
    /// </summary>
    private readonly SemaphoreSlim _reviewWrites;
    /// <summary>
    /// Snapshot observations and their string-to-position map, plus the audit report and its page
    /// at 25 entries per page.
    /// </summary>
    private IReadOnlyList<SnapshotObservation> _snapshotObservations;
    private Dictionary<string, int> _snapshotPositions;
    private SnapshotAuditReport _snapshotAudit;
    private int _auditPage;
    private const int AuditPageSize = 25;

    /// <summary>
    /// Snapshot audit visibility, title and snapshot choices.
    /// </summary>
    [ObservableProperty]
    private bool isSnapshotAuditVisible;

    [ObservableProperty]
    private string snapshotAuditTitle;

    [ObservableProperty]
    private IReadOnlyList<string> auditSnapshotChoices;

    /// <summary>
    /// Bank updates view, new-record toggle, sections and optional date bounds.
    /// </summary>
    [ObservableProperty]
    private bool isBankUpdatesVisible;

    [ObservableProperty]
    private bool includeNewAuditRecords;

    [ObservableProperty]
    private IReadOnlyList<string> snapshotAuditSections;

    [ObservableProperty]
    private DateTimeOffset? bankUpdateFrom;

    [ObservableProperty]
    private DateTimeOffset? bankUpdateTo;

    /// <summary>
    /// Audit summary text, result rows and the available entry kinds.
    /// </summary>
    [ObservableProperty]
    private string snapshotAuditSummary;

    [ObservableProperty]
    private IReadOnlyList<SnapshotAuditEntry> snapshotAuditRows;

    [ObservableProperty]
    private IReadOnlyList<string> snapshotAuditKinds;
}
