/*
 * Sets up the main window's view model before any workspace is loaded, so every bound value starts
 * in a defined, non-null state. The field initializers create the import, export, report and audit
 * services, and read the bundled guide, help and narrative content. The constructor body then
 * fills every collection, option list and text field with its empty-workspace value, builds the
 * fixed navigation tree and the metric tiles, and copies the bundled content into the observable
 * collections. Last, it wires the feature events and connection callbacks, loads the stored
 * preferences and selects the default navigation entry.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using Avalonia.Media.Imaging;
using GardeVo.QuareVik.App.Services;
using Duende.IdentityModel.OidcClient;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GardeVo.QuareVik.App.ViewModels.Features;
using GardeVo.QuareVik.Export;
using GardeVo.QuareVik.Core;
using GardeVo.QuareVik.Import;
using GardeVo.QuareVik.Reports;
using GardeVo.QuareVik.Storage;

namespace GardeVo.QuareVik.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// The cap is passed as a long, so the product 10 × 1024 × 1024 = 10,485,760 bytes is computed
    /// in 64-bit arithmetic. Raising the multiplier cannot overflow int here.
    /// </summary>
    private readonly ReportImportService _importService = new(maxBytes: 10L * 1024 * 1024);
    private readonly BatchXmlImportService _batchImportService = new();
    private readonly CsvSectionImportService _csvSectionImportService = new();
    private readonly XmlSectionImportService _xmlSectionImportService = new();
    private readonly CsvTableExportService _csvExportService = new();
    private readonly InvoicePdfExportService _invoicePdfExportService = new();
    private readonly ReportPdfExportService _reportPdfExportService = new();
    private readonly ReportXlsxExportService _reportXlsxExportService = new();
    /// <summary>
    /// Readonly fixes the list instance for the view model's lifetime, so code that fills it must
    /// clear and add to it rather than replace it.
    /// </summary>
    private readonly List<ReportDrillDownRowViewModel> _allReportDrillDownRows = [];
    private readonly AttachmentFolderLinker _attachmentFolderLinker = new();
    private readonly GlobalSearchService _globalSearchService = new();
    private readonly AdvancedSearchService _advancedSearchService = new();
    private readonly SalesReportService _salesReportService = new();
    private readonly AgeingReportService _ageingReportService = new();
    private readonly BankSummaryService _bankSummaryService = new();
    private readonly ProfitAndLossService _profitAndLossService = new();
    private readonly ProfitAndLossXlsxExportService _profitAndLossXlsxExportService = new();
    private readonly BalanceSheetService _balanceSheetService = new();
    private readonly AttachmentComplianceReportService _attachmentComplianceReportService = new();
    private readonly DocumentAttachmentExportService _documentAttachmentExportService = new();
    private readonly PaymentAuditService _paymentAuditService = new();
    private readonly ChainFractureService _chainFractureService = new();
    private readonly PaymentPerformanceService _paymentPerformanceService = new();
    private readonly BackDatedAdjustmentService _backDatedAdjustmentService = new();
    private readonly TrackingUsageService _trackingUsageService = new();
    private readonly TransactionTrailService _transactionTrailService = new();
    private readonly NarrativeTimelineService _narrativeTimelineService = new();
    /// <summary>
    /// These loader calls run as field initializers, before the constructor body. The loops further
    /// down can therefore copy their results straight away. If any loader throws, construction of
    /// the whole view model fails with it.
    /// </summary>
    private readonly FeatureGuideData _featureGuideData = FeatureGuideLoader.LoadBundled();
    private readonly IReadOnlyList<FeatureAnalysisSectionViewModel> _featureAnalysisSections = FeatureGuideLoader.LoadFeatureAnalysisBundled();
    private readonly AuditExploreNarrativeData _auditExploreNarrativeData = FeatureGuideLoader.LoadAuditExploreNarrativesBundled();
    private readonly StandaloneWelcomeData _standaloneWelcomeData = FeatureGuideLoader.LoadStandaloneWelcomeBundled();
    private readonly HelpManifestData _helpManifestData = FeatureGuideLoader.LoadHelpManifestBundled();
    private readonly HelpInstructionData _helpInstructionData = FeatureGuideLoader.LoadHelpInstructionsBundled();
    private readonly ProtectedPackageService _protectedPackageService = new();
    private readonly GeneralLedgerService _generalLedgerService = new();
    private readonly GlExceptionService _glExceptionService = new();
    /// <summary>
    /// Starting from ReportData.Empty rather than null lets code read the latest report data before
    /// any import without a null check.
    /// </summary>
    private ReportData _latestReportData = ReportData.Empty;
    private IReadOnlyList<IReadOnlyDictionary<string, string>> _currentFilteredRows = [];
    private IReadOnlyDictionary<string, string> _attachmentMatches = new Dictionary<string, string>();
    /// <summary>
    /// The ordinal comparer matches keys by exact characters, so tokens that differ only in letter
    /// case stay separate entries.
    /// </summary>
    private Dictionary<string, string> _importedNarrativeTokens = new(StringComparer.Ordinal);
    /// <summary>
    /// An empty section name with a null row number is the starting "nothing selected" pair.
    /// </summary>
    private string _selectedRecordSectionName = "";
    /// <summary>
    /// Nullable, so "no row" is kept apart from any real row number, including zero.
    /// </summary>
    private int? _selectedRecordRowNumber;
    private readonly Dictionary<string, List<string>> _columnOrderBySection = new(StringComparer.Ordinal);
    /// <summary>
    /// The attachment browser's set starts holding the single key "root", while the preview folder
    /// set below starts empty.
    /// </summary>
    private readonly HashSet<string> _expandedAttachmentBrowserFolders = new(StringComparer.Ordinal) { "root" };
    private readonly HashSet<string> _expandedDocumentAttachmentPreviewFolders = new(StringComparer.Ordinal);
    /// <summary>
    /// Full access matches the protected-export allow flags, which the constructor all sets to
    /// true.
    /// </summary>
    private ProtectedPackagePermissions _protectedPackagePermissions = ProtectedPackagePermissions.FullAccess;
    /// <summary>
    /// This key equals the key of the first navigation item built in the constructor, which is also
    /// the item selected at the end of construction.
    /// </summary>
    private string _selectedNavigationKey = "financial-dashboard";

    /// <summary>
    /// The CommunityToolkit.Mvvm source generator turns this field into a SelectedNavigationItem
    /// property that raises change notification.
    /// </summary>
    [ObservableProperty]
    private NavigationItemViewModel? _selectedNavigationItem;

    /// <summary>
    /// The parameter is optional. Passing null, or nothing, falls back to a new
    /// NarrativeAiStoryService later in the body, so a caller can supply its own implementation of
    /// the interface instead.
    /// </summary>
    public MainWindowViewModel(INarrativeAiStoryService? narrativeAiStoryService = null)
    {
        // The connection feature is built with a null argument. Its reconnect and status callbacks
        // are only assigned near the end of the constructor, after the navigation tree exists.
        GardeVoConnection = new GardeVoConnectionFeatureViewModel(null);
        // Each collection starts empty via a collection expression, so bindings and later Add
        // calls never meet a null collection.
        DashboardKpis = [];
        DashboardCashFlowPoints = [];
        DashboardTopExpenses = [];
        DashboardBankAccounts = [];
        Sections = [];
        SelectedHeaders = [];
        SelectedHeaderItems = [];
        PreviewRows = [];
        TablePageButtons = [];
        SelectedRecordFields = [];
        SelectedRecordAttachments = [];
        OrganisationDetailFields = [];
        GardeVoManifestFields = [];
        GardeVoMetadataSnapshots = [];
        SelectedRecordVersionHistory = [];
        RelatedRecordLinks = [];
        RecentWorkspaces = [];
        FeatureAnalysisSections = [];
        FeatureGuidePersonas = [];
        AuditExploreNarrativeGroups = [];
        HelpManifestSections = [];
        HelpInstructionSections = [];
        TechnicalNoteSections = [];
        // The changelog is fixed content built once here. Entries are listed newest first and each
        // one carries its bullet points as a list of strings.
        ChangelogEntries = new ObservableCollection<ChangelogEntryViewModel>(new[]
        {
            new ChangelogEntryViewModel(
                "0.4.0",
                "2026-07-09",
                "Standalone and AI parity",
                [
                    "Narrative Timeline AI story generation with memory-only OpenAI keys.",
                    "Plain and protected standalone HTML exports can include AI Write Story.",
                    "Protected standalone files encrypt the narrative AI payload with the report data."
                ]),
            new ChangelogEntryViewModel(
                "0.3.0",
                "2026-07-09",
                "Report export parity",
                [
                    "Financial reports export to PDF and XLSX from the desktop report header.",
                    "Invoice detail supports PDF and structured JSON export with dedicated protected permissions.",
                    "Standalone HTML, protected packages, and evidence ZIPs preserve PII and permission gates."
                ]),
            new ChangelogEntryViewModel(
                "0.2.0",
                "2026-07-09",
                "Audit workspace parity",
                [
                    "Audit tools cover attachments, payments, transaction trails, general ledger, GL exceptions, payment performance, narrative timeline, back-dated changes, chain fractures, and tracking usage.",
                    "Saved searches, advanced search, attachment linking, recent workspaces, and source XML viewing persist locally."
                ]),
            new ChangelogEntryViewModel(
                "0.1.0",
                "2026-07-08",
                "Avalonia parity foundation",
                ["Desktop shell, SQLCipher encrypted workspace storage, XML/CSV/batch imports, table explorer, protected export, and macOS packaging baseline."])
        });
        GlobalSearchResults = [];
        GlobalSearchGroups = [];
        MissingSectionNames = [];
        SavedSearches = [];
        AdvancedSearchResults = [];
        AdvancedSearchConditions = [];
        AdvancedSearchSections = [];
        AdvancedSearchFields = [];
        // This list and the match modes below are fixed option sets, assigned once. Data loading
        // later fills only the section and field lists.
        AdvancedSearchOperators = ["Contains", "Does not contain", "Equals", "Starts with", "Ends with", "Is blank", "Is not blank", "Greater than", "Less than", "Is", "Is before", "Is after"];
        AdvancedSearchMatchModes = ["All", "Any", "None"];
        AppearanceThemeOptions = ["System", "Light", "Dark"];
        SalesReportCustomers = [];
        AgedReceivablesContacts = [];
        AgedPayablesContacts = [];
        // The ObservableCollection constructor copies the label values as they are at this moment.
        // The later default selection "Bills" is a literal, not read from this list, so it only
        // matches while one of the labels reads exactly "Bills".
        DocumentAttachmentExportTypes = new(DocumentAttachmentExportService.DocumentTypeLabels.Values);
        DocumentAttachmentExportPreviewRows = [];
        // Both feature view models are created here and owned by this view model, so the
        // drill-down handlers subscribed further down live exactly as long as they do.
        BankSummaryFeature = new BankSummaryFeatureViewModel();
        TrialBalanceFeature = new TrialBalanceFeatureViewModel();
        ProfitAndLossRevenueAccounts = [];
        ProfitAndLossExpenseAccounts = [];
        ProfitAndLossMonthlyRows = [];
        // "All" is the only source type until data loads, and it equals the initial selected
        // source type set further down.
        ProfitAndLossSourceTypes = ["All"];
        BalanceSheetAssets = [];
        BalanceSheetLiabilities = [];
        BalanceSheetEquity = [];
        ReportDrillDownColumns = [];
        ReportDrillDownRows = [];
        // The "has no" flags start true because the matching lists above start empty. These flags
        // are set directly instead of being derived from the list counts, so whatever fills the
        // lists must keep them in step.
        hasNoBalanceSheetAssets = true;
        hasNoBalanceSheetLiabilities = true;
        hasNoBalanceSheetEquity = true;
        // Likewise for the two profit-and-loss lists.
        hasNoProfitAndLossIncomeAccounts = true;
        hasNoProfitAndLossExpenseAccounts = true;
        // An empty collection is assigned here for each audit tool. The option sets that do not
        // depend on imported data are given their fixed values.
        AttachmentReportRows = [];
        AttachmentFolderBrowserRows = [];
        AttachmentReportSections = [];
        AttachmentReportStatuses = [];
        // The initial attachment report mode further down is "Missing", which is the first entry
        // here.
        AttachmentReportModes = ["Missing", "With", "All"];
        PaymentAuditRows = [];
        PaymentAuditStatuses = [];
        // The payment type options are upper-case. The default selection further down uses the
        // same "ALL" spelling, so the two must stay identical.
        PaymentAuditTypes = ["ALL", "ACCPAY", "ACCREC"];
        ChainFractureRows = [];
        ChainFractureTypes = [];
        PaymentPerformanceCustomers = [];
        PaymentPerformanceRatings = [];
        BackDatedFlags = [];
        BackDatedRiskBands = [];
        BackDatedReasons = [];
        BackDatedSections = [];
        TrackingUsageGroups = [];
        TrackingUsageCategories = [];
        TransactionTrailChains = [];
        TransactionTrailStatuses = [];
        TransactionTrailTypes = [];
        NarrativeTimelineEvents = [];
        NarrativeTimelineEventTypes = [];
        NarrativeTimelineSections = [];
        NarrativeTimelineContacts = [];
        // The constructor later picks index 0 as the default audience, so reordering this list
        // changes the default.
        NarrativeStoryAudiences = ["business-owner", "auditor", "legal", "tax"];
        GeneralLedgerAccounts = [];
        GeneralLedgerTypes = [];
        GlExceptionRows = [];
        GlExceptionTypes = [];
        HistoryFilterSections = [];
        // Each single-entry list holds exactly the value later set as its selection ("All" or
        // "Latest"), so the selection is always a member of its options on first display.
        TableSectionStatusOptions = ["All"];
        TableSectionTypeOptions = ["All"];
        TableSectionStatusFilterOptions = [];
        TableSectionTypeFilterOptions = [];
        SnapshotOptions = ["Latest"];
        SnapshotCompareOptions = [];
        // The informational version may carry build metadata after a '+'. Split with a count of 2
        // yields at most two pieces, and index 0 always exists, so "A.B.C+meta" becomes "A.B.C".
        // If the attribute is absent, the null-conditional makes the whole expression null.
        var marketing = Assembly.GetExecutingAssembly()
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            .Split('+', 2)[0];
        // The fallback order is: the informational version, then the assembly version cut to three
        // parts by ToString(3) (so "A.B.C.D" gives "A.B.C"), then the literal "0.0.0". Each is
        // prefixed with "v".
        VersionLabel = "v" + (marketing ?? typeof(MainWindowViewModel).Assembly.GetName().Version?.ToString(3) ?? "0.0.0");
        // From here on, the constructor assigns lower-case fields directly. Assigning a field runs
        // no property setter, so these starting values are set without any change-notification
        // code running.
        emailTemplateSubject = DefaultEmailTemplateSubject;
        emailTemplateBody = DefaultEmailTemplateBody;
        workspaceName = "No workspace loaded";
        workspaceState = "Encrypted local workspace ready";
        EmptyStateTitle = "Import a Xero XML backup to begin";
        EmptyStateBody = "QuareVik keeps financial data local and offline while you inspect backups, search records, review audit trails, and generate evidence.";
        StorageSummary = "Local customer data is stored in an encrypted SQLite workspace using SQLCipher from day one. The current passphrase path is the portable baseline; OS secure-key storage comes in the storage-hardening slice.";
        selectedTitle = "";
        selectedDescription = "";
        isWorkspaceSurfaceVisible = true;
        isDashboardSurfaceVisible = true;
        isDashboardEmptySurfaceVisible = true;
        isFinancialDashboardEmptyVisible = true;
        dashboardPerformanceSubtitle = "Waiting for imported Xero financial data";
        dashboardCashInLineGeometry = "";
        dashboardCashInAreaGeometry = "";
        dashboardCashOutLineGeometry = "";
        dashboardCashOutAreaGeometry = "";
        // The chart scale and net labels start at a zero amount, and the four geometry strings
        // start empty, matching a dashboard with no imported data.
        dashboardCashFlowScaleTop = "$0";
        dashboardCashFlowScaleMid = "$0";
        dashboardBankNetLabel = "$0";
        dashboardBankNetBrush = "#10B981";
        // Both owing summaries start with zero amounts and counts. Each is given its own fixed
        // label and colour string.
        dashboardReceivables = new DashboardOwingViewModel("Invoices Owing", 0m, 0, 0m, "#3B82F6");
        dashboardPayables = new DashboardOwingViewModel("Accounts Payable", 0m, 0, 0m, "#F59E0B");
        statusMessage = "Ready. Select a workflow or import a backup.";
        currentReportData = ReportData.Empty;
        sourceXmlContent = "";
        sourceXmlSummary = "No source XML is stored for this workspace.";
        xmlImportScanSummary = "No XML scan has been run.";
        xmlImportScanDetails = "Choose Import XML to scan and import a Xero backup.";
        protectedExportAllowDataImports = true;
        protectedExportAllowCsvExports = true;
        protectedExportAllowDocumentExports = true;
        protectedExportAllowNarrativeTimelineExports = true;
        protectedExportAllowAttachmentDownloads = true;
        protectedExportAllowAttachmentEvidenceExport = true;
        protectedExportAllowProtectedReExport = true;
        protectedExportAllowInvoicePdfExport = true;
        protectedExportAllowInvoiceDataExport = true;
        lastStandaloneExportVersion = "";
        lastStandaloneExportSummary = "No standalone export recorded on this Mac.";
        registrationUrl = DefaultRegistrationUrl;
        gardeVoHomeUrl = DefaultGardeVoHomeUrl;
        selectedAppearanceTheme = "System";
        effectiveAppearanceTheme = "Light";
        isRowColorCodingEnabled = true;
        appearanceSummary = "Theme follows the system setting.";
        protectedStandaloneExpiryDate = "";
        protectedPackagePermissionSummary = "Full desktop workspace permissions.";
        selectedTableName = "No table selected";
        selectedTableSummary = "Import a backup to browse sections.";
        organisationDetailsSummary = "Organisation information extracted from the XeroOrganisation element in the XML backup.";
        gardeVoMetadataSummary = "Backup provenance and GardeVo data.";
        gardeVoManifestSummary = "No manifest metadata loaded for this workspace.";
        tableFilterText = "";
        selectedColumnFilter = "";
        columnFilterText = "";
        historyNotesDateFrom = "";
        historyNotesDateTo = "";
        historyNotesSearchText = "";
        historyNotesFilterSummary = "History & Notes filters appear when that table is selected.";
        selectedTableSectionStatus = "All";
        selectedTableSectionType = "All";
        tableSectionDateFrom = "";
        tableSectionDateTo = "";
        tableSectionContactSearch = "";
        tableSectionReferenceSearch = "";
        tableSectionFilterSummary = "No section-specific filters for this table.";
        tableSectionPrimarySearchLabel = "ROWS CONTAIN:";
        tableSectionPrimarySearchPlaceholder = "Any visible field contains";
        tableSectionSecondarySearchLabel = "ALSO CONTAIN:";
        tableSectionSecondarySearchPlaceholder = "Another field search";
        // Paging starts at page 1 of 1 rather than 0 of 0, so page arithmetic before any data
        // loads works on a one-page table.
        currentPageNumber = 1;
        totalPages = 1;
        pageSummary = "";
        sortHeader = "";
        sortSummary = "Unsorted";
        selectedRecordTitle = "No record selected";
        selectedRecordSummary = "Select a row to inspect its fields.";
        reportDrillDownTitle = "Contributing records";
        reportDrillDownSubtitle = "";
        reportDrillDownSearchText = "";
        reportDrillDownSummary = "0 records";
        reportDrillDownFileBase = "Report_Drill_Down";
        reportDrillDownSourceSection = "";
        missingSectionsSummary = "No missing-section scan has been run.";
        missingSectionsDetail = "";
        searchResultPopupTitle = "Search result";
        searchResultPopupSubtitle = "";
        selectedRecordVersionHistorySummary = "No version history for this record.";
        linkedAttachmentFolder = "No folder linked";
        attachmentLinkSummary = "Link the exported GardeVo/Xero attachment folder to open local evidence files.";
        attachmentFolderBrowserSearchText = "";
        attachmentFolderBrowserSummary = "Open Browse Files after loading an Attachments table.";
        attachmentFolderBrowserResultCount = "0 files";
        batchImportSummary = "No batch import loaded.";
        selectedSnapshotOption = "Latest";
        selectedSnapshotCompareA = "";
        selectedSnapshotCompareB = "";
        snapshotSummary = "Single snapshot view.";
        sectionImportSummary = "No section import loaded.";
        globalSearchText = "";
        globalSearchSummary = "Enter at least two characters to search all loaded sections.";
        saveSearchName = "";
        advancedSearchMatchMode = "All";
        advancedSearchSummary = "Build conditions and run a field-level search.";
        advancedSearchSaveName = "";
        salesReportSummary = "Import invoices to calculate sales.";
        salesReportCustomerCount = "0";
        salesReportInvoiceCount = "0";
        salesReportTotal = "0.00";
        agedReceivablesSummary = "Import authorised receivables to calculate ageing.";
        agedReceivablesContactCount = "0";
        agedReceivablesCurrent = "0.00";
        agedReceivables30 = "0.00";
        agedReceivablesTotal = "0.00";
        agedPayablesSummary = "Import authorised payables to calculate ageing.";
        agedPayablesContactCount = "0";
        agedPayablesCurrent = "0.00";
        agedPayables30 = "0.00";
        agedPayablesTotal = "0.00";
        // The date is formatted with the invariant culture, so the text is always four-digit year,
        // month, day with hyphens, whatever the machine's locale. It is taken once at construction
        // and does not move forward while the app stays open.
        agedReportsAsOfDate = DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        selectedDocumentAttachmentExportType = "Bills";
        documentAttachmentExportDateFrom = "";
        documentAttachmentExportDateTo = "";
        documentAttachmentExportContactSearch = "";
        documentAttachmentExportSummary = "Choose a document type and date range to preview attachment export.";
        documentAttachmentExportLocalSummary = "0 local files, 0 placeholders";
        profitAndLossSummary = "Import journals and accounts to calculate profit and loss.";
        profitAndLossRevenue = "0.00";
        profitAndLossExpenses = "0.00";
        profitAndLossNetProfit = "0.00";
        profitAndLossRevenueAccountCount = "0";
        profitAndLossExpenseAccountCount = "0";
        profitAndLossDateFrom = "";
        profitAndLossDateTo = "";
        selectedProfitAndLossSourceType = "All";
        profitAndLossMonthlySummary = "Choose a From and To date to show monthly breakdown.";
        profitAndLossCompareDateFrom = "";
        profitAndLossCompareDateTo = "";
        profitAndLossCompareRevenue = "0.00";
        profitAndLossCompareExpenses = "0.00";
        profitAndLossCompareNetProfit = "0.00";
        // The variance labels start at a zero percentage with one decimal place, the same pattern
        // as the zero totals above them.
        profitAndLossRevenueVariance = "0.0%";
        profitAndLossExpensesVariance = "0.0%";
        profitAndLossNetProfitVariance = "0.0%";
        profitAndLossCompareSummary = "Compare mode is off.";
        profitAndLossState = "Break-even";
        profitAndLossPeriodCoverage = "Period: start to end";
        // The check label spells out the zero-data case of net profit equals sales minus expenses:
        // 0.00 = 0.00 − 0.00.
        profitAndLossCheckLabel = "Net Operating Profit 0.00 = Sales 0.00 - Expenses 0.00";
        balanceSheetSummary = "Import journals and accounts to calculate balance sheet.";
        balanceSheetAssetsTotal = "0.00";
        balanceSheetLiabilitiesTotal = "0.00";
        balanceSheetEquityTotal = "0.00";
        balanceSheetLiabilitiesAndEquityTotal = "0.00";
        balanceSheetDifference = "0.00";
        // With all totals at 0.00, the difference is 0.00, so the starting state is "Balanced" and
        // the check label says it balances.
        balanceSheetState = "Balanced";
        balanceSheetCheckLabel = "Balance Sheet Balances";
        balanceSheetAsAtDate = "";
        attachmentReportSummary = "Import attachment-aware records to calculate coverage.";
        attachmentReportTotalRecords = "0";
        attachmentReportWithAttachments = "0";
        attachmentReportMissingAttachments = "0";
        attachmentReportCoverage = "0%";
        selectedAttachmentReportMode = "Missing";
        attachmentReportSearchText = "";
        attachmentReportResultCount = "0 records";
        paymentAuditSummary = "Import payments to audit linked payment records.";
        paymentAuditTotalPayments = "0";
        paymentAuditFilteredPayments = "0";
        paymentAuditFilteredAmount = "0.00";
        selectedPaymentAuditType = "ALL";
        paymentAuditDateFilter = "";
        paymentAuditAmountFilter = "";
        paymentAuditReferenceFilter = "";
        chainFractureSummary = "Import invoices, payments, credit notes, and journals to scan broken chains.";
        chainFractureTotal = "0";
        chainFractureUnlinkedPayments = "0";
        chainFractureUnrecognisedRevenue = "0";
        chainFractureUnpostedBills = "0";
        chainFractureOrphanCredits = "0";
        chainFractureSearchText = "";
        paymentPerformanceSummary = "Import receivable invoices to calculate customer payment performance.";
        paymentPerformanceCustomerCount = "0";
        paymentPerformanceAverageDaysToPay = "0.0";
        paymentPerformanceAverageOnTime = "0.0%";
        paymentPerformanceTotalOutstanding = "0.00";
        paymentPerformanceDateFrom = "";
        paymentPerformanceDateTo = "";
        paymentPerformanceSearchText = "";
        backDatedSummary = "Import dated transactional records to scan back-dated adjustments.";
        backDatedTotalFlags = "0";
        backDatedCriticalFlags = "0";
        backDatedHighFlags = "0";
        backDatedMediumFlags = "0";
        backDatedLowFlags = "0";
        backDatedSearchText = "";
        trackingUsageSummary = "Import tracking-aware line items to review tracking option usage.";
        trackingUsageSlots = "0";
        trackingUsageOptions = "0";
        trackingUsageTrackedLineItems = "0";
        trackingUsageNetAmount = "0.00";
        trackingUsageSearchText = "";
        trackingUsageExpandAllLabel = "Expand All";
        transactionTrailSummary = "Import transactional records to build cross-record trails.";
        transactionTrailTotalChains = "0";
        transactionTrailCompleteChains = "0";
        transactionTrailPartialChains = "0";
        transactionTrailOrphanedChains = "0";
        transactionTrailTotalValue = "0.00";
        transactionTrailSearchText = "";
        // The trail view mode key is lower-case "business", and its summary text is set to match.
        selectedTransactionTrailViewMode = "business";
        transactionTrailViewModeSummary = "Commercial lifecycle view";
        narrativeTimelineSummary = "Import transactional records or history notes to build a narrative timeline.";
        narrativeTimelineTotalEvents = "0";
        narrativeTimelineCreatedEvents = "0";
        narrativeTimelineModifiedEvents = "0";
        narrativeTimelineStatusChangedEvents = "0";
        narrativeTimelinePaymentEvents = "0";
        narrativeTimelineVoidedEvents = "0";
        narrativeTimelineHistoryEvents = "0";
        narrativeTimelineSearchText = "";
        // Like table paging, the narrative timeline starts on page 1 of 1.
        narrativeTimelineCurrentPage = 1;
        narrativeTimelineTotalPages = 1;
        narrativeTimelinePageSummary = "Showing 0 events";
        narrativeTimelineShareInput = "";
        narrativeTimelineSnapshotState = "Single snapshot";
        narrativeTimelineFocusedSection = "";
        narrativeTimelineFocusedRecordId = "";
        narrativeTimelineFocusLabel = "Dataset narrative";
        // The default audience is read from the list rather than written as a literal, so it
        // always exists among the options.
        selectedNarrativeStoryAudience = NarrativeStoryAudiences[0];
        narrativeStoryPromptPreview = "Generate a local prompt from the current Narrative Timeline events.";
        // The key field starts as an empty string in memory and is only ever assigned here in this
        // constructor.
        narrativeOpenAiKey = "";
        narrativeStoryText = "";
        narrativeStoryStatus = "Ready";
        narrativeStoryError = "";
        // The null-coalescing fallback means the field is never null after construction, whether
        // or not a service was injected.
        _narrativeAiStoryService = narrativeAiStoryService ?? new NarrativeAiStoryService();
        generalLedgerSummary = "Import journals or journal lines to view the general ledger.";
        generalLedgerAccountCount = "0";
        generalLedgerDebits = "0.00";
        generalLedgerCredits = "0.00";
        generalLedgerEntryCount = "0";
        generalLedgerDateFrom = "";
        generalLedgerDateTo = "";
        generalLedgerSearchText = "";
        generalLedgerExpandAllLabel = "Expand All";
        glExceptionSummary = "Import journals or journal lines to scan GL exceptions.";
        glExceptionTotal = "0";
        glExceptionHigh = "0";
        glExceptionMedium = "0";
        glExceptionInfo = "0";
        glExceptionDateFrom = "";
        glExceptionDateTo = "";
        glExceptionSearchText = "";
        // An empty threshold string leaves the large-amount check without a value until the user
        // enters one.
        glExceptionLargeAmountThreshold = "";
        // Severity is the starting sort field, and the summary text states an ascending order to
        // match.
        glExceptionSortField = "severity";
        glExceptionSortSummary = "Sorted by severity asc";
        selectedAttachmentPath = "";
        // The section search, actor section and actor maps use ordinal comparers, so section names
        // match only with exact case.
        _sectionSearches = new Dictionary<string, string>(StringComparer.Ordinal);
        _actorSection = "";
        _actors = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        tableAmountMinimum = "";
        tableAmountMaximum = "";
        amountRangeLabel = "Amount";
        actorFilterOptions = [];
        selectedAttachmentState = "Any";
        // The initial attachment state "Any" is the first of these three options.
        AttachmentStates = ["Any", "With attachments", "Without attachments"];
        _publishedArticles = BundledPublishedArticles;
        helpQuery = "";
        // The environment variable is read once, at construction. When it is unset, the endpoint
        // is an empty string rather than null.
        helpEndpoint = Environment.GetEnvironmentVariable("QUAREVIK_HELP_ARTICLES_URL") ?? "";
        helpArticleStatus = "";
        helpAdminToken = "";
        draftTitle = "";
        draftSummary = "";
        draftBody = "";
        // The reversal option lists are fixed. Each default assigned below ("All", "Active",
        // "Newest first", "All journals", "Automatic", "Same user", "Unreviewed") is an exact
        // member of its list.
        ReversalCategories = ["All", "Explicit", "Exact", "Possible", "Ambiguous", "Not assessable"];
        ReversalStates = ["Active", "Suppressed", "All"];
        ReversalReviews = ["Unreviewed", "Accepted", "Rejected", "Needs follow-up"];
        ReversalSides = ["Automatic", "First journal", "Second journal"];
        ReversalScopes = ["Same user", "Same contact"];
        reversalCategory = "All";
        reversalState = "Active";
        ReversalJournalKinds = ["All journals", "Journals", "ManualJournals"];
        ReversalOrderOptions = ["Newest first", "Oldest first", "Largest turnover", "Category"];
        reversalOrder = "Newest first";
        reversalJournalKind = "All journals";
        // Unlike the other reversal options, the source list starts with just "All sources" and is
        // a field, not a fixed list, so it can be replaced once data is loaded.
        reversalSource = "All sources";
        reversalSources = ["All sources"];
        reversalSearch = "";
        reversalSide = "Automatic";
        reversalScope = "Same user";
        reversalReview = "Unreviewed";
        reversalReviewNote = "";
        reversalSummary = "";
        selectedReversalDetails = "";
        reversalEvidenceSummary = "";
        reversalItems = [];
        reversalActivities = [];
        _findings = [];
        _allReversalActivities = [];
        reversalPageSummary = "";
        _reviewKey = "";
        // A ConditionalWeakTable compares keys by reference and does not keep a ReportData alive.
        // When a report data object is collected, its review dictionary is dropped with it.
        _sessionReviews = new ConditionalWeakTable<ReportData, Dictionary<string, ReviewState>>();
        // Reviews start as an empty entry map and an empty key set, so code that reads reviews
        // before any are loaded finds nothing rather than null.
        _reviews = new ReviewState(new Dictionary<string, ReviewEntry>(), new HashSet<string>());
        // With an initial and maximum count of one, the semaphore lets one holder at a time write
        // reviews, and it starts available.
        _reviewWrites = new SemaphoreSlim(1, 1);
        _snapshotObservations = [];
        // Snapshot positions use an ordinal comparer, like the other string-keyed maps in this
        // constructor.
        _snapshotPositions = new Dictionary<string, int>(StringComparer.Ordinal);
        snapshotAuditTitle = "";
        snapshotAuditSearch = "";
        auditSnapshotChoices = [];
        snapshotAuditLayout = "Changed records";
        snapshotAuditSection = "All";
        snapshotAuditSections = [];
        // The audit layout default "Changed records" and the history timing default "Source event
        // date" are each exact members of their lists.
        AuditLayoutChoices = ["Activity", "Changed records"];
        snapshotAuditStart = "";
        snapshotAuditEnd = "";
        snapshotAuditKind = "All";
        snapshotHistoryTiming = "Source event date";
        snapshotAuditSummary = "";
        snapshotAuditDetail = "";
        snapshotAuditRows = [];
        snapshotAuditKinds = [];
        HistoryTimingOptions = ["First observed", "Source event date"];

        // Both feature events are routed to the same OpenReportDrillDown method. The lambdas
        // capture this view model, which also owns both features.
        BankSummaryFeature.DrillDownRequested += account => OpenReportDrillDown(account);
        TrialBalanceFeature.DrillDownRequested += account => OpenReportDrillDown(account);

        // Each group is given a title, a colour name and its items. Each item begins with a string
        // key, such as "financial-dashboard", and the constructor uses that key to identify the
        // default selection. The code below refers to groups by index (0 and 1) and to the first
        // item of group 0, so reordering groups or items changes which groups open and which item
        // is selected first.
        NavigationGroups = new ObservableCollection<NavigationGroupViewModel>
        {
            new(
                "Financial Dashboard",
                "Blue",
                [
                    new NavigationItemViewModel("financial-dashboard", "Financial Dashboard", "Business overview and launch surface", "Home", "")
                ]),
            new(
                "Ingest Your Xero Data",
                "Blue",
                        [
                        new NavigationItemViewModel("import-data", "Import Data", "Choose single XML, bulk XML, datapack, CSV sections, or XML sections", "", ""),
                        new NavigationItemViewModel("export-report-json", "Export XML to JSON", "Download the imported XML data as JSON", "", ""),
                        new NavigationItemViewModel("purge", "Purge", "Clear all imported data", "", "")]),
            new(
                "Security",
                "Blue",
                [
                    new NavigationItemViewModel("protected-export", "Export Protected Copy", "Password-protected export gates", "", "")]),
            new(
                "Information",
                "Slate",
                [
                    new NavigationItemViewModel("feature-analysis", "Feature Analysis", "Regulator-safe product capability narrative", "", ""),
                    new NavigationItemViewModel("changelog", "Changelog", "Version history and release notes", "", "")]),
            new(
                "Audit Tools",
                "Red",
                [
                    new NavigationItemViewModel("file-attachment-report", "Attachment Compliance", "Attachment coverage and payable evidence", "", ""),
                    new NavigationItemViewModel("payments", "Payments", "Payment analysis and linked transaction checks", "", ""),
                    new NavigationItemViewModel("transaction-trail", "Transaction Trail", "Cross-record chain tracing", "", ""),
                    new NavigationItemViewModel("general-ledger", "General Ledger", "Journal and account level inspection", "", ""),
                    new NavigationItemViewModel("journal-reversals", "Journal Reversals", "Investigate reversing journals and related activity", "", ""),
                    new NavigationItemViewModel("gl-exceptions", "GL Exceptions", "High-risk ledger exception review", "", ""),
                    new NavigationItemViewModel("payment-performance", "Payment Performance", "Customer payment timing analysis", "", ""),
                    new NavigationItemViewModel("narrative", "Narrative Timeline", "Chronological event narrative", "", ""),
                    new NavigationItemViewModel("snapshot-changes", "Snapshot Changes", "Field and source-history evidence across backups", "", ""),
                    new NavigationItemViewModel("bank-account-updates", "Bank Account Updates", "Supplier bank details across backups", "", ""),
                    new NavigationItemViewModel("back-dated", "Back-Dated Adjustments", "Late and retrospective transaction changes", "", ""),
                    new NavigationItemViewModel("chain-fractures", "Chain Fractures", "Broken invoice/payment/credit chains", "", ""),
                    new NavigationItemViewModel("tracking-usage", "Tracking Usage", "Tracking category and option usage", "", "")]),
            new(
                "Reports",
                "Green",
                [
                    new NavigationItemViewModel("aged-receivables", "Aged Receivables", "Receivables ageing from invoice data", "", ""),
                    new NavigationItemViewModel("aged-payables", "Aged Payables", "Payables ageing and attachment export", "", ""),
                    new NavigationItemViewModel("sales", "Sales", "Customer sales invoices by contact", "", ""),
                    new NavigationItemViewModel("profit-and-loss", "Profit & Loss", "P&L report with monthly export", "", ""),
                    new NavigationItemViewModel("balance-sheet", "Balance Sheet", "Balance sheet generated from journals", "", ""),
                    new NavigationItemViewModel("bank-summary", "Bank Summary", "Bank transaction summary", "", ""),
                    new NavigationItemViewModel("trial-balance", "Trial Balance", "Trial balance from journals or lines", "", "")]),
            new(
                "Explore Xero Data",
                "Indigo",
                [
                    new NavigationItemViewModel("advanced-search", "Advanced Search", "Saved searches and field-level filters", "", ""),
                    new NavigationItemViewModel("org-details", "Organisation Details", "Xero organisation metadata", "", ""),
                    new NavigationItemViewModel("cc-metadata", "GardeVo Metadata", "Backup provenance and GardeVo data", "", ""),
                    new NavigationItemViewModel("data-tables", "Data Tables", "All imported sections with filters and paging", "", ""),
                    new NavigationItemViewModel("history-notes", "History & Notes", "Filtered history records and notes", "", ""),
                    new NavigationItemViewModel("xml-viewer", "XML Viewer", "Inspect source XML where supported", "", "")]),
            new(
                "App Admin",
                "Slate",
                [
                    new NavigationItemViewModel("plain-standalone", "Standalone", "Current offline browser export workflow", "", ""),
                    new NavigationItemViewModel("audit-explore-narratives", "Audit & Explore Narratives", "Bundled audit, report, and explore copy", "", ""),
                    new NavigationItemViewModel("help-instructions", "Help & Instructions", "Bundled customer guidance from the React app", "", ""),
                    new NavigationItemViewModel("technical-note", "Technical Note", "Desktop security and local processing architecture", "", ""),
                    new NavigationItemViewModel("privacy", "Privacy & Offline Assurance", "Security statement and offline posture", "", ""),
                    new NavigationItemViewModel("settings", "Settings", "Theme, table colors, pins, and local preferences", "", ""),
                    new NavigationItemViewModel("feedback", "Feedback", "Email and feature request handoff", "", "")])
        };
        // The first two groups, the dashboard and the data-ingest group, start open. Visibility is
        // applied after they are set open.
        NavigationGroups[0].IsOpen = true;
        NavigationGroups[1].IsOpen = true;
        ApplyNavigationMenuVisibility();

        // These four tiles hold the starting text for an empty workspace.
        WorkspaceMetrics = new ObservableCollection<WorkspaceMetricViewModel>
        {
            new("Tables", "0", "Waiting for XML import"),
            new("Rows", "0", "No report data loaded"),
            new("Attachments", "Unlinked", "Folder link will persist on desktop"),
            new("Storage", "Encrypted", "SQLCipher workspace DB enabled")
        };

        // The bundled data is copied item by item into the collections created empty above. This
        // keeps the same collection instances that bindings may already refer to, instead of
        // replacing them.
        foreach (var persona in _featureGuideData.Personas)
        {
            FeatureGuidePersonas.Add(persona);
        }

        foreach (var feature in _featureAnalysisSections)
        {
            FeatureAnalysisSections.Add(feature);
        }

        foreach (var group in _auditExploreNarrativeData.Groups)
        {
            AuditExploreNarrativeGroups.Add(group);
        }

        foreach (var section in _helpManifestData.Sections)
        {
            HelpManifestSections.Add(section);
        }

        foreach (var section in _helpInstructionData.Sections)
        {
            HelpInstructionSections.Add(section);
        }

        // The help cache is loaded after the bundled help sections have been copied and before the
        // technical note sections are built.
        LoadHelpCache();

        // BuildTechnicalNoteSections is called once here, and its sections are added in the order
        // it returns them.
        foreach (var section in BuildTechnicalNoteSections())
        {
            TechnicalNoteSections.Add(section);
        }

        // The guard leaves the selection unset when no personas were bundled. Otherwise, the first
        // persona is both flagged as selected and assigned as the selected persona, so the two
        // stay consistent.
        if (FeatureGuidePersonas.Count > 0)
        {
            FeatureGuidePersonas[0].IsSelected = true;
            SelectedFeatureGuidePersona = FeatureGuidePersonas[0];
        }

        // The default item is the first item of the first group, whose key equals the initial
        // navigation key field.
        _defaultItem = NavigationGroups[0].Items[0];
        // The two callbacks are assigned as method groups, so the connection feature calls back
        // into this view model's import and persist methods.
        GardeVoConnection.ReconnectRequestedAsync = ImportGardeVoAsync;
        GardeVoConnection.ConnectionStatusChangedAsync = PersistGardeVoConnectionStatusAsync;
        // The dashboard's commands are created before the recent list loads below.
        InitializeDashboardActionCommands();
        // Advanced search starts with one blank condition row rather than none.
        AdvancedSearchConditions.Add(new AdvancedSearchConditionViewModel());
        // The stored preferences are loaded after every collection and default above exists, so a
        // loaded value overwrites its starting value rather than being overwritten by it.
        // LoadMenuPreferences runs before the pin check below reads IsNavigationMenuPinned.
        LoadAppearancePreferences();
        LoadAppLinkSettings();
        LoadEmailTemplateSettings();
        LoadMenuPreferences();
        LoadOnboardingPreferences();
        LoadStandaloneExportState();
        LoadRecentWorkspaces();
        LoadSavedSearches();
        // The default item is selected only after all preferences and saved lists are loaded, so
        // the selection runs against the restored state.
        SelectNavigationItem(_defaultItem);
        // When the menu is not pinned, the ingest group is opened again and visibility is
        // reapplied, whatever state the preference loads and the selection above left it in.
        if (!IsNavigationMenuPinned)
        {
            NavigationGroups[1].IsOpen = true;
            ApplyNavigationMenuVisibility();
        }
    }
}
