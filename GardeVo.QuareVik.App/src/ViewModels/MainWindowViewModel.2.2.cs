/*
 * Builds the main window view model in a usable empty state, before any data is imported. The
 * constructor runs in a fixed order. It first creates the import, export, report and audit
 * services. It then loads bundled guide content and gives every collection and text field a
 * placeholder value. Next it hooks child feature view models and connection callbacks back into
 * this class and builds the navigation tree. Only after all of that does it load stored
 * preferences and select the default navigation item, so those steps find every field already set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GardeVo.QuareVik.App.Services;
using GardeVo.QuareVik.App.ViewModels.Features;
using GardeVo.QuareVik.Core;
using GardeVo.QuareVik.Export;
using GardeVo.QuareVik.Import;

namespace GardeVo.QuareVik.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// The optional service parameter lets a caller pass in its own story service; when it is
    /// omitted or null, a default instance is created further down. The body mostly assigns fields
    /// directly, so no property setter logic runs for them during construction.
    /// </summary>
    public MainWindowViewModel(INarrativeAiStoryService? narrativeAiStoryService = null)
    {
        // The argument is computed in 64-bit arithmetic because of the L suffix: 10 × 1024 × 1024
        // = 10,485,760. It is the only constructor argument passed to any service here.
        _importService = new ReportImportService(10L * 1024 * 1024);
        _batchImportService = new BatchXmlImportService();
        _csvSectionImportService = new CsvSectionImportService();
        _xmlSectionImportService = new XmlSectionImportService();
        _csvExportService = new CsvTableExportService();
        _invoicePdfExportService = new InvoicePdfExportService();
        _reportPdfExportService = new ReportPdfExportService();
        _reportXlsxExportService = new ReportXlsxExportService();
        // Starts empty and is filled later when a drill-down is opened.
        _allReportDrillDownRows = new List<ReportDrillDownRowViewModel>();
        _attachmentFolderLinker = new AttachmentFolderLinker();
        _globalSearchService = new GlobalSearchService();
        _advancedSearchService = new AdvancedSearchService();
        _salesReportService = new SalesReportService();
        _ageingReportService = new AgeingReportService();
        _bankSummaryService = new BankSummaryService();
        _profitAndLossService = new ProfitAndLossService();
        _profitAndLossXlsxExportService = new ProfitAndLossXlsxExportService();
        _balanceSheetService = new BalanceSheetService();
        _attachmentComplianceReportService = new AttachmentComplianceReportService();
        _documentAttachmentExportService = new DocumentAttachmentExportService();
        _paymentAuditService = new PaymentAuditService();
        _chainFractureService = new ChainFractureService();
        _paymentPerformanceService = new PaymentPerformanceService();
        _backDatedAdjustmentService = new BackDatedAdjustmentService();
        _trackingUsageService = new TrackingUsageService();
        _transactionTrailService = new TransactionTrailService();
        _narrativeTimelineService = new NarrativeTimelineService();
        // The six bundled loads below fill private fields that the copy loops near the end of the
        // constructor read, so these calls must stay above those loops.
        _featureGuideData = FeatureGuideLoader.LoadBundled();
        _featureAnalysisSections = FeatureGuideLoader.LoadFeatureAnalysisBundled();
        _auditExploreNarrativeData = FeatureGuideLoader.LoadAuditExploreNarrativesBundled();
        _standaloneWelcomeData = FeatureGuideLoader.LoadStandaloneWelcomeBundled();
        _helpManifestData = FeatureGuideLoader.LoadHelpManifestBundled();
        _helpInstructionData = FeatureGuideLoader.LoadHelpInstructionsBundled();
        _protectedPackageService = new ProtectedPackageService();
        _generalLedgerService = new GeneralLedgerService();
        _glExceptionService = new GlExceptionService();
        // Starting from ReportData.Empty rather than null means code that reads the latest report
        // before any import still gets an object. The same applies to currentReportData further
        // down.
        _latestReportData = ReportData.Empty;
        _currentFilteredRows = [];
        _attachmentMatches = new Dictionary<string, string>();
        // Ordinal comparison makes token keys case-sensitive and independent of the user's
        // culture.
        _importedNarrativeTokens = new Dictionary<string, string>(StringComparer.Ordinal);
        _selectedRecordSectionName = "";
        // Column orders are keyed by section name with ordinal, case-sensitive matching, so names
        // that differ only in letter case get separate entries.
        _columnOrderBySection = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        // Seeding the set with the key "root" means that folder key counts as expanded from the
        // first render. The document-attachment preview set starts empty, so nothing is expanded
        // there.
        _expandedAttachmentBrowserFolders = new HashSet<string>(StringComparer.Ordinal) { "root" };
        _expandedDocumentAttachmentPreviewFolders = new HashSet<string>(StringComparer.Ordinal);
        // Permissions start at full access and stay there until other code replaces this value.
        _protectedPackagePermissions = ProtectedPackagePermissions.FullAccess;
        // This key matches the first navigation item built below, which is also the item selected
        // at the end of the constructor.
        _selectedNavigationKey = "financial-dashboard";
        // Created with null and connected to its reconnect and status callbacks only later in the
        // constructor, after the import method it calls has everything it needs.
        GardeVoConnection = new GardeVoConnectionFeatureViewModel(null);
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
        // A fixed list with the newest release first. Each entry holds a version, a date, a title
        // and a list of bullet lines.
        ChangelogEntries =
        [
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
        ];
        GlobalSearchResults = [];
        GlobalSearchGroups = [];
        MissingSectionNames = [];
        SavedSearches = [];
        AdvancedSearchResults = [];
        AdvancedSearchConditions = [];
        AdvancedSearchSections = [];
        AdvancedSearchFields = [];
        // Twelve operator labels, offered in the order they are listed here.
        AdvancedSearchOperators =
        [
            "Contains",
            "Does not contain",
            "Equals",
            "Starts with",
            "Ends with",
            "Is blank",
            "Is not blank",
            "Greater than",
            "Less than",
            "Is",
            "Is before",
            "Is after"
        ];
        // The default match mode, set further down, is "All", the first entry here.
        AdvancedSearchMatchModes = ["All", "Any", "None"];
        // The selected theme starts as "System", which is in this list, while the effective theme
        // is set to "Light" separately.
        AppearanceThemeOptions = ["System", "Light", "Dark"];
        SalesReportCustomers = [];
        AgedReceivablesContacts = [];
        AgedPayablesContacts = [];
        // The spread copies the label dictionary's values into a new collection in the
        // dictionary's enumeration order. Later changes to the dictionary do not reach this list.
        DocumentAttachmentExportTypes = [.. DocumentAttachmentExportService.DocumentTypeLabels.Values];
        DocumentAttachmentExportPreviewRows = [];
        // Both feature view models raise DrillDownRequested events that are subscribed further
        // down, so they must exist before those subscriptions run.
        BankSummaryFeature = new BankSummaryFeatureViewModel();
        TrialBalanceFeature = new TrialBalanceFeatureViewModel();
        ProfitAndLossRevenueAccounts = [];
        ProfitAndLossExpenseAccounts = [];
        ProfitAndLossMonthlyRows = [];
        // "All" is the only starting option, matching the default selected source type set further
        // down.
        ProfitAndLossSourceTypes = ["All"];
        BalanceSheetAssets = [];
        BalanceSheetLiabilities = [];
        BalanceSheetEquity = [];
        ReportDrillDownColumns = [];
        ReportDrillDownRows = [];
        // These three flags start true to agree with the three balance sheet collections just
        // created empty; a flag and its collection must change together.
        hasNoBalanceSheetAssets = true;
        hasNoBalanceSheetLiabilities = true;
        hasNoBalanceSheetEquity = true;
        AttachmentReportRows = [];
        AttachmentFolderBrowserRows = [];
        AttachmentReportSections = [];
        AttachmentReportStatuses = [];
        // "Missing" is the default report mode set further down, so the first view lists records
        // without attachments.
        AttachmentReportModes = ["Missing", "With", "All"];
        PaymentAuditRows = [];
        PaymentAuditStatuses = [];
        // "ALL", in upper case, is the default payment type set further down; the selected value
        // must be spelled exactly as in this list.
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
        // The default audience set further down, "business-owner", is the first entry.
        NarrativeStoryAudiences = ["business-owner", "auditor", "legal", "tax"];
        GeneralLedgerAccounts = [];
        GeneralLedgerTypes = [];
        GlExceptionRows = [];
        GlExceptionTypes = [];
        HistoryFilterSections = [];
        // Each table-section filter starts with only "All", and the selected status and type
        // further down are also "All", so no filter applies at first.
        TableSectionStatusOptions = ["All"];
        TableSectionTypeOptions = ["All"];
        TableSectionStatusFilterOptions = [];
        TableSectionTypeFilterOptions = [];
        // "Latest" is both the only snapshot option and the default selection; the compare list
        // stays empty until snapshots exist.
        SnapshotOptions = ["Latest"];
        SnapshotCompareOptions = [];
        VersionLabel = "Avalonia parity build";
        // Email templates start from class constants; LoadEmailTemplateSettings, called at the
        // end, runs after these assignments, so any values it applies replace them.
        emailTemplateSubject = DefaultEmailTemplateSubject;
        emailTemplateBody = DefaultEmailTemplateBody;
        workspaceName = "No workspace loaded";
        workspaceState = "Encrypted local workspace ready";
        EmptyStateTitle = "Import a Xero XML backup to begin";
        EmptyStateBody = "QuareVik keeps financial data local and offline while you inspect backups, search records, review audit trails, and generate evidence.";
        StorageSummary = "Local customer data is stored in an encrypted SQLite workspace using SQLCipher from day one. The current passphrase path is the portable baseline; OS secure-key storage comes in the storage-hardening slice.";
        selectedTitle = "";
        selectedDescription = "";
        // All four visibility flags start true, so the workspace and dashboard surfaces, including
        // their empty states, are visible before any import.
        isWorkspaceSurfaceVisible = true;
        isDashboardSurfaceVisible = true;
        isDashboardEmptySurfaceVisible = true;
        isFinancialDashboardEmptyVisible = true;
        dashboardPerformanceSubtitle = "Waiting for imported Xero financial data";
        // Empty geometry strings mean the cash-flow chart draws no lines or areas until data
        // exists.
        dashboardCashInLineGeometry = "";
        dashboardCashInAreaGeometry = "";
        dashboardCashOutLineGeometry = "";
        dashboardCashOutAreaGeometry = "";
        // The scale and net labels start at "$0", in line with the zero-valued dashboard items
        // below.
        dashboardCashFlowScaleTop = "$0";
        dashboardCashFlowScaleMid = "$0";
        dashboardBankNetLabel = "$0";
        dashboardBankNetBrush = "#10B981";
        // Each owing summary starts with zero amounts and a zero count, plus a fixed hex color for
        // its card.
        dashboardReceivables = new DashboardOwingViewModel("Invoices Owing", 0m, 0, 0m, "#3B82F6");
        dashboardPayables = new DashboardOwingViewModel("Accounts Payable", 0m, 0, 0m, "#F59E0B");
        statusMessage = "Ready. Select a workflow or import a backup.";
        currentReportData = ReportData.Empty;
        sourceXmlContent = "";
        sourceXmlSummary = "No source XML is stored for this workspace.";
        xmlImportScanSummary = "No XML scan has been run.";
        xmlImportScanDetails = "Choose Import XML to scan and import a Xero backup.";
        // Every protected-export permission starts enabled, matching the full-access permission
        // value set earlier.
        protectedExportAllowDataImports = true;
        protectedExportAllowCsvExports = true;
        protectedExportAllowDocumentExports = true;
        protectedExportAllowNarrativeTimelineExports = true;
        protectedExportAllowAttachmentDownloads = true;
        protectedExportAllowAttachmentEvidenceExport = true;
        protectedExportAllowProtectedReExport = true;
        protectedExportAllowInvoicePdfExport = true;
        protectedExportAllowInvoiceDataExport = true;
        // The standalone export version and summary start blank; LoadStandaloneExportState near
        // the end runs after these lines.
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
        // Blank text filters and an empty column filter mean the table view starts unfiltered.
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
        // Paging starts at page 1 of 1, so an empty table still shows one valid page rather than
        // page 0.
        currentPageNumber = 1;
        totalPages = 1;
        pageSummary = "";
        // An empty sort header with the "Unsorted" summary means no column is sorted at first.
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
        // Whatever code uses this text must check the two-character minimum itself; this line only
        // sets the prompt.
        globalSearchSummary = "Enter at least two characters to search all loaded sections.";
        saveSearchName = "";
        advancedSearchMatchMode = "All";
        advancedSearchSummary = "Build conditions and run a field-level search.";
        advancedSearchSaveName = "";
        salesReportSummary = "Import invoices to calculate sales.";
        salesReportCustomerCount = "0";
        salesReportInvoiceCount = "0";
        // Money and count fields are strings already formatted for display ("0.00", "0"). They
        // show zero totals until the report services produce results.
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
        // Today's local date is taken once, when the constructor runs, and formatted as yyyy-MM-dd
        // with the invariant culture. That way the digits and separators do not depend on the
        // user's locale settings.
        agedReportsAsOfDate = DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // "Bills" is the starting document type. The type list above comes from the service's
        // label dictionary, so this default depends on that dictionary containing the same label.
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
        // Variance fields are percentages with one decimal place, starting at "0.0%".
        profitAndLossRevenueVariance = "0.0%";
        profitAndLossExpensesVariance = "0.0%";
        profitAndLossNetProfitVariance = "0.0%";
        profitAndLossCompareSummary = "Compare mode is off.";
        balanceSheetSummary = "Import journals and accounts to calculate balance sheet.";
        balanceSheetAssetsTotal = "0.00";
        balanceSheetLiabilitiesTotal = "0.00";
        balanceSheetEquityTotal = "0.00";
        balanceSheetLiabilitiesAndEquityTotal = "0.00";
        // A zero difference and the "Balanced" state start out consistent; any update to one needs
        // the other.
        balanceSheetDifference = "0.00";
        balanceSheetState = "Balanced";
        balanceSheetCheckLabel = "Balance Sheet Balances";
        balanceSheetAsAtDate = "";
        attachmentReportSummary = "Import attachment-aware records to calculate coverage.";
        attachmentReportTotalRecords = "0";
        attachmentReportWithAttachments = "0";
        attachmentReportMissingAttachments = "0";
        attachmentReportCoverage = "0%";
        // Matches the first entry of the attachment report mode list above.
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
        // The trail view mode starts as "business", and its summary text is set on the next line
        // to match.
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
        // Narrative timeline paging also starts at page 1 of 1, for the same reason as the table
        // paging above.
        narrativeTimelineCurrentPage = 1;
        narrativeTimelineTotalPages = 1;
        narrativeTimelinePageSummary = "Showing 0 events";
        narrativeTimelineShareInput = "";
        narrativeTimelineSnapshotState = "Single snapshot";
        narrativeTimelineFocusedSection = "";
        narrativeTimelineFocusedRecordId = "";
        narrativeTimelineFocusLabel = "Dataset narrative";
        selectedNarrativeStoryAudience = "business-owner";
        narrativeStoryPromptPreview = "Generate a local prompt from the current Narrative Timeline events.";
        narrativeOpenAiKey = "";
        narrativeStoryText = "";
        // The story status and error start as "Ready" and an empty string, so no error shows
        // before a story is generated.
        narrativeStoryStatus = "Ready";
        narrativeStoryError = "";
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
        glExceptionLargeAmountThreshold = "";
        // GL exceptions are sorted by severity first, and the summary text describes that same
        // order in ascending direction.
        glExceptionSortField = "severity";
        glExceptionSortSummary = "Sorted by severity asc";
        selectedAttachmentPath = "";

        // The null-coalescing fallback means callers that pass nothing still get a working story
        // service, while a caller can supply a substitute.
        _narrativeAiStoryService = narrativeAiStoryService ?? new NarrativeAiStoryService();
        // Both lambdas pass the requested account straight to OpenReportDrillDown. Bank summary
        // and trial balance drill-downs therefore share one drill-down view on this class.
        BankSummaryFeature.DrillDownRequested += account => OpenReportDrillDown(account);
        TrialBalanceFeature.DrillDownRequested += account => OpenReportDrillDown(account);
        // The order of groups and items matters. The code below opens groups at indexes 0 and 1
        // and takes the default item from group 0, item 0. Reordering or inserting at the front
        // changes which groups open and which item is selected first.
        NavigationGroups =
        [
            new NavigationGroupViewModel(
                "Financial Dashboard",
                "Blue",
                new NavigationItemViewModel("financial-dashboard", "Financial Dashboard", "Business overview and launch surface", "Home")),
            new NavigationGroupViewModel(
                "Ingest Your Xero Data",
                "Blue",
                new NavigationItemViewModel("import-data", "Import Data", "Choose single XML, bulk XML, datapack, CSV sections, or XML sections"),
                new NavigationItemViewModel("export-report-json", "Export XML to JSON", "Download the imported XML data as JSON"),
                new NavigationItemViewModel("purge", "Purge", "Clear all imported data")),
            new NavigationGroupViewModel(
                "Security",
                "Blue",
                new NavigationItemViewModel("protected-export", "Export Protected Copy", "Password-protected export gates")),
            new NavigationGroupViewModel(
                "Information",
                "Slate",
                new NavigationItemViewModel("feature-analysis", "Feature Analysis", "Regulator-safe product capability narrative"),
                new NavigationItemViewModel("changelog", "Changelog", "Version history and release notes")),
            new NavigationGroupViewModel(
                "Audit Tools",
                "Red",
                new NavigationItemViewModel("file-attachment-report", "Attachment Compliance", "Attachment coverage and payable evidence"),
                new NavigationItemViewModel("payments", "Payments", "Payment analysis and linked transaction checks"),
                new NavigationItemViewModel("transaction-trail", "Transaction Trail", "Cross-record chain tracing"),
                new NavigationItemViewModel("general-ledger", "General Ledger", "Journal and account level inspection"),
                new NavigationItemViewModel("gl-exceptions", "GL Exceptions", "High-risk ledger exception review"),
                new NavigationItemViewModel("payment-performance", "Payment Performance", "Customer payment timing analysis"),
                new NavigationItemViewModel("narrative", "Narrative Timeline", "Chronological event narrative"),
                new NavigationItemViewModel("back-dated", "Back-Dated Adjustments", "Late and retrospective transaction changes"),
                new NavigationItemViewModel("chain-fractures", "Chain Fractures", "Broken invoice/payment/credit chains"),
                new NavigationItemViewModel("tracking-usage", "Tracking Usage", "Tracking category and option usage")),
            new NavigationGroupViewModel(
                "Reports",
                "Green",
                new NavigationItemViewModel("aged-receivables", "Aged Receivables", "Receivables ageing from invoice data"),
                new NavigationItemViewModel("aged-payables", "Aged Payables", "Payables ageing and attachment export"),
                new NavigationItemViewModel("sales", "Sales", "Customer sales invoices by contact"),
                new NavigationItemViewModel("profit-and-loss", "Profit & Loss", "P&L report with monthly export"),
                new NavigationItemViewModel("balance-sheet", "Balance Sheet", "Balance sheet generated from journals"),
                new NavigationItemViewModel("bank-summary", "Bank Summary", "Bank transaction summary"),
                new NavigationItemViewModel("trial-balance", "Trial Balance", "Trial balance from journals or lines")),
            new NavigationGroupViewModel(
                "Explore Xero Data",
                "Indigo",
                new NavigationItemViewModel("advanced-search", "Advanced Search", "Saved searches and field-level filters"),
                new NavigationItemViewModel("org-details", "Organisation Details", "Xero organisation metadata"),
                new NavigationItemViewModel("cc-metadata", "GardeVo Metadata", "Backup provenance and GardeVo data"),
                new NavigationItemViewModel("data-tables", "Data Tables", "All imported sections with filters and paging"),
                new NavigationItemViewModel("history-notes", "History & Notes", "Filtered history records and notes"),
                new NavigationItemViewModel("xml-viewer", "XML Viewer", "Inspect source XML where supported")),
            new NavigationGroupViewModel(
                "App Admin",
                "Slate",
                new NavigationItemViewModel("plain-standalone", "Standalone", "Current offline browser export workflow"),
                new NavigationItemViewModel("audit-explore-narratives", "Audit & Explore Narratives", "Bundled audit, report, and explore copy"),
                new NavigationItemViewModel("help-instructions", "Help & Instructions", "Bundled customer guidance from the React app"),
                new NavigationItemViewModel("technical-note", "Technical Note", "Desktop security and local processing architecture"),
                new NavigationItemViewModel("privacy", "Privacy & Offline Assurance", "Security statement and offline posture"),
                new NavigationItemViewModel("settings", "Settings", "Theme, table colors, pins, and local preferences"),
                new NavigationItemViewModel("feedback", "Feedback", "Email and feature request handoff"))
        ];
        // Only the first two groups start expanded; the rest start collapsed unless other code
        // opens them.
        NavigationGroups[0].IsOpen = true;
        NavigationGroups[1].IsOpen = true;
        // Runs after NavigationGroups is assigned, and before LoadMenuPreferences further down.
        ApplyNavigationMenuVisibility();
        // Four placeholder metrics shown until a workspace loads.
        WorkspaceMetrics =
        [
            new WorkspaceMetricViewModel("Tables", "0", "Waiting for XML import"),
            new WorkspaceMetricViewModel("Rows", "0", "No report data loaded"),
            new WorkspaceMetricViewModel("Attachments", "Unlinked", "Folder link will persist on desktop"),
            new WorkspaceMetricViewModel("Storage", "Encrypted", "SQLCipher workspace DB enabled")
        ];
        // These loops copy the bundled data loaded earlier into the bound collections, one item at
        // a time and in source order.
        foreach (var persona in _featureGuideData.Personas)
        {
            FeatureGuidePersonas.Add(persona);
        }
        foreach (var section in _featureAnalysisSections)
        {
            FeatureAnalysisSections.Add(section);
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
        // The technical note sections come from a method call, not a bundled loader.
        foreach (var section in BuildTechnicalNoteSections())
        {
            TechnicalNoteSections.Add(section);
        }
        // When there are no personas, nothing is selected and SelectedFeatureGuidePersona keeps
        // its initial value. Otherwise both the item's IsSelected flag and the selected property
        // are set, so the two stay in step.
        if (FeatureGuidePersonas.Count > 0)
        {
            FeatureGuidePersonas[0].IsSelected = true;
            SelectedFeatureGuidePersona = FeatureGuidePersonas[0];
        }

        // The default item is the "financial-dashboard" entry, because it is the only item in the
        // first group.
        _defaultItem = NavigationGroups[0].Items[0];
        // Method groups are assigned as delegates. A reconnect request from the connection view
        // model runs ImportGardeVoAsync, and status changes run
        // PersistGardeVoConnectionStatusAsync.
        GardeVoConnection.ReconnectRequestedAsync = ImportGardeVoAsync;
        GardeVoConnection.ConnectionStatusChangedAsync = PersistGardeVoConnectionStatusAsync;

        // One empty condition is added so the advanced search builder starts with a row to fill
        // in.
        AdvancedSearchConditions.Add(new AdvancedSearchConditionViewModel());
        // Stored preferences load only after every default above is assigned, so values they apply
        // overwrite those defaults.
        LoadAppearancePreferences();
        LoadAppLinkSettings();
        LoadEmailTemplateSettings();
        LoadMenuPreferences();
        LoadOnboardingPreferences();
        LoadStandaloneExportState();
        LoadRecentWorkspaces();
        LoadSavedSearches();
        // Navigation selection runs last, so it sees the loaded preferences, menu state and
        // collections.
        SelectNavigationItem(_defaultItem);
    }
}
