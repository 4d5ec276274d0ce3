/*
 * Holds the main window's bound state: get-only collections and feature view models that the view
 * binds to, computed display properties, host-supplied callbacks for pickers, dialogs and shell
 * actions, and the commands behind navigation and the header toggles. The collection properties
 * cannot be reassigned after construction, so bindings keep the same instances and only their
 * contents change. The computed properties have no storage of their own and are recalculated on
 * each read from state held elsewhere in the class, such as CurrentReportData, IsPiiVisible and
 * the selected theme. Navigation commands go through SelectNavigationKey, or call
 * SelectNavigationItem directly. SelectNavigationItem updates item selection, group open state,
 * title, export flags and the visible surface, then tries to route the key.
 */
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.Input;
using GardeVo.QuareVik.App.Services;
using GardeVo.QuareVik.App.ViewModels.Features;
using GardeVo.QuareVik.Core.Services;
using GardeVo.QuareVik.Reports;
using Microsoft.Extensions.DependencyInjection;

namespace GardeVo.QuareVik.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    public ObservableCollection<NavigationGroupViewModel> NavigationGroups { get; }

    public GardeVoConnectionFeatureViewModel GardeVoConnection { get; }

    public ObservableCollection<WorkspaceMetricViewModel> WorkspaceMetrics { get; }

    public ObservableCollection<DashboardKpiViewModel> DashboardKpis { get; }

    public ObservableCollection<DashboardCashFlowPointViewModel> DashboardCashFlowPoints { get; }

    public ObservableCollection<DashboardExpenseSliceViewModel> DashboardTopExpenses { get; }

    public ObservableCollection<DashboardBankAccountViewModel> DashboardBankAccounts { get; }

    public ObservableCollection<SectionSummaryViewModel> Sections { get; }

    public ObservableCollection<string> SelectedHeaders { get; }

    public ObservableCollection<TableHeaderViewModel> SelectedHeaderItems { get; }

    public ObservableCollection<TablePreviewRowViewModel> PreviewRows { get; }

    public ObservableCollection<TablePageButtonViewModel> TablePageButtons { get; }

    public ObservableCollection<RecordFieldViewModel> SelectedRecordFields { get; }

    public ObservableCollection<RecordAttachmentViewModel> SelectedRecordAttachments { get; }

    /// <summary>
    /// True as soon as the attachment list holds one entry, and false again when it is cleared,
    /// since it reads the live count.
    /// </summary>
    public bool HasSelectedRecordAttachments => SelectedRecordAttachments.Count > 0;

    /// <summary>
    /// N0 formats the count with group separators in the current culture, so 1234 attachments read
    /// "Attachments (1,234)".
    /// </summary>
    public string SelectedRecordAttachmentCountLabel => $"Attachments ({SelectedRecordAttachments.Count:N0})";

    public bool HasSelectedInvoiceDetail => SelectedInvoiceDetail is not null;

    public bool HasSelectedContactDetail => SelectedContactDetail is not null;

    public bool HasSelectedItemDetail => SelectedItemDetail is not null;

    public bool HasSelectedDesignedRecordDetail => SelectedDesignedRecordDetail is not null;

    /// <summary>
    /// True when any one of the four designed detail objects is set. HasGenericSelectedRecordDetail
    /// is built on its negation.
    /// </summary>
    public bool HasDesignedSelectedRecordDetail =>
        HasSelectedInvoiceDetail || HasSelectedContactDetail || HasSelectedItemDetail || HasSelectedDesignedRecordDetail;

    public ObservableCollection<RecordFieldViewModel> OrganisationDetailFields { get; }

    public ObservableCollection<RecordFieldViewModel> GardeVoManifestFields { get; }

    public ObservableCollection<GardeVoMetadataSnapshotViewModel> GardeVoMetadataSnapshots { get; }

    public ObservableCollection<RecordVersionHistoryViewModel> SelectedRecordVersionHistory { get; }

    public ObservableCollection<RelatedRecordLinkViewModel> RelatedRecordLinks { get; }

    public ObservableCollection<RecentWorkspaceViewModel> RecentWorkspaces { get; }

    public ObservableCollection<FeatureAnalysisSectionViewModel> FeatureAnalysisSections { get; }

    public ObservableCollection<FeatureGuidePersonaViewModel> FeatureGuidePersonas { get; }

    public ObservableCollection<AuditExploreNarrativeGroupViewModel> AuditExploreNarrativeGroups { get; }

    public ObservableCollection<HelpManifestSectionViewModel> HelpManifestSections { get; }

    public ObservableCollection<HelpInstructionSectionViewModel> HelpInstructionSections { get; }

    public ObservableCollection<HelpInstructionSectionViewModel> TechnicalNoteSections { get; }

    public ObservableCollection<ChangelogEntryViewModel> ChangelogEntries { get; }

    public ObservableCollection<GlobalSearchResultViewModel> GlobalSearchResults { get; }

    public ObservableCollection<GlobalSearchSectionGroupViewModel> GlobalSearchGroups { get; }

    public ObservableCollection<string> MissingSectionNames { get; }

    public ObservableCollection<SavedSearchViewModel> SavedSearches { get; }

    public ObservableCollection<GlobalSearchResultViewModel> AdvancedSearchResults { get; }

    public ObservableCollection<AdvancedSearchConditionViewModel> AdvancedSearchConditions { get; }

    public ObservableCollection<AdvancedSearchSectionViewModel> AdvancedSearchSections { get; }

    public ObservableCollection<string> AdvancedSearchFields { get; }

    public ObservableCollection<string> AdvancedSearchOperators { get; }

    public ObservableCollection<string> AdvancedSearchMatchModes { get; }

    public string AdvancedSearchSectionFilterLabel
    {
        get
        {
            // Counts the selected sections on every read, so the label follows the checkboxes
            // without being cached.
            var selectedCount = AdvancedSearchSections.Count(static section => section.IsSelected);
            // No selection means no section filter, so the label reads "All sections". One
            // selection shows that section's own Name. Three selections show "3 sections".
            return selectedCount switch
            {
                0 => "All sections",
                1 => AdvancedSearchSections.First(static section => section.IsSelected).Name,
                _ => $"{selectedCount:N0} sections",
            };
        }
    }

    public ObservableCollection<string> AppearanceThemeOptions { get; }

    public ObservableCollection<SalesReportCustomerViewModel> SalesReportCustomers { get; }

    public ObservableCollection<AgeingReportContactViewModel> AgedReceivablesContacts { get; }

    public ObservableCollection<AgeingReportContactViewModel> AgedPayablesContacts { get; }

    public ObservableCollection<string> DocumentAttachmentExportTypes { get; }

    public ObservableCollection<DocumentAttachmentExportPreviewRowViewModel> DocumentAttachmentExportPreviewRows { get; }

    public BankSummaryFeatureViewModel BankSummaryFeature { get; }

    public TrialBalanceFeatureViewModel TrialBalanceFeature { get; }

    public ObservableCollection<ProfitAndLossAccountViewModel> ProfitAndLossRevenueAccounts { get; }

    public ObservableCollection<ProfitAndLossAccountViewModel> ProfitAndLossExpenseAccounts { get; }

    /// <summary>
    /// The window's names for the profit-and-loss figures: income is the revenue list, sales the
    /// revenue total, and the operating figures the expense and net profit totals.
    /// </summary>
    public ObservableCollection<ProfitAndLossAccountViewModel> ProfitAndLossIncomeAccounts => ProfitAndLossRevenueAccounts;

    public string ProfitAndLossSalesTotal => ProfitAndLossRevenue;

    public string ProfitAndLossOperatingExpensesTotal => ProfitAndLossExpenses;

    public string ProfitAndLossNetOperatingProfit => ProfitAndLossNetProfit;

    /// <summary>
    /// Both count texts insert the plain integer counts from ProfitAndLossRevenueAccountCount and
    /// ProfitAndLossExpenseAccountCount, without N0 grouping.
    /// </summary>
    public string ProfitAndLossIncomeAccountCountText => $"{ProfitAndLossRevenueAccountCount} income accounts";

    public string ProfitAndLossExpenseAccountCountText => $"{ProfitAndLossExpenseAccountCount} expense accounts";

    public ObservableCollection<ProfitAndLossMonthlyViewModel> ProfitAndLossMonthlyRows { get; }

    public ObservableCollection<string> ProfitAndLossSourceTypes { get; }

    public ObservableCollection<BalanceSheetAccountViewModel> BalanceSheetAssets { get; }

    public ObservableCollection<BalanceSheetAccountViewModel> BalanceSheetLiabilities { get; }

    public ObservableCollection<BalanceSheetAccountViewModel> BalanceSheetEquity { get; }

    public ObservableCollection<ReportDrillDownColumnViewModel> ReportDrillDownColumns { get; }

    public ObservableCollection<ReportDrillDownRowViewModel> ReportDrillDownRows { get; }

    public ObservableCollection<AttachmentReportRowViewModel> AttachmentReportRows { get; }

    public ObservableCollection<AttachmentFolderBrowserNodeViewModel> AttachmentFolderBrowserRows { get; }

    public ObservableCollection<AttachmentReportFilterViewModel> AttachmentReportSections { get; }

    public ObservableCollection<AttachmentReportFilterViewModel> AttachmentReportStatuses { get; }

    public ObservableCollection<string> AttachmentReportModes { get; }

    public ObservableCollection<PaymentAuditRowViewModel> PaymentAuditRows { get; }

    public ObservableCollection<AttachmentReportFilterViewModel> PaymentAuditStatuses { get; }

    public ObservableCollection<string> PaymentAuditTypes { get; }

    public ObservableCollection<ChainFractureRowViewModel> ChainFractureRows { get; }

    public ObservableCollection<AttachmentReportFilterViewModel> ChainFractureTypes { get; }

    public ObservableCollection<PaymentPerformanceCustomerViewModel> PaymentPerformanceCustomers { get; }

    public ObservableCollection<AttachmentReportFilterViewModel> PaymentPerformanceRatings { get; }

    public ObservableCollection<BackDatedFlagViewModel> BackDatedFlags { get; }

    public ObservableCollection<AttachmentReportFilterViewModel> BackDatedRiskBands { get; }

    public ObservableCollection<AttachmentReportFilterViewModel> BackDatedReasons { get; }

    public ObservableCollection<AttachmentReportFilterViewModel> BackDatedSections { get; }

    public ObservableCollection<TrackingUsageGroupViewModel> TrackingUsageGroups { get; }

    public ObservableCollection<AttachmentReportFilterViewModel> TrackingUsageCategories { get; }

    public ObservableCollection<TransactionChainViewModel> TransactionTrailChains { get; }

    public ObservableCollection<AttachmentReportFilterViewModel> TransactionTrailStatuses { get; }

    public ObservableCollection<AttachmentReportFilterViewModel> TransactionTrailTypes { get; }

    public ObservableCollection<NarrativeTimelineEventViewModel> NarrativeTimelineEvents { get; }

    public ObservableCollection<AttachmentReportFilterViewModel> NarrativeTimelineEventTypes { get; }

    public ObservableCollection<AttachmentReportFilterViewModel> NarrativeTimelineSections { get; }

    public ObservableCollection<NarrativeContactFilterViewModel> NarrativeTimelineContacts { get; }

    public ObservableCollection<string> NarrativeStoryAudiences { get; }

    public ObservableCollection<GeneralLedgerAccountViewModel> GeneralLedgerAccounts { get; }

    public ObservableCollection<AttachmentReportFilterViewModel> GeneralLedgerTypes { get; }

    public ObservableCollection<GlExceptionRowViewModel> GlExceptionRows { get; }

    public ObservableCollection<AttachmentReportFilterViewModel> GlExceptionTypes { get; }

    public ObservableCollection<AttachmentReportFilterViewModel> HistoryFilterSections { get; }

    public ObservableCollection<string> TableSectionStatusOptions { get; }

    public ObservableCollection<string> TableSectionTypeOptions { get; }

    public ObservableCollection<TableSectionFilterOptionViewModel> TableSectionStatusFilterOptions { get; }

    public ObservableCollection<TableSectionFilterOptionViewModel> TableSectionTypeFilterOptions { get; }

    public ObservableCollection<string> SnapshotOptions { get; }

    public ObservableCollection<string> SnapshotCompareOptions { get; }

    /// <summary>
    /// Callbacks assigned by the desktop shell. Each one is null until it is set, so callers have
    /// to check first, as QuitApplication does for RequestQuitApplication.
    /// </summary>
    public Func<CancellationToken, Task<PickedXmlFile?>>? PickXmlFileAsync { get; set; }

    public Func<CancellationToken, Task<IReadOnlyList<PickedBatchXmlFile>>>? PickBatchXmlFilesAsync { get; set; }

    /// <summary>
    /// Variant of the batch picker that is given the ImportWorkflowMode, for example one returned
    /// by RequestImportWorkflowModeAsync.
    /// </summary>
    public Func<ImportWorkflowMode, CancellationToken, Task<IReadOnlyList<PickedBatchXmlFile>>>? PickBatchXmlFilesForModeAsync { get; set; }

    public Func<CancellationToken, Task<ImportWorkflowMode?>>? RequestImportWorkflowModeAsync { get; set; }

    public Func<GardeVoSourceEndpointProfile, CancellationToken, Task<GardeVoImportSelection?>>? ImportFromGardeVoAsync { get; set; }

    public Func<CancellationToken, Task<IReadOnlyList<PickedSectionImportFile>?>>? PickCsvSectionFilesAsync { get; set; }

    public Func<CancellationToken, Task<IReadOnlyList<PickedSectionImportFile>?>>? PickXmlSectionFilesAsync { get; set; }

    public Func<string, CancellationToken, Task<Stream>>? PickCsvDestinationAsync { get; set; }

    public Func<string, CancellationToken, Task<Stream>>? PickJsonDestinationAsync { get; set; }

    public Func<string, string, string, string, CancellationToken, Task<Stream>>? PickDocumentDestinationAsync { get; set; }

    public Func<string, CancellationToken, Task<Stream>>? PickZipDestinationAsync { get; set; }

    public Func<CancellationToken, Task<string?>>? RequestProtectedExportPassphraseAsync { get; set; }

    public Func<XmlImportPreviewRequest, CancellationToken, Task<bool>>? ConfirmXmlImportPreviewAsync { get; set; }

    public Func<CancellationToken, Task<PickedSectionImportFile?>>? PickSavedSearchJsonFileAsync { get; set; }

    public Func<CancellationToken, Task<PickedSectionImportFile?>>? PickProtectedPackageFileAsync { get; set; }

    public Func<CancellationToken, Task<string?>>? PickAttachmentFolderAsync { get; set; }

    public Func<CancellationToken, Task<string?>>? PickWorkspaceDatabaseAsync { get; set; }

    public Func<string, string, CancellationToken, Task<string?>>? RequestWorkspaceNameAsync { get; set; }

    public Func<string, string, CancellationToken, Task<bool>>? ConfirmDeleteWorkspaceAsync { get; set; }

    public Func<string, Task>? OpenLocalFileAsync { get; set; }

    public Func<string, Task>? RevealLocalFileAsync { get; set; }

    public Func<string, Task>? OpenExternalUriAsync { get; set; }

    public Func<string, Task>? CopyTextAsync { get; set; }

    public Action? RequestQuitApplication { get; set; }

    public string VersionLabel { get; }

    public string FeedbackEmail => FeedbackEmailAddress;

    public string FeatureGuideTotalUniqueText => $"{_featureGuideData.TotalUnique:N0} features";

    public string FeatureGuideContentHash => _featureGuideData.ContentHash;

    /// <summary>
    /// The plural "s" is dropped only when the count is exactly 1: "1 cross-cutting feature shown…"
    /// but "12 cross-cutting features shown…".
    /// </summary>
    public string FeatureGuideCrossCuttingText =>
        $"{_featureGuideData.CrossCuttingCount:N0} cross-cutting feature{(_featureGuideData.CrossCuttingCount == 1 ? string.Empty : "s")} shown across all personas.";

    /// <summary>
    /// Uses the same singular rule as the feature guide text, driven by the narrative option count.
    /// </summary>
    public string AuditExploreNarrativeOptionCountText =>
        $"{_auditExploreNarrativeData.OptionCount:N0} deterministic narrative option{(_auditExploreNarrativeData.OptionCount == 1 ? string.Empty : "s")}";

    public string AuditExploreNarrativeContentHash => _auditExploreNarrativeData.ContentHash;

    public string EmptyStateTitle { get; }

    public string EmptyStateBody { get; }

    public string StandaloneWelcomeTitle => _standaloneWelcomeData.Title;

    /// <summary>
    /// The stored welcome body is passed through RenderStandaloneWelcomeBody on every read rather
    /// than shown raw.
    /// </summary>
    public string StandaloneWelcomeBodyText => RenderStandaloneWelcomeBody(_standaloneWelcomeData.Body);

    public string HelpManifestSummary =>
        $"{_helpManifestData.Sections.Count:N0} help sections, {_helpManifestData.TodoCount:N0} stubs";

    /// <summary>
    /// String concatenation treats a null LastSynced as empty, so this then reads just "Last
    /// synced: ".
    /// </summary>
    public string HelpManifestLastSyncedText => "Last synced: " + _helpManifestData.LastSynced;

    public string HelpInstructionSummary =>
        $"{_helpInstructionData.Sections.Count:N0} help instruction sections ported from the React app";

    public string HelpInstructionSourceText => "Source: " + _helpInstructionData.Source;

    public string TechnicalNoteSummary =>
        $"{TechnicalNoteSections.Count:N0} architecture sections adapted for the encrypted desktop app";

    public string StorageSummary { get; }

    /// <summary>
    /// "^" is shown while the storage summary is expanded and "+" while it is collapsed.
    /// </summary>
    public string StorageSummaryDisclosureGlyph => IsStorageSummaryExpanded ? "^" : "+";

    public bool HasNoReportData => !HasReportData;

    /// <summary>
    /// The banner appears only while no report data is loaded and the user has not dismissed it.
    /// Loading data hides it even if it was never dismissed.
    /// </summary>
    public bool ShowGettingStartedBanner => HasNoReportData && !IsGettingStartedDismissed;

    public bool HasDashboardData => HasReportData;

    /// <summary>
    /// The sections the loaded workspace was mapped into, with their record counts.
    /// </summary>
    public string MappingSummary => CurrentReportData.TableCount == 0
        ? "No sections mapped."
        : $"{CurrentReportData.TableCount:N0} sections mapped: " + string.Join(", ", CurrentReportData.Tables
            .OrderBy(table => table.Key, StringComparer.Ordinal)
            .Select(table => $"{table.Key} ({table.Value.Rows.Count:N0})")) + ".";

    /// <summary>
    /// The reports read Accounts with Journals or JournalLines, so the hint names what is missing.
    /// </summary>
    public string ReviewHint => CurrentReportData.Tables.ContainsKey("Accounts") &&
        (CurrentReportData.Tables.ContainsKey("Journals") || CurrentReportData.Tables.ContainsKey("JournalLines"))
        ? "Review the figures with the Balance Sheet, Profit and Loss and Trial Balance reports below."
        : "The reports need an Accounts section and a Journals or JournalLines section; open a folder that has them to review the figures.";

    /// <summary>
    /// A null, empty or whitespace-only workspace name falls back to the placeholder text.
    /// </summary>
    public string HeaderWorkspaceName => string.IsNullOrWhiteSpace(WorkspaceName) ? "No workspace loaded" : WorkspaceName;

    /// <summary>
    /// The record total comes from CurrentViewTotalRowCount for the current view and is upper-cased
    /// for the header, for example "1,500 RECORDS".
    /// </summary>
    public string HeaderRecordCountText => HasReportData
        ? $"{CurrentViewTotalRowCount(CurrentReportData):N0} RECORDS"
        : "NO RECORDS";

    public string HeaderTableCountText => HasReportData
        ? $"{CurrentReportData.TableCount:N0} TABLES"
        : "NO TABLES";

    /// <summary>
    /// Any resolved theme other than "Dark" (case-insensitive) is labelled "Light", including
    /// unrecognised values.
    /// </summary>
    public string HeaderThemeLabel => string.Equals(CurrentHeaderAppearanceTheme, "Dark", StringComparison.OrdinalIgnoreCase)
        ? "Dark"
        : "Light";

    public bool IsHeaderLightTheme => !string.Equals(CurrentHeaderAppearanceTheme, "Dark", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// "System" resolves to EffectiveAppearanceTheme. Any other selection is used as it stands. The
    /// header label, IsHeaderLightTheme and ToggleHeaderTheme all read this resolved value.
    /// </summary>
    private string CurrentHeaderAppearanceTheme => string.Equals(SelectedAppearanceTheme, "System", StringComparison.OrdinalIgnoreCase)
        ? EffectiveAppearanceTheme
        : SelectedAppearanceTheme;

    public string HeaderGreyscaleLabel => IsGreyscaleMode ? "Greyscale" : "Colour";

    public string HeaderDataModeLabel => IsForensicMode ? "Forensic" : "Data";

    public bool IsHistoryNotesTableSelected => string.Equals(SelectedTableName, "HistoryAndNotes", StringComparison.Ordinal);

    /// <summary>
    /// The display name gets " Filters" appended and the whole string is upper-cased invariantly,
    /// so "Invoices" becomes "INVOICES FILTERS" whatever the current culture.
    /// </summary>
    public string SelectedTableFilterHeading => (SectionDisplayName(SelectedTableName) + " Filters").ToUpperInvariant();

    public string MissingSectionsToggleLabel => IsMissingSectionsListVisible ? "Hide missing sections" : "Show missing sections";

    /// <summary>
    /// The as-of selector is shown only when there are snapshot options and compare mode is off,
    /// since compare mode uses its own pair of selectors.
    /// </summary>
    public bool IsSnapshotViewAsOfSelectorVisible => HasSnapshotOptions && !IsSnapshotCompareMode;

    public bool HasSelectedAttachmentReportRows => SelectedAttachmentReportRowCount > 0;

    public bool HasSelectableAttachmentReportRows => SelectableAttachmentReportRowCount > 0;

    /// <summary>
    /// Needs at least one selectable row, so an empty report never counts as all selected. The
    /// &gt;= test still counts as all selected if the selected count exceeds the selectable count.
    /// </summary>
    public bool AreAllSelectableAttachmentReportRowsSelected =>
        SelectableAttachmentReportRowCount > 0 && SelectedAttachmentReportRowCount >= SelectableAttachmentReportRowCount;

    /// <summary>
    /// With nothing selected it describes what can be picked, for example "5 evidence rows
    /// selectable". Otherwise it counts selected records, for example "1 record selected".
    /// </summary>
    public string AttachmentReportSelectionSummary => SelectedAttachmentReportRowCount == 0
        ? $"{SelectableAttachmentReportRowCount:N0} evidence row{(SelectableAttachmentReportRowCount == 1 ? string.Empty : "s")} selectable"
        : $"{SelectedAttachmentReportRowCount:N0} record{(SelectedAttachmentReportRowCount == 1 ? string.Empty : "s")} selected";

    /// <summary>
    /// Narrative pages are numbered from 1. When the total page count is 0, both previous and next
    /// stay disabled.
    /// </summary>
    public bool CanGoToPreviousNarrativePage => NarrativeTimelineCurrentPage > 1;

    public bool CanGoToNextNarrativePage => NarrativeTimelineCurrentPage < NarrativeTimelineTotalPages;

    public string NarrativeTimelineNameState => ShowNarrativePii ? "Names visible" : "Names masked";

    /// <summary>
    /// A record focus needs both a section and a record id. Either one being blank means no focus.
    /// </summary>
    public bool HasNarrativeRecordFocus =>
        !string.IsNullOrWhiteSpace(NarrativeTimelineFocusedSection) && !string.IsNullOrWhiteSpace(NarrativeTimelineFocusedRecordId);

    /// <summary>
    /// A blank story shows a placeholder. Otherwise the text is rendered through
    /// RenderNarrativeStoryText on each read.
    /// </summary>
    public string NarrativeStoryDisplayText => string.IsNullOrWhiteSpace(NarrativeStoryText)
        ? "Generated story will appear here."
        : RenderNarrativeStoryText(NarrativeStoryText);

    public bool HasSelectedAttachmentFile => !string.IsNullOrWhiteSpace(SelectedAttachmentPath);

    /// <summary>
    /// Requires a selected record whose section name matches "Invoices" exactly (ordinal,
    /// case-sensitive).
    /// </summary>
    public bool HasSelectedInvoiceRecord =>
        HasSelectedRecord && string.Equals(_selectedRecordSectionName, "Invoices", StringComparison.Ordinal);

    public bool HasGenericSelectedRecordDetail => HasSelectedRecord && !HasDesignedSelectedRecordDetail;

    public bool CanGoToPreviousPage => CurrentPageNumber > 1;

    public bool CanGoToNextPage => CurrentPageNumber < TotalPages;

    public string PiiStateLabel => IsPiiVisible ? "PII Visible" : "PII Masked";

    /// <summary>
    /// The warning follows the same flag as PiiStateLabel, so both always agree.
    /// </summary>
    public string PiiStateWarning => IsPiiVisible
        ? "Sensitive fields are visible. Desktop exports must respect this state."
        : "Personally identifiable fields are masked by default.";

    /// <summary>
    /// The global PII toggle or the narrative-only reveal shows names in the narrative. Because the
    /// two are ORed, revealing narrative names does not change IsPiiVisible.
    /// </summary>
    private bool ShowNarrativePii => IsPiiVisible || AreNarrativeNamesRevealed;

    [RelayCommand]
    private void SelectNavigationItem(NavigationItemViewModel item)
    {
        // Finds the group containing the item by reference membership. An item that is in no group
        // leaves selectedGroup null, so all items get deselected and the group handling below is
        // skipped.
        var selectedGroup = NavigationGroups.FirstOrDefault(group => group.Items.Contains(item));
        foreach (var navigationItem in NavigationGroups.SelectMany(static group => group.Items))
        {
            // Exactly one item ends up selected across every group when the item is in the tree.
            // All other items are cleared by reference comparison.
            navigationItem.IsSelected = ReferenceEquals(navigationItem, item);
        }

        if (selectedGroup is not null)
        {
            // While the menu is unpinned it behaves like an accordion: every group except the
            // selected one is closed. While pinned, the other groups keep their open state.
            if (!IsNavigationMenuPinned)
            {
                foreach (var navigationGroup in NavigationGroups)
                {
                    navigationGroup.IsOpen = ReferenceEquals(navigationGroup, selectedGroup);
                }
            }

            // The selected group is forced open in both the pinned and unpinned cases, so the
            // chosen item stays visible.
            selectedGroup.IsOpen = true;
            // Runs after the open flags change so the menu's visible layout reflects the new group
            // states.
            ApplyNavigationMenuVisibility();
        }

        SelectedTitle = item.Title;
        SelectedDescription = item.Description;
        _selectedNavigationKey = item.Key;
        // PDF and XLSX export are both enabled by the same ReportPdfNavigationKeys set, so they
        // switch on and off together.
        CanExportCurrentReportPdf = ReportPdfNavigationKeys.Contains(item.Key);
        CanExportCurrentReportXlsx = ReportPdfNavigationKeys.Contains(item.Key);
        UpdateSelectedSurface(item.Key);
        // The generic "<Title> selected." status is written only when TryRouteNavigationItem
        // reports that it did not handle the key.
        if (!TryRouteNavigationItem(item.Key, item.Title))
        {
            StatusMessage = item.Title + " selected.";
        }
    }

    [RelayCommand]
    private void ToggleHeaderTheme()
    {
        // Decides from the resolved theme. With "System" resolving to Dark, a toggle sets "Light"
        // explicitly and leaves System mode.
        SelectedAppearanceTheme = string.Equals(CurrentHeaderAppearanceTheme, "Dark", StringComparison.OrdinalIgnoreCase)
            ? "Light"
            : "Dark";
    }

    [RelayCommand]
    private void ToggleGreyscaleMode()
    {
        IsGreyscaleMode = !IsGreyscaleMode;
    }

    [RelayCommand]
    private void ToggleForensicMode()
    {
        // The mode flips first, so the status message describes the new mode.
        IsForensicMode = !IsForensicMode;
        StatusMessage = IsForensicMode
            ? "Forensic mode selected for audit-focused review."
            : "Data mode selected for standard review.";
    }

    [RelayCommand]
    private void TogglePiiVisibility()
    {
        IsPiiVisible = !IsPiiVisible;
    }

    [RelayCommand]
    private async Task ShowSettingsAsync(CancellationToken cancellationToken)
    {
        // The update check runs before settings open. It is not given the cancellation token.
        try
        {
            await UpdateService.CheckForUpdatesAsync().ConfigureAwait(true);
        }
        catch (Exception exception)
        {
            // Any failure is logged through the service provider when both the provider and the
            // logger are available; otherwise it is dropped. The return means settings are not
            // opened after a failed check.
            App.ServiceProvider?.GetService<ILoggerService>()?.LogError(exception, "Update check while opening settings");
            return;
        }

        // Sits outside the try, so failures or cancellation from the connection refresh propagate
        // to the command instead of being logged here. ConfigureAwait(true) resumes on the
        // captured context before navigation updates bound properties.
        await RefreshGardeVoConnectionAsync(cancellationToken).ConfigureAwait(true);
        SelectNavigationKey("settings", "Settings opened.");
    }

    [RelayCommand]
    private void ShowHelp()
    {
        SelectNavigationKey("help-instructions", "Help and instructions opened.");
    }

    [RelayCommand]
    private void ShowFeatures()
    {
        // Uses a detached surface with its own title and description instead of a navigation key,
        // so no navigation item is selected for it.
        SelectDetachedSurface("feature-guide", "Features for Your Role", "Bundled persona-specific capability guide", "Features opened.");
    }

    [RelayCommand]
    private void ShowFeedback()
    {
        // Flags are reloaded each time, so the status reflects the last update check.
        AppFeatureFlags.Load();
        // The message is a fixed prefix followed by one of two sentences, chosen from AreEnabled
        // after the reload above.
        SelectNavigationKey("feedback", "Feedback opened. " + (AppFeatureFlags.AreEnabled
            ? "In development features are available in this secured environment."
            : "Submitting is disabled until an approved new release reports this version as incompatible."));
    }

    [RelayCommand]
    private void RecordBug()
    {
        // Reloads the flags like ShowFeedback and opens the same "feedback" key, but with
        // bug-report wording.
        AppFeatureFlags.Load();
        SelectNavigationKey("feedback", "Bug report handoff opened. " + (AppFeatureFlags.AreEnabled
            ? "Bug reporting is available in this secured environment."
            : "Reporting is disabled until an approved new release reports this installed version as incompatible."));
    }

    [RelayCommand]
    private void OpenNavigationKeyFromMenu(string? key)
    {
        // A null or blank key is ignored with no status change.
        if (string.IsNullOrWhiteSpace(key))
        {
            return;
        }

        // An unknown key leaves navigation untouched and names the key in the status, for example
        // "Menu target 'x' is not available in this build."
        if (!SelectNavigationKey(key))
        {
            StatusMessage = "Menu target '" + key + "' is not available in this build.";
        }
    }

    [RelayCommand]
    private void UndoLastAction()
    {
        // Only reports that nothing can be undone. No state is changed.
        StatusMessage = "No undoable desktop action is available yet.";
    }

    [RelayCommand]
    private void QuitApplication()
    {
        // When the shell has attached a quit callback, quitting is handed to it entirely.
        // Otherwise only a status message is shown.
        if (RequestQuitApplication is not null)
        {
            RequestQuitApplication();
            return;
        }

        StatusMessage = "Quit is unavailable until the desktop shell is attached.";
    }

    /// <summary>
    /// Searches every group's items in order for an exact ordinal key match; if keys repeat, the
    /// first match wins. Returns false without touching any state when nothing matches.
    /// </summary>
    private bool SelectNavigationKey(string key, string? statusMessage = null)
    {
        var item = NavigationGroups
            .SelectMany(static group => group.Items)
            .FirstOrDefault(candidate => string.Equals(candidate.Key, key, StringComparison.Ordinal));
        if (item is null)
        {
            return false;
        }

        SelectNavigationItem(item);
        // Runs after SelectNavigationItem, so a non-blank message replaces the status set there.
        // For example, "settings" shows "Settings opened." rather than "<Title> selected.". A null
        // or blank message keeps whatever SelectNavigationItem set.
        if (!string.IsNullOrWhiteSpace(statusMessage))
        {
            StatusMessage = statusMessage;
        }

        return true;
    }
}
