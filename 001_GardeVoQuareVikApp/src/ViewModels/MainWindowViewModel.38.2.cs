using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Security.Claims;
using System.Text.Json;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GardeVo.QuareVik.App.Infrastructure;
using GardeVo.QuareVik.App.Models.Admin;
using GardeVo.QuareVik.App.Services;
using GardeVo.QuareVik.Core;
using GardeVo.QuareVik.Core.Analysis;
using GardeVo.QuareVik.Core.Metadata;
using GardeVo.QuareVik.Core.Merge;
using GardeVo.QuareVik.Core.Profiling;
using GardeVo.QuareVik.Core.Reporting.Output;
using GardeVo.QuareVik.Core.Routing;
using GardeVo.QuareVik.Core.Schema;
using GardeVo.QuareVik.Core.Templates;
using GardeVo.QuareVik.Core.UserProfile;
using GardeVo.QuareVik.Export;
using GardeVo.QuareVik.Import;
using GardeVo.QuareVik.Import.Reconciliation;
using GardeVo.QuareVik.Reports;
using GardeVo.QuareVik.Storage;
using GardeVo.QuareVik.Storage.Remote;

namespace GardeVo.QuareVik.App.ViewModels;

public partial class MainWindowViewModel
{
    [RelayCommand]
    private async Task CopyNarrativeTimelineShareLinkAsync()
    {
        await Infrastructure.NarrativeTimelineShareLinkService.CopyToClipboardAsync(
            NarrativeTimelineShareUrlText);
    }

    [RelayCommand]
    private void ImportNarrativeTimelineShare()
    {
        // On failure nothing was applied, so the view data is not rebuilt and only the message is
        // shown.
        if (!Infrastructure.NarrativeTimelineShareImportService.TryApply(
            this,
            NarrativeTimelineShareInput,
            out string message))
        {
            StatusMessage = message;
            return;
        }

        // After a successful import the timeline view data is rebuilt, so the imported state
        // becomes visible before the status is reported.
        RebuildRiskAnalysisProfilingNarrativeTimelineViewData();
        StatusMessage = message;
        AppActivityLog.Info(message);
    }

    [RelayCommand]
    private async Task CopyNarrativeStoryPromptAsync()
    {
        string prompt =
            NarrativeForensicsStoryPromptText;

        if (string.IsNullOrWhiteSpace(prompt))
        {
            StatusMessage =
                "No forensic story prompt is available. Load a report with narrative-timeline proof blocks first.";
            AppActivityLog.Warning(StatusMessage);
            return;
        }

        if (OpenClipboard is null)
        {
            StatusMessage = "Clipboard is not available.";
            AppActivityLog.Error(StatusMessage);
            return;
        }

        // OpenClipboard can exist and still return no clipboard, so both cases are checked
        // separately.
        var clipboard = await OpenClipboard();
        if (clipboard is null)
        {
            StatusMessage = "Clipboard is not available.";
            AppActivityLog.Error(StatusMessage);
            return;
        }

        await clipboard.SetTextAsync(prompt);
        StatusMessage = "Forensic story prompt copied.";
        AppActivityLog.Info(StatusMessage);
    }

    [RelayCommand]
    private async Task GenerateNarrativeStoryAsync(CancellationToken cancellationToken)
    {
        // The operation handle must end in exactly one of completed, cancelled or failed, so each
        // catch marks it before logging.
        var handle =
            OperationCenter.Start(
                OperationCenterOperationType.AiNarrative,
                "Generate narrative story");

        try
        {
            StatusMessage =
                "Generating deterministic forensic story...";

            string story =
                await NarrativeAiService.GenerateStoryAsync(this);

            // The story is stored before the status changes, so a copy or export made afterwards
            // sees the new text.
            NarrativeAiStoryText = story;

            StatusMessage =
                "Forensic story generated.";

            // The 1 is the completed item count for this operation: one story.
            handle.MarkCompleted(
                StatusMessage,
                1);

            AppActivityLog.Info(StatusMessage);
        }
        catch (OperationCanceledException)
        {
            StatusMessage =
                "Forensic story generation cancelled.";

            handle.MarkCancelled(
                StatusMessage);

            AppActivityLog.Warning(StatusMessage);
        }
        catch (Exception ex)
        {
            StatusMessage =
                "Failed to generate forensic story: " + ex.Message;

            handle.MarkFailed(
                StatusMessage);

            AppActivityLog.Error(
                StatusMessage);
        }
    }

