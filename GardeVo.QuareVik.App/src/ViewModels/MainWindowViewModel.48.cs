/*
 * Loads scan data into the main window and controls how it is shown. The core flow has three
 * modes: a live extraction, an import from a folder or a single file, and an incremental "Update
 * XML" pass over an already loaded workspace. Each scan runs on a background task, is reconciled
 * by EnsureWorkspaceHealth and is stored in loadedWorkspace and loadedTables. License persistence,
 * optional post-export, batch-snapshot export and RunAfterUpdateXmlAsync then run in that order.
 * Around this sit table/card view switching with recursion guards, license gating, report
 * drill-down opening, advanced and saved searches, table-definition and query-type selection, and
 * drill-down row builders. Nearly every step reports through StatusMessage and SummaryMessage.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using Avalonia.Media.TextFormatting.Unicode;
using GardeVo.QuareVik.App.Services;
using GardeVo.QuareVik.Core;
using GardeVo.QuareVik.Import;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GardeVo.QuareVik.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Current scan snapshot the UI works from. LoadXmlScanResult, the incremental update path and
    /// ReapplyResolvedDocumentAttachments replace it. Cache checks, view switching and searches
    /// read it, so it must stay consistent with loadedTables.
    /// </summary>
    private ScanResult? loadedWorkspace;
    /// <summary>
    /// Set only by LoadXmlScanResult, for a live load that returned records and whose mode is not
    /// "live-sample"; otherwise it is cleared to null. TryUseCachedLiveXmlScan compares it against
    /// loadedWorkspace to decide whether a new extraction can be skipped.
    /// </summary>
    private ScanResult? loadedLiveXmlScanCache;
    private IReadOnlyDictionary<string, HistoryRecord>? abortedAuditTrailHistory;
    private BalanceSheetResult? balanceSheetResult;
    private BankSummaryResult? bankSummaryResult;
    private ChartOfAccount? loadedChartOfAccount;
    private ProductOptions? loadedProductOptions;
    private ProfitAndLossResult? profitAndLossResult;
    private TrialBalanceResult? trialBalanceResult;
    private PlanDescriptor? activePlanDescriptor;
    private string? activeLicenseStatus;
    private string? activeLicenseSchemaStatus;
    private string? activeLicenseSource;
    private string? loadedContactMasterTitle;
    private AccountingPeriodAnchor? loadedPeriodAnchor;
    private string? loadedXmlScanTitle;
    private string? loadedXmlScanDetail;
    private string? loadedXmlScanSourceKey;
    private string? loadedXmlScanInputHint;
    /// <summary>
    /// Default project name before the workspace is saved or loaded.
    /// </summary>
    private string workspaceProjectName = "Untitled";
    private string workspaceProjectPath = string.Empty;
    /// <summary>
    /// Cleared by UpdateScanWorkspaceStatus and by a session-bridge restore in LoadXmlScanResult,
    /// because freshly loaded data matches what is on disk.
    /// </summary>
    private bool workspaceProjectDirty;
    private string? autosavePath;
    /// <summary>
    /// Primary view-mode state, written only through ReplaceToggleState. CycleShellModeFromChrome
    /// flips it, and ApplyXmlScanProgress reads it to decide whether the blocking dialog is shown.
    /// </summary>
    private bool showTableView = true;
    // Flags so OnIsCardViewChanged/OnIsTableViewChanged (fired by [NotifyPropertyChangedFor])
    // don't recurse — used by SetViewMode.
    private bool syncUpdateXmlFlag;
    /// <summary>
    /// Raised by SetViewMode while it applies the toggle, so that a change handler calling back
    /// into SetViewMode returns at once instead of nesting.
    /// </summary>
    private bool reentrancyCheck;
    /// <summary>
    /// Companion guard to syncUpdateXmlFlag, used by ReplaceToggleState when it raises the
    /// IsTableView notification for a switch to card view.
    /// </summary>
    private bool syncOutputFlag;
    private string productTitle = "QuareVik Ledger";
    private string productSubtitle = "Posting";
    private string editionName = "QuareVik Ledger";
    private string versionLabel = "Beta";
    private string exportDirectory = string.Empty;
    private string exportOutputPath = string.Empty;
    /// <summary>
    /// Starts at the configured default alias. LoadGeneralQueryTypes replaces it when that alias is
    /// not found in any loaded group.
    /// </summary>
    private string selectedQueryType = QuareVikVocabulary.Defaults.DefaultQueryTypeAlias;
    /// <summary>
    /// Set to the first loaded section by EnsureAdvancedSearchSectionsLoaded, which derives the
    /// default search field and operator from it.
    /// </summary>
    private AdvancedSearchSectionViewModel? selectedAdvancedSearchSection;

    /// <summary>
    /// Source-generated observable property. The collection is created once, so bindings can
    /// observe item changes without the property itself changing.
    /// </summary>
    [ObservableProperty]
    public partial ObservableCollection<string> SearchHistory { get; set; } = new ObservableCollection<string>();

    /// <summary>
    /// UI scale as a percentage, where 100 means unscaled.
    /// </summary>
    [ObservableProperty]
    public partial double UiScalePercent { get; set; } = 100;

    /// <summary>
    /// Mark the workspace dirty after the record layout was rebuilt.
    /// Record layouts round-trip through the .quarevik document via
    /// <see cref="CaptureTabState"/>/<see cref="ApplyTabState"/>, so no extra plumbing
    /// is needed for the working copy to persist with the file.
    /// </summary>
    public void ReplaceRecordLayout(string layoutKey)
    {
        // Copies the layout blocks into an array so that only the visible ones are counted for the
        // status text.
        RecordLayoutBlockViewModel[] blocks = [.. RecordLayoutDetails];
        MarkWorkspaceDirty();
        StatusMessage = $"Record layout rebuilt for {blocks.Count(block => block.IsVisible)} block(s).";
    }

    /// <summary>
    /// Thin pass-through so views can open XML through the view model without referencing the
    /// scanner directly.
    /// </summary>
    public Stream OpenXmlFileStream(string sourcePath)
    {
        return XmlScanner.OpenXmlFileStream(sourcePath);
    }

    private string SelectedCompanyPeriodSettingsPath => GetSelectedCompanyPeriodSettingsPath();

    /// <summary>
    /// Single entry point for the live extract, import and incremental update runs. The early
    /// returns come first: a reusable live cache, an explicit cached preflight, the update branch,
    /// a different sample root, a missing company connection and an unchanged state identity. After
    /// them, the full scan reports progress, reconciles and loads the result, then runs license,
    /// export and post-update steps. Both scanning paths hide the blocking dialog in a finally
    /// block, so a cancellation or exception never leaves it open.
    /// </summary>
    private async Task LoadXmlScanAsync(bool useLiveData, bool updateXmlOnly = false, string? initialXmlPath = null, bool completeCachedPreflight = false, CancellationToken cancellationToken = default)
    {
        // A plain live request with no update and no explicit file reuses the cached extraction
        // when TryUseCachedLiveXmlScan confirms it still matches the current context.
        if (useLiveData && loadedWorkspace is not null && !updateXmlOnly && string.IsNullOrWhiteSpace(initialXmlPath) && TryUseCachedLiveXmlScan(loadedWorkspace, completePreflight: true))
        {
            return;
        }

        // Callers can force the cache attempt. It still returns false unless a live workspace is
        // loaded and matches the cache, so a false result falls through to a real scan.
        if (completeCachedPreflight && TryUseCachedLiveXmlScan(loadedWorkspace, completePreflight: true))
        {
            return;
        }

        // The incremental branch returns on every path and never falls through to the full scan
        // below.
        if (updateXmlOnly)
        {
            // Incremental update: existing loadedWorkspace stays as-is; only re-scan files whose
            // timestamps changed and upsert fresh records into the existing snapshot in place.
            if (loadedWorkspace is null)
            {
                // Nothing is loaded to update, so the view is forced to table view. The sync flag
                // is held during both setter calls and cleared in finally even if a change handler
                // throws.
                syncUpdateXmlFlag = true;
                try
                {
                    IsCardView = false;
                    IsTableView = true;
                }
                finally
                {
                    syncUpdateXmlFlag = false;
                }

                // The prompt differs only by whether an XML root folder has been configured yet.
                StatusMessage = importSetup.XmlRootPath.Trim().Length == 0
                    ? "Specify an XML root folder in the inspector, then run Update XML."
                    : "Run Update XML to scan the current XML root.";
                SummaryMessage = "Update XML scans the XML root folder for incremental changes. Toggle Excel Export to export the updated data.";
                return;
            }

            // The trimmed root is reused for the scan and for the core-reference inputs;
            // whitespace alone counts as unset.
            string rootForUpdate = importSetup.XmlRootPath.Trim();
            if (rootForUpdate.Length == 0)
            {
                StatusMessage = "Set the XML root folder in the inspector, then run Update XML.";
                SummaryMessage = "Update XML scans the XML root folder for incremental changes. Toggle Excel Export to export the updated data.";
                return;
            }

            // Period bounds apply only when the file scope asks for them and an end date or month
            // is present. Otherwise both bounds passed to the scanner are null and no period
            // narrowing is requested.
            bool directoryPlusPeriodScan = importSetup.FileScope == XmlImportFileScope.DirectoryPlusPeriod &&
                                           (!string.IsNullOrWhiteSpace(importSetup.PeriodEndDate) || !string.IsNullOrWhiteSpace(importSetup.PeriodMonth));
            // A blank start date falls back to the end date, so a setup with only an end date uses
            // that date for both bounds.
            string periodStartForUpdate =
                string.IsNullOrWhiteSpace(importSetup.PeriodStartDate) ? importSetup.PeriodEndDate : importSetup.PeriodStartDate;
            // The end bound is resolved from explicit dates, a single month or a JSON month list
            // by the setup resolution service.
            string? directoryPlusPeriodEndForUpdate =
                setupResolutionService.ResolveDirectoryPlusPeriodEndDate(
                    importSetup.PeriodStartDate,
                    importSetup.PeriodEndDate,
                    importSetup.PeriodMonth,
                    importSetup.PeriodMonthYear,
                    importSetup.PeriodMonthsJson);

            StatusMessage = "Updating XML...";
            // The run label is appended to later status text as "| label".
            string updateRunLabel = setupResolutionService.BuildRunLabel(importSetup, ApiSettings, SelectedCompany, SelectedPeriodStart);
            string updateRunSuffix = "| " + updateRunLabel;
            IReadOnlyList<string>? updateSectionTypes = GetSelectedXmlSectionTypes();
            (XmlScanSection Section, string TypeKey)[] updateCoreReferenceInputs = GetCoreReferenceImportInputs(rootForUpdate).Inputs
                .Select(input => (input.Section, input.TypeKey))
                .ToArray();
            // Core-reference inputs are included only when at least one was found for the root.
            bool updateIncludeCoreReferences = updateCoreReferenceInputs.Length > 0;
            // Shown before the scan and hidden in the finally below, whether the update completes,
            // is cancelled or throws.
            blockingDialog.ShowProgress(
                "Update XML",
                "Applying incremental updates to the loaded workspace.",
                "Please wait while changed XML files are rescanned and the workspace is updated.");
            ScanResult? updated;
            ScanResult finalUpdated;
            string updateStatusMessage;
            string? updateAutoExportPath;
            try
            {
                // The scan runs on the thread pool. ConfigureAwait(true) resumes on the captured
                // context so the property writes that follow happen there. The degree of
                // parallelism is clamped to at least 1, so a setting of 0 or less scans with one
                // worker.
                updated = await Task
                    .Run(
                        () => ParallelXmlScanner.UpdateChangedFiles(
                            loadedWorkspace,
                            rootForUpdate,
                            parallelXmlScannerRuntime,
                            new ParallelScanOptions(Math.Max(1, importSetup.ParallelDegree), true),
                            directoryPlusPeriodScan ? periodStartForUpdate : null,
                            directoryPlusPeriodScan ? directoryPlusPeriodEndForUpdate : null,
                            keepUnsupported: false,
                            sectionTypesFilter: updateSectionTypes,
                            coreReferenceInputs: updateCoreReferenceInputs,
                            includeCoreReferenceInputs: updateIncludeCoreReferences,
                            cancellationToken: cancellationToken),
                        cancellationToken)
                    .ConfigureAwait(true);
                // A null result means the update was cancelled. Returning inside try still runs
                // the finally that hides the dialog.
                if (updated is null)
                {
                    StatusMessage = "Update XML cancelled.";
                    SummaryMessage = "Incremental XML update was cancelled before completion.";
                    return;
                }

                (ScanResult reconciledResult, int legacyConversions, int financialDocumentConversions) =
                    EnsureWorkspaceHealth(updated!);
                // The reconciled copy replaces the raw update result for everything downstream;
                // the two counts feed the status notes below.
                updated = reconciledResult;
                // Counts only records that survive the current filter mode, status filter, voided
                // exclusion and analysis types, so the number can be lower than the raw record
                // count.
                int updateFinalRecordCount = visibleScanResultService.GetRecordCount(
                    updated!,
                    importSetup.RecordFilterMode,
                    importSetup.StatusFilter,
                    importSetup.ExcludeVoided,
                    GetSelectedAnalysisTypes());
                updateStatusMessage = $"Incremental update complete. {updated.TotalFiles:N0} files on record; {updateFinalRecordCount:N0} records after workspace filters.";
                // Conversion notes are appended only when a count is positive, keeping the message
                // short when nothing changed.
                if (legacyConversions > 0)
                {
                    updateStatusMessage += $" Converted {legacyConversions:N0} legacy invoice receivable record(s) to the financial-document form.";
                }

                if (financialDocumentConversions > 0)
                {
                    updateStatusMessage += $" Aligned {financialDocumentConversions:N0} financial-document money/date key(s) to the base table schema.";
                }

                // Keep the UI's loaded snapshot in sync with the in-place-updated result so
                // downstream filters/exports see the fresh data.
                loadedWorkspace = updated!;
                // Tables are refreshed from the same snapshot before filters are reapplied, so the
                // filtered views and exports read the updated data.
                loadedTables = updated!.Tables;
                ApplyTableFilters(updateRunSuffix);
                // Persists the session bridge after the in-memory state is consistent; debouncing
                // coalesces back-to-back saves.
                SaveSessionBridgeDebounced();

                // Settings are copied into locals before the background lambda so it works from
                // one fixed snapshot of them.
                bool finalExportXmlEnabled = exportIntegrationEnabled;
                bool updateUseLiveData = useLiveData;
                bool updateRequireLicense = startupOptions.RequireLicense;
                string updateLicenseRoot = licenseStateService.FindLicenseRoot(AppContext.BaseDirectory);
                string updateManifestPath = AppContext.BaseDirectory;
                // Auto-export runs only when Excel Export is on, fully-configured, and either in-app
                // or sent through file-drop. AutoExportAfterUpdateXml still gates the XML-update
                // stage; the user can disable that without losing the full Export action.
                bool updateAutoExportSelected = exportIntegrationSettingsService.ResolveActionMode(ApiSettings, ExportIntegrationActionIds.UpdateXml, AutoExportAfterUpdateXml) != ExportIntegrationActionModes.Off;
                // The path is set only when auto-export is selected and export integration is on.
                // A null path disables the snapshot export and also decides the final summary
                // text.
                updateAutoExportPath = updateAutoExportSelected && finalExportXmlEnabled ? AutoExportXmlPath?.Trim() : null;
                ExportIntegrationActionMode updateAutoExportActionMode =
                    exportIntegrationSettingsService.ResolveActionMode(ApiSettings, ExportIntegrationActionIds.UpdateXml, AutoExportAfterUpdateXml);
                // Only the SendUploadNow mode asks the snapshot export to upload immediately.
                bool updateAutoExportUploadNow = updateAutoExportActionMode == ExportIntegrationActionModes.SendUploadNow;
                // The exact snapshot handed to the background work is pinned here, so later
                // changes to loadedWorkspace do not affect it.
                finalUpdated = loadedWorkspace!;
                // License persistence and the batch snapshot export run one after the other on a
                // pool thread, each blocked to completion, so the export starts only after the
                // license step finishes.
                await Task.Run(() =>
                {
                    TryPersistLicenseAfterLoadedScanAsync(finalUpdated, updateUseLiveData, updateRequireLicense, updateLicenseRoot, updateManifestPath, cancellationToken).GetAwaiter().GetResult();
                    ExportXmlBatchSnapshotAsync(finalUpdated, updateAutoExportPath, updateAutoExportUploadNow).GetAwaiter().GetResult();
                });
                // Post-update hooks and the licensing refresh run back on the captured context,
                // after the background work has fully completed.
                await RunAfterUpdateXmlAsync().ConfigureAwait(true);
                RefreshLicensingState(updateUseLiveData, updateRequireLicense);
            }
            finally
            {
                // Hides the dialog even when the update was cancelled or threw.
                blockingDialog.Hide();
            }

            // The final messages are set after the dialog closes. They overwrite any progress text
            // and mention the queued export only when an auto-export path was resolved.
            StatusMessage = updateStatusMessage;
            SummaryMessage = updateAutoExportPath is null
                ? updateStatusMessage
                : $"{updateStatusMessage} Export auto-export queued.";
            return;
        }

        // A live run uses the selected company period. Otherwise the sample-data start is trimmed,
        // or the default sample start is used when it is blank.
        string periodStart = useLiveData
            ? SelectedPeriodStart
            : string.IsNullOrWhiteSpace(SampleDataPeriodStart) ? QuareVikVocabulary.Defaults.DefaultSampleDataPeriodStart : SampleDataPeriodStart.Trim();
        string periodEnd = PeriodEnd;
        // The sample root is resolved only for non-live runs. When it is blank, the configured XML
        // directory becomes the explicit root; a live run passes neither.
        string? resolvedRoot = useLiveData ? null : demoDataService.GetSampleDataRoot(BuildSetupRequest(useLiveData));
        string? xmlRoot = !useLiveData && string.IsNullOrWhiteSpace(resolvedRoot) ? ApiSettings.XmlDirectoryPath : null;

        // Guards against silently reloading a workspace that came from a different sample folder
        // than the one now configured.
        if (!useLiveData && loadedWorkspace is not null && !string.IsNullOrWhiteSpace(importSetup.XmlRootPath))
        {
            string requestedRoot = importSetup.XmlRootPath.Trim();
            // The third hint entry, when present and non-blank, holds the root the loaded
            // workspace was scanned from.
            string? loadedRootFromHints = loadedWorkspace.Hints.Count >= 3 && !string.IsNullOrWhiteSpace(loadedWorkspace.Hints[2])
                ? loadedWorkspace.Hints[2]
                : null;
            // Only a loaded root whose path contains "Sample" (any case) triggers the mismatch
            // check below.
            bool isSamplePathHint = loadedRootFromHints is not null &&
                                    loadedRootFromHints.IndexOf("Sample", StringComparison.OrdinalIgnoreCase) >= 0;

            // When the configured root differs from that sample root, ignoring case, the load
            // stops and the user is asked to run Update XML instead.
            if (isSamplePathHint && !string.Equals(loadedRootFromHints, requestedRoot, StringComparison.OrdinalIgnoreCase))
            {
                StatusMessage = "XML files changed. Click Update XML to apply file updates.";
                SummaryMessage = "Current setup points to a different XML root. Run Update XML to refresh.";
                return;
            }
        }

        // A live extraction cannot start until the selected company has a connection.
        if (useLiveData && !workspaceOnboardingService.HasCompanyConnection(SelectedCompany))
        {
            StatusMessage = "Add a company connection first";
            SummaryMessage = "Choose Company Connections, add your Krystal tenant and API key, then select the company/database before running Extract Data.";
            return;
        }

        string runLabel = setupResolutionService.BuildRunLabel(importSetup, ApiSettings, SelectedCompany, periodStart);
        // The identity combines the scan context with this run's label, so changing period,
        // company or setup produces a different label and forces a new scan.
        StateIdentity extractionContext = BuildLoadedScanContext(useLiveData) with { RunLabel = runLabel };

        // An equal identity with data already loaded means the same state would be re-extracted,
        // so the current data is kept.
        if (loadedWorkspace is not null && Equals(_currentStateIdentity, extractionContext))
        {
            StatusMessage = "Current state preserved";
            SummaryMessage = "Run label unchanged; keeping current loaded data instead of re-extracting the same state.";
            return;
        }

        StatusMessage = useLiveData ? "Loading Extract Data..." : "Loading Import...";
        string? runRunSuffix = "| " + runLabel;
        // The export path is expanded for the post-export call, while the raw configured value is
        // passed alongside it as a second argument.
        string? exportPath = exportIntegrationEnabled ? exportIntegrationSettingsService.ExpandConfiguredPath(ApiSettings.Database.ExportOutputPath) : null;
        IReadOnlyList<string>? sectionTypes = GetSelectedXmlSectionTypes();
        string? postExportPath = exportIntegrationEnabled ? ApiSettings.Database.ExportOutputPath : null;
        // Progress<T> captures the synchronization context at construction. Scanner reports raised
        // on pool threads are therefore marshalled back before they touch status properties.
        IProgress<XmlScanProgressSnapshot> progressReporter = new Progress<XmlScanProgressSnapshot>(snapshot =>
        {
            ApplyXmlScanProgress(snapshot, useLiveData);
        });

        XmlScanProgressSnapshot startSnapshot = new XmlScanProgressSnapshot(
            "Preparing scan",
            useLiveData ? "Setting up live extraction..." : "Preparing import scan...",
            null,
            0,
            0,
            0,
            DateTimeOffset.UtcNow);
        // The first snapshot is applied synchronously so the status changes before the background
        // scan starts.
        ApplyXmlScanProgress(startSnapshot, useLiveData);

        ScanResult result;
        // Starts empty so the later count checks work even if a scan path reports no unreadable
        // files.
        IReadOnlyList<UnreadableXmlFile> unreadableFiles = [];
        bool autoExportWasUploaded = false;
        try
        {
            (ScanResult Result, IReadOnlyList<UnreadableXmlFile> UnreadableFiles) scanResult;
            if (useLiveData)
            {
                (XmlScanSection Section, string TypeKey)[] coreReferenceInputs = GetCoreReferenceImportInputs(null).Inputs
                    .Select(input => (input.Section, input.TypeKey))
                    .ToArray();
                // Core references are requested only when inputs exist; for live runs they are
                // resolved without a root path.
                bool includeCoreReferences = coreReferenceInputs.Length > 0;
                // A live run passes a null explicit XML root, because data comes through the API
                // rather than from a folder.
                scanResult = await Task
                    .Run(() => xmlScanRunner.RunScanWithDiagnostics(
                        pickerService,
                        ApiSettings,
                        ApiDirectoryCacheRoot,
                        importSetup.XmlRootPath,
                        periodStart,
                        periodEnd,
                        null,
                        useLiveData,
                        runLabel,
                        Math.Max(1, importSetup.ParallelDegree),
                        GetSelectedAnalysisTypes(),
                        ApiImportMode,
                        sectionTypes,
                        progressReporter,
                        cancellationToken,
                        coreReferenceInputs,
                        includeCoreReferences))
                    .ConfigureAwait(true);
            }
            else
            {
                (XmlScanSection Section, string TypeKey)[] coreReferenceInputs = GetCoreReferenceImportInputs(resolvedRoot ?? xmlRoot).Inputs
                    .Select(input => (input.Section, input.TypeKey))
                    .ToArray();
                bool includeCoreReferences = coreReferenceInputs.Length > 0;
                scanResult = await Task
                    .Run(() =>
                    {
                        // An explicit file path bypasses the folder scan. It loads either the
                        // store root only or a whole session bundle, depending on the file scope.
                        if (!string.IsNullOrWhiteSpace(initialXmlPath))
                        {
                            bool storeRootOnly = importSetup.FileScope == XmlImportFileScope.StoreRootOnly;
                            // Only the store-root-only loader reports unreadable files; a
                            // session-bundle load keeps this list empty.
                            IReadOnlyList<UnreadableXmlFile> unreadableFiles = [];
                            ScanResult loaded = storeRootOnly
                                ? XmlScanner.LoadStoreRootOnly(initialXmlPath, out unreadableFiles)
                                : XmlScanner.LoadSessionBundle(initialXmlPath);
                            // Each captured audit-trail history record is applied to the loaded
                            // tables, honouring the setting that can require every historical
                            // version.
                            foreach (HistoryRecord historyRecord in AbortedAuditTrailHistory.Values)
                            {
                                XmlScanner.ApplyAuditTrailToTable(loaded.Tables, historyRecord, ApiSettings.RequireAllHistoricalVersions);
                            }

                            // Records are deduplicated on identity, then metrics are recalculated
                            // so totals match the reduced record set.
                            IReadOnlyDictionary<string, IReadOnlyList<RecordVersion>> deduplicatedRecords = XmlScanner.DeduplicateRecordsOnIdentity(loaded.Records);
                            ScanResult deduplicated = XmlScanner.RecalculateMetrics(loaded.WithRecords(deduplicatedRecords));
                            return (deduplicated, unreadableFiles);
                        }

                        // The folder or sample scan, with the resolved explicit root and the same
                        // filters and progress reporting as the live path.
                        return xmlScanRunner.RunScanWithDiagnostics(
                            pickerService,
                            ApiSettings,
                            ApiDirectoryCacheRoot,
                            importSetup.XmlRootPath,
                            periodStart,
                            periodEnd,
                            xmlRoot,
                            useLiveData,
                            runLabel,
                            Math.Max(1, importSetup.ParallelDegree),
                            GetSelectedAnalysisTypes(),
                            ApiImportMode,
                            sectionTypes,
                            progressReporter,
                            cancellationToken,
                            coreReferenceInputs,
                            includeCoreReferences);
                    })
                    .ConfigureAwait(true);
            }

            // Apply the captured Audit Trail to every render-eligible scan (import, replay).
            (_, int replayedFromAuditTrail) = XmlScanner.ApplyAbortedAuditTrail(
                scanResult.Result,
                AbortedAuditTrailHistory,
                ApiSettings.RequireAllHistoricalVersions);
            // Deduplication runs again only when the audit trail actually replayed records, since
            // only then can duplicates have been added.
            if (replayedFromAuditTrail > 0)
            {
                scanResult = (XmlScanner.Deduplicate(scanResult.Result), scanResult.UnreadableFiles);
            }

            result = scanResult.Result;
            unreadableFiles = scanResult.UnreadableFiles;
            (ScanResult reconciledResult2, int legacyConversions2, int financialDocumentConversions2) = EnsureWorkspaceHealth(result);
            // The reconciled result is what gets loaded, counted and exported.
            result = reconciledResult2;
            int finalRecordCount = visibleScanResultService.GetRecordCount(
                result,
                importSetup.RecordFilterMode,
                importSetup.StatusFilter,
                importSetup.ExcludeVoided,
                GetSelectedAnalysisTypes());
            // Builds tables and attachments, replaces loadedWorkspace and writes the load messages
            // that the notes below append to.
            LoadXmlScanResult(
                result,
                useLiveData,
                runRunSuffix,
                unreadableFiles);
            SaveSessionBridgeDebounced();
            // The conversion note always extends the status. It goes to the unreadable-files
            // summary when files were skipped, otherwise to the summary message.
            if (legacyConversions2 > 0)
            {
                string conversionNote = $" Converted {legacyConversions2:N0} legacy invoice receivable record(s) to the financial-document form.";
                StatusMessage += conversionNote;
                if (unreadableFiles.Count > 0)
                {
                    unreadableFilesSummary += conversionNote;
                }
                else
                {
                    SummaryMessage += conversionNote;
                }
            }

            // Same routing as the conversion note: the status always gets it, and the second
            // target depends on whether unreadable files were reported.
            if (financialDocumentConversions2 > 0)
            {
                string alignmentNote = $" Aligned {financialDocumentConversions2:N0} financial-document money/date key(s) to the base table schema (commission, cost, balance, markup, deposit, and transaction date).";
                StatusMessage += alignmentNote;
                if (unreadableFiles.Count > 0)
                {
                    unreadableFilesSummary += alignmentNote;
                }
                else
                {
                    SummaryMessage += alignmentNote;
                }
            }

            // An empty live result clears the stored live data contracts and replaces the load
            // messages with guidance.
            if (useLiveData && finalRecordCount == 0)
            {
                ApiSettings.Database.LiveDataContracts = [];
                StatusMessage = "Live scan returned 0 records. Set QUAREVIK_LIVE_CAPABILITIES_BODY_HANDOFF_PATH to load table rows, or re-run after the 2xx handoff is real.";
                SummaryMessage = "Handoff records: 0";
            }

            // Runs after LoadXmlScanResult has replaced loadedTables, so pseudo-records already
            // resolved to real attachments are dropped from the fresh tables.
            ReapplyResolvedDocumentAttachments();
            bool finalExportXmlEnabled = exportIntegrationEnabled;
            bool updateUseLiveData = useLiveData;
            bool updateRequireLicense = startupOptions.RequireLicense;
            string updateLicenseRoot = licenseStateService.FindLicenseRoot(AppContext.BaseDirectory);
            string updateManifestPath = AppContext.BaseDirectory;
            // Auto-export runs only when Excel Export is on, fully-configured, and either in-app
            // or sent through file-drop. AutoExportAfterUpdateXml still gates the XML-update
            // stage; the user can disable that without losing the full Export action.
            bool updateAutoExportSelected = exportIntegrationSettingsService.ResolveActionMode(ApiSettings, ExportIntegrationActionIds.UpdateXml, AutoExportAfterUpdateXml) != ExportIntegrationActionModes.Off;
            string? updateAutoExportPath = updateAutoExportSelected && finalExportXmlEnabled ? AutoExportXmlPath?.Trim() : null;
            ExportIntegrationActionMode updateAutoExportActionMode =
                exportIntegrationSettingsService.ResolveActionMode(ApiSettings, ExportIntegrationActionIds.UpdateXml, AutoExportAfterUpdateXml);
            bool updateAutoExportUploadNow = updateAutoExportActionMode == ExportIntegrationActionModes.SendUploadNow;
            // The post-export step applies only to live runs with export integration enabled.
            bool shouldRunPostExport = useLiveData && finalExportXmlEnabled;
            // License persistence, optional post-export and the batch snapshot export run in
            // sequence on a pool thread, each blocked to completion in turn.
            await Task.Run(() =>
            {
                TryPersistLicenseAfterLoadedScanAsync(result, updateUseLiveData, updateRequireLicense, updateLicenseRoot, updateManifestPath, cancellationToken).GetAwaiter().GetResult();
                if (shouldRunPostExport)
                {
                    // Post-export is attempted only when the expanded export path is non-blank.
                    if (!string.IsNullOrWhiteSpace(exportPath))
                    {
                        XmlPostExportService.Export(
                            exportPath,
                            postExportPath,
                            ApiSettings.Database.ExportSchedule,
                            null,
                            null,
                            null);
                    }
                }

                ExportXmlBatchSnapshotAsync(loadedWorkspace!, updateAutoExportPath, updateAutoExportUploadNow).GetAwaiter().GetResult();
            });
            await RunAfterUpdateXmlAsync().ConfigureAwait(true);
            RefreshLicensingState(updateUseLiveData, updateRequireLicense);

            // True only when the post-export call was actually reached with a path; it selects the
            // first summary variant below.
            autoExportWasUploaded = shouldRunPostExport && !string.IsNullOrWhiteSpace(exportPath);
            string runMode = useLiveData ? "Live extract loaded" : "Import completed";
            string cacheDecision = ApiSettings.Database.LiveExtractionCacheDecision;
            // A live run with a recorded cache decision shows that decision. Otherwise the
            // workspace's incremental mode is shown, or "snapshot" when none is set.
            string sourceLabel = useLiveData && !string.IsNullOrWhiteSpace(cacheDecision)
                ? $"API cache {cacheDecision}"
                : loadedWorkspace?.IncrementalMode ?? "snapshot";
            StatusMessage = $"{runMode}. Files scanned: {result.TotalFiles:N0}; export records: {finalRecordCount:N0}";
            // Three outcomes: exported and sent, live with export on but no path, or export not
            // configured for this mode.
            SummaryMessage = $"Source: {sourceLabel}" + (autoExportWasUploaded
                ? $"; export queued for {exportPath} and sent to post-export endpoint."
                : useLiveData && finalExportXmlEnabled
                    ? "; export skipped (no export path configured)."
                    : $"; export not configured and not auto-run for this mode.");
        }
        finally
        {
            // Always hides the dialog, including after cancellation or a failure inside the scan.
            blockingDialog.Hide();
        }
    }

    /// <summary>
    /// Resolves a requested view mode against onboarding progress and loaded data, applies it
    /// through ReplaceToggleState, then reports the outcome. A notice is produced only when the
    /// request was redirected or the view left card mode.
    /// </summary>
    private void SetViewMode(bool useTableView)
    {
        // Re-entry from a change handler raised during the toggle below is ignored.
        if (reentrancyCheck)
        {
            return;
        }

        // The view is already in the requested state, so nothing changes and no status is written.
        if (IsTableView == useTableView && IsCardView != useTableView)
        {
            return;
        }

        bool requestedTable = useTableView;
        ViewMode requestedMode = useTableView ? ViewMode.Table : ViewMode.Card;
        string? notice = null;

        if (requestedMode == ViewMode.Card && onboardingState is not null)
        {
            KrystalOnboardingSession onboardingSession = onboardingState.Session;
            // Onboarding counts as ready when settings changed in memory or when all five listed
            // steps are completed.
            bool onboardingReady = onboardingSession.InMemorySettingsChanged ||
                                  (onboardingSession.StepAccounting.Completed &&
                                   onboardingSession.StepApiAuthorization.Completed &&
                                   onboardingSession.StepCompanyConnections.Completed &&
                                   onboardingSession.StepDatabaseSetup.Completed &&
                                   onboardingSession.StepXmlDataExtraction.Completed);
            ViewMode onboardingTarget = onboardingReady ? ViewMode.Card : ViewMode.Table;
            // A card request made before onboarding is ready is redirected to table view with an
            // explanatory notice.
            if (requestedMode != onboardingTarget)
            {
                requestedMode = onboardingTarget;
                bool forcedToTable = onboardingTarget == ViewMode.Table;
                requestedTable = forcedToTable;
                notice = forcedToTable
                    ? "Onboarding is still in progress. Switched to Table view automatically."
                    : $"{onboardingSession.CompletionPercent}% of onboarding has been completed. To finish onboarding in Krystal, launch {BuildCardViewDescriptor()}, click the View Log (Onboarding) button in the toolbar to view progress, or clear the prompt to reset the system to a fresh state.";
            }
        }

        // Card view needs data: either built tables or a loaded workspace.
        bool dashboardData = loadedTables.Count > 0 || loadedWorkspace is not null;
        // Without data, card view falls back to table view with a hint to load data. Leaving card
        // view for table view gets a return notice instead.
        if (requestedMode == ViewMode.Card && !dashboardData)
        {
            requestedMode = ViewMode.Table;
            requestedTable = true;
            notice = "Load workspace, sample, or live data to open Card view dashboard.";
        }
        else if (requestedMode == ViewMode.Table && IsCardView)
        {
            notice = $"Returned to Table view from {BuildCardViewDescriptor()}.";
        }

        // The guard covers both the toggle and the UI scale reaction, and is released in finally
        // even if either throws.
        reentrancyCheck = true;
        try
        {
            ReplaceToggleState(requestedTable);
            UiScaler.HandleViewModeChange();
        }
        finally
        {
            reentrancyCheck = false;
        }

        // With no notice, the status simply reports the mode that ended up active.
        if (notice is null)
        {
            StatusMessage = IsTableView ? "Table view active." : $"Switched to {BuildCardViewDescriptor()}.";
            return;
        }

        StatusMessage = notice;
        SummaryMessage = notice;
    }

    private void ReplaceToggleState(bool useTableView)
    {
        // The field is written before notifications are raised, so any handler reading the view
        // state sees the new value.
        showTableView = useTableView;
        // [NotifyPropertyChangedFor] doesn't fire OnIsCardViewChanged/OnIsTableViewChanged
        // (only their IsCardView/IsTableView source properties), so we have to fire the
        // complementary notification manually to keep the two-way binding in sync with the
        // primary useTableView field. The Sync* flags guard against recursion when one of
        // the partial-property change hooks ends up driving further state back (e.g., when
        // a downstream change handler toggles a derived UI flag).
        if (useTableView)
        {
            // The flag is held only around the notification. A nested call that reaches this
            // branch while it is set skips the notification instead of recursing.
            if (!syncUpdateXmlFlag)
            {
                syncUpdateXmlFlag = true;
                OnPropertyChanged(nameof(IsCardView));
                syncUpdateXmlFlag = false;
            }
        }
        else
        {
            if (!syncOutputFlag)
            {
                syncOutputFlag = true;
                OnPropertyChanged(nameof(IsTableView));
                syncOutputFlag = false;
            }
        }
    }

    private void CycleShellModeFromChrome()
    {
        // The new mode is derived from the stored field rather than the bound properties, then the
        // label is refreshed so the chrome shows the result.
        SetViewMode(!showTableView);
        OnPropertyChanged(nameof(ShellModeLabel));
    }

    /// <summary>
    /// Derived from IsTableView, so it has to be notified by hand after a mode change.
    /// </summary>
    public string ShellModeLabel => IsTableView ? "Table" : "Card";

    /// <summary>
    /// The toolkit generates a CycleShellModeCommand from this method for binding.
    /// </summary>
    [RelayCommand]
    private void CycleShellMode()
    {
        CycleShellModeFromChrome();
    }

    /// <summary>
    /// Records the navigation with its shortcut before opening the attachment report, so the
    /// drill-down's own status replaces this text.
    /// </summary>
    private void BrowseAttachments()
    {
        RecordSearchNavigation("Attachment browser", "Ctrl+Shift+A");
        StatusMessage = "Attachment browser opened.";
        OpenReportWorkspace("AttachmentReport");
    }

    /// <summary>
    /// Only records the navigation and sets the status; no report workspace is opened here.
    /// </summary>
    private void OpenCustomerSummary()
    {
        RecordSearchNavigation("Freight Forwarding Intelligence", "Ctrl+Shift+T");
        StatusMessage = "Freight Forwarding Intelligence opened.";
    }

    /// <summary>
    /// Records the navigation without a shortcut and opens no report workspace.
    /// </summary>
    private void OpenTransactionSearch()
    {
        RecordSearchNavigation("Transaction search");
        StatusMessage = "Transaction search opened.";
    }

    /// <summary>
    /// The drill-down status written by OpenReportWorkspace overwrites the "opened" message set
    /// just before it.
    /// </summary>
    private void OpenNarrativeTimeline()
    {
        RecordSearchNavigation("Narrative timeline", "Ctrl+Shift+N");
        StatusMessage = "Narrative timeline opened.";
        OpenReportWorkspace("NarrativeTimeline");
    }

    private void OpenGlExceptions()
    {
        RecordSearchNavigation("GL exceptions", "Ctrl+Shift+G");
        StatusMessage = "GL exceptions opened.";
        OpenReportWorkspace("GlExceptions");
    }

    /// <summary>
    /// Sets no status itself and relies on OpenReportWorkspace for the message.
    /// </summary>
    private void OpenTransactionChains()
    {
        RecordSearchNavigation("Transaction Chains", "Ctrl+Shift+H");
        OpenReportWorkspace("TransactionChains");
    }
    private void OpenPaymentPerformance()
    {
        RecordSearchNavigation("Payment Performance", "Ctrl+Shift+R");
        OpenReportWorkspace("PaymentPerformance");
    }

    private void OpenBackDatedDateTracking()
    {
        RecordSearchNavigation("Back-Dated Date Tracking", "Ctrl+Shift+U");
        OpenReportWorkspace("BackDatedDateTracking");
    }

    /// <summary>
    /// Turns one scan progress snapshot into status and summary text, and decides whether the
    /// blocking dialog is shown.
    /// </summary>
    private void ApplyXmlScanProgress(XmlScanProgressSnapshot snapshot, bool useLiveData)
    {
        // At a minute or more the label is mm:ss, so 75 seconds gives "01:15"; below that it is
        // seconds only, so 42 seconds gives "42s".
        string elapsedLabel = snapshot.Elapsed.TotalMinutes >= 1
            ? $"{(int)snapshot.Elapsed.TotalMinutes:00}:{snapshot.Elapsed.Seconds:00}"
            : $"{snapshot.Elapsed.Seconds:00}s";
        // Known phases get fixed prefixes with padded counts or elapsed time. For example, parsing
        // with 37 of 200 files gives "Parsing... 37/200". Any other phase shows its name followed
        // by the elapsed label.
        string status = snapshot.Phase switch
        {
            "Preparing import scan" => "Import..." + elapsedLabel.PadLeft(6),
            "Scanning folders" => "Scanning..." + snapshot.CompletedFiles.ToString().PadLeft(5),
            "Parsing XML" => "Parsing..." + (snapshot.TotalFiles.HasValue ? $" {snapshot.CompletedFiles:N0}/{snapshot.TotalFiles.Value:N0}" : snapshot.CompletedFiles.ToString().PadLeft(5)),
            "Workspace ready" => "Import complete " + elapsedLabel.PadLeft(6),
            "Cancelling" => "Cancelling " + elapsedLabel.PadLeft(6),
            _ => snapshot.Phase + " " + elapsedLabel.PadLeft(6)
        };
        StatusMessage = status;
        // The ETA label is added to the detail only while a current path is reported.
        SummaryMessage = string.IsNullOrWhiteSpace(snapshot.CurrentPath)
            ? snapshot.Detail
            : snapshot.Detail + " | " + BuildParsingEtaLabel(snapshot);

        // In table view the dialog is hidden on every snapshot; in card view it is reshown with
        // the latest text.
        if (showTableView)
        {
            // Import mode: rows stream in during parsing; the status bar is the live signal that
            // things are moving. The startup splash already covers the user-facing progress, so
            // the blocking dialog would only duplicate it.
            blockingDialog.Hide();
        }
        else
        {
            bool live = useLiveData;
            // The dialog body always carries the ETA, plus the current file path when one is
            // reported.
            blockingDialog.ShowProgress(
                live ? "Loading Extract Data" : "Loading Import",
                status,
                snapshot.Detail + " | " + BuildParsingEtaLabel(snapshot) + (string.IsNullOrWhiteSpace(snapshot.CurrentPath)
                    ? string.Empty
                    : " | " + snapshot.CurrentPath));
        }
    }

    /// <summary>
    /// Picks the most specific progress label for the current phase: total time when done, percent
    /// while parsing with a known total, files per second while scanning, and a placeholder
    /// otherwise.
    /// </summary>
    private string BuildParsingEtaLabel(XmlScanProgressSnapshot snapshot)
    {
        if (snapshot.Phase == "Workspace ready")
        {
            return $"Done in {snapshot.Elapsed.TotalSeconds:N0}s";
        }

        if (snapshot.Phase == "Parsing XML" && snapshot.TotalFiles is int totalFiles && totalFiles > 0)
        {
            // Decimal arithmetic with default banker's rounding, capped at 100. For 37 of 200
            // files, 18.5 rounds to 18, giving "18% calculated".
            int percent = (int)Math.Min(100, Math.Round(snapshot.CompletedFiles * 100m / totalFiles));
            return $"{percent}% calculated";
        }

        // The elapsed time is floored at one second, so 120 files found in half a second reads 120
        // files/sec rather than 240.
        int filesPerSecond = snapshot.Phase == "Scanning folders" && snapshot.Elapsed.TotalSeconds > 0
            ? (int)Math.Round(snapshot.CompletedFiles / Math.Max(snapshot.Elapsed.TotalSeconds, 1.0))
            : 0;

        return filesPerSecond > 0
            ? $"ETA scanning {filesPerSecond:N0} found files/sec"
            : "Calculating ETA...";
    }

    /// <summary>
    /// Opens the drill-down popup for a report id. Unknown ids, or reports with no context, fall
    /// back to the report dashboard.
    /// </summary>
    private void OpenReportWorkspace(string reportId)
    {
        // Attachments from the navigation selection and from coverage are merged and deduplicated
        // on file key plus path, ignoring case, with the first occurrence kept. Only the
        // attachment report uses them.
        IReadOnlyList<RecordAttachmentViewModel> attachments = BuildAttachmentsForNavigationSelection()
            .Concat(BuildCoverageAttachments())
            .GroupBy(attachment => $"{attachment.FileKey}|{attachment.FilePath}", StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToArray();

        string normalized = reportId.Trim();
        // The id is trimmed first, and unknown ids are labelled by the generic header formatter.
        string reportLabel = normalized switch
        {
            "GeneralLedger" => "Over-allocation warnings",
            "AttachmentReport" => "Attachment browser",
            "TrackingReport" => "Tracking usage",
            "AttachmentEvidenceExport" => "Attachments by transaction",
            "TransactionChains" => "Transaction chains",
            "PaymentPerformance" => "Payment performance",
            "BatchProcessing" => "Transaction batches",
            "BackDatedDateTracking" => "Batch activity",
            "VendorSummaryExport" => "Vendor / carrier summary",
            "AccountsStatusReconciliation" => "Accounts-status reconciliation",
            "SalesCategory" => "Sales category breakdown",
            "OfficeExecutive" => "Office / sales-rep summary",
            _ => FormatNavigationItemHeader(normalized)
        };
        // Only the listed ids build a context; any other id yields null and takes the dashboard
        // path.
        ReportDrillDownContext? context = normalized switch
        {
            "GeneralLedger" => BuildGeneralLedgerOverAllocationContext(),
            "AttachmentReport" => BuildAttachmentReportContext(attachments),
            "TrackingReport" => BuildTrackingUsageContext(),
            "AttachmentEvidenceExport" => BuildAttachmentEvidenceExportContext(),
            "TransactionChains" => BuildTransactionChainsContext(),
            "PaymentPerformance" => BuildPaymentPerformanceContext(),
            "BatchProcessing" => BuildBatchProcessingContext(),
            "BackDatedDateTracking" => BuildBackDatedDateTrackingContext(),
            "VendorSummaryExport" => BuildVendorSummaryContext(),
            "AccountsStatusReconciliation" => BuildAccountsStatusReconciliationContext(),
            "SalesCategory" => BuildSalesCategoryContext(),
            "OfficeExecutive" => BuildOfficeExecutiveContext(),
            _ => null
        };

        // Known reports whose context builder returns null take the same fallback, with a status
        // naming the report.
        if (context is null)
        {
            StatusMessage = $"{reportLabel} has no drill-down rows to show.";
            OpenReportDashboard();
            return;
        }

        // The context is stored before the popup flag is raised, so the popup opens with its rows
        // already in place.
        ReportDrillDownContext = context;
        ShowReportDrillDownPopup = true;
        StatusMessage = $"{context.Title} shows {context.Rows.Count:N0} drill-down row(s).";
    }

    /// <summary>
    /// Token and consent actions are delegated to the authorization controller, which owns their
    /// state and can-execute rules.
    /// </summary>
    private bool CanRunGetAccessTokenAction()
    {
        return apiAuthorizationController.CanRunGetAccessToken();
    }

    private Task RunGetAccessTokenActionAsync()
    {
        return apiAuthorizationController.RunGetAccessTokenActionAsync();
    }

    private bool CanCompleteSandboxConsent()
    {
        return apiAuthorizationController.CanCompleteSandboxConsent();
    }

    private Task RunCompleteSandboxConsentAsync()
    {
        return apiAuthorizationController.RunCompleteSandboxConsentAsync();
    }

    /// <summary>
    /// Returns the parent folder of the trimmed path, so "archive/xml" gives "archive". When there
    /// is no parent, the trimmed path itself is returned.
    /// </summary>
    private string BuildStoreRootFromPath(string xmlRootPath)
    {
        string? directory = Path.GetDirectoryName(xmlRootPath.Trim());
        return string.IsNullOrWhiteSpace(directory)
            ? xmlRootPath.Trim()
            : directory;
    }

    /// <summary>
    /// Pairs a store root with a flag saying whether it looks like a company root.
    /// </summary>
    private sealed record LinkedCompanyIdentity(string StoreRoot, bool LooksLikeCompanyRoot);

    /// <summary>
    /// Does nothing unless the response has a non-blank token and at least one destination file.
    /// </summary>
    private void PersistGeneratedApiKey(KrystalApiKeyResponse result)
    {
        string accessToken = result.AccessToken?.Trim() ?? string.Empty;
        if (accessToken.Length == 0 || result.Destination is null || result.Destination.Files.Count == 0)
        {
            return;
        }

        // Only the first destination file's content is used. It is written, with the import
        // command added, to every path the write policy prepares.
        string generatedSetting = KrystalApiKeyFileFormatter.WithImportCommand(result.Destination.Files[0].Content);
        foreach (GeneratedFileWriteStatus write in GeneratedSettingsWritePolicy.PrepareWrites(result, ApiRequestLogPath))
        {
            File.WriteAllText(write.FilePath, generatedSetting, Encoding.UTF8);
        }

        // The token reaches the controller only after every write has completed; a failed write
        // throws first and the token is not applied.
        apiAuthorizationController.ApplyGeneratedApiKey(accessToken);
    }

    /// <summary>
    /// Removes attachment-only pseudo-records that now resolve to real records, and leaves all
    /// state untouched when nothing changed.
    /// </summary>
    private void ReapplyResolvedDocumentAttachments()
    {
        if (loadedTables.Count == 0)
        {
            return;
        }

        DocumentAttachmentLinkResult linkResult = DocumentAttachmentLinker.RemoveResolvedAttachmentOnlyPseudoRecords(loadedTables);
        if (!linkResult.HasChange)
        {
            return;
        }

        loadedTables = linkResult.Tables;
        if (loadedWorkspace is not null)
        {
            // The workspace is rebuilt with the new tables so both references stay in step.
            loadedWorkspace = loadedWorkspace.WithTables(loadedTables);
        }
    }

    /// <summary>
    /// Reuses the cached live extraction only when every check passes. The scan must be live, the
    /// same instance as loadedWorkspace, and match the cache on run label (ordinal) and mode
    /// (ignoring case). The cache must have an incremental mode other than "requires-api-key", and
    /// the rebuilt context identity must equal the current one.
    /// </summary>
    private bool TryUseCachedLiveXmlScan(ScanResult? scanResult, bool completePreflight = false)
    {
        if (scanResult is null ||
            !scanResult.IsLive ||
            loadedLiveXmlScanCache is null ||
            loadedLiveXmlScanCache.IncrementalMode is null ||
            loadedLiveXmlScanCache.IncrementalMode.Equals("requires-api-key", StringComparison.OrdinalIgnoreCase) ||
            !ReferenceEquals(scanResult, loadedWorkspace) ||
            !string.Equals(scanResult.RunLabel ?? string.Empty, loadedLiveXmlScanCache.RunLabel ?? string.Empty, StringComparison.Ordinal) ||
            !string.Equals(scanResult.Mode, loadedLiveXmlScanCache.Mode, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // The context is rebuilt with the cache's own run label, so only a change elsewhere in the
        // context defeats the reuse.
        StateIdentity currentContext = BuildLoadedScanContext(loadedLiveXmlScanCache.IsLive) with
        {
            RunLabel = loadedLiveXmlScanCache.RunLabel
        };
        if (!Equals(currentContext, _currentStateIdentity))
        {
            return false;
        }

        // On reuse, the messages explain the cache and the view moves to Tables without any new
        // scan.
        StatusMessage = "Extraction cache preserved";
        SummaryMessage = string.IsNullOrWhiteSpace(loadedLiveXmlScanCache.IncrementalMode)
            ? "Target Company REST data stayed cached from the latest run; use Update XML for incremental refresh or Export to write the next file."
            : $"{loadedLiveXmlScanCache.IncrementalMode}. Use Update XML for incremental refresh or Export to write the next file.";
        workspaceProjectStatusMessage = "Preflight complete. Extraction/data scan cache was reused.";
        NavigateToView(RecordView.Tables);
        return true;
    }

    /// <summary>
    /// Turns a scan result into the loaded tables, attachments and record layouts, replaces
    /// loadedWorkspace, and writes the load messages.
    /// </summary>
    private void LoadXmlScanResult(
        ScanResult result,
        bool useLiveData,
        string runRunSuffix,
        IReadOnlyList<UnreadableXmlFile> unreadableFiles)
    {
        IReadOnlyDictionary<string, IReadOnlyList<RecordVersion>> versionedRecords = result.Records;
        // The latest version of each record drives the tables, while the full version history is
        // kept for layouts and attachments.
        IReadOnlyList<RecordVersion> latestRecords = TableInsightsService.SelectLatestRecords(versionedRecords);
        RecordVersion[] version0ArchiveBackfill = [];
        // With captured audit-trail history, missing historical versions are supplemented and the
        // latest set is recomputed. The supplement also returns version-zero records used in the
        // next step.
        if (AbortedAuditTrailHistory.Count > 0)
        {
            versionedRecords = AuditTrailBackfillService.SupplementAuditTrailRecords(
                versionedRecords,
                AbortedAuditTrailHistory.Values,
                out version0ArchiveBackfill);
            latestRecords = TableInsightsService.SelectLatestRecords(versionedRecords);
        }

        // Latest records still missing are filled from the version-zero backfill and the history;
        // without history the backfill is empty.
        latestRecords = AuditTrailBackfillService.SupplementLatestMissingRecords(latestRecords, version0ArchiveBackfill, AbortedAuditTrailHistory.Values);
        latestRecords = DocumentAttachmentLinker.EnrichRecords(latestRecords);
        versionedRecords = DocumentAttachmentLinker.EnrichVersionedRecords(versionedRecords);
        // Tables are built from the enriched latest records together with the unmodified versions
        // from the result.
        TableData[] tables = TableInsightsService.BuildTables(latestRecords, result.Records);
        ScanResult recoveredWorkspace = result;
        IReadOnlyList<TableData> recoveredTables = [];
        // A non-live session-bridge load that produced no tables is rebuilt from its source store.
        // The recovery is attempted only when the first three conditions hold.
        bool recoverableSessionBridge = result.Mode.Equals("session-bridge", StringComparison.OrdinalIgnoreCase) &&
                                        !result.IsLive &&
                                        tables.Length == 0 &&
                                        TryBuildXmlScanResultFromSource(
                                            result.StorePath,
                                            result.CompanyFingerprint,
                                            result.RunLabel,
                                            result.IsLive,
                                            out recoveredWorkspace,
                                            out recoveredTables);
        // The recovered result replaces the original and goes through the same selection and
        // enrichment, without the audit-trail supplement.
        if (recoverableSessionBridge)
        {
            result = recoveredWorkspace;
            versionedRecords = result.Records;
            latestRecords = TableInsightsService.SelectLatestRecords(versionedRecords);
            latestRecords = DocumentAttachmentLinker.EnrichRecords(latestRecords);
            versionedRecords = DocumentAttachmentLinker.EnrichVersionedRecords(versionedRecords);
            tables = TableInsightsService.BuildTables(latestRecords, result.Records);
        }

        DeriveExportActivationDefaults(tables);
        loadedTables = tables;
        // Ledgers and the chart summary flag are reset because they were derived from the previous
        // tables.
        loadedLedgers = [];
        chartAccountSummaries = false;
        LoadAttachmentLibrary(tables, latestRecords, versionedRecords);
        LoadRecordLayouts(latestRecords, versionedRecords, tables);
        // The stored workspace keeps the latest-record count and the built tables rather than the
        // raw scan values.
        loadedWorkspace = result with { RecordsCount = latestRecords.Count, Tables = tables };
        persistSupplementService.Sync(loadedWorkspace);
        // Only live loads with records, excluding "live-sample", become the cache for later reuse.
        loadedLiveXmlScanCache = useLiveData && result.Records.Count > 0 && !result.Mode.Equals("live-sample", StringComparison.OrdinalIgnoreCase)
            ? loadedWorkspace
            : null;

        string sourceLabel = useLiveData
            ? "Extract Data"
            : "Import";

        // Empty when nothing was skipped, so the status line below gains no extra text.
        string unreadableFilesSummary = unreadableFiles.Count == 0
            ? string.Empty
            : $"; unreadable files skipped: {unreadableFiles.Count:N0}";

        // A recovered session bridge counts as a loaded project, so the dirty flag is cleared and
        // the restore is reported.
        if (recoverableSessionBridge)
        {
            workspaceProjectDirty = false;
            workspaceProjectStatusMessage = $"Loaded project from {ResolveDisplayPath(result.StorePath)}.";
            StatusMessage = $"{sourceLabel} loaded from {ResolveDisplayPath(result.StorePath)} -> Tables: {result.RootPath}";
            SummaryMessage = $"{QuareVikVocabulary.Defaults.ProductName} project restored from session-bridge auxiliary data. {recoveredTables.Count:N0} table(s) refreshed.";
            NavigateToView(RecordView.Tables);
            return;
        }

        // The status shows the raw store path, while the summary uses the display-formatted path.
        StatusMessage =
            $"{sourceLabel} loaded from {result.StorePath} -> Tables: {result.RootPath}{runRunSuffix}{unreadableFilesSummary}";
        SummaryMessage =
            $"{sourceLabel} loaded from {ResolveDisplayPath(result.StorePath)}. {tables.Length:N0} table(s) ready. Scan details stay in Activity Log > Import (right-click any row to export it as XML or to include in the Share bundle).";
        NavigateToView(RecordView.Tables);
    }

    private string BuildCardViewDescriptor()
    {
        return buildCardViewDescriptorService.Build(Edition, Version);
    }

    /// <summary>
    /// Builds both status lines from the same counts with N0 grouping, prefixed by whether a saved
    /// project exists, and clears the dirty flag.
    /// </summary>
    private void UpdateScanWorkspaceStatus(int totalFiles, int recordCount, int tableCount, string sourceLabel, string dataPointsLabel)
    {
        string projectLabel = HasSavedProject ? "Loaded project" : "New unsaved project";
        workspaceScanStatus = projectLabel + " | " + totalFiles.ToString("N0") + " XML file(s) | " + recordCount.ToString("N0") + " record(s) | " + tableCount.ToString("N0") + " table(s)";
        workspaceProjectDirty = false;
        workspaceProjectStatusMessage = projectLabel + " from " + sourceLabel + " | " + totalFiles.ToString("N0") + " XML file(s) | " + recordCount.ToString("N0") + " record(s) | " + tableCount.ToString("N0") + " table(s)";
    }

    private sealed record PickedBatchXmlFile(string Path, string? DisplayPath, FirstLinePrecheckResult? Precheck);

    private string FormatDisplayPath(string? path)
    {
        return displayPathFormatter.Format(path);
    }

    private string FormatDisplayPathForFileDialog(string? path)
    {
        return displayPathFormatter.FormatForFileDialog(path);
    }

    /// <summary>
    /// A null or rootless autosave path falls back to the bundle root. The folder is created only
    /// when a non-blank directory was derived.
    /// </summary>
    private string CreateAutosavePath()
    {
        string? directory = Path.GetDirectoryName(autosavePath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        return Path.Combine(directory ?? PathResolution.GetBundleRoot(), QuareVikVocabulary.Defaults.AutosaveFileName);
    }

    /// <summary>
    /// Tab state capture and apply are the round-trip used for saving per-tab state with the
    /// document.
    /// </summary>
    private void ApplyTabState(WorkspaceTabState state)
    {
        WorkspaceTabStateApplier.ApplyToMainWindow(this, state);
    }

    private WorkspaceTabState CaptureTabState()
    {
        return WorkspaceTabStateBuilder.FromMainWindow(this);
    }

    /// <summary>
    /// Compares all stored tab states against a fresh capture, using the selected tab's stored
    /// state as the baseline.
    /// </summary>
    private int CountDirtyTabs()
    {
        return WorkspaceTabStateCounter.CountDirtyTabs(
            GetAllWorkspaceTabStates(),
            CaptureTabState(),
            GetAllWorkspaceTabStates()[SelectedTabIndex]);
    }

    /// <summary>
    /// Stores the trimmed value, notifies the binding, then persists the API settings before the
    /// per-project tab state.
    /// </summary>
    private void SetExportOutputPath(string value)
    {
        exportOutputPath = value.Trim();
        OnPropertyChanged(nameof(ExportOutputPath));
        PersistApiSettings();
        PersistWorkspaceTabStateForCurrentProject();
    }

    /// <summary>
    /// Search and export need built tables; XML validation needs a non-blank validation path.
    /// Validation and export are also disabled while busy.
    /// </summary>
    private bool CanSearchReports()
    {
        return loadedTables.Count > 0;
    }

    private bool CanValidateXml()
    {
        return !IsBusy &&
               !string.IsNullOrWhiteSpace(GetXmlValidationPath());
    }

    private bool CanExportXml()
    {
        return !IsBusy &&
               loadedTables.Count > 0;
    }

    private bool RequireLicenseOnDataLoad => startupOptions.RequireLicense;

    /// <summary>
    /// Throws only when licenses are required, the current work is not flagged as license-required,
    /// and validation is blocked for this mode.
    /// </summary>
    private void EnsureLicenseAllowsDataLoad(bool useLiveData)
    {
        if (RequireLicenseOnDataLoad && !_licenseRequiredForCurrentWork && IsLicenseValidationBlocked(useLiveData))
        {
            throw new InvalidOperationException(BuildLicenseValidationBlockedMessage(useLiveData));
        }
    }

    /// <summary>
    /// Gatekeeper before a data load, returning false after it has shown the block reason. It sets
    /// _licenseRequiredForCurrentWork, which EnsureLicenseAllowsDataLoad and
    /// IsLicenseValidationBlocked read.
    /// </summary>
    private bool EnsureDataLoadAllowed(bool useLiveData)
    {
        // A blocked startup stops every load, with the startup message or a default text.
        if (startupOptions.StartupBlocked)
        {
            string message = startupOptions.StartupMessage ?? "Application startup is blocked.";
            StatusMessage = message;
            SummaryMessage = message;
            blockingDialog.Show(
                "License required",
                message,
                "Load sample data, choose a local XML folder, and select a Company Profile > Accounting Period phase to extract data.");
            return false;
        }

        string licenseStateRoot = licenseStateService.FindLicenseRoot(AppContext.BaseDirectory);
        string manifestPath = AppContext.BaseDirectory;
        bool requireLicense = startupOptions.RequireLicense;
        // Without enforcement, a schema state saying enforcement is off is persisted synchronously
        // and the load is allowed.
        if (!requireLicense)
        {
            PersistLicenseSchemaStateAsync(
                null,
                "License schema extraction is not required for this run mode.",
                null,
                new LicenseCheckResult(
                    false,
                    false,
                    false,
                    false,
                    "License enforcement is off for this run mode.",
                    null,
                    null,
                    null,
                    null,
                    null),
                licenseStateRoot,
                manifestPath).GetAwaiter().GetResult();
            _licenseRequiredForCurrentWork = false;
            return true;
        }

        bool liveRun = useLiveData;
        bool licenseAllows;
        // The flag is raised before validation and reset if validation throws or rejects, so it
        // stays true only after a successful check.
        try
        {
            _licenseRequiredForCurrentWork = true;
            licenseAllows = ValidateLicenseBeforeRunAsync(licenseStateRoot, manifestPath, liveRun).GetAwaiter().GetResult();
        }
        catch
        {
            _licenseRequiredForCurrentWork = false;
            throw;
        }

        if (!licenseAllows)
        {
            _licenseRequiredForCurrentWork = false;
            string message = liveRun
                ? "License validation is required to load live Krystal API data."
                : "License validation is required to load transaction archive XML.";
            StatusMessage = message;
            SummaryMessage = message;
            blockingDialog.Show(
                "License required",
                message,
                "Load sample data, choose a local XML folder, and select a Company Profile > Accounting Period phase to extract data.");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Prefers the missing-identity message. Otherwise it explains the block from the cached schema
    /// state, distinguishing an unknown license from a failed refresh.
    /// </summary>
    private string BuildLicenseValidationBlockedMessage(bool useLiveData)
    {
        string missingIdentityMessage = licenseEntitlement.GetMissingLicenseIdentityMessage();
        if (!string.IsNullOrWhiteSpace(missingIdentityMessage))
        {
            return missingIdentityMessage;
        }

        LicenseSchemaState state = licenseStateService.ReadSchemaState(AppContext.BaseDirectory);
        string workMode = useLiveData ? "live Krystal API data" : "transaction archive XML";
        if (state.ValidationCode == "notFound")
        {
            return $"Invalid license is not eligible to extract {workMode}.";
        }

        string message = $"License validation could not refresh, so {workMode} was blocked.";
        // The state's own message is used unless it is blank and the state is neither usable nor
        // valid and ready; only then is the default snapshot text shown.
        string schemaStatus = (string.Equals(state.ValidationCode, "valid", StringComparison.OrdinalIgnoreCase) && state.ExtractionReady) || state.IsUsable
            ? state.Message
            : string.IsNullOrWhiteSpace(state.Message)
                ? "No complete Krystal schema snapshot is cached from a successful update server validation."
                : state.Message;
        return $"{message} {schemaStatus} Reset Selected Product License clears these blocks and requires update server validation before the next retry.";
    }

    /// <summary>
    /// Live work is allowed when extraction is ready and the state is either valid or usable.
    /// Non-live work is blocked for an unknown license. Otherwise the block applies when the
    /// current work is not flagged, or when startup was not validated and extraction is not ready
    /// or not allowed.
    /// </summary>
    private bool IsLicenseValidationBlocked(bool useLiveData)
    {
        LicenseSchemaState state = licenseStateService.ReadSchemaState(AppContext.BaseDirectory);
        if (useLiveData &&
            (string.Equals(state.ValidationCode, "valid", StringComparison.OrdinalIgnoreCase) && state.ExtractionReady || state.IsUsable) &&
            state.ExtractionReady)
        {
            return false;
        }

        if (!useLiveData &&
            string.Equals(state.ValidationCode, "notFound", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return !_licenseRequiredForCurrentWork ||
               (!startupOptions.LicenseValidated &&
                (!state.ExtractionReady || !state.SchemaExtractionAllowed));
    }

    private string BuildSetupDescription()
    {
        return startupSetupDescriptionService.Build(startupOptions);
    }

    private string BuildSetupFooterText()
    {
        return startupSetupFooterService.Build(startupOptions);
    }

    private void LoadSavedTransactionViewSettings()
    {
        savedTransactionViewSettings = transactionViewSettingsService.Load();
    }

    /// <summary>
    /// The event is raised after saving so listeners see the persisted settings.
    /// </summary>
    private void SaveTransactionViewSettingsUi()
    {
        LogUiEvent("Save Transaction View", "Saved Transaction View settings from toolbar.");
        transactionViewSettingsService.Save(savedTransactionViewSettings);
        TransactionViewSettingsChanged?.Invoke(this, EventArgs.Empty);
        StatusMessage = "Transaction View settings saved as default.";
        SummaryMessage = "Transaction View settings saved as default.";
    }

    /// <summary>
    /// Saved searches are sorted by name ignoring case. The previous selection is found again by
    /// id, or becomes null when that search is gone.
    /// </summary>
    private void LoadSavedAdvancedSearches()
    {
        savedAdvancedSearches = advancedSearchSettingsService.Load();
        advancedSearchSavedSearches = [.. savedAdvancedSearches
            .OrderBy(search => search.Name, StringComparer.OrdinalIgnoreCase)];
        selectedAdvancedSearchSavedSearch = advancedSearchSavedSearches.FirstOrDefault(search =>
            string.Equals(search.Id, selectedAdvancedSearchSavedSearch?.Id, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The stored list is replaced by exactly what was saved, so memory and disk agree.
    /// </summary>
    private void SaveAdvancedSearchSettings()
    {
        AdvancedSearchSettings settings = new()
        {
            Searches = advancedSearchSavedSearches.ToArray()
        };
        advancedSearchSettingsService.Save(settings);
        savedAdvancedSearches = settings.Searches;
    }

    private void RefreshAdvancedSearchSummary()
    {
        OnPropertyChanged(nameof(AdvancedSectionCount));
        OnPropertyChanged(nameof(AdvancedSectionsSummary));
        OnPropertyChanged(nameof(AdvancedConditionCount));
        OnPropertyChanged(nameof(AdvancedConditionsSummary));
        OnPropertyChanged(nameof(AdvancedSectionsSummaryLabel));
        OnPropertyChanged(nameof(AdvancedConditionsSummaryLabel));
        RebuildAdvancedSearchCoreSections();
        OnPropertyChanged(nameof(AdvancedSearchCoreSectionSummary));
        OnPropertyChanged(nameof(AdvancedSearchSelectedSectionKeysSummary));
    }

    /// <summary>
    /// Wraps each saved search in a row view model with edit, delete and select callbacks bound to
    /// its id, then restores the selection by id. Voided records are always excluded here.
    /// </summary>
    private void RefreshAdvancedSearchSavedSearches()
    {
        bool excludeVoided = true;
        string selectedSearchId = SelectedAdvancedSearchSavedSearch?.Id ?? string.Empty;
        AdvancedSearchSavedSearches = savedAdvancedSearches
            .OrderBy(search => search.Name, StringComparer.OrdinalIgnoreCase)
            .Select(search => new SavedSearchViewModel(
                search,
                "Edit",
                "Delete",
                $"Run saved search '{search.Name}'",
                $"Delete search '{search.Name}'",
                excludeVoided,
                () => EditSavedSearch(search.Id),
                () => DeleteSavedSearch(search.Id),
                () => SelectAdvancedSearchSavedSearch(search)))
            .ToArray();

        SelectedAdvancedSearchSavedSearch = AdvancedSearchSavedSearches.FirstOrDefault(search =>
            string.Equals(search.Id, selectedSearchId, StringComparison.OrdinalIgnoreCase));
    }

    private void SelectAdvancedSearchSavedSearch(SavedSearchItem search)
    {
        SelectedAdvancedSearchSavedSearch = AdvancedSearchSavedSearches.FirstOrDefault(item =>
            string.Equals(item.Id, search.Id, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Rebuilds the conditions from the editor rows and searches the loaded data. Filters are
    /// applied only while the preview result is shown and the dialog is closed.
    /// </summary>
    private void RefreshAdvancedSearchPreview()
    {
        AdvancedSearchCondition[] conditions = [.. AdvancedSearchConditions.Select(condition =>
            new AdvancedSearchCondition
            {
                Id = condition.SourceId,
                Section = condition.Section,
                Field = condition.Field,
                Operator = condition.Operator,
                Value = condition.Value,
                Value2 = condition.Value2
            })];
        GlobalSearchMatch[] matches = SearchLoadedWorkspaceForAdvancedSearch(conditions);

        if (selectedSearchResult?.Title == "Advanced Search Preview" && !advancedSearchDialogOpen)
        {
            ApplyAdvancedSearchFilters(matches);
        }
    }

    private GlobalSearchMatch[] SearchLoadedWorkspaceForAdvancedSearch(AdvancedSearchCondition[] conditions)
    {
        bool excludeVoided = true;
        return searchPanelService.LoadAdvancedSearchMatches(
            loadedWorkspace,
            loadedTables,
            conditions,
            excludeVoided);
    }

    /// <summary>
    /// Matches the name exactly and case-sensitively, takes the first match, and does nothing when
    /// none is found.
    /// </summary>
    private void RunSavedSearchByName(string name)
    {
        SavedSearchViewModel? search = SavedSearchNames.FirstOrDefault(item => item.Name == name);
        if (search is null)
        {
            return;
        }

        RunSavedSearchViewModel(search);
    }

    private void RunSavedSearchViewModel(SavedSearchViewModel search)
    {
        string activeWorkspaceKey = search.WorkspaceKey;
        searchPanelService.RunSavedSearch(
            search,
            savedAdvancedSearches,
            activeWorkspaceKey,
            ApplyAdvancedSearchFilters);
    }

    /// <summary>
    /// Applies search matches to the loaded tables with the current conditions. The search-result
    /// section visibility is reset through the callback passed in.
    /// </summary>
    private void ApplyAdvancedSearchFilters(IEnumerable<GlobalSearchMatch> matches)
    {
        AdvancedSearchCondition[] conditions = [.. AdvancedSearchConditions.Select(condition =>
            new AdvancedSearchCondition
            {
                Id = condition.SourceId,
                Section = condition.Section,
                Field = condition.Field,
                Operator = condition.Operator,
                Value = condition.Value,
                Value2 = condition.Value2
            })];

        searchPanelService.ApplyAdvancedSearchFilters(
            loadedWorkspace,
            loadedTables,
            matches,
            conditions,
            sectionVisibilityResetter: ResetSearchResultSectionTableVisibility);
        // Reset the per-table SearchValue for EVERY loaded table — not just the search-result
        // copies — so the per-table filter Entry controls don't retain stale UI text from a
        // previous Apply (otherwise visibility cascades from the leftover entries on top of
        // whatever the new search computed). Matches the GlobalSearchResults reset behaviour.
        foreach (TableData table in loadedTables)
        {
            if (!string.IsNullOrEmpty(table.SearchValue))
            {
                table.SearchValue = string.Empty;
            }
        }
        // Leaving historical XML view lets the filtered current tables show.
        IsHistoricalXmlViewActive = false;
    }

    private void ResetSearchResultSectionTableVisibility()
    {
        foreach (TableData table in SearchResultTables)
        {
            // Query Results shows exactly what the user asked for — visibility/expanded flags
            // from the source table must not bleed through.
            table.IsSelected = false;
            table.IsExpanded = false;
        }
    }

    /// <summary>
    /// Replaces the empty-result placeholder and clears every result section, leaving the sections
    /// themselves in place.
    /// </summary>
    private void ResetSearchResultSectionsToEmpty()
    {
        EmptySearchResult = new SearchResult("Search section items", string.Empty, "QuareVik Ledger workspace", "No items found");
        foreach (SearchResult section in SearchResultSections)
        {
            section.ClearItems();
        }
    }

    /// <summary>
    /// Rebuilds the active table definition and the tables from the loaded records, then resets
    /// every selection and inspector field to its empty state.
    /// </summary>
    private void LoadTableDefinitions()
    {
        TableDefinition[] configured = [.. tableDefinitionService.LoadAll()];
        AvailableTableDefinitions = BuildAvailableTableDefinitions(configured);
        if (AvailableTableDefinitions.Length == 0)
        {
            // Fallback: the generic record definition is used with no tables, and selection and
            // inspector state are cleared the same way as below.
            ActiveTableDefinition = TableDefinition.CreateGenericRecordDefinition();
            loadedTables = [];
            ActiveBaseTableColumns = ActiveTableDefinition.Columns;
            ReapplySelectedCustomTableColumns();
            AvailableRecordVersions = [];
            selectedRecordVersion = null;
            SelectedTable = null;
            SelectedRecord = null;
            SelectedDetailBlock = null;
            SelectedDetailItem = null;
            DetailInspectorTitle = "Select a record";
            RecordObjectPath = "No record selected";
            SelectedDetailBlockHeader = string.Empty;
            SelectedDetailRawXml = string.Empty;
            SelectedDetailBlockPath = "No block selected";
            SelectedDetailItemHeader = string.Empty;
            SelectedDetailItemPath = "No item selected";
            SelectedDetailInspectorHeader = string.Empty;
            CollapseReportExplorerNodes();
            ExpandSelectedSectionPath();
            return;
        }

        // The current selection is kept when present, otherwise the first definition. It is read
        // again after assignment in case the setter adjusted it.
        TableDefinition? selected = SelectedTableDefinition ?? AvailableTableDefinitions.FirstOrDefault();
        SelectedTableDefinition = selected;
        selected = SelectedTableDefinition ?? AvailableTableDefinitions.FirstOrDefault();
        ActiveTableDefinition = selected!;
        // Tables are rebuilt with the active definition's columns; with no workspace the records
        // argument is null.
        loadedTables = TableInsightsService.BuildTables(loadedWorkspace?.Records, ActiveTableDefinition.Columns);
        ActiveBaseTableColumns = ActiveTableDefinition.Columns;
        ReapplySelectedCustomTableColumns();
        // Versions are taken from the table selected before the reset below clears it.
        AvailableRecordVersions = SelectedTable is null ? [] : TableInsightsService.GetVersions(SelectedTable);
        selectedRecordVersion = AvailableRecordVersions.FirstOrDefault();
        SelectedTable = null;
        SelectedRecord = null;
        SelectedDetailBlock = null;
        SelectedDetailItem = null;
        DetailInspectorTitle = "Select a record";
        RecordObjectPath = "No record selected";
        SelectedDetailBlockHeader = string.Empty;
        SelectedDetailRawXml = string.Empty;
        SelectedDetailBlockPath = "No block selected";
        SelectedDetailItemHeader = string.Empty;
        SelectedDetailItemPath = "No item selected";
        SelectedDetailInspectorHeader = string.Empty;
        CollapseReportExplorerNodes();
        ExpandSelectedSectionPath();
    }

    private TableDefinition[] BuildAvailableTableDefinitions(IReadOnlyList<TableDefinition> configured)
    {
        return [TableDefinition.CreateGenericRecordDefinition(), .. configured];
    }

    /// <summary>
    /// Applies the table search box: a blank filter clears record detail, no match reports that,
    /// and a match opens a table.
    /// </summary>
    private void FilterTablePreview()
    {
        string filter = BaseTableSearchText.Trim();
        // With no tables loaded, definitions are reloaded first so there is something to search.
        if (loadedTables.Count == 0)
        {
            LoadTableDefinitions();
        }

        if (String.IsNullOrWhiteSpace(filter))
        {
            if (SelectedTable is not null || SelectedRecord is not null)
            {
                LoadRecordDetail(null);
            }

            ReapplySelectedCustomTableColumns();
            return;
        }

        IReadOnlyList<TableData> matchedTables = tableSearchService.FindMatchingTables(loadedTables, filter);
        // With no match, record detail is cleared unless a table is selected without a record, in
        // which case only its custom columns are reapplied.
        if (matchedTables.Count == 0)
        {
            if (SelectedTable is null || SelectedRecord is not null)
            {
                LoadRecordDetail(null);
            }
            else
            {
                ReapplySelectedCustomTableColumns();
            }

            StatusMessage = $"No tables matched '{filter}'.";
            SummaryMessage = StatusMessage;
            return;
        }

        // The already selected table stays open when it still matches; otherwise the first match
        // opens.
        TableData tableToOpen = matchedTables.FirstOrDefault(table => table == SelectedTable)
            ?? matchedTables.First();
        // The user just typed a new filter that produced a matching table; expand that table so the
        // sidebar reveals the record(s) that match instead of landing on a collapsed parent.
        SelectTable(tableToOpen, expandToMatches: true);
    }

    /// <summary>
    /// Fills the column list once, in column order, and does nothing when no definition is selected
    /// or the list is already populated.
    /// </summary>
    private void PopulateSelectedTableDefinitionColumns()
    {
        if (SelectedTableDefinition is null || SelectedTableDefinitionColumns.Length > 0)
        {
            return;
        }

        SelectedTableDefinitionColumns =
            [.. SelectedTableDefinition.Columns.OrderBy(column => column.Order).Select(column => column.Name)];
    }

    /// <summary>
    /// Reloads the advanced search sections from the loaded tables only when a reload is flagged,
    /// keeping the prior selection by key.
    /// </summary>
    private void EnsureAdvancedSearchSectionsLoaded()
    {
        if (!NeedsAdvancedSearchSectionsReload)
        {
            return;
        }

        // Selected keys are captured before the reload replaces the section objects.
        string[] previousSelections = [.. AdvancedSearchSections.Where(section => section.IsSelected).Select(section => section.Key)];
        AdvancedSearchSectionViewModel[] configured = [.. advancedSearchSectionSource.BuildSections(loadedTables)];
        AdvancedSearchSectionDefinitions = configured;
        // With no sections, the reload flag stays set so the next call tries again, for example
        // once tables are loaded.
        if (AdvancedSearchSectionDefinitions.Length == 0)
        {
            AdvancedSearchSections = [];
            AdvancedSearchCoreSectionDefinitions = [];
            NeedsAdvancedSearchSectionsReload = true;
            return;
        }

        // Clone the section-definition objects on every reload. Otherwise both the left-nav
        // checkboxes (bound to AdvancedSearchSections) and the modal checkboxes (bound to
        // AdvancedSearchCoreSectionDefinitions) carry the same underlying items, so toggling
        // a checkbox in either list bleeds the selection across to the other — which is the
        // Load All button bug. Cloning lets Load All operate on AdvancedSearchSections alone.
        AdvancedSearchSectionViewModel[] cloned = [.. AdvancedSearchSectionDefinitions.Select(section => section.Clone())];
        NeedsAdvancedSearchSectionsReload = false;
        AdvancedSearchSections = cloned;
        RebuildAdvancedSearchCoreSections();

        if (previousSelections.Length > 0)
        {
            // Restore the previous selection onto the NEW AdvancedSearchSections —
            // writing through `cloned` would not update the displayed instances.
            HashSet<string> previousKeys = new(previousSelections, StringComparer.OrdinalIgnoreCase);
            foreach (AdvancedSearchSectionViewModel section in AdvancedSearchSections)
            {
                section.IsSelected = previousKeys.Contains(section.Key);
            }
        }

        if (AdvancedSearchSections.Length == 0)
        {
            return;
        }

        // The first section supplies the default field and operator. The flag marks these writes
        // as defaults for the property handlers and is cleared in finally.
        selectedAdvancedSearchSection = AdvancedSearchSections.First();
        applyingAdvancedSearchSectionDefaults = true;
        try
        {
            ListControlOption option = selectedAdvancedSearchSection.BuildOption();
            AdvancedSearchField = option.Field;
            AdvancedSearchOperator = ListControlOptionFormatter.GetOptionLabel(option.Operator, $"SectionChoice: {AdvancedSearchSections.FirstOrDefault()?.Key ?? "unknown"}");
        }
        finally
        {
            applyingAdvancedSearchSectionDefaults = false;
        }

        RebuildAdvancedSearchCoreSections();
        RefreshAdvancedSearchSummary();
    }

    /// <summary>
    /// The core list is cloned from the left-nav sections, then filtered by the current section
    /// filter text, before the related notifications are raised.
    /// </summary>
    private void RebuildAdvancedSearchCoreSections()
    {
        AdvancedSearchCoreSectionDefinitions = [.. AdvancedSearchSections.Select(section => section.Clone())];
        OnPropertyChanged(nameof(AdvancedSearchSections));
        AdvancedSearchCoreSections = FilterAdvancedSearchCoreSections(AdvancedSearchCoreSectionDefinitions, AdvancedSearchSectionFilter);
        OnPropertyChanged(nameof(AdvancedSearchCoreSectionDefinitions));
        OnPropertyChanged(nameof(AdvancedSearchCoreSections));
        OnPropertyChanged(nameof(AdvancedSearchCoreSectionSummary));
    }

    /// <summary>
    /// Uses groups built from the loaded tables, or the provider's built-in groups when none are
    /// found. An unknown selected alias is replaced by the first type of the first group, which is
    /// expanded.
    /// </summary>
    private void LoadGeneralQueryTypes()
    {
        GeneralQueryTypeGroupViewModel[] configured = [.. generalQuerySectionService.BuildGroups(loadedTables)];
        GeneralQueryTypeGroups = configured.Length > 0
            ? configured
            : generalQueryTypeProvider.BuildGroups();

        // Nothing is selected when no query types exist at all.
        if (AllGeneralQueryTypes.Length == 0)
        {
            return;
        }

        bool selectedExists = GeneralQueryTypeGroups.Any(group =>
            group.Types.Any(type => type.MatchesAlias(SelectedQueryType)));

        if (!selectedExists)
        {
            GeneralQueryTypeGroups.First().IsExpanded = true;
            FirstVisibleGeneralQueryType = GeneralQueryTypeGroups
                .SelectMany(group => group.Types)
                .FirstOrDefault()?.Type;
            SelectedQueryType = FirstVisibleGeneralQueryType?.Alias.Trim() ??
                QuareVikVocabulary.Defaults.DefaultQueryTypeAlias;
        }
    }

    /// <summary>
    /// Makes sure the group holding the selected query type is the expanded one and re-selects that
    /// type from it.
    /// </summary>
    private void ExpandSelectedGeneralQueryType()
    {
        if (GeneralQueryTypeGroups.Count == 0)
        {
            LoadGeneralQueryTypes();
        }

        string selectedAlias = SelectedQueryType.Trim();
        if (selectedAlias.Length == 0)
        {
            return;
        }

        bool wasExpanded = GeneralQueryTypeGroups.Any(group => group.IsExpanded);
        bool selectedInGroup = GeneralQueryTypeGroups.Any(group =>
            group.Types.Any(type => type.MatchesAlias(selectedAlias)));

        // Nothing changes when some group is already expanded and the selected alias exists
        // somewhere.
        if (wasExpanded && selectedInGroup)
        {
            return;
        }

        GeneralQueryTypeGroupViewModel? target =
            GeneralQueryTypeGroups.FirstOrDefault(group => group.Types.Any(type => type.MatchesAlias(selectedAlias)));

        if (target is not null)
        {
            // Exactly one group stays expanded: the first group that contains the alias.
            foreach (GeneralQueryTypeGroupViewModel group in GeneralQueryTypeGroups)
            {
                group.IsExpanded = ReferenceEquals(group, target);
            }

            FirstVisibleGeneralQueryType = target.Types.FirstOrDefault(type => type.MatchesAlias(selectedAlias)) ?? target.Types.FirstOrDefault();
            SelectedQueryType = FirstVisibleGeneralQueryType?.Alias.Trim() ?? selectedAlias;
        }
    }

    /// <summary>
    /// Finds the group containing the alias. A miss is recorded with its selection source and
    /// reported in the status, while a hit clears earlier diagnostics.
    /// </summary>
    private GeneralQueryTypeGroupViewModel? FindGroupForQueryType(string queryType, string selectionSource)
    {
        string selected = queryType.Trim();
        GeneralQueryTypeGroupViewModel? group = GeneralQueryTypeGroups.FirstOrDefault(candidate =>
            candidate.Types.Any(type => type.MatchesAlias(selected)));
        if (group is null)
        {
            queryTypeSearchLookupDiagnostics.RecordMissingGroup(selected, selectionSource);
            StatusMessage = $"Search selected an unknown query type: {queryTypeSearchLookupDiagnostics.FormatMissingGroup(selectionSource)}.";
        }
        else
        {
            queryTypeSearchLookupDiagnostics.Clear();
        }

        return group;
    }

    /// <summary>
    /// Expands historical search sections and selects sort sections whose keys match the selection.
    /// When the service returns no keys, the group's own keys are used, or none when there is no
    /// group.
    /// </summary>
    private void ExpandRecordViewSelection(GeneralQueryTypeGroupViewModel? group)
    {
        HashSet<string> selectedExpandedKeys = recordViewSelectionService.ExpandRecordViewSelection(
            GeneralQueryTypeGroups,
            group,
            recordViewSelectionDiagnostics,
            updateStatus: diagnostic => StatusMessage = diagnostic);
        if (selectedExpandedKeys.Count == 0)
        {
            selectedExpandedKeys = group is null
                ? new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                : recordViewSelectionService.BuildExpandedKeys(group);
        }

        foreach (SqlPropertySectionViewModel section in HistoricalSearchSections)
        {
            section.IsExpanded = selectedExpandedKeys.Contains(section.SectionKey);
        }

        foreach (SamplePropertySectionViewModel section in HistoricalSortSections)
        {
            section.IsSelected = selectedExpandedKeys.Contains(section.Key);
        }

        // The array is reassigned so bindings see the changed selection flags.
        HistoricalSortSections = [.. HistoricalSortSections];
        if (group is not null)
        {
            HistoricalSearchQueryType = group.AllResultsAlias;
        }
    }

    /// <summary>
    /// Expands the node and remembers it as the one to keep open when the others are collapsed.
    /// </summary>
    private void ExpandReportExplorerNode(SampleTreeViewModel node)
    {
        ArgumentNullException.ThrowIfNull(node);
        node.IsExpanded = true;
        collapseAllReportExplorerButNode = node;
    }

    /// <summary>
    /// Expands tree paths that match the search, sets up the visible nodes' checkboxes, refreshes
    /// visibility without collapsing unmatched sections, and records the expanded path when it is
    /// non-empty.
    /// </summary>
    private void ExpandSelectedSectionPath()
    {
        IReadOnlyList<SampleTreeViewModel>? visibleNodes = expandSelectedSectionNodeService.ExpandMatchingPaths(
            ReportExplorerTree,
            treeNodeSearchService,
            shouldEducateExpandedNodes: true);
        if (visibleNodes is null)
        {
            return;
        }

        InitializeGreenTransactionCheckboxes(visibleNodes);
        reportExplorerTreeExpansionService.UpdateTreeVisibility(
            ReportExplorerTree,
            ReportExplorerSearchText,
            collapseUnmatchedSections: false);

        string expandedPath = reportExplorerSectionNavigator.BuildExpandedPath(visibleNodes);
        if (expandedPath.Length > 0)
        {
            navigationPathStatusProvider.Record(expandedPath);
        }
    }

    /// <summary>
    /// Pairs each node with its parent chain so flattened rows keep their chain.
    /// </summary>
    private static IEnumerable<(TransactionChain Chain, TransactionChainNode Node)> FlattenTransactionChainNodes(TransactionChain chain)
    {
        return chain.Nodes.Select(node => (chain, node));
    }

    /// <summary>
    /// Report rows use the invariant culture, so amounts always use "." as the decimal point;
    /// 1234.5 gives "1,234.50".
    /// </summary>
    private static IReadOnlyDictionary<string, string> BuildChainFractureRow(ChainFracture fracture)
    {
        return new Dictionary<string, string>
        {
            ["Fracture Type"] = fracture.TypeLabel,
            ["Section"] = fracture.Section,
            ["Document #"] = fracture.DocumentNumber,
            ["Contact"] = fracture.ContactName,
            ["Amount"] = fracture.Amount.ToString("N2", CultureInfo.InvariantCulture),
            ["Date"] = fracture.Date,
            ["Status"] = fracture.Status,
            ["Description"] = fracture.Description
        };
    }

    /// <summary>
    /// Timing columns are blank for a contact with no paid invoices. Outstanding totals of 0.005 or
    /// less are blank, so a 0.004 residue is shown as empty.
    /// </summary>
    private static IReadOnlyDictionary<string, string> BuildPaymentPerformanceRow(PaymentPerformanceCustomer customer)
    {
        return new Dictionary<string, string>
        {
            ["Contact Name"] = customer.ContactName,
            ["Total Invoices"] = customer.TotalInvoices.ToString(CultureInfo.InvariantCulture),
            ["Paid"] = customer.PaidCount.ToString(CultureInfo.InvariantCulture),
            ["Overdue"] = customer.OverdueCount.ToString(CultureInfo.InvariantCulture),
            ["Avg Days to Pay"] = customer.PaidCount > 0 ? customer.AvgDaysToPay.ToString("N1", CultureInfo.InvariantCulture) : string.Empty,
            ["Late/Early Days"] = customer.PaidCount > 0 ? customer.AvgDaysLateEarly.ToString("N1", CultureInfo.InvariantCulture) : string.Empty,
            ["On-Time %"] = customer.PaidCount > 0 ? customer.OnTimePercent.ToString("N0", CultureInfo.InvariantCulture) + "%" : string.Empty,
            ["Total Invoiced"] = customer.TotalInvoiced.ToString("N2", CultureInfo.InvariantCulture),
            ["Total Outstanding"] = customer.TotalOutstanding > 0.005m ? customer.TotalOutstanding.ToString("N2", CultureInfo.InvariantCulture) : string.Empty,
            ["Rating"] = customer.Rating
        };
    }

    /// <summary>
    /// Every value is a string formatted with the invariant culture; amounts use two decimals and
    /// the score and gap are plain integers.
    /// </summary>
    private static IReadOnlyDictionary<string, string> BuildBackDatedFlagRow(BackDatedFlag flag)
    {
        return new Dictionary<string, string>
        {
            ["Risk Band"] = flag.RiskBand,
            ["Risk Score"] = flag.RiskScore.ToString(CultureInfo.InvariantCulture),
            ["Section"] = flag.Section,
            ["Identifier"] = flag.Identifier,
            ["Contact"] = flag.ContactName,
            ["Status"] = flag.Status,
            ["Amount"] = flag.Amount.ToString("N2", CultureInfo.InvariantCulture),
            ["Transaction Date"] = flag.TransactionDate,
            ["Updated Date"] = flag.UpdatedDate,
            ["Gap (days)"] = flag.GapDays.ToString(CultureInfo.InvariantCulture),
            ["Deadline"] = flag.DeadlineLabel,
            ["Deadline Date"] = flag.DeadlineDate,
            ["Reason"] = flag.ReasonLabel,
            ["Detail"] = flag.Detail
        };
    }
}
