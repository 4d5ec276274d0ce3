/*
 * Handles the main window's commands for copying and exporting the narrative story, switching the
 * transaction-trail view, moving around the general ledger and GL exceptions, managing saved
 * searches, and exporting the report as a protected package, JSON or standalone HTML. The
 * [RelayCommand] methods become bindable commands, and their outcomes are reported only through
 * StatusMessage. Desktop services such as CopyTextAsync and the pickers are optional delegates,
 * and each command checks for null before using one. Any change to the SavedSearches list or to a
 * saved name is followed by SaveSavedSearches, so the stored copy stays in step. The report
 * exports check a package permission, then the loaded data, then the picker, and write nothing
 * until a destination is chosen.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GardeVo.QuareVik.App.Services;
using GardeVo.QuareVik.Core;
using GardeVo.QuareVik.Export;
using GardeVo.QuareVik.Import;
using GardeVo.QuareVik.Reports;
using GardeVo.QuareVik.Storage;
using Avalonia.Media;
using AvaloniaColor = Avalonia.Media.Color;
using AvaloniaSolidColorBrush = Avalonia.Media.SolidColorBrush;
using Duende.IdentityModel.OidcClient;
using Duende.IdentityModel.OidcClient.Browser;

namespace GardeVo.QuareVik.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Checks run in a fixed order: package permission, then clipboard delegate, then story text.
    /// The first failure sets a status message and nothing is copied. The emptiness check reads
    /// NarrativeStoryText, but the text sent to the clipboard is NarrativeStoryDisplayText.
    /// </summary>
    [RelayCommand]
    private async Task CopyNarrativeStoryAsync()
    {
        if (!EnsureProtectedPermission(_protectedPackagePermissions.AllowNarrativeTimelineExports, "Narrative Timeline AI story copy"))
        {
            return;
        }

        if (CopyTextAsync is null)
        {
            StatusMessage = "Narrative AI story copy is unavailable until the desktop clipboard is attached.";
            return;
        }

        if (string.IsNullOrWhiteSpace(NarrativeStoryText))
        {
            StatusMessage = "Generate a Narrative Timeline AI story before copying it.";
            return;
        }

        // ConfigureAwait(true) resumes on the captured context, so StatusMessage is set back on
        // the UI thread after the clipboard call.
        await CopyTextAsync(NarrativeStoryDisplayText).ConfigureAwait(true);
        StatusMessage = "Copied Narrative Timeline AI story.";
    }

    /// <summary>
    /// Text and Markdown exports share ExportNarrativeStoryDocumentAsync and pass a format label,
    /// file extension, MIME type and builder delegate. Only the builder and those labels differ
    /// between them.
    /// </summary>
    [RelayCommand]
    private async Task ExportNarrativeStoryTextAsync(CancellationToken cancellationToken)
    {
        await ExportNarrativeStoryDocumentAsync(
            "Text",
            "txt",
            "text/plain",
            BuildNarrativeStoryTextDocument,
            cancellationToken).ConfigureAwait(true);
    }

    [RelayCommand]
    private async Task ExportNarrativeStoryMarkdownAsync(CancellationToken cancellationToken)
    {
        await ExportNarrativeStoryDocumentAsync(
            "Markdown",
            "md",
            "text/markdown",
            BuildNarrativeStoryMarkdownDocument,
            cancellationToken).ConfigureAwait(true);
    }

    /// <summary>
    /// Any value other than exactly "accounting" (ordinal, so "Accounting" or null included)
    /// selects the business view. Passing the mode that is already selected returns early and keeps
    /// the current type selections.
    /// </summary>
    [RelayCommand]
    private void SetTransactionTrailViewMode(string? viewMode)
    {
        if (string.Equals(SelectedTransactionTrailViewMode, viewMode, StringComparison.Ordinal))
        {
            return;
        }

        SelectedTransactionTrailViewMode = string.Equals(viewMode, "accounting", StringComparison.Ordinal)
            ? "accounting"
            : "business";
        TransactionTrailViewModeSummary = SelectedTransactionTrailViewMode == "accounting"
            ? "Full ledger and journal detail"
            : "Commercial lifecycle view";

        // Every type selection is cleared on a real mode change, so the rebuilt options start with
        // nothing ticked. The options are refreshed before the trail itself.
        foreach (var item in TransactionTrailTypes)
        {
            item.IsSelected = false;
        }

        RefreshTransactionTrailOptions();
        RefreshTransactionTrail();
    }

    /// <summary>
    /// Hands the entry's source section and row index to OpenRecord. The label only appears in the
    /// status messages it writes.
    /// </summary>
    [RelayCommand]
    private void OpenGeneralLedgerEntry(GeneralLedgerEntryViewModel entry)
    {
        OpenRecord(entry.SourceSection, entry.RowIndex, "General ledger entry");
    }

    [RelayCommand]
    private void ToggleGeneralLedgerAccount(GeneralLedgerAccountViewModel account)
    {
        account.IsExpanded = !account.IsExpanded;
        RefreshGeneralLedgerExpandAllLabel();
    }

    /// <summary>
    /// Counts as "expand all" while any account is collapsed, so a mixed list expands fully and
    /// only an all-expanded list collapses. An empty list gives false and the loop does nothing,
    /// but the label is still refreshed.
    /// </summary>
    [RelayCommand]
    private void ToggleAllGeneralLedgerAccounts()
    {
        var shouldExpand = GeneralLedgerAccounts.Count > 0 && GeneralLedgerAccounts.Any(account => !account.IsExpanded);
        foreach (var account in GeneralLedgerAccounts)
        {
            account.IsExpanded = shouldExpand;
        }

        RefreshGeneralLedgerExpandAllLabel();
    }

    [RelayCommand]
    private void OpenGlExceptionRow(GlExceptionRowViewModel row)
    {
        OpenRecord(row.SourceSection, row.RowIndex, "GL exception row");
    }

    /// <summary>
    /// Choosing the current field again flips the direction, and a new field always starts
    /// ascending. For example, Amount, then Amount, then Date gives asc, desc, asc. A null field is
    /// stored as it is.
    /// </summary>
    [RelayCommand]
    private void SortGlExceptions(string? field)
    {
        if (string.Equals(GlExceptionSortField, field, StringComparison.Ordinal))
        {
            IsGlExceptionSortDescending = !IsGlExceptionSortDescending;
        }
        else
        {
            GlExceptionSortField = field;
            IsGlExceptionSortDescending = false;
        }

        GlExceptionSortSummary = $"Sorted by {GlExceptionSortLabel(field)} {(IsGlExceptionSortDescending ? "desc" : "asc")}";
        RefreshGlExceptions();
    }

    /// <summary>
    /// Navigates to one source row. It checks that the row index is inside the table held in
    /// CurrentReportData, then finds the matching entry in Sections by exact name. Either failure
    /// stops the method with a status message and changes nothing. After that it selects the
    /// section, clears view state, moves to the row's page and selects the row.
    /// </summary>
    private void OpenRecord(string sectionName, int rowIndex, string sourceLabel, GlobalSearchResultViewModel? selectGlobalSearchResult = null)
    {
        if (!CurrentReportData.Tables.TryGetValue(sectionName, out var table) || rowIndex < 0 || rowIndex >= table.Rows.Count)
        {
            StatusMessage = $"{sourceLabel} is no longer available.";
            return;
        }

        var targetSection = Sections.FirstOrDefault(item => item.Name == sectionName);
        if (targetSection is null)
        {
            StatusMessage = $"{sourceLabel} section {sectionName} is not available.";
            return;
        }

        // When the call comes from a global search result, only that result is marked selected,
        // matched by reference and not by value.
        if (selectGlobalSearchResult is not null)
        {
            foreach (var item in GlobalSearchResults)
            {
                item.IsSelected = ReferenceEquals(item, selectGlobalSearchResult);
            }
        }

        // _selectedSection is assigned directly, and the section flags are set by reference so
        // exactly one section shows as selected.
        _selectedSection = targetSection;
        foreach (var item in Sections)
        {
            item.IsSelected = ReferenceEquals(item, targetSection);
        }

        // Filters and sort are reset before the page is computed. Otherwise the target row could
        // be hidden or sit on a different page than rowIndex / PageSize predicts.
        TableFilterText = string.Empty;
        SelectedColumnFilter = string.Empty;
        ColumnFilterText = string.Empty;
        SortHeader = string.Empty;
        IsSortDescending = false;
        SortSummary = "Unsorted";
        ResetTableSectionFilters();
        // The page is computed from the unfiltered, unsorted source order. For example, row 45
        // lands on page 2, which holds rows 40 to 59. This only works because every filter and
        // sort is cleared above.
        _currentPageIndex = rowIndex / PageSize;
        RefreshSelectedTable(true, false);

        // The row is matched by SourceIndex rather than its position on the page. If it is not
        // found, nothing is selected, yet the status still reports that the record was opened.
        var row = PreviewRows.FirstOrDefault(candidate => candidate.SourceIndex == rowIndex);
        if (row is not null)
        {
            SelectPreviewRow(row);
        }

        StatusMessage = $"Opened {sourceLabel.ToLowerInvariant()} in {sectionName}.";
    }

    /// <summary>
    /// The query is trimmed before the two-character check, so "  a " is rejected. A blank name
    /// falls back to the query text. A plain search is stored with match mode "all" and null
    /// sections and conditions, which distinguishes it from an advanced one.
    /// </summary>
    [RelayCommand]
    private void SaveGlobalSearch()
    {
        var query = GlobalSearchText.Trim();
        if (query.Length < 2)
        {
            StatusMessage = "Enter at least two characters before saving a search.";
            return;
        }

        var name = string.IsNullOrWhiteSpace(SaveSearchName) ? query : SaveSearchName.Trim();
        // Guid format "N" gives 32 hex digits without hyphens, used as the saved search's id.
        SavedSearches.Add(new SavedSearchViewModel(Guid.NewGuid().ToString("N"), name, query, "all", null, null));
        SaveSearchName = string.Empty;
        SaveSavedSearches();
        StatusMessage = $"Saved search \"{name}\".";
    }

    [RelayCommand]
    private void SaveAdvancedSearch()
    {
        // A condition is kept if it has a non-blank value or uses an operator that needs no value.
        // For example, "Is blank" with an empty value is kept, while "Contains" with "  " is
        // dropped.
        var conditions = AdvancedSearchConditions
            .Select(condition => condition.ToCondition())
            .Where(condition => condition.Operator is "Is blank" or "Is not blank" || !string.IsNullOrWhiteSpace(condition.Value))
            .ToList();
        var sections = AdvancedSearchSections
            .Where(section => section.IsSelected)
            .Select(section => section.Name)
            .ToList();

        if (conditions.Count == 0 && sections.Count == 0)
        {
            StatusMessage = "Add at least one advanced condition or section before saving.";
            return;
        }

        // The default name numbers from the list length, so with three saved searches it becomes
        // "Advanced search 4". Unlike import, this path does not make names unique.
        var name = string.IsNullOrWhiteSpace(AdvancedSearchSaveName)
            ? $"Advanced search {SavedSearches.Count + 1:N0}"
            : AdvancedSearchSaveName.Trim();

        SavedSearches.Add(new SavedSearchViewModel(
            Guid.NewGuid().ToString("N"),
            name,
            string.Empty,
            NormalizeMatchMode(AdvancedSearchMatchMode),
            sections,
            conditions));
        AdvancedSearchSaveName = string.Empty;
        SaveSavedSearches();
        StatusMessage = $"Saved advanced search \"{name}\".";
    }

    /// <summary>
    /// An advanced search restores the match mode, section ticks and conditions into the editor,
    /// then runs immediately. A plain search only sets GlobalSearchText. Stored field names are
    /// turned back into display names for the editor.
    /// </summary>
    [RelayCommand]
    private void LoadSavedSearch(SavedSearchViewModel? savedSearch)
    {
        if (savedSearch is null)
        {
            return;
        }

        if (savedSearch.IsAdvanced)
        {
            AdvancedSearchMatchMode = MatchModeDisplayName(savedSearch.MatchMode);
            foreach (var section in AdvancedSearchSections)
            {
                section.IsSelected = savedSearch.SelectedSections.Contains(section.Name, StringComparer.Ordinal);
            }

            AdvancedSearchConditions.Clear();
            foreach (var condition in savedSearch.Conditions)
            {
                AdvancedSearchConditions.Add(new AdvancedSearchConditionViewModel
                {
                    Field = AdvancedFieldDisplayName(condition.Field),
                    OperatorName = condition.Operator,
                    Value = condition.Value
                });
            }

            // A search saved with sections but no conditions still leaves one empty condition row,
            // so the editor always has a row to edit.
            if (AdvancedSearchConditions.Count == 0)
            {
                AdvancedSearchConditions.Add(new AdvancedSearchConditionViewModel());
            }

            RunAdvancedSearch();
        }
        else
        {
            GlobalSearchText = savedSearch.Query;
        }

        StatusMessage = $"Loaded saved search \"{savedSearch.Name}\".";
    }

    [RelayCommand]
    private void DeleteSavedSearch(SavedSearchViewModel? savedSearch)
    {
        if (savedSearch is null)
        {
            return;
        }

        // The removal result is not checked, so the list is saved and "Deleted" is reported even
        // if the item was not present.
        SavedSearches.Remove(savedSearch);
        SaveSavedSearches();
        StatusMessage = $"Deleted saved search \"{savedSearch.Name}\".";
    }

    [RelayCommand]
    private void StartRenameSavedSearch(SavedSearchViewModel? savedSearch)
    {
        if (savedSearch is null)
        {
            return;
        }

        // Only one search can be renaming at a time. Every draft is reset to its current name,
        // which discards any unfinished draft on another entry.
        foreach (var search in SavedSearches)
        {
            search.IsRenaming = ReferenceEquals(search, savedSearch);
            search.RenameDraft = search.Name;
        }

        StatusMessage = $"Renaming saved search \"{savedSearch.Name}\".";
    }

    [RelayCommand]
    private void CommitRenameSavedSearch(SavedSearchViewModel? savedSearch)
    {
        if (savedSearch is null)
        {
            return;
        }

        // A blank draft keeps rename mode open. The ordinal comparison means a case-only change
        // such as "q1" to "Q1" counts as a rename and is saved. Names are not checked against each
        // other here.
        var proposedName = savedSearch.RenameDraft.Trim();
        if (string.IsNullOrWhiteSpace(proposedName))
        {
            StatusMessage = "Enter a saved-search name before saving.";
            return;
        }

        if (string.Equals(savedSearch.Name, proposedName, StringComparison.Ordinal))
        {
            savedSearch.IsRenaming = false;
            savedSearch.RenameDraft = savedSearch.Name;
            StatusMessage = $"Kept saved search \"{savedSearch.Name}\".";
            return;
        }

        var previous = savedSearch.Name;
        savedSearch.Name = proposedName;
        savedSearch.RenameDraft = proposedName;
        savedSearch.IsRenaming = false;
        SaveSavedSearches();
        StatusMessage = $"Renamed saved search \"{previous}\" to \"{proposedName}\".";
    }

    [RelayCommand]
    private void CancelRenameSavedSearch(SavedSearchViewModel? savedSearch)
    {
        if (savedSearch is null)
        {
            return;
        }

        // The draft is reset before leaving rename mode, so the next StartRename shows the stored
        // name.
        savedSearch.RenameDraft = savedSearch.Name;
        savedSearch.IsRenaming = false;
        StatusMessage = $"Cancelled rename for \"{savedSearch.Name}\".";
    }

    [RelayCommand]
    private void MoveSavedSearchUp(SavedSearchViewModel? savedSearch)
    {
        MoveSavedSearch(savedSearch, -1, "up");
    }

    [RelayCommand]
    private void MoveSavedSearchDown(SavedSearchViewModel? savedSearch)
    {
        MoveSavedSearch(savedSearch, 1, "down");
    }

    /// <summary>
    /// Offset is -1 for up and +1 for down. With three items, moving index 0 up gives target -1 and
    /// moving index 2 down gives target 3, and both are rejected. An item missing from the list
    /// (index -1) is also reported as being at an edge.
    /// </summary>
    private void MoveSavedSearch(SavedSearchViewModel? savedSearch, int offset, string direction)
    {
        if (savedSearch is null)
        {
            return;
        }

        var currentIndex = SavedSearches.IndexOf(savedSearch);
        var targetIndex = currentIndex + offset;
        if (currentIndex < 0 || targetIndex < 0 || targetIndex >= SavedSearches.Count)
        {
            StatusMessage = $"Saved search \"{savedSearch.Name}\" is already at the {direction} edge.";
            return;
        }

        SavedSearches.Move(currentIndex, targetIndex);
        SaveSavedSearches();
        StatusMessage = $"Moved saved search \"{savedSearch.Name}\" {direction}.";
    }

    [RelayCommand]
    private async Task CopySavedSearchesJsonAsync()
    {
        if (CopyTextAsync is null)
        {
            StatusMessage = "Saved-search JSON copy is unavailable until the desktop clipboard is attached.";
            return;
        }

        if (SavedSearches.Count == 0)
        {
            StatusMessage = "There are no saved searches to copy.";
            return;
        }

        // Null is passed where the whole list is meant, as the file export also does. The status
        // count comes from SavedSearches.
        var payload = BuildSavedSearchSharePayload(null);
        var json = JsonSerializer.Serialize(payload, SavedSearchJsonOptions);
        await CopyTextAsync(json).ConfigureAwait(true);
        StatusMessage = $"Copied {SavedSearches.Count:N0} saved searches as JSON.";
    }

    [RelayCommand]
    private async Task CopySavedSearchJsonAsync(SavedSearchViewModel? savedSearch)
    {
        if (savedSearch is null)
        {
            return;
        }

        if (CopyTextAsync is null)
        {
            StatusMessage = "Saved-search JSON copy is unavailable until the desktop clipboard is attached.";
            return;
        }

        // The collection expression wraps the one search, so the payload has the same shape as a
        // full export and needs no empty-list check.
        var payload = BuildSavedSearchSharePayload([savedSearch]);
        var json = JsonSerializer.Serialize(payload, SavedSearchJsonOptions);
        await CopyTextAsync(json).ConfigureAwait(true);
        StatusMessage = $"Copied saved search \"{savedSearch.Name}\" as JSON.";
    }

    [RelayCommand]
    private async Task ExportSavedSearchesAsync(CancellationToken cancellationToken)
    {
        if (PickJsonDestinationAsync is null)
        {
            StatusMessage = "Saved-search export is unavailable until the desktop save picker is attached.";
            return;
        }

        if (SavedSearches.Count == 0)
        {
            StatusMessage = "There are no saved searches to export.";
            return;
        }

        // The suggested file name is only a default in the picker. The stream is disposed by await
        // using after serialization finishes.
        await using var destination = await PickJsonDestinationAsync("quarevik-saved-searches.json", cancellationToken).ConfigureAwait(true);
        if (destination is null)
        {
            StatusMessage = "Saved-search export cancelled.";
            return;
        }

        await JsonSerializer.SerializeAsync(destination, BuildSavedSearchSharePayload(null), SavedSearchJsonOptions, cancellationToken).ConfigureAwait(true);
        StatusMessage = $"Exported {SavedSearches.Count:N0} saved searches.";
    }

    [RelayCommand]
    private async Task ImportSavedSearchesAsync(CancellationToken cancellationToken)
    {
        if (PickSavedSearchJsonFileAsync is null)
        {
            StatusMessage = "Saved-search import is unavailable until the desktop file picker is attached.";
            return;
        }

        // The whole file is read as text before parsing. Entries that ParseImportedSavedSearches
        // rejects are skipped, and an import with none left changes nothing.
        await using var pickedFile = await PickSavedSearchJsonFileAsync(cancellationToken).ConfigureAwait(true);
        if (pickedFile is null)
        {
            StatusMessage = "Saved-search import cancelled.";
            return;
        }

        using var reader = new StreamReader(pickedFile.Content);
        var json = await reader.ReadToEndAsync(cancellationToken).ConfigureAwait(true);
        var imported = ParseImportedSavedSearches(json).ToList();

        if (imported.Count == 0)
        {
            StatusMessage = "No valid saved searches were found in that JSON.";
            return;
        }

        // Names are made unique ignoring case, against both existing and earlier imported names.
        // Each chosen name is added to usedNames, so two imported entries called "Q1" still end up
        // with different names.
        var usedNames = SavedSearches.Select(search => search.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var item in imported)
        {
            var uniqueName = UniqueSavedSearchName(item.Name.Trim(), usedNames);
            usedNames.Add(uniqueName);

            // Every import gets a fresh Guid, so stored ids never clash with existing ones.
            // Missing query, sections or conditions become empty, and a blank operator becomes
            // "Contains". Field names are converted to service names, the reverse of what
            // LoadSavedSearch does.
            SavedSearches.Add(new SavedSearchViewModel(
                Guid.NewGuid().ToString("N"),
                uniqueName,
                item.Query ?? string.Empty,
                NormalizeMatchMode(item.MatchMode),
                item.SelectedSections ?? Array.Empty<string>(),
                (item.Conditions ?? Array.Empty<SavedSearchConditionItem>())
                    .Select(condition => new AdvancedSearchCondition(
                        AdvancedFieldServiceName(condition.Field),
                        string.IsNullOrWhiteSpace(condition.Operator) ? "Contains" : condition.Operator,
                        condition.Value ?? string.Empty))
                    .ToList()));
        }

        SaveSavedSearches();
        StatusMessage = $"Imported {imported.Count:N0} saved searches.";
    }

    [RelayCommand]
    private void ClearGlobalSearch()
    {
        // Results and groups are cleared directly, and the summary goes back to the prompt text.
        GlobalSearchText = string.Empty;
        GlobalSearchResults.Clear();
        GlobalSearchGroups.Clear();
        GlobalSearchSummary = "Enter at least two characters to search all loaded sections.";
    }

    /// <summary>
    /// Checks in order: re-export permission, loaded data, both delegates, then a passphrase. A
    /// blank passphrase counts as a cancel. The passphrase is requested before the save picker, so
    /// cancelling it never opens the picker.
    /// </summary>
    [RelayCommand]
    private async Task ExportProtectedAsync(CancellationToken cancellationToken)
    {
        if (!EnsureProtectedPermission(_protectedPackagePermissions.AllowProtectedReExport, "Protected re-export"))
        {
            return;
        }

        if (!HasReportData)
        {
            StatusMessage = "Import or open a workspace before creating a protected export.";
            return;
        }

        if (PickDocumentDestinationAsync is null || RequestProtectedExportPassphraseAsync is null)
        {
            StatusMessage = "Protected export is unavailable until the desktop save picker and passphrase prompt are attached.";
            return;
        }

        var passphrase = await RequestProtectedExportPassphraseAsync(cancellationToken).ConfigureAwait(true);
        if (string.IsNullOrWhiteSpace(passphrase))
        {
            StatusMessage = "Protected export cancelled.";
            return;
        }

        // The file name embeds today's date in UTC in yyyy-MM-dd form, so it can differ from the
        // local calendar date near midnight.
        var fileName = $"QuareVik_Protected_{DateTimeOffset.UtcNow:yyyy-MM-dd}.nxgprotected";
        await using var destination = await PickDocumentDestinationAsync(
            fileName,
            "Export Protected QuareVik Package",
            "nxgprotected",
            "application/vnd.gardevo.quarevik-protected+json",
            cancellationToken).ConfigureAwait(true);
        if (destination is null)
        {
            StatusMessage = "Protected export cancelled.";
            return;
        }

        // With audit history included, the package takes _latestReportData along with the batch
        // timeline and snapshot observations. Without it, the package takes CurrentReportData and
        // leaves timeline and observations null. Help articles fall back to the published set when
        // no package articles are loaded.
        var payload = new ProtectedPackagePayload
        {
            WorkspaceName = WorkspaceName,
            WorkspaceState = WorkspaceState,
            ExportedAt = DateTimeOffset.UtcNow,
            Permissions = BuildProtectedExportPermissions(),
            ReportData = ProtectedPackageIncludeAuditHistory ? _latestReportData : CurrentReportData,
            Timeline = ProtectedPackageIncludeAuditHistory ? _currentBatchTimeline : null,
            Observations = ProtectedPackageIncludeAuditHistory ? _snapshotObservations : null,
            HelpArticles = _packageArticles ?? _publishedArticles,
            Settings = new Dictionary<string, string>
            {
                ["pii.visible"] = IsPiiVisible.ToString(CultureInfo.InvariantCulture),
                ["attachment.folder"] = LinkedAttachmentFolder,
                ["attachment.summary"] = AttachmentLinkSummary
            }
        };

        // The payload goes to _protectedPackageService.Protect with the passphrase, and only the
        // returned envelope is written, using the same JSON options as the other exports.
        var envelope = _protectedPackageService.Protect(payload, passphrase);
        await JsonSerializer.SerializeAsync(destination, envelope, SavedSearchJsonOptions, cancellationToken).ConfigureAwait(true);
        StatusMessage = "Protected package exported with PBKDF2-SHA256 and AES-256-GCM.";
    }

    /// <summary>
    /// Each permission is the user's export checkbox ANDed with the permission of the package
    /// currently open. A re-export can therefore never grant more than the current package allows:
    /// checkbox true with current false gives false.
    /// </summary>
    private ProtectedPackagePermissions BuildProtectedExportPermissions()
    {
        return new ProtectedPackagePermissions
        {
            AllowReviewAnnotations = ProtectedExportAllowReviewAnnotations && _protectedPackagePermissions.AllowReviewAnnotations,
            AllowDataImports = ProtectedExportAllowDataImports && _protectedPackagePermissions.AllowDataImports,
            AllowCsvExports = ProtectedExportAllowCsvExports && _protectedPackagePermissions.AllowCsvExports,
            AllowDocumentExports = ProtectedExportAllowDocumentExports && _protectedPackagePermissions.AllowDocumentExports,
            AllowNarrativeTimelineExports = ProtectedExportAllowNarrativeTimelineExports && _protectedPackagePermissions.AllowNarrativeTimelineExports,
            AllowAttachmentDownloads = ProtectedExportAllowAttachmentDownloads && _protectedPackagePermissions.AllowAttachmentDownloads,
            AllowAttachmentEvidenceExport = ProtectedExportAllowAttachmentEvidenceExport && _protectedPackagePermissions.AllowAttachmentEvidenceExport,
            AllowProtectedReExport = ProtectedExportAllowProtectedReExport && _protectedPackagePermissions.AllowProtectedReExport,
            AllowInvoicePdfExport = ProtectedExportAllowInvoicePdfExport && _protectedPackagePermissions.AllowInvoicePdfExport,
            AllowInvoiceDataExport = ProtectedExportAllowInvoiceDataExport && _protectedPackagePermissions.AllowInvoiceDataExport
        };
    }

    [RelayCommand]
    private async Task ExportReportJsonAsync(CancellationToken cancellationToken)
    {
        // Plain JSON is gated by the same AllowProtectedReExport permission as the protected
        // package. Unlike the protected export, it also requires at least one table.
        if (!EnsureProtectedPermission(_protectedPackagePermissions.AllowProtectedReExport, "JSON re-export"))
        {
            return;
        }

        if (!HasReportData || CurrentReportData.Tables.Count == 0)
        {
            StatusMessage = "Import or open a workspace before exporting JSON.";
            return;
        }

        if (PickJsonDestinationAsync is null)
        {
            StatusMessage = "JSON export is unavailable until the desktop save picker is attached.";
            return;
        }

        var fileName = JsonExportFileName(CurrentReportData) + ".json";
        await using var destination = await PickJsonDestinationAsync(fileName, cancellationToken).ConfigureAwait(true);
        if (destination is null)
        {
            StatusMessage = "JSON export cancelled.";
            return;
        }

        // The JSON payload is built from CurrentReportData only, and the status counts rows and
        // sections from that same data.
        var exportPayload = BuildReportJsonPayload(CurrentReportData);
        await JsonSerializer.SerializeAsync(destination, exportPayload, SavedSearchJsonOptions, cancellationToken).ConfigureAwait(true);
        StatusMessage = $"Exported {CurrentReportData.TotalRows:N0} rows across {CurrentReportData.TableCount:N0} sections to JSON.";
    }

    [RelayCommand]
    private async Task ExportStandaloneHtmlAsync(string? mode, CancellationToken cancellationToken)
    {
        // Audit mode is refused in a protected workspace before the permission check runs. Any
        // other mode, including null, produces the standalone page.
        if (mode == "audit" && IsProtectedPackageMode)
        {
            StatusMessage = "Use protected audit export for a protected workspace.";
            return;
        }

        if (!EnsureProtectedPermission(_protectedPackagePermissions.AllowDocumentExports, "Standalone HTML export"))
        {
            return;
        }

        if (!HasReportData || CurrentReportData.Tables.Count == 0)
        {
            StatusMessage = "Import or open a workspace before exporting standalone HTML.";
            return;
        }

        if (PickDocumentDestinationAsync is null)
        {
            StatusMessage = "Standalone HTML export is unavailable until the desktop save picker is attached.";
            return;
        }

        var suffix = mode == "audit" ? "audit-workspace" : "standalone";
        var fileName = JsonExportFileName(CurrentReportData) + "-" + suffix + ".html";
        await using var destination = await PickDocumentDestinationAsync(
            fileName,
            "Export Standalone HTML",
            "html",
            "text/html",
            cancellationToken).ConfigureAwait(true);
        if (destination is null)
        {
            StatusMessage = "Standalone HTML export cancelled.";
            return;
        }

        // The narrative AI payload is built only when StandaloneIncludeAiStory is set, and null is
        // passed otherwise. The audit page is built from BuildAuditPackageJson instead.
        var html = mode == "audit"
            ? BuildAuditHtml(BuildAuditPackageJson(), false)
            : BuildStandaloneHtml(CurrentReportData, StandaloneIncludeAiStory ? BuildStandaloneNarrativeAiPayload() : null);
        // Encoding.UTF8.GetBytes emits no byte-order mark, so the file holds exactly the HTML
        // bytes. SaveStandaloneExportState runs only after the write completes.
        var bytes = Encoding.UTF8.GetBytes(html);
        await destination.WriteAsync(bytes, cancellationToken).ConfigureAwait(true);
        SaveStandaloneExportState(false);
        StatusMessage = $"Exported standalone HTML with {CurrentReportData.TotalRows:N0} rows across {CurrentReportData.TableCount:N0} sections.";
    }
}
