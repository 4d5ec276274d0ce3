/*
 * Backs the main desktop window. It exposes the observable collections and text properties the
 * window binds to, the host-supplied callbacks for dialogs and OS actions, and the commands behind
 * navigation and the header toggles. Most display properties hold no state of their own and are
 * recomputed from other fields on every read. Navigation runs through SelectNavigationItem: it
 * marks one item selected, opens that item's group, records title, key and export flags, updates
 * the surface and then tries to route the item. SelectNavigationKey finds an item by key and feeds
 * it into that same path, so menu, help, settings and feedback commands share one code route.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GardeVo.QuareVik.App.Services;
using GardeVo.QuareVik.App.ViewModels.Features;
using GardeVo.QuareVik.Export;
using GardeVo.QuareVik.Core.Export;
using GardeVo.QuareVik.Reports;
using GardeVo.QuareVik.Core.Import.Xml;
using GardeVo.QuareVik.Core.Models;
using GardeVo.QuareVik.Import;
using GardeVo.QuareVik.Export.Csv;
using GardeVo.QuareVik.Export.Json;
using GardeVo.QuareVik.Export.Reports;
using GardeVo.QuareVik.Storage;
using System.Collections.ObjectModel;
using System.Text.Json;

namespace GardeVo.QuareVik.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Groups searched by SelectNavigationItem and SelectNavigationKey; every item's IsSelected
    /// and, when the menu is unpinned, every group's IsOpen are rewritten on each selection.
    /// </summary>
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
    /// Derived from the live collection count on each read, so it never needs resetting when
    /// attachments are cleared or refilled.
    /// </summary>
    public bool HasSelectedRecordAttachments =>
        SelectedRecordAttachments.Count > 0;

    /// <summary>
    /// Formatted with N0, so 1234 attachments reads "Attachments (1,234)"; the separator follows
    /// the current culture.
    /// </summary>
    public string SelectedRecordAttachmentCountLabel =>
        $"Attachments ({SelectedRecordAttachments.Count:N0})";

    public bool HasSelectedInvoiceDetail =>
        SelectedInvoiceDetail is not null;

    public bool HasSelectedContactDetail =>
        SelectedContactDetail is not null;

    public bool HasSelectedItemDetail =>
        SelectedItemDetail is not null;

    public bool HasSelectedDesignedRecordDetail =>
        SelectedDesignedRecordDetail is not null;

    /// <summary>
    /// True when any one of the four designed detail objects is set; HasGenericSelectedRecordDetail
    /// uses its negation to decide when the generic field list is shown instead.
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
            // Counts the ticked sections on every read. With none ticked the label reads "All
            // sections", with one it shows that section's Name, and with three it reads "3
            // sections".
            var selectedCount = AdvancedSearchSections.Count(section => section.IsSelected);
            return selectedCount switch
            {
                0 => "All sections",
                1 => AdvancedSearchSections.First(section => section.IsSelected).Name,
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
    /// Host-assigned hooks for file pickers, prompts and OS actions. Each stays null until the
    /// shell sets it, so a caller must handle the null case itself, as QuitApplication does for
    /// RequestQuitApplication.
    /// </summary>
    public Func<CancellationToken, Task<PickedXmlFile?>>? PickXmlFileAsync { get; set; }

    public Func<CancellationToken, Task<IReadOnlyList<PickedBatchXmlFile>>>? PickBatchXmlFilesAsync { get; set; }

    public Func<ImportWorkflowMode, CancellationToken, Task<IReadOnlyList<PickedBatchXmlFile>>>? PickBatchXmlFilesForModeAsync { get; set; }

    public Func<CancellationToken, Task<ImportWorkflowMode?>>? RequestImportWorkflowModeAsync { get; set; }

    public Func<GardeVoSourceEndpointProfile, CancellationToken, Task<GardeVoImportSelection?>>? ImportFromGardeVoAsync { get; set; }

    public Func<CancellationToken, Task<IReadOnlyList<PickedSectionImportFile>>>? PickCsvSectionFilesAsync { get; set; }

    public Func<CancellationToken, Task<IReadOnlyList<PickedSectionImportFile>>>? PickXmlSectionFilesAsync { get; set; }

    public Func<string, CancellationToken, Task<Stream?>>? PickCsvDestinationAsync { get; set; }

    public Func<string, CancellationToken, Task<Stream?>>? PickJsonDestinationAsync { get; set; }

    /// <summary>
    /// Takes four strings plus a cancellation token and yields a writable stream, or null when no
    /// destination is chosen.
    /// </summary>
    public Func<string, string, string, string, CancellationToken, Task<Stream?>>? PickDocumentDestinationAsync { get; set; }

    public Func<string, CancellationToken, Task<Stream?>>? PickZipDestinationAsync { get; set; }

    public Func<CancellationToken, Task<string?>>? RequestProtectedExportPassphraseAsync { get; set; }

    public Func<XmlImportPreviewRequest, CancellationToken, Task<bool>>? ConfirmXmlImportPreviewAsync { get; set; }

    public Func<CancellationToken, Task<PickedSectionImportFile?>>? PickSavedSearchJsonFileAsync { get; set; }

    public Func<CancellationToken, Task<PickedSectionImportFile?>>? PickProtectedPackageFileAsync { get; set; }

    public Func<CancellationToken, Task<string?>>? PickAttachmentFolderAsync { get; set; }

    public Func<CancellationToken, Task<string?>>? PickWorkspaceDatabaseAsync { get; set; }

    public Func<string, string?, CancellationToken, Task<string?>>? RequestWorkspaceNameAsync { get; set; }

    public Func<string, string?, CancellationToken, Task<bool>>? ConfirmDeleteWorkspaceAsync { get; set; }

    public Func<string, Task>? OpenLocalFileAsync { get; set; }

    public Func<string, Task>? RevealLocalFileAsync { get; set; }

    public Func<string, Task>? OpenExternalUriAsync { get; set; }

    public Func<string, Task>? CopyTextAsync { get; set; }

    /// <summary>
    /// Checked for null in QuitApplication before it is invoked.
    /// </summary>
    public Action? RequestQuitApplication { get; set; }

    public string VersionLabel { get; }

    public string FeedbackEmail => FeedbackEmailAddress;

    public string FeatureGuideTotalUniqueText =>
        $"{_featureGuideData.TotalUnique:N0} features";

    public string FeatureGuideContentHash =>
        _featureGuideData.ContentHash;

    /// <summary>
    /// Picks the singular form only when the count is exactly 1. A count of 1 reads "1
    /// cross-cutting feature shown…", while 0 or 4 take the plural "features".
    /// </summary>
    public string FeatureGuideCrossCuttingText =>
        $"{_featureGuideData.CrossCuttingCount:N0} cross-cutting feature{(_featureGuideData.CrossCuttingCount == 1 ? string.Empty : "s")} shown across all personas.";

    /// <summary>
    /// Uses the same singular and plural rule as the feature guide text, keyed on the narrative
    /// option count.
    /// </summary>
    public string AuditExploreNarrativeOptionCountText =>
        $"{_auditExploreNarrativeData.OptionCount:N0} deterministic narrative option{(_auditExploreNarrativeData.OptionCount == 1 ? string.Empty : "s")}";

    public string AuditExploreNarrativeContentHash =>
        _auditExploreNarrativeData.ContentHash;

    public string EmptyStateTitle { get; }

    public string EmptyStateBody { get; }

    public string StandaloneWelcomeTitle =>
        _standaloneWelcomeData.Title;

    /// <summary>
    /// Rendered through RenderStandaloneWelcomeBody on every read rather than cached.
    /// </summary>
    public string StandaloneWelcomeBodyText =>
        RenderStandaloneWelcomeBody(_standaloneWelcomeData.Body);

    /// <summary>
    /// Combines the section count and the stub count from the help manifest data, for example "12
    /// help sections, 3 stubs".
    /// </summary>
    public string HelpManifestSummary =>
        $"{_helpManifestData.Sections.Count:N0} help sections, {_helpManifestData.TodoCount:N0} stubs";

    public string HelpManifestLastSyncedText =>
        "Last synced: " + _helpManifestData.LastSynced;

    public string HelpInstructionSummary =>
        $"{_helpInstructionData.Sections.Count:N0} help instruction sections ported from the React app";

    public string HelpInstructionSourceText =>
        "Source: " + _helpInstructionData.Source;

    public string TechnicalNoteSummary =>
        $"{TechnicalNoteSections.Count:N0} architecture sections adapted for the encrypted desktop app";

    public string StorageSummary { get; }

    /// <summary>
    /// Shows "^" while the storage summary is expanded and "+" while it is collapsed.
    /// </summary>
    public string StorageSummaryDisclosureGlyph =>
        IsStorageSummaryExpanded ? "^" : "+";

    public bool HasNoReportData => !HasReportData;

    /// <summary>
    /// Shown only while no report data is loaded and the user has not dismissed the banner; loading
    /// data hides it even if it was never dismissed.
    /// </summary>
    public bool ShowGettingStartedBanner => HasNoReportData && !IsGettingStartedDismissed;

    public string HeaderWorkspaceName =>
        string.IsNullOrWhiteSpace(WorkspaceName)
            ? "No workspace loaded"
            : WorkspaceName;

    /// <summary>
    /// Counts the rows of the current view through CurrentViewTotalRowCount, so the figure follows
    /// the active view rather than the raw table count, for example "1,250 RECORDS".
    /// </summary>
    public string HeaderRecordCountText =>
        HasReportData
            ? $"{CurrentViewTotalRowCount(CurrentReportData):N0} RECORDS"
            : "NO RECORDS";

    public string HeaderTableCountText =>
        HasReportData
            ? $"{CurrentReportData.TableCount:N0} TABLES"
            : "NO TABLES";

    public string HeaderThemeLabel =>
        IsHeaderLightTheme
            ? "Light"
            : "Dark";

    /// <summary>
    /// Light unless the resolved theme equals "Dark" case-insensitively, so "Light" or any
    /// unrecognised theme string counts as light.
    /// </summary>
    public bool IsHeaderLightTheme =>
        !string.Equals(CurrentHeaderAppearanceTheme, "Dark", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// "System" is replaced by EffectiveAppearanceTheme; any other selection is used as it stands.
    /// </summary>
    private string CurrentHeaderAppearanceTheme =>
        string.Equals(SelectedAppearanceTheme, "System", StringComparison.OrdinalIgnoreCase)
            ? EffectiveAppearanceTheme
            : SelectedAppearanceTheme;

    public string HeaderGreyscaleLabel =>
        IsGreyscaleMode
            ? "Greyscale"
            : "Colour";

    public string HeaderDataModeLabel =>
        IsForensicMode
            ? "Forensic"
            : "Data";

    public bool IsHistoryNotesTableSelected =>
        string.Equals(SelectedTableName, "HistoryAndNotes", StringComparison.Ordinal);

    /// <summary>
    /// Appends " Filters" to the section display name and upper-cases the result with invariant
    /// rules, so the heading does not change with the user's culture.
    /// </summary>
    public string SelectedTableFilterHeading =>
        (SectionDisplayName(SelectedTableName) + " Filters").ToUpperInvariant();

    public string MissingSectionsToggleLabel =>
        IsMissingSectionsListVisible ? "Hide missing sections" : "Show missing sections";

    /// <summary>
    /// Hidden in compare mode, where both snapshot pickers are used instead of this single
    /// view-as-of selector.
    /// </summary>
    public bool IsSnapshotViewAsOfSelectorVisible =>
        HasSnapshotOptions && !IsSnapshotCompareMode;

    public bool HasSelectedAttachmentReportRows =>
        SelectedAttachmentReportRowCount > 0;

    public bool HasSelectableAttachmentReportRows =>
        SelectableAttachmentReportRowCount > 0;

    /// <summary>
    /// Uses &gt;= rather than equality, so a selected count that exceeds the selectable count still
    /// reads as all selected. Zero selectable rows always yields false.
    /// </summary>
    public bool AreAllSelectableAttachmentReportRowsSelected =>
        SelectableAttachmentReportRowCount > 0 && SelectedAttachmentReportRowCount >= SelectableAttachmentReportRowCount;

    /// <summary>
    /// With 0 selected and 5 selectable it reads "5 evidence rows selectable". Once 1 row is
    /// selected it switches to "1 record selected".
    /// </summary>
    public string AttachmentReportSelectionSummary =>
        SelectedAttachmentReportRowCount == 0
            ? $"{SelectableAttachmentReportRowCount:N0} evidence row{(SelectableAttachmentReportRowCount == 1 ? string.Empty : "s")} selectable"
            : $"{SelectedAttachmentReportRowCount:N0} record{(SelectedAttachmentReportRowCount == 1 ? string.Empty : "s")} selected";

    /// <summary>
    /// Narrative pages are 1-based, so page 1 has no previous page.
    /// </summary>
    public bool CanGoToPreviousNarrativePage => NarrativeTimelineCurrentPage > 1;

    /// <summary>
    /// False when the current page equals the total. With 0 total pages and current page 1, both
    /// paging flags are false.
    /// </summary>
    public bool CanGoToNextNarrativePage => NarrativeTimelineCurrentPage < NarrativeTimelineTotalPages;

    public string NarrativeTimelineNameState =>
        ShowNarrativePii
            ? "Names visible"
            : "Names masked";

    /// <summary>
    /// Requires both a section and a record id to be non-blank; either one alone does not count as
    /// a focus.
    /// </summary>
    public bool HasNarrativeRecordFocus =>
        !string.IsNullOrWhiteSpace(NarrativeTimelineFocusedSection) &&
        !string.IsNullOrWhiteSpace(NarrativeTimelineFocusedRecordId);

    /// <summary>
    /// Shows placeholder text while no story exists; otherwise the story passes through
    /// RenderNarrativeStoryText on each read.
    /// </summary>
    public string NarrativeStoryDisplayText =>
        string.IsNullOrWhiteSpace(NarrativeStoryText)
            ? "Generated story will appear here."
            : RenderNarrativeStoryText(NarrativeStoryText);

    public bool HasSelectedAttachmentFile =>
        !string.IsNullOrWhiteSpace(SelectedAttachmentPath);

    /// <summary>
    /// Compares the section name ordinally against "Invoices", so any difference in case fails the
    /// match.
    /// </summary>
    public bool HasSelectedInvoiceRecord =>
        HasSelectedRecord && string.Equals(_selectedRecordSectionName, "Invoices", StringComparison.Ordinal);

    public bool HasGenericSelectedRecordDetail =>
        HasSelectedRecord && !HasDesignedSelectedRecordDetail;

    public bool CanGoToPreviousPage => CurrentPageNumber > 1;

    public bool CanGoToNextPage => CurrentPageNumber < TotalPages;

    /// <summary>
    /// Names show when PII is visible globally or when narrative names alone have been revealed, so
    /// masking PII does not re-mask revealed narrative names.
    /// </summary>
    private bool ShowNarrativePii => IsPiiVisible || AreNarrativeNamesRevealed;

    public string PiiStateLabel =>
        IsPiiVisible
            ? "PII Visible"
            : "PII Masked";

    public string PiiStateWarning =>
        IsPiiVisible
            ? "Sensitive fields are visible. Desktop exports must respect this state."
            : "Personally identifiable fields are masked by default.";

    [RelayCommand]
    private void SelectNavigationItem(NavigationItemViewModel item)
    {
        // Null when the item belongs to no group. Group open states are then left untouched, but
        // the selection, title and routing below still run.
        var selectedGroup = NavigationGroups.FirstOrDefault(group => group.Items.Contains(item));
        foreach (var candidate in NavigationGroups.SelectMany(group => group.Items))
        {
            // Uses reference equality, so only this instance is marked selected even if another
            // item shares its key or title.
            candidate.IsSelected = ReferenceEquals(candidate, item);
        }

        if (selectedGroup is not null)
        {
            // While unpinned the menu behaves like an accordion: the chosen group opens and every
            // other group closes.
            if (!IsNavigationMenuPinned)
            {
                foreach (var group in NavigationGroups)
                {
                    group.IsOpen = ReferenceEquals(group, selectedGroup);
                }
            }

            // Set even when the menu is pinned, so the chosen item's group is always open after
            // selection, while other pinned groups keep their state.
            selectedGroup.IsOpen = true;
            ApplyNavigationMenuVisibility();
        }

        SelectedTitle = item.Title;
        SelectedDescription = item.Description;
        _selectedNavigationKey = item.Key;
        // PDF and XLSX export are both gated on ReportPdfNavigationKeys, so a key enables both
        // formats or neither.
        CanExportCurrentReportPdf = ReportPdfNavigationKeys.Contains(item.Key);
        CanExportCurrentReportXlsx = ReportPdfNavigationKeys.Contains(item.Key);
        // The surface is switched before routing, so a route that fails or is declined still
        // leaves the matching surface in place.
        UpdateSelectedSurface(item.Key);
        // The generic "<title> selected." message appears only when routing declines the key; a
        // successful route keeps whatever status it set.
        if (!TryRouteNavigationItem(item.Key, item.Title))
        {
            StatusMessage = item.Title + " selected.";
        }
    }

    [RelayCommand]
    private void ToggleHeaderTheme()
    {
        // Flips based on the resolved theme, so from "System" resolving to dark the choice becomes
        // "Light". Either way the "System" setting is replaced by an explicit choice.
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
        IsForensicMode = !IsForensicMode;
        // The status text always describes the new mode, because it is set after the flag is
        // toggled.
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
        // Refreshes the connection first so the settings surface opens with current connection
        // details. ConfigureAwait(true) resumes on the captured context, so the navigation below
        // updates bound properties from the same context the command started on.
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
        // Opened as a detached surface with its own title and description, not through a
        // navigation key, so no navigation item becomes selected.
        SelectDetachedSurface(
            "feature-guide",
            "Features for Your Role",
            "Bundled persona-specific capability guide",
            "Features opened.");
    }

    [RelayCommand]
    private void ShowFeedback()
    {
        SelectNavigationKey("feedback", "Feedback opened.");
    }

    [RelayCommand]
    private void RecordBug()
    {
        // Targets the same "feedback" key as ShowFeedback; only the status message differs.
        SelectNavigationKey("feedback", "Bug report handoff opened.");
    }

    [RelayCommand]
    private void OpenNavigationKeyFromMenu(string? key)
    {
        // Null or blank keys, such as an unset menu parameter, are ignored without touching the
        // status message.
        if (string.IsNullOrWhiteSpace(key))
        {
            return;
        }

        // Unknown keys leave the current selection unchanged and only report the missing target in
        // the status.
        if (!SelectNavigationKey(key))
        {
            StatusMessage = "Menu target '" + key + "' is not available in this build.";
        }
    }

    [RelayCommand]
    private void UndoLastAction()
    {
        // Always reports that nothing can be undone; no state is read or changed.
        StatusMessage = "No undoable desktop action is available yet.";
    }

    [RelayCommand]
    private void QuitApplication()
    {
        if (RequestQuitApplication is not null)
        {
            // The host takes over shutdown, so the fallback status message below is skipped.
            RequestQuitApplication();
            return;
        }

        StatusMessage = "Quit is unavailable until the desktop shell is attached.";
    }

    private bool SelectNavigationKey(string key, string? statusMessage = null)
    {
        // Searches groups in order and takes the first item whose key matches ordinally. Keys are
        // case-sensitive, and a duplicate key resolves to its earliest item.
        var item = NavigationGroups
            .SelectMany(group => group.Items)
            .FirstOrDefault(candidate => string.Equals(candidate.Key, key, StringComparison.Ordinal));

        if (item is null)
        {
            // Returns without side effects, so callers can choose their own message for a missing
            // key.
            return false;
        }

        SelectNavigationItem(item);
        // Applied after SelectNavigationItem, so a supplied message replaces whatever status the
        // selection or routing just set. A null or blank message keeps that status.
        if (!string.IsNullOrWhiteSpace(statusMessage))
        {
            StatusMessage = statusMessage;
        }

        return true;
    }
}