    [RelayCommand]
    private async Task CopyNarrativeStoryAsync()
    {
        if (string.IsNullOrWhiteSpace(NarrativeAiStoryText))
        {
            StatusMessage =
                "No narrative story available.";
            AppActivityLog.Warning(StatusMessage);
            return;
        }

        if (OpenClipboard is null)
        {
            StatusMessage = "Clipboard is not available.";
            AppActivityLog.Error(StatusMessage);
            return;
        }

        var clipboard = await OpenClipboard();
        if (clipboard is null)
        {
            StatusMessage = "Clipboard is not available.";
            AppActivityLog.Error(StatusMessage);
            return;
        }

        await clipboard.SetTextAsync(NarrativeAiStoryText);
        StatusMessage = "Narrative story copied.";
        AppActivityLog.Info(StatusMessage);
    }

    [RelayCommand]
    private async Task ExportNarrativeStoryTextAsync(CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(NarrativeAiStoryText))
        {
            StatusMessage =
                "No narrative story available.";
            AppActivityLog.Warning(StatusMessage);
            return;
        }

        // The output path is resolved before the cancellation check, so a cancel requested while
        // the picker is open still stops the write.
        string path =
            await BuildRequiredOutputPath(
                "ai-forensic-story.txt",
                "Export forensic story text");

        cancellationToken.ThrowIfCancellationRequested();

        File.WriteAllText(
            path,
            NarrativeAiStoryText);

