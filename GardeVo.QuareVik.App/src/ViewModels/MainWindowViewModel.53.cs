/*
 * Holds the state of a main-window view model: fixed limits and byte sizes, static lookup tables,
 * references to import, export, report and storage services, private working fields, and a long
 * run of CommunityToolkit observable fields. Each [ObservableProperty] field gets a generated
 * public PascalCase property that raises PropertyChanged, and each NotifyPropertyChangedFor
 * attribute adds a notification for a computed property so bound views refresh together. Code must
 * assign through the generated properties, because writing a backing field directly raises
 * nothing. Many flags come in groups, such as surface visibility switches or paired balance-sheet
 * booleans, and none of these declarations keeps the members of a group consistent with each
 * other.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Avalonia;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using GardeVo.QuareVik.App.Services;
using GardeVo.QuareVik.Core;
using GardeVo.QuareVik.Import;
using GardeVo.QuareVik.Export;
using GardeVo.QuareVik.Reports;
using GardeVo.QuareVik.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Claims;
using System.Security.Cryptography;

namespace GardeVo.QuareVik.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Private constants are compile-time values substituted at each use inside this class, so
    /// changing one changes every use at once without any run-time setting.
    /// </summary>
    private const int PageSize = 20;
    private const int MaxRecentWorkspaces = 6;
    /// <summary>
    /// 5 * 1024 * 1024 evaluates to 5,242,880 bytes (5 MiB). The product is a constant int
    /// expression well inside int range, so it cannot overflow, and it is then widened to long for
    /// the field.
    /// </summary>
    private const long MaxSavedSearchesFileBytes = 5 * 1024 * 1024;
    /// <summary>
    /// Web defaults give camelCase property names, case-insensitive property matching when reading,
    /// and numbers accepted from quoted strings. WriteIndented adds line breaks and indentation, so
    /// written output is multi-line. The one static instance is shared, and System.Text.Json makes
    /// options read-only after first use, so changing a setting on it later throws
    /// InvalidOperationException.
    /// </summary>
    private static readonly JsonSerializerOptions SavedSearchJsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };
    /// <summary>
    /// Same Web defaults but without WriteIndented, so serialized output is compact on one line.
    /// Keeping it separate from SavedSearchJsonOptions means the two formats can differ without one
    /// shared instance being altered, which would throw once either had been used.
    /// </summary>
    private static readonly JsonSerializerOptions ProtectedStandaloneJsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// These static readonly references can be assigned only during type initialization and are
    /// shared by every instance. Fields typed through IReadOnlyDictionary or IReadOnlySet give no
    /// way to add entries through them, but the HashSet&lt;string&gt; and string[] fields stay
    /// mutable, so changing their contents changes them for every view model at once.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, int> ExploreSectionOrder;
    private static readonly HashSet<string> SpecialExploreTables;
    private static readonly string[] ExpectedXeroSections;
    private static readonly IReadOnlyDictionary<string, string[]> DataModeColumns;
    private static readonly IReadOnlyDictionary<string, string[]> RecordDetailFieldOrder;
    private static readonly HashSet<string> RecordDetailMetadataFields;
    private static readonly string[] DashboardExpenseColors;
    private static readonly string[] ImportWorkspaceSettingKeys;
    private static readonly IReadOnlyDictionary<string, string> FieldToSectionMap;
    private static readonly IReadOnlyDictionary<string, string> NarrativeAiSystemPrompts;
    private static readonly string[] IdentityFields;
    private static readonly string[] BatchTimelineIdentityFields;
    private static readonly IReadOnlySet<string> ReportPdfNavigationKeys;
    /// <summary>
    /// Link constants compiled into the assembly. As const strings they can't change at run time,
    /// unlike the observable URL properties declared further down, which can be reassigned and
    /// raise change notifications.
    /// </summary>
    private const string DefaultRegistrationUrl = "https://www.vendor.example/buynow";
    private const string DefaultGardeVoHomeUrl = "https://www.vendor.example";
    /// <summary>
    /// Byte counts: 32 bytes is 256 bits, with a 16-byte salt, a 12-byte IV and a 16-byte tag.
    /// Twelve bytes is the only nonce size AesGcm accepts, and 16 bytes is the largest tag size it
    /// accepts.
    /// </summary>
    private const int ProtectedStandaloneKeySizeBytes = 32;
    private const int ProtectedStandaloneSaltSizeBytes = 16;
    private const int ProtectedStandaloneIvSizeBytes = 12;
    private const int ProtectedStandaloneTagSizeBytes = 16;
    private const int ProtectedStandaloneIterations = 600000;
    /// <summary>
    /// Leading and trailing double underscores mean this text is not a date in any common format.
    /// It can therefore mark an invalid expiry inside the same string-typed value that otherwise
    /// holds a real date, without colliding with one.
    /// </summary>
    private const string InvalidProtectedStandaloneExpiryDate = "__invalid_expiry__";
    /// <summary>
    /// Six asterisks whatever the real value's length, so any value shown as this constant reveals
    /// nothing about how long the original was.
    /// </summary>
    private const string MaskedValue = "******";
    /// <summary>
    /// Readonly, so the reference is fixed once construction finishes. The navigation item it
    /// points to can still change its own state.
    /// </summary>
    private readonly NavigationItemViewModel _defaultItem;
    /// <summary>
    /// Each service reference from here on is readonly. It is assigned once during construction and
    /// can't be replaced afterwards, so every operation during this view model's lifetime goes
    /// through the same instances.
    /// </summary>
    private readonly ReportImportService _importService;
    private readonly BatchXmlImportService _batchImportService;
    private readonly CsvSectionImportService _csvSectionImportService;
    private readonly XmlSectionImportService _xmlSectionImportService;
    private readonly CsvTableExportService _csvExportService;
    private readonly InvoicePdfExportService _invoicePdfExportService;
    private readonly ReportPdfExportService _reportPdfExportService;
    private readonly ReportXlsxExportService _reportXlsxExportService;
    /// <summary>
    /// Mutable working state. Unlike the observable fields further down, these raise no change
    /// notification, so a view sees nothing of their updates unless the same code path also sets an
    /// observable property.
    /// </summary>
    private SectionSummaryViewModel _selectedSection;
    private ReportData _latestReportData;
    /// <summary>
    /// Each row is a read-only map from string keys to string values. Through IReadOnlyList this
    /// reference can't add or remove rows, but whoever owns the underlying list still can.
    /// </summary>
    private IReadOnlyList<IReadOnlyDictionary<string, string>> _currentFilteredRows;
    /// <summary>
    /// The reference is readonly but the List itself is mutable. Its contents change only by
    /// adding, removing or clearing items, never by assigning a new list to the field.
    /// </summary>
    private readonly List<ReportDrillDownRowViewModel> _allReportDrillDownRows;
    private IReadOnlyDictionary<string, string> _attachmentMatches;
    private IReadOnlyDictionary<string, string> _importedNarrativeTokens;
    private IReadOnlyDictionary<string, string> _selectedRecordSourceRow;
    private string _selectedRecordSectionName;
    /// <summary>
    /// Three levels deep: an outer string key, then an inner string key, then an ordered list of
    /// RecordVersion entries. A lookup must pass both keys in turn before it reaches the versions,
    /// and every level is read-only through these interfaces.
    /// </summary>
    private IReadOnlyDictionary<string, IReadOnlyDictionary<string, IReadOnlyList<RecordVersion>>> _currentBatchTimeline;
    /// <summary>
    /// Maps a string key to a mutable list of strings. The reference is readonly, but the
    /// dictionary and each list inside it can change in place.
    /// </summary>
    private readonly Dictionary<string, List<string>> _columnOrderBySection;
    private readonly AttachmentFolderLinker _attachmentFolderLinker;
    /// <summary>
    /// Readonly references to mutable sets. Adding the same string twice leaves one entry, and
    /// Remove on an absent string returns false without throwing, so repeated expand or collapse
    /// requests for one key leave each set consistent.
    /// </summary>
    private readonly HashSet<string> _expandedAttachmentBrowserFolders;
    private readonly HashSet<string> _expandedDocumentAttachmentPreviewFolders;
    private readonly GlobalSearchService _globalSearchService;
    private readonly AdvancedSearchService _advancedSearchService;
    private readonly SalesReportService _salesReportService;
    private readonly AgeingReportService _ageingReportService;
    private readonly BankSummaryService _bankSummaryService;
    private readonly ProfitAndLossService _profitAndLossService;
    private readonly ProfitAndLossXlsxExportService _profitAndLossXlsxExportService;
    private readonly BalanceSheetService _balanceSheetService;
    private readonly AttachmentComplianceReportService _attachmentComplianceReportService;
    private readonly DocumentAttachmentExportService _documentAttachmentExportService;
    private readonly PaymentAuditService _paymentAuditService;
    private readonly ChainFractureService _chainFractureService;
    private readonly PaymentPerformanceService _paymentPerformanceService;
    private readonly BackDatedAdjustmentService _backDatedAdjustmentService;
    private readonly TrackingUsageService _trackingUsageService;
    private readonly TransactionTrailService _transactionTrailService;
    private readonly NarrativeTimelineService _narrativeTimelineService;
    /// <summary>
    /// Held through the INarrativeAiStoryService interface rather than a concrete class, so any
    /// implementing type can fill this field without changes to this class.
    /// </summary>
    private readonly INarrativeAiStoryService _narrativeAiStoryService;
    private readonly FeatureGuideData _featureGuideData;
    /// <summary>
    /// Readonly reference exposed as IReadOnlyList, so code here can index and enumerate the
    /// sections but cannot add or remove entries through this field.
    /// </summary>
    private readonly IReadOnlyList<FeatureAnalysisSectionViewModel> _featureAnalysisSections;
    private readonly AuditExploreNarrativeData _auditExploreNarrativeData;
    private readonly StandaloneWelcomeData _standaloneWelcomeData;
    private readonly HelpManifestData _helpManifestData;
    private readonly HelpInstructionData _helpInstructionData;
    private readonly ProtectedPackageService _protectedPackageService;
    /// <summary>
    /// Not readonly, unlike the service fields around it, so the permission object can be replaced
    /// while the view model is alive. It is a plain field and raises no notification; the
    /// observable ProtectedPackagePermissionSummary further down is a separate value.
    /// </summary>
    private ProtectedPackagePermissions _protectedPackagePermissions;
    private readonly GeneralLedgerService _generalLedgerService;
    private readonly GlExceptionService _glExceptionService;
    /// <summary>
    /// Fixed feedback address and default subject. As const strings they are inlined at each use
    /// and can't be edited at run time, unlike the observable template subject and body.
    /// </summary>
    private const string FeedbackEmailAddress = "support@vendor.example";
    private const string DefaultEmailTemplateSubject = "GardeVo QuareVik Off-line backapp";
    /// <summary>
    /// The body is a single HTML string made of paragraphs, a strong heading and an unordered list.
    /// The ampersand is written as &amp;amp; so HTML renderers show a literal ampersand. Any edit
    /// must keep the tags balanced and escape further ampersands or angle brackets in the same way.
    /// </summary>
    private const string DefaultEmailTemplateBody = "<p>Please find the attached standalone report viewer file. Open the HTML file in any browser to explore your Xero backup data offline.</p><p><strong>What's New in This Release</strong></p><ul><li>Interactive data tables across all Xero backup sections</li><li>Detailed record views with cross-references and related data navigation</li><li>Full attachment support for linked downloaded attachment folders</li><li>XML source viewer, PII masking, History &amp; Notes extraction, CSV/XML imports, and protected offline exports</li></ul><p>Download QuareVik Backapp Off-line Data Viewer: https://www.vendor.example/sdm_downloads/quarevik-backapp-off-line-data-viewer/</p><p>Have a suggestion or found a bug? Visit https://www.vendor.example/featurerequestsnexgen/ to share your feedback.</p><p>Sent from GardeVo QuareVik backapp</p>";
    /// <summary>
    /// Plain navigation and paging state. _currentPageIndex is an int kept apart from the
    /// observable CurrentPageNumber, and nothing in these declarations keeps the two in step.
    /// </summary>
    private string _selectedNavigationKey;
    private int _currentPageIndex;
    /// <summary>
    /// The open workspace's database path and passphrase, held as private plain strings. Neither is
    /// observable, so no binding is notified when they change.
    /// </summary>
    private string _currentWorkspaceDatabasePath;
    private string _currentWorkspacePassphrase;
    /// <summary>
    /// Boolean fields that start false. They are plain fields, not observable, so toggling them is
    /// invisible to bindings and affects only the code in this class that reads them.
    /// </summary>
    private bool _isLoadingMenuPreferences;
    private bool _isLoadingOnboardingPreferences;
    private bool _isApplyingWorkspacePrivacyPreferences;
    private bool _isRefreshingHistoryFilterSections;
    private bool _isRefreshingTableSectionFilterOptions;
    private bool _isApplyingSnapshotSelection;

    /// <summary>
    /// Setting the generated SelectedInvoiceDetail property raises PropertyChanged for itself and
    /// for HasSelectedInvoiceDetail, HasDesignedSelectedRecordDetail and
    /// HasGenericSelectedRecordDetail, four notifications in all. The generated setter first
    /// compares old and new values with EqualityComparer&lt;T&gt;.Default, so assigning the same
    /// instance again raises none.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedInvoiceDetail))]
    [NotifyPropertyChangedFor(nameof(HasDesignedSelectedRecordDetail))]
    [NotifyPropertyChangedFor(nameof(HasGenericSelectedRecordDetail))]
    private InvoiceRecordDetailViewModel? selectedInvoiceDetail;

    /// <summary>
    /// The contact, item and designed detail fields share the HasDesignedSelectedRecordDetail and
    /// HasGenericSelectedRecordDetail notifications with the invoice detail, as do
    /// SelectedTableName and HasSelectedRecord further down. Changing any one of these refreshes
    /// both shared flags in bound views.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedContactDetail))]
    [NotifyPropertyChangedFor(nameof(HasDesignedSelectedRecordDetail))]
    [NotifyPropertyChangedFor(nameof(HasGenericSelectedRecordDetail))]
    private ContactRecordDetailViewModel? selectedContactDetail;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedItemDetail))]
    [NotifyPropertyChangedFor(nameof(HasDesignedSelectedRecordDetail))]
    [NotifyPropertyChangedFor(nameof(HasGenericSelectedRecordDetail))]
    private ItemRecordDetailViewModel? selectedItemDetail;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedDesignedRecordDetail))]
    [NotifyPropertyChangedFor(nameof(HasDesignedSelectedRecordDetail))]
    [NotifyPropertyChangedFor(nameof(HasGenericSelectedRecordDetail))]
    private DesignedRecordDetailViewModel? selectedDesignedRecordDetail;

    /// <summary>
    /// Each Has/HasNo pair is two independent observable booleans with no NotifyPropertyChangedFor
    /// link between them. Code that sets one must set the other: when assets exist,
    /// HasBalanceSheetAssets becomes true and HasNoBalanceSheetAssets must become false, or both
    /// the filled and the empty panels could be bound as visible.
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
    /// Editable counterparts of the default template constants. They are observable, so an edit
    /// raises a notification, and no declaration here seeds them from the constants.
    /// </summary>
    [ObservableProperty]
    private string emailTemplateSubject;

    [ObservableProperty]
    private string emailTemplateBody;

    [ObservableProperty]
    private bool isNavigationMenuPinned;

    /// <summary>
    /// ShowGettingStartedBanner is also raised by HasReportData further down, so the banner's
    /// visibility is refreshed when either the dismissal flag or the has-data flag changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowGettingStartedBanner))]
    private bool isGettingStartedDismissed;

    [ObservableProperty]
    private bool isPrivacyNoticeAcknowledged;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HeaderWorkspaceName))]
    private string workspaceName;

    [ObservableProperty]
    private string workspaceState;

    /// <summary>
    /// Expanding or collapsing raises StorageSummaryDisclosureGlyph as well, so the glyph bound to
    /// that property redraws on each toggle.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StorageSummaryDisclosureGlyph))]
    private bool isStorageSummaryExpanded;

    [ObservableProperty]
    private string selectedTitle;

    [ObservableProperty]
    private string selectedDescription;

    [ObservableProperty]
    private bool canExportCurrentReportPdf;

    [ObservableProperty]
    private bool canExportCurrentReportXlsx;

    /// <summary>
    /// The Is...SurfaceVisible booleans from here to IsXmlViewerSurfaceVisible are independent
    /// observable flags. No attribute ties them together, so showing one surface does not hide
    /// another unless code clears each flag itself, and more than one can be true at once.
    /// </summary>
    [ObservableProperty]
    private bool isWorkspaceSurfaceVisible;

    [ObservableProperty]
    private bool isDashboardSurfaceVisible;

    [ObservableProperty]
    private bool isDashboardEmptySurfaceVisible;

    [ObservableProperty]
    private bool isDashboardLoadedSurfaceVisible;

    [ObservableProperty]
    private bool hasFinancialDashboardData;

    [ObservableProperty]
    private bool isFinancialDashboardEmptyVisible;

    [ObservableProperty]
    private string? dashboardPerformanceSubtitle;

    [ObservableProperty]
    private string? dashboardCashInLineGeometry;

    [ObservableProperty]
    private string? dashboardCashInAreaGeometry;

    [ObservableProperty]
    private string? dashboardCashOutLineGeometry;

    [ObservableProperty]
    private string? dashboardCashOutAreaGeometry;

    [ObservableProperty]
    private string? dashboardCashFlowScaleTop;

    [ObservableProperty]
    private string? dashboardCashFlowScaleMid;

    [ObservableProperty]
    private string dashboardBankNetLabel;

    [ObservableProperty]
    private string? dashboardBankNetBrush;

    [ObservableProperty]
    private DashboardOwingViewModel? dashboardReceivables;

    [ObservableProperty]
    private DashboardOwingViewModel? dashboardPayables;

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

    [ObservableProperty]
    private FeatureGuidePersonaViewModel selectedFeatureGuidePersona;

    [ObservableProperty]
    private string statusMessage;

    /// <summary>
    /// HeaderRecordCountText and HeaderTableCountText are raised both here and by HasReportData, so
    /// the header refreshes whichever of the two changes first. This observable value is distinct
    /// from the private _latestReportData field, which raises nothing.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HeaderRecordCountText))]
    [NotifyPropertyChangedFor(nameof(HeaderTableCountText))]
    private ReportData? currentReportData;

    [ObservableProperty]
    private string sourceXmlContent;

    [ObservableProperty]
    private string sourceXmlSummary;

    [ObservableProperty]
    private string xmlImportScanSummary;

    [ObservableProperty]
    private string xmlImportScanDetails;

    /// <summary>
    /// One change raises five notifications: HasReportData itself, the two header count texts,
    /// HasNoReportData and ShowGettingStartedBanner.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HeaderRecordCountText))]
    [NotifyPropertyChangedFor(nameof(HeaderTableCountText))]
    [NotifyPropertyChangedFor(nameof(HasNoReportData))]
    [NotifyPropertyChangedFor(nameof(ShowGettingStartedBanner))]
    private bool hasReportData;

    /// <summary>
    /// All nine ProtectedExportAllow toggles start true. They are the only observable fields here
    /// with an initializer, so a fresh instance allows each listed option until something clears
    /// it, while every other observable boolean, such as ProtectedStandaloneIncludeAiStory, starts
    /// false.
    /// </summary>
    [ObservableProperty]
    private bool protectedExportAllowDataImports = true;

    [ObservableProperty]
    private bool protectedExportAllowCsvExports = true;

    [ObservableProperty]
    private bool protectedExportAllowDocumentExports = true;

    [ObservableProperty]
    private bool protectedExportAllowNarrativeTimelineExports = true;

    [ObservableProperty]
    private bool protectedExportAllowAttachmentDownloads = true;

    [ObservableProperty]
    private bool protectedExportAllowAttachmentEvidenceExport = true;

    [ObservableProperty]
    private bool protectedExportAllowProtectedReExport = true;

    [ObservableProperty]
    private bool protectedExportAllowInvoicePdfExport = true;

    [ObservableProperty]
    private bool protectedExportAllowInvoiceDataExport = true;

    [ObservableProperty]
    private bool protectedStandaloneIncludeAiStory;

    [ObservableProperty]
    private bool standaloneIncludeAiStory;

    [ObservableProperty]
    private string lastStandaloneExportVersion;

    [ObservableProperty]
    private bool wasLastStandaloneExportProtected;

    [ObservableProperty]
    private string? lastStandaloneExportSummary;

    [ObservableProperty]
    private string registrationUrl;

    [ObservableProperty]
    private string gardeVoHomeUrl;

    /// <summary>
    /// The selected and effective themes both raise HeaderThemeLabel and IsHeaderLightTheme, so the
    /// header refreshes when either value changes, whichever of the two those properties read.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HeaderThemeLabel))]
    [NotifyPropertyChangedFor(nameof(IsHeaderLightTheme))]
    private string? selectedAppearanceTheme;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HeaderThemeLabel))]
    [NotifyPropertyChangedFor(nameof(IsHeaderLightTheme))]
    private string? effectiveAppearanceTheme;

    /// <summary>
    /// Toggling greyscale raises HeaderGreyscaleLabel, and toggling forensic mode further down
    /// raises HeaderDataModeLabel, so each header label follows its own flag.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HeaderGreyscaleLabel))]
    private bool isGreyscaleMode;

    [ObservableProperty]
    private bool isRowColorCodingEnabled;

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
    private string? protectedPackagePermissionSummary;

    /// <summary>
    /// Changing the table raises six notifications: SelectedTableName, HasSelectedInvoiceRecord,
    /// the two shared record-detail flags, IsHistoryNotesTableSelected and
    /// SelectedTableFilterHeading.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedInvoiceRecord))]
    [NotifyPropertyChangedFor(nameof(HasDesignedSelectedRecordDetail))]
    [NotifyPropertyChangedFor(nameof(HasGenericSelectedRecordDetail))]
    [NotifyPropertyChangedFor(nameof(IsHistoryNotesTableSelected))]
    [NotifyPropertyChangedFor(nameof(SelectedTableFilterHeading))]
    private string? selectedTableName;

    [ObservableProperty]
    private string? selectedTableSummary;

    [ObservableProperty]
    private string? organisationDetailsSummary;

    [ObservableProperty]
    private string? gardeVoMetadataSummary;

    [ObservableProperty]
    private string? gardeVoManifestSummary;

    [ObservableProperty]
    private bool hasGardeVoManifestFields;

    [ObservableProperty]
    private bool hasGardeVoMetadataSnapshots;

    [ObservableProperty]
    private string tableFilterText;

    [ObservableProperty]
    private string selectedColumnFilter;

    [ObservableProperty]
    private string columnFilterText;

    /// <summary>
    /// Each date filter exists twice, as typed text and as a DateTimeOffset? picker value. They are
    /// separate observable fields, so nothing here converts one into the other, and a null picker
    /// value holds no date at all.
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
    private string? historyNotesFilterSummary;

    [ObservableProperty]
    private bool isTableSectionFilterVisible;

    [ObservableProperty]
    private string selectedTableSectionStatus;

    [ObservableProperty]
    private string selectedTableSectionType;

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

    [ObservableProperty]
    private string? tableSectionPrimarySearchLabel;

    [ObservableProperty]
    private string? tableSectionPrimarySearchPlaceholder;

    [ObservableProperty]
    private string? tableSectionSecondarySearchLabel;

    [ObservableProperty]
    private string? tableSectionSecondarySearchPlaceholder;

    /// <summary>
    /// Changing the page number raises both CanGoToPreviousPage and CanGoToNextPage, while
    /// TotalPages raises only CanGoToNextPage. For example, moving from page 1 to page 2 of 3
    /// refreshes both buttons, but total pages dropping from 3 to 2 refreshes only the next button.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanGoToPreviousPage))]
    [NotifyPropertyChangedFor(nameof(CanGoToNextPage))]
    private int currentPageNumber;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanGoToNextPage))]
    private int totalPages;

    [ObservableProperty]
    private string pageSummary;

    [ObservableProperty]
    private string? sortHeader;

    [ObservableProperty]
    private bool isSortDescending;

    [ObservableProperty]
    private string sortSummary;

    [ObservableProperty]
    private string? selectedRecordTitle;

    [ObservableProperty]
    private string? selectedRecordSummary;

    [ObservableProperty]
    private bool isSearchResultPopupVisible;

    [ObservableProperty]
    private bool isRecordNarrativePopupVisible;

    [ObservableProperty]
    private bool isRecordAttachmentsPopupVisible;

    [ObservableProperty]
    private bool isReportDrillDownPopupVisible;

    [ObservableProperty]
    private string reportDrillDownTitle;

    [ObservableProperty]
    private string reportDrillDownSubtitle;

    [ObservableProperty]
    private string reportDrillDownSearchText;

    [ObservableProperty]
    private string reportDrillDownSummary;

    [ObservableProperty]
    private string? reportDrillDownFileBase;

    [ObservableProperty]
    private string reportDrillDownSourceSection;

    [ObservableProperty]
    private bool isQuickSearchPopupVisible;

    /// <summary>
    /// Showing or hiding the list also raises MissingSectionsToggleLabel, so the toggle text
    /// follows the list's visibility.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MissingSectionsToggleLabel))]
    private bool isMissingSectionsListVisible;

    [ObservableProperty]
    private string? missingSectionsSummary;

    [ObservableProperty]
    private string? missingSectionsDetail;

    [ObservableProperty]
    private string? searchResultPopupTitle;

    [ObservableProperty]
    private string? searchResultPopupSubtitle;

    [ObservableProperty]
    private bool hasSelectedRecordVersionHistory;

    [ObservableProperty]
    private string? selectedRecordVersionHistorySummary;

    [ObservableProperty]
    private string? linkedAttachmentFolder;

    [ObservableProperty]
    private string attachmentLinkSummary;

    [ObservableProperty]
    private bool isAttachmentFolderBrowserVisible;

    [ObservableProperty]
    private string? attachmentFolderBrowserSearchText;

    [ObservableProperty]
    private string? attachmentFolderBrowserSummary;

    [ObservableProperty]
    private string? attachmentFolderBrowserResultCount;

    [ObservableProperty]
    private string? batchImportSummary;

    /// <summary>
    /// HasSnapshotOptions and IsSnapshotCompareMode both raise IsSnapshotViewAsOfSelectorVisible,
    /// so that selector's visibility is refreshed when either one changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSnapshotViewAsOfSelectorVisible))]
    private bool hasSnapshotOptions;

    [ObservableProperty]
    private string? selectedSnapshotOption;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSnapshotViewAsOfSelectorVisible))]
    private bool isSnapshotCompareMode;

    [ObservableProperty]
    private string? selectedSnapshotCompareA;

    [ObservableProperty]
    private string? selectedSnapshotCompareB;

    [ObservableProperty]
    private string? snapshotSummary;

    [ObservableProperty]
    private string? sectionImportSummary;

    [ObservableProperty]
    private string? globalSearchText;

    [ObservableProperty]
    private string globalSearchSummary;

    [ObservableProperty]
    private string? saveSearchName;

    [ObservableProperty]
    private string? advancedSearchMatchMode;

    [ObservableProperty]
    private string? advancedSearchSummary;

    [ObservableProperty]
    private string? advancedSearchSaveName;

    [ObservableProperty]
    private string? salesReportSummary;

    [ObservableProperty]
    private string? salesReportCustomerCount;

    [ObservableProperty]
    private string? salesReportInvoiceCount;

    [ObservableProperty]
    private string? salesReportTotal;

    [ObservableProperty]
    private string? agedReceivablesSummary;

    [ObservableProperty]
    private string? agedReceivablesContactCount;

    [ObservableProperty]
    private string? agedReceivablesCurrent;

    [ObservableProperty]
    private string? agedReceivables30;

    [ObservableProperty]
    private string? agedReceivablesTotal;

    [ObservableProperty]
    private string? agedPayablesSummary;

    [ObservableProperty]
    private string? agedPayablesContactCount;

    [ObservableProperty]
    private string? agedPayablesCurrent;

    [ObservableProperty]
    private string? agedPayables30;

    [ObservableProperty]
    private string? agedPayablesTotal;

    [ObservableProperty]
    private string? agedReportsAsOfDate;

    [ObservableProperty]
    private string selectedDocumentAttachmentExportType;

    [ObservableProperty]
    private string documentAttachmentExportDateFrom;

    [ObservableProperty]
    private string documentAttachmentExportDateTo;

    [ObservableProperty]
    private string documentAttachmentExportContactSearch;

    [ObservableProperty]
    private string? documentAttachmentExportSummary;

    [ObservableProperty]
    private string? documentAttachmentExportLocalSummary;

    [ObservableProperty]
    private string? profitAndLossSummary;

    [ObservableProperty]
    private string? profitAndLossRevenue;

    [ObservableProperty]
    private string? profitAndLossExpenses;

    [ObservableProperty]
    private string? profitAndLossNetProfit;

    [ObservableProperty]
    private string? profitAndLossRevenueAccountCount;

    [ObservableProperty]
    private string? profitAndLossExpenseAccountCount;

    [ObservableProperty]
    private string? profitAndLossDateFrom;

    [ObservableProperty]
    private string? profitAndLossDateTo;

    [ObservableProperty]
    private string? selectedProfitAndLossSourceType;

    [ObservableProperty]
    private bool showProfitAndLossMonthlyBreakdown;

    [ObservableProperty]
    private string? profitAndLossMonthlySummary;

    [ObservableProperty]
    private bool compareProfitAndLossPeriods;

    [ObservableProperty]
    private string? profitAndLossCompareDateFrom;

    [ObservableProperty]
    private string? profitAndLossCompareDateTo;

    [ObservableProperty]
    private string? profitAndLossCompareRevenue;

    [ObservableProperty]
    private string? profitAndLossCompareExpenses;

    [ObservableProperty]
    private string? profitAndLossCompareNetProfit;

    [ObservableProperty]
    private string? profitAndLossRevenueVariance;

    [ObservableProperty]
    private string? profitAndLossExpensesVariance;

    [ObservableProperty]
    private string? profitAndLossNetProfitVariance;

    [ObservableProperty]
    private string? profitAndLossCompareSummary;

    [ObservableProperty]
    private string? balanceSheetSummary;

    [ObservableProperty]
    private string? balanceSheetAssetsTotal;

    [ObservableProperty]
    private string? balanceSheetLiabilitiesTotal;

    [ObservableProperty]
    private string? balanceSheetEquityTotal;

    [ObservableProperty]
    private string? balanceSheetLiabilitiesAndEquityTotal;

    [ObservableProperty]
    private string? balanceSheetDifference;

    [ObservableProperty]
    private string? balanceSheetState;

    [ObservableProperty]
    private string? balanceSheetCheckLabel;

    [ObservableProperty]
    private string? balanceSheetAsAtDate;

    [ObservableProperty]
    private string? attachmentReportSummary;

    [ObservableProperty]
    private string? attachmentReportTotalRecords;

    [ObservableProperty]
    private string? attachmentReportWithAttachments;

    [ObservableProperty]
    private string? attachmentReportMissingAttachments;

    [ObservableProperty]
    private string? attachmentReportCoverage;

    [ObservableProperty]
    private string? selectedAttachmentReportMode;

    [ObservableProperty]
    private string? attachmentReportSearchText;

    [ObservableProperty]
    private string? attachmentReportResultCount;

    /// <summary>
    /// The selected and selectable counts share AttachmentReportSelectionSummary and
    /// AreAllSelectableAttachmentReportRowsSelected, and each count also raises its own Has flag.
    /// For example, selecting the last of five rows moves the selected count from 4 to 5 and
    /// re-raises the all-selected flag and the summary.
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

    [ObservableProperty]
    private string? paymentAuditSummary;

    [ObservableProperty]
    private string? paymentAuditTotalPayments;

    [ObservableProperty]
    private string? paymentAuditFilteredPayments;

    [ObservableProperty]
    private string? paymentAuditFilteredAmount;

    [ObservableProperty]
    private string selectedPaymentAuditType;

    [ObservableProperty]
    private string paymentAuditDateFilter;

    [ObservableProperty]
    private string paymentAuditAmountFilter;

    [ObservableProperty]
    private string paymentAuditReferenceFilter;

    [ObservableProperty]
    private string? chainFractureSummary;

    [ObservableProperty]
    private string? chainFractureTotal;

    [ObservableProperty]
    private string? chainFractureUnlinkedPayments;

    [ObservableProperty]
    private string? chainFractureUnrecognisedRevenue;

    [ObservableProperty]
    private string? chainFractureUnpostedBills;

    [ObservableProperty]
    private string? chainFractureOrphanCredits;

    [ObservableProperty]
    private string chainFractureSearchText;

    [ObservableProperty]
    private string? paymentPerformanceSummary;

    [ObservableProperty]
    private string? paymentPerformanceCustomerCount;

    [ObservableProperty]
    private string? paymentPerformanceAverageDaysToPay;

    [ObservableProperty]
    private string? paymentPerformanceAverageOnTime;

    [ObservableProperty]
    private string? paymentPerformanceTotalOutstanding;

    [ObservableProperty]
    private string? paymentPerformanceDateFrom;

    [ObservableProperty]
    private string? paymentPerformanceDateTo;

    [ObservableProperty]
    private string? paymentPerformanceSearchText;

    [ObservableProperty]
    private string? backDatedSummary;

    [ObservableProperty]
    private string? backDatedTotalFlags;

    [ObservableProperty]
    private string? backDatedCriticalFlags;

    [ObservableProperty]
    private string? backDatedHighFlags;

    [ObservableProperty]
    private string? backDatedMediumFlags;

    [ObservableProperty]
    private string? backDatedLowFlags;

    [ObservableProperty]
    private string? backDatedSearchText;

    [ObservableProperty]
    private string? trackingUsageSummary;

    [ObservableProperty]
    private string? trackingUsageSlots;

    [ObservableProperty]
    private string? trackingUsageOptions;

    [ObservableProperty]
    private string? trackingUsageTrackedLineItems;

    [ObservableProperty]
    private string? trackingUsageNetAmount;

    [ObservableProperty]
    private string? trackingUsageSearchText;

    [ObservableProperty]
    private string trackingUsageExpandAllLabel;

    [ObservableProperty]
    private string? transactionTrailSummary;

    [ObservableProperty]
    private string? transactionTrailTotalChains;

    [ObservableProperty]
    private string? transactionTrailCompleteChains;

    [ObservableProperty]
    private string? transactionTrailPartialChains;

    [ObservableProperty]
    private string? transactionTrailOrphanedChains;

    [ObservableProperty]
    private string? transactionTrailTotalValue;

    [ObservableProperty]
    private string? transactionTrailSearchText;

    [ObservableProperty]
    private string selectedTransactionTrailViewMode;

    [ObservableProperty]
    private string? transactionTrailViewModeSummary;

    [ObservableProperty]
    private string? narrativeTimelineSummary;

    [ObservableProperty]
    private string? narrativeTimelineTotalEvents;

    [ObservableProperty]
    private string? narrativeTimelineCreatedEvents;

    [ObservableProperty]
    private string? narrativeTimelineModifiedEvents;

    [ObservableProperty]
    private string? narrativeTimelineStatusChangedEvents;

    [ObservableProperty]
    private string? narrativeTimelinePaymentEvents;

    [ObservableProperty]
    private string? narrativeTimelineVoidedEvents;

    [ObservableProperty]
    private string? narrativeTimelineHistoryEvents;

    [ObservableProperty]
    private string? narrativeTimelineSearchText;

    [ObservableProperty]
    private NarrativeContactFilterViewModel? selectedNarrativeTimelineContact;

    [ObservableProperty]
    private DateTimeOffset? narrativeTimelineDateFrom;

    [ObservableProperty]
    private DateTimeOffset? narrativeTimelineDateTo;

    /// <summary>
    /// Narrative paging follows the same pattern as the main table: the current page raises both
    /// previous and next availability, while the total raises only next.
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
    private string? narrativeTimelineShareInput;

    /// <summary>
    /// NarrativeTimelineNameState is also raised by IsPiiVisible, so the name-state label refreshes
    /// when either flag flips.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NarrativeTimelineNameState))]
    private bool areNarrativeNamesRevealed;

    [ObservableProperty]
    private string narrativeTimelineSnapshotState;

    /// <summary>
    /// The focused section and the focused record id both raise HasNarrativeRecordFocus, so
    /// clearing either one refreshes the focus flag.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNarrativeRecordFocus))]
    private string? narrativeTimelineFocusedSection;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNarrativeRecordFocus))]
    private string? narrativeTimelineFocusedRecordId;

    [ObservableProperty]
    private string? narrativeTimelineFocusLabel;

    [ObservableProperty]
    private bool isNarrativeSingleRecordMode;

    [ObservableProperty]
    private string selectedNarrativeStoryAudience;

    [ObservableProperty]
    private bool includeNarrativeHistoryNotesInStory;

    [ObservableProperty]
    private string? narrativeStoryPromptPreview;

    [ObservableProperty]
    private string? narrativeOpenAiKey;

    /// <summary>
    /// Changing the story text also raises NarrativeStoryDisplayText, so the displayed text updates
    /// with each new story.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NarrativeStoryDisplayText))]
    private string? narrativeStoryText;

    [ObservableProperty]
    private string? narrativeStoryStatus;

    [ObservableProperty]
    private string? narrativeStoryError;

    [ObservableProperty]
    private string? generalLedgerSummary;

    [ObservableProperty]
    private string? generalLedgerAccountCount;

    [ObservableProperty]
    private string? generalLedgerDebits;

    [ObservableProperty]
    private string? generalLedgerCredits;

    [ObservableProperty]
    private string? generalLedgerEntryCount;

    [ObservableProperty]
    private string? generalLedgerDateFrom;

    [ObservableProperty]
    private string? generalLedgerDateTo;

    [ObservableProperty]
    private string? generalLedgerSearchText;

    [ObservableProperty]
    private string generalLedgerExpandAllLabel;

    [ObservableProperty]
    private string? glExceptionSummary;

    [ObservableProperty]
    private string? glExceptionTotal;

    [ObservableProperty]
    private string? glExceptionHigh;

    [ObservableProperty]
    private string? glExceptionMedium;

    [ObservableProperty]
    private string? glExceptionInfo;

    [ObservableProperty]
    private string? glExceptionDateFrom;

    [ObservableProperty]
    private string? glExceptionDateTo;

    [ObservableProperty]
    private string? glExceptionSearchText;

    [ObservableProperty]
    private string? glExceptionLargeAmountThreshold;

    [ObservableProperty]
    private string glExceptionSortField;

    [ObservableProperty]
    private bool isGlExceptionSortDescending;

    [ObservableProperty]
    private string? glExceptionSortSummary;

    /// <summary>
    /// Changing the path raises HasSelectedAttachmentFile, so controls bound to that flag follow
    /// each selection, including a change to null.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedAttachmentFile))]
    private string? selectedAttachmentPath;

    /// <summary>
    /// Raises HasSelectedInvoiceRecord and the two shared record-detail flags, the same dependents
    /// that SelectedTableName and the detail objects raise.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedInvoiceRecord))]
    [NotifyPropertyChangedFor(nameof(HasDesignedSelectedRecordDetail))]
    [NotifyPropertyChangedFor(nameof(HasGenericSelectedRecordDetail))]
    private bool hasSelectedRecord;

    /// <summary>
    /// Raises PiiStateLabel, PiiStateWarning and NarrativeTimelineNameState, so one toggle
    /// refreshes the masking label, its warning and the narrative name state together.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PiiStateLabel))]
    [NotifyPropertyChangedFor(nameof(PiiStateWarning))]
    [NotifyPropertyChangedFor(nameof(NarrativeTimelineNameState))]
    private bool isPiiVisible;

    /// <summary>
    /// Static lookups from string keys to string values, shared by every instance and assignable
    /// only during type initialization. Through IReadOnlyDictionary, code using these fields can
    /// read entries but not add or remove them.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> EmptyRowColorValues;
    private static readonly IReadOnlyDictionary<string, string> BankTransactionRowColors;
    private static readonly IReadOnlyDictionary<string, string> InvoiceRowColors;
    private static readonly IReadOnlyDictionary<string, string> CreditNoteRowColors;
    private static readonly IReadOnlyDictionary<string, string> PaymentRowColors;
}