        StatusMessage =
            "Exported narrative story text to " + path + ".";
        AppActivityLog.Info(StatusMessage);
    }

    [RelayCommand]
    private async Task ExportNarrativeStoryMarkdownAsync(
        CancellationToken cancellationToken)
    {
        // The markdown is the trimmed story followed by a blank line and the evidence ledger built
        // from the same story text.
        string markdown =
            NarrativeAiStoryText.Trim() +
            "\n\n" +
            GardeVo.QuareVik.App.Services.NarrativeForensicsEvidenceResolver.BuildEvidenceLedgerMarkdown(
                NarrativeAiStoryText,
                this);

        string path =
            await BuildRequiredOutputPath(
                "ai-forensic-story.md",
                "Export forensic story markdown");

        cancellationToken.ThrowIfCancellationRequested();

        File.WriteAllText(
            path,
            markdown);

        StatusMessage =
            "Exported narrative story markdown to " + path + ".";
        AppActivityLog.Info(StatusMessage);
    }

    [RelayCommand]
    private void SetTransactionTrailViewMode(string? mode)
    {
        // Any value other than "Tabular", ignoring case, including null, sets the mode to Compact,
        // so the property only ever holds one of these two values.
        TransactionTrailViewMode =
            string.Equals(
                mode,
                "Tabular",
                StringComparison.OrdinalIgnoreCase)
                ? "Tabular"
                : "Compact";

        StatusMessage =
            "Transaction Trail display mode changed to "
            + TransactionTrailViewMode
            + ".";
    }

    [RelayCommand]
    private void OpenGeneralLedgerEntry(
        GeneralLedgerEntryViewModel? row)
    {
        if (row is null)
            return;

        // Drill-down needs a record id; if it is blank or whitespace, the method stops before
        // routing.
        string recordId =
            !string.IsNullOrWhiteSpace(
                row.SourceRecordId)
                ? row.SourceRecordId.Trim()
                : string.Empty;

        if (string.IsNullOrWhiteSpace(recordId))
        {
            StatusMessage =
                "No source record id available for drill-down.";

            return;
        }

        string effectiveDatasetType =
            !string.IsNullOrWhiteSpace(row.SourceDatasetType)
                ? row.SourceDatasetType.Trim()
                : string.Empty;

        string effectiveTableName =
            !string.IsNullOrWhiteSpace(row.SourceTableName)
                ? row.SourceTableName.Trim()
                : string.Empty;

        // The dataset name falls back to the table name, so a typed route always has a name when a
        // table is known.
        string effectiveDatasetName =
            !string.IsNullOrWhiteSpace(row.SourceDatasetName)
                ? row.SourceDatasetName.Trim()
                : effectiveTableName;

        string route;

        // Typed routing takes priority whenever a dataset type exists. The flat-table route is
        // used only when there is no type but there is a table name, and with neither the method
        // stops.
        if (!string.IsNullOrWhiteSpace(effectiveDatasetType))
        {
            route =
                LedgerBalanceRankingDrilldownSupport
                    .BuildTypedDrillDownSearchText(
                        effectiveDatasetType,
                        effectiveDatasetName,
                        effectiveTableName,
                        "RecordId",
                        recordId);
        }
        else if (!string.IsNullOrWhiteSpace(effectiveTableName))
        {
            route =
                LedgerBalanceRankingDrilldownSupport
                    .BuildFlatTableDrillDownSearchText(
                        effectiveTableName,
                        "RecordId",
                        recordId);
        }
        else
        {
            StatusMessage =
                "No source dataset metadata available for drill-down.";

            return;
        }

        AccountingLedgerMappingPanelSearchText =
            route;

        StatusMessage =
            "Routed general-ledger drill-down to "
                + route
                + ".";
    }

    [RelayCommand]
    private void ToggleGeneralLedgerAccount(
        GeneralLedgerAccountViewModel? account)
    {
        if (account is null)
            return;

        account.IsExpanded =
            !account.IsExpanded;

        StatusMessage =
            (account.IsExpanded
                ? "Expanded "
                : "Collapsed ")
            + account.AccountLabel
            + ".";
    }

    [RelayCommand]
    private void ToggleAllGeneralLedgerAccounts()
    {
        // If any account is collapsed, all are expanded; only when every account is already
        // expanded are all collapsed. An empty list has none collapsed, so the status reports a
        // collapse that changed nothing.
        bool isAnyCollapsed =
            GeneralLedgerAccounts.Any(
                static account => !account.IsExpanded);

        foreach (GeneralLedgerAccountViewModel account in GeneralLedgerAccounts)
        {
            account.IsExpanded =
                isAnyCollapsed;
        }

        StatusMessage =
            isAnyCollapsed
                ? "Expanded all general-ledger transaction groups."
                : "Collapsed all general-ledger transaction groups.";
    }

    [RelayCommand]
    private void OpenGlExceptionRow(
        GlExceptionRowViewModel? row)
    {
        if (row is null)
            return;

        if (!GlExceptionDrillDownSupport.TryBuildDrillDownRequest(
                row,
                out string datasetType,
                out string tableName,
                out string fieldName,
                out string value,
                out string datasetName))
        {
            StatusMessage =
                "No source record to drill into.";

            return;
        }

        // Only the literal "FlatTable" type, compared ignoring case, uses the flat-table route;
        // every other type gets the typed route with the dataset name.
        if (string.Equals(datasetType, "FlatTable", StringComparison.OrdinalIgnoreCase))
        {
            AccountingLedgerMappingPanelSearchText =
                LedgerBalanceRankingDrilldownSupport
                    .BuildFlatTableDrillDownSearchText(
                        tableName,
                        fieldName,
                        value);
        }
        else
        {
            AccountingLedgerMappingPanelSearchText =
                LedgerBalanceRankingDrilldownSupport
                    .BuildTypedDrillDownSearchText(
                        datasetType,
                        datasetName,
                        tableName,
                        fieldName,
                        value);
        }

        StatusMessage =
            $"Drilled into {row.CheckName} ({row.RecordInfo}).";
    }

    [RelayCommand]
    private void SortGlExceptions(
        string? sortKey)
    {
        if (string.IsNullOrWhiteSpace(sortKey))
            return;

        // Clicking the current sort column again flips the direction, and a new column always
        // starts ascending. The comparison ignores case, so "Amount" and "amount" count as the
        // same column.
        if (string.Equals(
            GlExceptionsSortColumn,
            sortKey,
            StringComparison.OrdinalIgnoreCase))
        {
            GlExceptionsSortDescending =
                !GlExceptionsSortDescending;
        }
        else
        {
            GlExceptionsSortColumn =
                sortKey;

            GlExceptionsSortDescending =
                false;
        }

        // The view is rebuilt only after both the column and the direction are set, so it sorts
        // once with the final pair.
        RebuildGlExceptionsView();

        StatusMessage =
            "Sorted general ledger exceptions by "
            + GlExceptionsSortColumn
            + (GlExceptionsSortDescending
                ? " desc."
                : " asc.");
    }

    [RelayCommand]
    private void SaveGlobalSearch()
    {
        string label =
            SearchCenterSavedSearchLabelText.Trim();

        string query =
            (GardeVo.QuareVik.App.Services.QuareVikGlobalSearchService.LastQuery
                ?? string.Empty).Trim();

        // An empty label falls back to the query text, so a saved search always has a visible
        // name. The check that follows then fails only when the query itself is empty.
        if (string.IsNullOrWhiteSpace(label))
            label = query;

        if (string.IsNullOrWhiteSpace(query)
            || string.IsNullOrWhiteSpace(label))
        {
            StatusMessage =
                "Enter a search first to save it.";
            return;
        }

        SavedSearches.Add(
            new SavedSearchViewModel(
                label,
                query,
                DateTimeOffset.UtcNow,
                SearchInRuns: false,
                SearchInAudit: false));

        StatusMessage =
            $"Saved search '{label}'.";
    }

    [RelayCommand]
    private void SaveAdvancedSearch()
    {
        GardeVo.QuareVik.App.Services.AdvancedSearchResult search =
            GardeVo.QuareVik.App.Services.AdvancedSearchService.LastSearch;
        // Only a search that was valid when last run can be saved; a blank label falls back to the
        // query text.
        if (!search.IsValid)
        {
            StatusMessage =
                "Run a valid advanced search first to save it.";
            return;
        }

        string label =
            string.IsNullOrWhiteSpace(AdvancedSearchSavedSearchLabelText)
                ? search.Query
                : AdvancedSearchSavedSearchLabelText.Trim();

        SavedSearches.Add(
            new SavedSearchViewModel(
                label,
                search.Query,
                DateTimeOffset.UtcNow,
                SearchInRuns: false,
                SearchInAudit: false));

        // Validation warnings are read after the add, so they describe the list that now includes
        // the new entry.
        IReadOnlyList<string> warnings =
            SavedSearchesViewModel.LastValidationWarnings;

        if (warnings.Count == 0)
        {
            StatusMessage =
                $"Saved advanced search '{label}'.";
        }
        else
        {
            StatusMessage =
                $"Saved advanced search '{label}' "
                + $"with {warnings.Count} validation warning(s): {string.Join("; ", warnings)}";
        }
    }

    [RelayCommand]
    private void LoadSavedSearch(
        SavedSearchViewModel? saved)
    {
        if (saved is null
            || string.IsNullOrWhiteSpace(saved.QueryText))
        {
            return;
        }

        SearchCenterSearchText =
            saved.QueryText;

        // Index 1 selects searching in runs and 0 the default source. Whole-word and case flags
        // are restored before the search runs, so it uses the saved options.
        SelectedQuareVikGlobalSearchSourceIndex =
            saved.SearchInRuns
                ? 1
                : 0;

        IsQuareVikGlobalSearchWholeWord =
            saved.WholeWord;

        IsQuareVikGlobalSearchCaseSensitive =
            saved.CaseSensitive;

        // The search runs right away with the restored settings; nothing in this method sets a
        // status message.
        RunGlobalSearch();
    }

    [RelayCommand]
    private void DeleteSavedSearch(
        SavedSearchViewModel? saved)
    {
        if (saved is null)
            return;

        // The status message uses the label of the removed item, which is still held in the local
        // reference.
        SavedSearches.Remove(saved);

        StatusMessage =
            $"Deleted saved search '{saved.Label}'.";
    }

    [RelayCommand]
    private void StartRenameSavedSearch(
        SavedSearchViewModel? saved)
    {
        if (saved is null)
            return;

        saved.RenameDraft = saved.Label;
        saved.IsRenaming = true;
    }

    [RelayCommand]
    private void CommitRenameSavedSearch(
        SavedSearchViewModel? saved)
    {
        if (saved is null)
            return;

        // A null draft is treated as empty, and a blank name keeps rename mode open so the user
        // can correct it.
        string trimmed =
            (saved.RenameDraft ?? string.Empty)
                .Trim();

        if (string.IsNullOrWhiteSpace(trimmed))
        {
            StatusMessage =
                "Saved search name cannot be empty.";
            return;
        }

        saved.IsRenaming = false;
        saved.Label = trimmed;

        StatusMessage =
            $"Renamed saved search to '{trimmed}'.";
    }

    [RelayCommand]
    private void CancelRenameSavedSearch(
        SavedSearchViewModel? saved)
    {
        if (saved is null)
            return;

        // Cancelling clears the draft, so the next rename starts again from the current label.
        saved.IsRenaming = false;
        saved.RenameDraft = string.Empty;
    }

    [RelayCommand]
    private void MoveSavedSearchUp(
        SavedSearchViewModel? saved)
    {
        // IndexOf on a null or absent item returns -1, so the guard below also rejects both; an
        // index of 0 means the item is already first.
        int index =
            SavedSearches.IndexOf(saved!);

        if (index <= 0)
            return;

        SavedSearches.Move(
            index,
            index - 1);

        StatusMessage =
            $"Moved '{saved!.Label}' up.";
    }

    [RelayCommand]
    private void MoveSavedSearchDown(
        SavedSearchViewModel? saved)
    {
        int index =
            SavedSearches.IndexOf(saved!);

        // Rejects items not in the list and the last item, which cannot move further down; Move
        // would throw for an index past the end.
        if (index < 0 || index >= SavedSearches.Count - 1)
            return;

        SavedSearches.Move(
            index,
            index + 1);

        StatusMessage =
            $"Moved '{saved!.Label}' down.";
    }

    [RelayCommand]
    private async Task CopySavedSearchesJsonAsync()
    {
        if (OpenClipboard is null)
        {
            StatusMessage =
                "Clipboard is not available.";
            return;
        }

        var clipboard = await OpenClipboard();
        if (clipboard is null)
        {
            StatusMessage =
                "Clipboard is not available.";
            return;
        }

        // The JSON comes from the persisted saved-search store rather than from the SavedSearches
        // collection, while the count in the status message comes from the collection.
        string json =
            GardeVo.QuareVik.App.Services.SavedSearchesService.Load().ToManifestJson();

        await clipboard.SetTextAsync(json);

        StatusMessage =
            $"Copied {SavedSearches.Count} saved search(es) as JSON.";
    }

    [RelayCommand]
    private async Task CopySavedSearchJsonAsync(
        SavedSearchViewModel? row)
    {
        if (row is null)
            return;

        if (OpenClipboard is null)
        {
            StatusMessage =
                "Clipboard is not available.";
            return;
        }

        var clipboard = await OpenClipboard();
        if (clipboard is null)
        {
            StatusMessage =
                "Clipboard is not available.";
            return;
        }

        // A single row is wrapped in a one-item document so it uses the same manifest JSON shape
        // as the full export. The trailing 0 is passed as stated.
        var item =
            new GardeVo.QuareVik.App.Services.SavedSearchesDocument(
            [
                new GardeVo.QuareVik.App.Services.SavedSearchItem(
                    row.Label,
                    row.QueryText,
                    row.IsPinned,
                    0)
            ]);

        await clipboard.SetTextAsync(item.ToManifestJson());

        StatusMessage =
            $"Copied '{row.Label}' as JSON.";
    }

    [RelayCommand]
    private async Task ExportSavedSearchesAsync(CancellationToken cancellationToker)
    {
        await HandlePathUpdate(() => this.BuildRequiredOutputPath(
            "saved-searches.json", "Export saved searches"));

        GardeVo.QuareVik.App.Services.SavedSearchesDocument document =
            GardeVo.QuareVik.App.Services.SavedSearchesService.Load();

        // The file is written as saved-searches.json into the folder of the current output path
        // when that file exists, otherwise into the process working directory. The exported
        // content comes from the stored document, while the count in the status comes from the
        // in-memory list, so the two can differ.
        File.WriteAllText(
            Path.Combine(File.Exists(OutputPathText) ? Path.GetDirectoryName(OutputPathText)!
                    : Directory.GetCurrentDirectory(),
                "saved-searches.json"),
            document.ToManifestJson());

        StatusMessage =
            $"Exported {SavedSearches.Count} saved search(es).";
    }

    [RelayCommand]
    private Task ImportSavedSearchesAsync(CancellationToken cancellationToken) => HandlePathUpdate(async () =>
    {

           await HandlePathUpdate(() => this.BuildRequiredOutputPath(
                   "saved-searches.json", "Import saved searches"));

        string jsonPath =
            OutputPathText;

        // The import reads whatever path the picker left in OutputPathText; a path that does not
        // exist stops the import with a status message before anything is read.
        if (!File.Exists(jsonPath))
        {
            StatusMessage =
                $"Import file not found: {jsonPath}";
            return;
        }

        string json =
            await File.ReadAllTextAsync(
                jsonPath,
                cancellationToken);

        GardeVo.QuareVik.App.Services.SavedSearchesDocument document =
            GardeVo.QuareVik.App.Services.SavedSearchJsonService.ParseOrDefault(json);

        // A document with no Searches list is treated as empty, and the import then reports 0.
        IEnumerable<GardeVo.QuareVik.App.Services.SavedSearchItem> items =
            document.Searches ?? [];

        int imported = 0;

        foreach (GardeVo.QuareVik.App.Services.SavedSearchItem incoming in items)
        {
            // Entries with a blank query are skipped without counting, so the imported total
            // reports only searches that were added.
            if (string.IsNullOrWhiteSpace(incoming.Query))
                continue;

            // A query counts as a duplicate if it matches an existing saved query, ignoring case.
            // Incoming items that duplicate each other are also caught, because each accepted item
            // is added before the next one is checked.
            bool duplicate =
                SavedSearches.Any(existing =>
                    string.Equals(
                        existing.QueryText,
                        incoming.Query,
                        StringComparison.OrdinalIgnoreCase));

            if (duplicate)
                continue;

            // Imported entries get the current UTC time and both search-in flags set to false; any
            // timestamp or pin state in the file is not carried over.
            SavedSearches.Add(
                new SavedSearchViewModel(
                    incoming.Label,
                    incoming.Query,
                    DateTimeOffset.UtcNow,
                    false,
                    false));
            imported++;
        }

        StatusMessage =
            $"Imported {imported} saved search(es) from {Path.GetFileName(jsonPath)}.";
    });

    [RelayCommand]
    private void ClearGlobalSearch()
    {
        SearchCenterSearchText =
            string.Empty;

        // A fresh collection replaces the results rather than clearing the old one, so bindings
        // are notified through the property change.
        SearchCenterResultsView =
            new ObservableCollection<GlobalSearchSearchCenterResultRowViewModel>();

        StatusMessage =
            "Cleared global search results.";
    }

    [RelayCommand]
    private async Task ExportProtectedAsync(
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(ProtectedExportMarkdownText))
        {
            StatusMessage =
                "No protected report available.";
            AppActivityLog.Warning(StatusMessage);
            return;
        }

        string path =
            await BuildRequiredOutputPath(
                "binary-lattice-protected-report.md",
                "Export protected report");

        cancellationToken.ThrowIfCancellationRequested();

        File.WriteAllText(
            path,
            ProtectedExportMarkdownText);

        StatusMessage =
            "Exported protected report to "
            + path
            + ".";

        AppActivityLog.Info(StatusMessage);
    }

    [RelayCommand]
    private async Task ExportReportJsonAsync(
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(AiActiveResultText))
        {
            StatusMessage =
                "No active report is available to export.";
            AppActivityLog.Warning(StatusMessage);
            return;
        }

        string path =
            await BuildRequiredOutputPath(
                "binary-lattice-report.json",
                "Export report JSON");

        cancellationToken.ThrowIfCancellationRequested();

        File.WriteAllText(
            path,
            AiActiveResultText);

        StatusMessage =
            "Exported active report to "
            + path
            + ".";

        AppActivityLog.Info(StatusMessage);
    }

    [RelayCommand]
    private async Task ExportStandaloneHtmlAsync(
        CancellationToken cancellationToken)
    {
        await ExportHtmlReportAsync(
            AppExporter.ExportStandaloneHtml,
            AppOperationCenter.OperationKind.HtmlExport,
            "Export HTML report",
            ".html",
            cancellationToken);
    }

    [RelayCommand]
    private async Task ExportProtectedStandaloneHtmlAsync(
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(
                ProtectedExportMarkdownText))
        {
            StatusMessage =
                "No protected report is available to export.";

            AppActivityLog.Warning(
                StatusMessage);

            return;
        }

        string path =
            await BuildRequiredOutputPath(
                "protected-binary-lattice-report.html");

        cancellationToken.ThrowIfCancellationRequested();

        // The protected report is followed by a horizontal rule and an access-control audit trail
        // section. The content is markdown text written to the .html path unchanged.
        string html =
            ProtectedExportMarkdownText +
            "\n\n---\n\n" +
            "# Access Control Audit Trail\n\n" +
            AccessControlAuditTrailText;

        File.WriteAllText(
            path,
            html);

        StatusMessage =
            "Exported protected HTML report to "
            + path
            + ".";

        AppActivityLog.Info(
            StatusMessage);
    }

    [RelayCommand]
    private async Task OpenProtectedPackageAsync(
        CancellationToken cancellationToken)
    {
        if (ProtectedExportPackage is null)
        {
            StatusMessage =
                "No protected export package available.";

            return;
        }

        string path =
            OutputPathText;

        if (!File.Exists(path))
        {
            StatusMessage =
                "Protected package file does not exist yet.";

            AppActivityLog.Warning(
                StatusMessage);

            return;
        }

        IReadOnlyList<ExportSecurityPackageImportIssue> issues =
            await ExportSecurityPackageJsonStore.ValidateAsync(
                path,
                cancellationToken);

        // An empty issue list means the package validated. Any issues are reported only as a
        // count, not listed.
        if (issues.Count <= 0)
        {
            StatusMessage =
                "Protected export package validated: "
                + path
                + ".";

            AppActivityLog.Info(
                StatusMessage);

            return;
        }

        StatusMessage =
            "Protected export package has "
            + issues.Count
            + " validation issue(s).";

        AppActivityLog.Warning(
            StatusMessage);
    }

    [RelayCommand]
    private async Task ExportSelectedTableCsvAsync(
        CancellationToken cancellationToken)
    {
        if (SelectedTable is null)
        {
            StatusMessage = "Select a table first.";
            return;
        }

        // The display name is sanitized before it is used as a file name; files go to the Tables
        // export subfolder.
        string name =
            Sanitize(SelectedTable.DisplayName);

        string path =
            Path.Combine(
                EnsureExportSubfolder("Tables"),
                name + ".csv");

        string csv =
            AppTableExportHelper.GetCsv(
                SelectedTable.TableName);

        await File.WriteAllTextAsync(
            path,
            csv,
            cancellationToken);

        StatusMessage =
            "Exported table to " + path + ".";

        AppActivityLog.Info(StatusMessage);
    }

    [RelayCommand]
    private async Task ExportAttachmentReportCsvAsync(
        CancellationToken cancellationToken)
    {
        if (SelectedTable is null)
        {
            StatusMessage = "Select Attachment Report first.";
            return;
        }

        string path =
            await BuildRequiredOutputPath(
                "attachment-physical-report.csv",
                "Export attachment report CSV");

        string csv =
            AppTableExportHelper.GetCsv(
                SelectedTable.TableName);

        await File.WriteAllTextAsync(
            path,
            csv,
            cancellationToken);

        StatusMessage =
            "Exported attachment report CSV to " + path + ".";

        AppActivityLog.Info(StatusMessage);
    }

    [RelayCommand]
    private async Task ExportCurrentReportPdfAsync(
        CancellationToken cancellationToken)
    {
        Reports.ReportTableSnapshot snapshot =
            PlUtilizationService
                .BuildVisibleTableSnapshot(
                    this,
                    VisibleTableSource);

        string path =
            await BuildRequiredOutputPath(
                "current-report.pdf",
                "Export current report PDF");

        Reports.ReportPdfExport.Write(
            path,
            snapshot);

        StatusMessage =
            "Exported current report PDF to " + path + ".";

        AppActivityLog.Info(StatusMessage);

        await Task.CompletedTask;
    }

    [RelayCommand]
    private async Task ExportCurrentReportXlsxAsync(
        CancellationToken cancellationToken)
    {
        Reports.ReportTableSnapshot snapshot =
            PlUtilizationService
                .BuildVisibleTableSnapshot(
                    this,
                    VisibleTableSource);

        string path =
            await BuildRequiredOutputPath(
                "current-report.xlsx",
                "Export current report XLSX");

        Reports.ReportXlsxExport.Write(
            path,
            snapshot);

        StatusMessage =
            "Exported current report XLSX to " + path + ".";

        AppActivityLog.Info(StatusMessage);

        await Task.CompletedTask;
    }

    [RelayCommand]
    private void OpenReportDrillDown(object? row)
    {
        if (row is null)
            return;

        // The rows are built before the popup opens, so the status count matches what is shown.
        ReportDrillDownPopupRows =
            new(
                ReportDrillDownService.BuildRows(this, row));

        IsReportDrillDownPopupOpen =
            true;

        StatusMessage =
            "Opened report drill-down popup with " +
            ReportDrillDownPopupRows.Count +
            " record(s) for "
            + SelectedDrillDownEntityType
            + " "
            + SelectedDrillDownEntityKey
            + ".";
    }

    [RelayCommand]
    private void CloseReportDrillDownPopup()
    {
        IsReportDrillDownPopupOpen =
            false;

        StatusMessage =
            "Closed report drill-down popup.";
    }

    [RelayCommand]
    private void OpenReportDrillDownRecord(
        ReportDrillDownRowViewModel? row)
    {
        if (row is null)
            return;

        // Rows whose open kind is "File" are opened with the system shell. Every other kind is
        // treated as search text and routed to the ledger mapping panel.
        if (string.Equals(
            row.OpenKind,
            "File",
            StringComparison.OrdinalIgnoreCase))
        {
            if (!File.Exists(
                    row.OpenTarget))
            {
                StatusMessage =
                    "Drill-down file not found: "
                    + row.OpenTarget;
                AppActivityLog.Warning(StatusMessage);
                return;
            }

            // UseShellExecute lets the operating system choose the handler for the file type. The
            // existence check above keeps missing files from reaching Process.Start.
            Process.Start(
                new ProcessStartInfo
                {
                    FileName =
                        row.OpenTarget,
                    UseShellExecute =
                        true
                });

            StatusMessage =
                "Opened drill-down file: "
                + row.OpenTarget;

            AppActivityLog.Info(
                StatusMessage);
            return;
        }

        AccountingLedgerMappingPanelSearchText =
            row.OpenTarget;

        // The popup is closed only for a search route. Opening a file leaves it open so other
        // records can still be opened.
        IsReportDrillDownPopupOpen =
            false;

        StatusMessage =
            "Routed drill-down search to: "
            + row.OpenTarget;
    }

    [RelayCommand]
    private async Task ExportReportDrillDownXlsxAsync(
        CancellationToken cancellationToken)
    {
        if (ReportDrillDownPopupRows.Count <= 0)
        {
            StatusMessage =
                "No drill-down records to export.";
            return;
        }

        // The drill-down export goes to a temporary path built from the sanitized entity type and
        // key, not through the output path picker.
        string path =
            BuildTemporaryExportPath(
                $"AR-Drilldown-{Sanitize(SelectedDrillDownEntityType)}-{Sanitize(SelectedDrillDownEntityKey)}.xlsx");

        ReportDrillDownXlsxExport.Write(
            path,
            "AR " +
                SelectedDrillDownEntityType +
                " - " +
                SelectedDrillDownEntityKey,
            ReportDrillDownPopupRows.ToList());

        StatusMessage =
            "Exported drill-down XLSX to " +
            path +
            ".";

        AppActivityLog.Info(
            StatusMessage);

        await Task.CompletedTask;
    }

    [RelayCommand]
    private async Task ExportProfitAndLossXlsxAsync(
        CancellationToken cancellationToken)
    {
        // The report is recalculated first, so the export always reflects current data rather than
        // rows computed earlier.
        await CalculateFinancialReportAsync(
            cancellationToken);

        if (ProfitAndLossReportRows.Count <= 0)
        {
            StatusMessage =
                "No Profit and Loss rows to export.";
            return;
        }

        string path =
            await BuildRequiredOutputPath(
                "generated-financial-profit-and-loss.xlsx",
                "Export Profit and Loss XLSX");

        var columns =
            new[]
            {
                "Item",
                "Label",
                "Value"
            };
        // This is a rows-by-3 matrix in the order Item, Label, Value, matching the column headers;
        // for example, 12 report rows give a 12 x 3 array.
        string[,] data =
            new string[
                ProfitAndLossReportRows.Count,
                columns.Length
            ];

        for (int row = 0;
             row < ProfitAndLossReportRows.Count;
             row++)
        {
            data[row, 0] =
                ProfitAndLossReportRows[row].Item;
            data[row, 1] =
                ProfitAndLossReportRows[row].Label;
            data[row, 2] =
                ProfitAndLossReportRows[row].Value;
        }

        ReportXlsxExportEngine.ExportMatrix(
            path,
            "Profit and Loss",
            columns,
            data,
            XlsxStyle.Report);

        StatusMessage =
            "Exported Profit and Loss XLSX to " +
            path +
            ".";

        AppActivityLog.Info(
            StatusMessage);
    }

    [RelayCommand]
    private async Task ExportAttachmentReportZipAsync(
        CancellationToken cancellationToken)
    {
        await ExportAttachmentZipReportAsync(
            cancellationToken);
    }

    [RelayCommand]
    private async Task ExportAttachmentStructureZipAsync(
        CancellationToken cancellationToken)
    {
        await ExportAttachmentStructureAsync(
            cancellationToken);
    }

    [RelayCommand]
    private async Task ExportDocumentAttachmentsZipAsync(
        CancellationToken cancellationToken)
    {
        await ExportDocumentAttachmentsAsync(
            cancellationToken);
    }

    [RelayCommand]
    private void ToggleDocumentAttachmentPreviewFolder(
        DocumentAttachmentExportPreviewRowViewModel? row)
    {
        // Only folder-group rows can be expanded or collapsed; file rows are ignored.
        if (row is null || !row.IsFolderGroup)
            return;

        row.IsExpanded = !row.IsExpanded;

        StatusMessage =
            row.Label + " ("
            + (row.IsExpanded ? "expanded" : "collapsed")
            + ").";
    }

    [RelayCommand]
    private async Task CopyAttachmentEvidenceSummaryAsync()
    {
        if (OpenClipboard is null)
        {
            StatusMessage = "Clipboard is not available.";
            return;
        }

        // A blank selection or the "(all)" entry means no flag filter is active, and the summary
        // shows a dash in that case.
        string flag =
            string.IsNullOrWhiteSpace(SelectedAttachmentSafetyFlagItem)
                || string.Equals(SelectedAttachmentSafetyFlagItem, "(all)", StringComparison.OrdinalIgnoreCase)
                    ? "—"
                    : SelectedAttachmentSafetyFlagItem!;

        string summary =
            "QuareVik-Report forensic attachment evidence"
            + Environment.NewLine
            + "Active Flag: " + flag
            + Environment.NewLine
            + "Records / Files: " + FlagFilteredAttachmentTotalFiles.ToString("N0")
            + Environment.NewLine
            + "Attachment Bytes: " + FlagFilteredAttachmentTotalKBDisplay + " KB"
            + Environment.NewLine
            + "Archive Bytes: " + AnalyzeAttachmentArchiveTotalKBDisplay + " KB"
            + Environment.NewLine
            + "Actual Window Entries: " + AnalyzeAttachmentTotalEntries
            + Environment.NewLine
            + "Flagged Compressed Items: " + AnalyzeAttachmentSuspiciousFiles
            + Environment.NewLine
            + "Spectrum: " + AnalyzeAttachmentAnswerSpectrum;

        var clipboard = await OpenClipboard();
        if (clipboard is null)
        {
            StatusMessage = "Clipboard is not available.";
            return;
        }

        await clipboard.SetTextAsync(summary);
        StatusMessage = "Copied forensic attachment evidence summary.";
    }

    [RelayCommand]
    private async Task CopyAttachmentEvidencePathsAsync()
    {
        // Rows with a blank file path are dropped, so the count reflects only paths that are
        // actually copied.
        var selected =
            GetSelectedGridRows()
                .Select(r => r.FlatFilePath)
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .ToList();

        // Copying needs both selected rows with a path and a clipboard opener; either one missing
        // gives the same guidance message.
        if (selected.Count == 0 || OpenClipboard is null)
        {
            StatusMessage = "Select file rows and enable Grid Edit to copy selected paths.";
            return;
        }

        var clipboard = await OpenClipboard();
        if (clipboard is null)
        {
            StatusMessage = "Clipboard is not available.";
            return;
        }

        await clipboard.SetTextAsync(string.Join(Environment.NewLine, selected));
        StatusMessage = $"Copied {selected.Count} evidence path(s).";
    }

    [RelayCommand]
    private async Task ExportTransactionTrailCsvAsync(
        CancellationToken cancellationToken)
    {
        await ExportTransactionTrailCsvInternalAsync(
            openFileAfterExport: false,
            cancellationToken: cancellationToken);
    }
}
