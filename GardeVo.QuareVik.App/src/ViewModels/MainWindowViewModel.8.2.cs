/*
 * Relay commands for the main window: narrative Markdown export, the transaction-trail view mode,
 * general-ledger expand and collapse, GL exception sorting, saved searches, and the JSON, HTML and
 * protected exports and protected-package opening. Ledger rows, GL exceptions and global-search
 * hits are all opened through OpenRecord, which checks the row, selects its section, clears
 * filters and sorting, jumps to the right page and selects the row. Commands that add, delete,
 * reorder or rename saved searches then call SaveSavedSearches to persist the list. The export
 * commands check in a fixed order: the package permission, then loaded data, then the attached
 * desktop callbacks, then the passphrase or destination, and only then serialize. Every failure or
 * cancellation is reported through StatusMessage instead of being thrown.
 */
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Json;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Claims;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using GardeVo.QuareVik.App.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Duende.IdentityModel;
using Duende.IdentityModel.Client;
using Duende.IdentityModel.OidcClient;
using Duende.IdentityModel.OidcClient.Browser;
using Duende.IdentityModel.OidcClient.Results;
using GardeVo.QuareVik.Core;
using GardeVo.QuareVik.Export;
using GardeVo.QuareVik.Import;
using GardeVo.QuareVik.Reports;
using GardeVo.QuareVik.Storage;

namespace GardeVo.QuareVik.App.ViewModels;

public partial class MainWindowViewModel
{
    [RelayCommand]
    private async Task ExportNarrativeStoryMarkdownAsync(CancellationToken cancellationToken)
    {
        // Gives the shared narrative exporter the format label, file extension, MIME type and the
        // Markdown builder delegate.
        await ExportNarrativeStoryDocumentAsync(
            "Markdown",
            "md",
            "text/markdown",
            BuildNarrativeStoryMarkdownDocument,
            cancellationToken).ConfigureAwait(true);
    }

    /// <summary>
    /// Any value other than "accounting" is stored as "business". The early return compares the raw
    /// argument, so "ledger" re-runs the reset even while business mode is already selected.
    /// </summary>
    [RelayCommand]
    private void SetTransactionTrailViewMode(string viewMode)
    {
        if (string.Equals(SelectedTransactionTrailViewMode, viewMode, StringComparison.Ordinal))
        {
            return;
        }

        SelectedTransactionTrailViewMode = string.Equals(viewMode, "accounting", StringComparison.Ordinal)
            ? "accounting"
            : "business";
        // The summary text is set from the normalized mode, so it always matches one of the two
        // stored values.
        TransactionTrailViewModeSummary = SelectedTransactionTrailViewMode == "accounting"
            ? "Full ledger and journal detail"
            : "Commercial lifecycle view";
        // Clears every type selection so no choice from the previous mode carries over; the
        // options are rebuilt before the trail itself is refreshed.
        foreach (var type in TransactionTrailTypes)
        {
            type.IsSelected = false;
        }
        RefreshTransactionTrailOptions();
        RefreshTransactionTrail();
    }

    [RelayCommand]
    private void OpenGeneralLedgerEntry(GeneralLedgerEntryViewModel entry)
    {
        // The label is used in OpenRecord's status messages, such as "General ledger entry is no
        // longer available."
        OpenRecord(entry.SourceSection, entry.RowIndex, "General ledger entry");
    }

    [RelayCommand]
    private void ToggleGeneralLedgerAccount(GeneralLedgerAccountViewModel account)
    {
        account.IsExpanded = !account.IsExpanded;
        // Refreshes the expand-all label after each toggle so its text reflects the new mix of
        // expanded and collapsed accounts.
        RefreshGeneralLedgerExpandAllLabel();
    }

    [RelayCommand]
    private void ToggleAllGeneralLedgerAccounts()
    {
        // Expands everything if at least one account is collapsed, and otherwise collapses
        // everything. With three accounts and one collapsed, all three expand; with all expanded,
        // all collapse. With no accounts the result is false and the loop does nothing.
        var shouldExpand = GeneralLedgerAccounts.Count > 0
            && GeneralLedgerAccounts.Any(account => !account.IsExpanded);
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

    [RelayCommand]
    private void SortGlExceptions(string field)
    {
        // Clicking the current sort field flips the direction; a new field always starts
        // ascending. Clicking "Amount" twice gives ascending, then descending.
        if (string.Equals(GlExceptionSortField, field, StringComparison.Ordinal))
        {
            IsGlExceptionSortDescending = !IsGlExceptionSortDescending;
        }
        else
        {
            GlExceptionSortField = field;
            IsGlExceptionSortDescending = false;
        }

        // The summary uses the field's display label, for example "Sorted by Amount desc".
        GlExceptionSortSummary = $"Sorted by {GlExceptionSortLabel(field)} {(IsGlExceptionSortDescending ? "desc" : "asc")}";
        RefreshGlExceptions();
    }

    /// <summary>
    /// Navigates the table view to one source row. The row index must be valid in
    /// CurrentReportData, and the section must also appear in Sections, before any state changes.
    /// The optional search result is highlighted in the global-search list.
    /// </summary>
    private void OpenRecord(
        string sectionName,
        int rowIndex,
        string sourceLabel,
        GlobalSearchResultViewModel? selectGlobalSearchResult = null)
    {
        // Rejects a missing section or an index outside 0..Rows.Count-1, which can happen when a
        // ledger or search item refers to data that has since been reloaded.
        if (!CurrentReportData.Tables.TryGetValue(sectionName, out var table)
            || rowIndex < 0
            || rowIndex >= table.Rows.Count)
        {
            StatusMessage = $"{sourceLabel} is no longer available.";
            return;
        }

        // The section can exist in the report data but still be absent from the Sections options,
        // so this is checked separately.
        var section = Sections.FirstOrDefault(item => item.Name == sectionName);
        if (section is null)
        {
            StatusMessage = $"{sourceLabel} section {sectionName} is not available.";
            return;
        }

        if (selectGlobalSearchResult is not null)
        {
            foreach (var result in GlobalSearchResults)
            {
                // Exactly one search result stays selected, matched by reference rather than by
                // value.
                result.IsSelected = ReferenceEquals(result, selectGlobalSearchResult);
            }
        }

        // Sets the backing field directly and marks only the matching section option as selected.
        _selectedSection = section;
        foreach (var option in Sections)
        {
            option.IsSelected = ReferenceEquals(option, section);
        }

        // Clears text filters, the column filter and sorting so rows appear in source order. The
        // page computed below relies on source indexes mapping straight onto page positions.
        TableFilterText = "";
        SelectedColumnFilter = "";
        ColumnFilterText = "";
        SortHeader = "";
        IsSortDescending = false;
        SortSummary = "Unsorted";
        // Zero-based integer division. With a PageSize of 50, row 125 lands on page 2, which holds
        // rows 100–149.
        _currentPageIndex = rowIndex / PageSize;
        RefreshSelectedTable(true, false);

        // Finds the row on the refreshed page by SourceIndex. If it is not found, nothing is
        // selected but the "Opened" message is still shown.
        var row = PreviewRows.FirstOrDefault(candidate => candidate.SourceIndex == rowIndex);
        if (row is not null)
        {
            SelectPreviewRow(row);
        }

        StatusMessage = $"Opened {sourceLabel.ToLowerInvariant()} in {sectionName}.";
    }

    [RelayCommand]
    private void SaveGlobalSearch()
    {
        // The query is trimmed first, so "  a " counts as one character and is rejected.
        var query = GlobalSearchText.Trim();
        if (query.Length < 2)
        {
            StatusMessage = "Enter at least two characters before saving a search.";
            return;
        }

        // A blank save name falls back to the query text itself.
        var name = string.IsNullOrWhiteSpace(SaveSearchName) ? query : SaveSearchName.Trim();
        // Each saved search gets a 32-character hex id from the GUID "N" format. A plain search is
        // stored with match mode "all", an empty-free query and null sections and conditions.
        SavedSearches.Add(new SavedSearchViewModel(Guid.NewGuid().ToString("N"), name, query, "all", null, null));
        SaveSearchName = "";
        SaveSavedSearches();
        StatusMessage = $"Saved search \"{name}\".";
    }

    [RelayCommand]
    private void SaveAdvancedSearch()
    {
        // Keeps conditions that have a value, plus "Is blank" and "Is not blank", which need no
        // value. Rows with empty values are dropped silently.
        var conditions = AdvancedSearchConditions
            .Select(condition => condition.ToCondition())
            .Where(condition => condition.Operator is "Is blank" or "Is not blank" || !string.IsNullOrWhiteSpace(condition.Value))
            .ToList();
        var sections = AdvancedSearchSections
            .Where(section => section.IsSelected)
            .Select(section => section.Name)
            .ToList();
        // A search with only selected sections and no conditions is still allowed.
        if (conditions.Count == 0 && sections.Count == 0)
        {
            StatusMessage = "Add at least one advanced condition or section before saving.";
            return;
        }

        // The default name numbers from the current count: with four saved searches the new one is
        // "Advanced search 5". N0 adds culture group separators past 999.
        var name = string.IsNullOrWhiteSpace(AdvancedSearchSaveName)
            ? $"Advanced search {SavedSearches.Count + 1:N0}"
            : AdvancedSearchSaveName.Trim();
        // Advanced searches are stored with an empty query string; the match mode is normalized
        // before storing.
        SavedSearches.Add(new SavedSearchViewModel(
            Guid.NewGuid().ToString("N"),
            name,
            "",
            NormalizeMatchMode(AdvancedSearchMatchMode),
            sections,
            conditions));
        AdvancedSearchSaveName = "";
        SaveSavedSearches();
        StatusMessage = $"Saved advanced search \"{name}\".";
    }

    [RelayCommand]
    private void LoadSavedSearch(SavedSearchViewModel savedSearch)
    {
        // Restores the advanced form completely: match mode display name, section checkboxes, and
        // condition rows with stored field names converted back to display names. It then runs the
        // search.
        if (savedSearch.IsAdvanced)
        {
            AdvancedSearchMatchMode = MatchModeDisplayName(savedSearch.MatchMode);
            foreach (var section in AdvancedSearchSections)
            {
                // Sections not listed in the saved search are unchecked, so earlier checkbox state
                // does not leak into the loaded search.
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

            // Always leaves at least one blank condition row so the form has something to edit
            // when the saved search has no conditions.
            if (AdvancedSearchConditions.Count == 0)
            {
                AdvancedSearchConditions.Add(new AdvancedSearchConditionViewModel());
            }

            RunAdvancedSearch();
        }
        else
        {
            // A plain saved search only restores the query text; no search is run explicitly here.
            GlobalSearchText = savedSearch.Query;
        }

        StatusMessage = $"Loaded saved search \"{savedSearch.Name}\".";
    }

    [RelayCommand]
    private void DeleteSavedSearch(SavedSearchViewModel savedSearch)
    {
        // If the item is not in the list, Remove does nothing, but the list is still persisted and
        // the deletion message still shows.
        SavedSearches.Remove(savedSearch);
        SaveSavedSearches();
        StatusMessage = $"Deleted saved search \"{savedSearch.Name}\".";
    }

    [RelayCommand]
    private void StartRenameSavedSearch(SavedSearchViewModel savedSearch)
    {
        if (savedSearch is null)
        {
            return;
        }

        // Only the target enters rename mode. Every other search leaves rename mode and has its
        // draft reset to its current name, so unfinished drafts elsewhere are discarded.
        foreach (var search in SavedSearches)
        {
            search.IsRenaming = ReferenceEquals(search, savedSearch);
            search.RenameDraft = search.Name;
        }
        StatusMessage = $"Renaming saved search \"{savedSearch.Name}\".";
    }

    [RelayCommand]
    private void CommitRenameSavedSearch(SavedSearchViewModel savedSearch)
    {
        if (savedSearch is null)
        {
            return;
        }

        // The draft is trimmed, so a whitespace-only draft is rejected and the item stays in
        // rename mode.
        var newName = savedSearch.RenameDraft.Trim();
        if (string.IsNullOrWhiteSpace(newName))
        {
            StatusMessage = "Enter a saved-search name before saving.";
            return;
        }
        // The comparison is ordinal, so "Q1 Sales" to "q1 sales" counts as a rename. An identical
        // name exits rename mode without persisting.
        if (string.Equals(savedSearch.Name, newName, StringComparison.Ordinal))
        {
            savedSearch.IsRenaming = false;
            savedSearch.RenameDraft = savedSearch.Name;
            StatusMessage = $"Kept saved search \"{savedSearch.Name}\".";
            return;
        }

        var oldName = savedSearch.Name;
        // The name and draft are updated together, and the item leaves rename mode before
        // persisting.
        savedSearch.Name = newName;
        savedSearch.RenameDraft = newName;
        savedSearch.IsRenaming = false;
        SaveSavedSearches();
        StatusMessage = $"Renamed saved search \"{oldName}\" to \"{newName}\".";
    }

    [RelayCommand]
    private void CancelRenameSavedSearch(SavedSearchViewModel savedSearch)
    {
        if (savedSearch is null)
        {
            return;
        }

        // Cancelling restores the draft from the unchanged name and does not persist anything.
        savedSearch.RenameDraft = savedSearch.Name;
        savedSearch.IsRenaming = false;
        StatusMessage = $"Cancelled rename for \"{savedSearch.Name}\".";
    }

    [RelayCommand]
    private void MoveSavedSearchUp(SavedSearchViewModel savedSearch)
    {
        MoveSavedSearch(savedSearch, -1, "up");
    }

    [RelayCommand]
    private void MoveSavedSearchDown(SavedSearchViewModel savedSearch)
    {
        MoveSavedSearch(savedSearch, 1, "down");
    }

    /// <summary>
    /// Shifts one saved search by offset (-1 or +1) and persists the new order. An item missing
    /// from the list gives index -1 and is reported as being at the edge.
    /// </summary>
    private void MoveSavedSearch(SavedSearchViewModel savedSearch, int offset, string direction)
    {
        if (savedSearch is null)
        {
            return;
        }

        var currentIndex = SavedSearches.IndexOf(savedSearch);
        var targetIndex = currentIndex + offset;
        // With three searches, moving the last one down gives target 3, which is not below Count
        // 3, so the edge message is shown and nothing moves.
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
        // The clipboard callback is checked before emptiness, so a missing clipboard is reported
        // even when there is nothing to copy.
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

        // The share payload is built without an argument here and with a one-item collection
        // below. The same JSON options are used for export and for the protected outputs.
        var json = JsonSerializer.Serialize(BuildSavedSearchSharePayload(), SavedSearchJsonOptions);
        await CopyTextAsync(json).ConfigureAwait(true);
        StatusMessage = $"Copied {SavedSearches.Count:N0} saved searches as JSON.";
    }

    [RelayCommand]
    private async Task CopySavedSearchJsonAsync(SavedSearchViewModel savedSearch)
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

        // Wraps the single search in a collection expression so one item has the same JSON shape
        // as the whole list.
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

        // The destination stream is disposed when the method exits, after serialization finishes.
        await using var destination = await PickJsonDestinationAsync(
            "quarevik-saved-searches.json",
            cancellationToken).ConfigureAwait(true);
        // A null destination means the user dismissed the save picker.
        if (destination is null)
        {
            StatusMessage = "Saved-search export cancelled.";
            return;
        }

        await JsonSerializer.SerializeAsync(
            destination,
            BuildSavedSearchSharePayload(),
            SavedSearchJsonOptions,
            cancellationToken).ConfigureAwait(true);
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

        await using var pickedFile = await PickSavedSearchJsonFileAsync(cancellationToken).ConfigureAwait(true);
        if (pickedFile is null)
        {
            StatusMessage = "Saved-search import cancelled.";
            return;
        }

        // Reads the whole file into a string before parsing, so the parser sees complete JSON
        // text.
        using var reader = new StreamReader(pickedFile.Content);
        var json = await reader.ReadToEndAsync(cancellationToken).ConfigureAwait(true);
        var importedSearches = ParseImportedSavedSearches(json).ToList();
        // An empty result covers both malformed JSON and JSON with no usable entries; both get the
        // same message.
        if (importedSearches.Count == 0)
        {
            StatusMessage = "No valid saved searches were found in that JSON.";
            return;
        }

        // Names are compared case-insensitively. Each chosen name is added to the set immediately,
        // so two imports named "Open items" cannot collide with an existing entry or with each
        // other.
        var existingNames = SavedSearches.Select(search => search.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var imported in importedSearches)
        {
            var name = imported.Name.Trim();
            var uniqueName = UniqueSavedSearchName(name, existingNames);
            existingNames.Add(uniqueName);
            // Every import gets a fresh id. A missing query becomes "", missing sections an empty
            // list, conditions have field names mapped to service names, a blank operator becomes
            // "Contains" and a null value becomes "".
            SavedSearches.Add(new SavedSearchViewModel(
                Guid.NewGuid().ToString("N"),
                uniqueName,
                imported.Query ?? "",
                NormalizeMatchMode(imported.MatchMode),
                imported.SelectedSections ?? [],
                (imported.Conditions ?? [])
                    .Select(condition => new AdvancedSearchCondition(
                        AdvancedFieldServiceName(condition.Field),
                        string.IsNullOrWhiteSpace(condition.Operator) ? "Contains" : condition.Operator,
                        condition.Value ?? ""))
                    .ToList()));
        }

        // Persists once after the whole batch rather than per item; the reported count is the
        // number parsed.
        SaveSavedSearches();
        StatusMessage = $"Imported {importedSearches.Count:N0} saved searches.";
    }

    [RelayCommand]
    private void ClearGlobalSearch()
    {
        // Resets the text, results, groups and the prompt summary together, so no stale hits
        // remain visible.
        GlobalSearchText = "";
        GlobalSearchResults.Clear();
        GlobalSearchGroups.Clear();
        GlobalSearchSummary = "Enter at least two characters to search all loaded sections.";
    }

    [RelayCommand]
    private async Task ExportProtectedAsync(CancellationToken cancellationToken)
    {
        // Checks the current protected-package permissions first; each export command names the
        // permission it needs.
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

        // The passphrase is requested before the save picker opens, so cancelling the prompt never
        // reaches the destination step. A whitespace-only passphrase counts as cancellation.
        var passphrase = await RequestProtectedExportPassphraseAsync(cancellationToken).ConfigureAwait(true);
        if (string.IsNullOrWhiteSpace(passphrase))
        {
            StatusMessage = "Protected export cancelled.";
            return;
        }

        // The default file name carries the UTC export date in yyyy-MM-dd form.
        var defaultName = $"QuareVik_Protected_{DateTimeOffset.UtcNow:yyyy-MM-dd}.nxgprotected";
        await using var destination = await PickDocumentDestinationAsync(
            defaultName,
            "Export Protected QuareVik Package",
            "nxgprotected",
            "application/vnd.gardevo.quarevik-protected+json",
            cancellationToken).ConfigureAwait(true);
        if (destination is null)
        {
            StatusMessage = "Protected export cancelled.";
            return;
        }

        // The permissions built from the export toggles travel inside the payload along with the
        // report data and settings.
        var permissions = BuildProtectedExportPermissions();
        var payload = new ProtectedPackagePayload
        {
            WorkspaceName = WorkspaceName,
            WorkspaceState = WorkspaceState,
            ExportedAt = DateTimeOffset.UtcNow,
            Permissions = permissions,
            ReportData = CurrentReportData,
            Settings = new Dictionary<string, string>
            {
                ["pii.visible"] = IsPiiVisible.ToString(CultureInfo.InvariantCulture),
                ["attachment.folder"] = LinkedAttachmentFolder,
                ["attachment.summary"] = AttachmentLinkSummary
            }
        };
        // Only the envelope returned by Protect is written to the file; the payload object itself
        // is never serialized here.
        var envelope = _protectedPackageService.Protect(payload, passphrase);
        await JsonSerializer.SerializeAsync(destination, envelope, SavedSearchJsonOptions, cancellationToken)
            .ConfigureAwait(true);
        StatusMessage = $"Protected package exported with PBKDF2-SHA256 and AES-256-GCM.";
    }

    /// <summary>
    /// Maps each ProtectedExportAllow toggle one-to-one onto the package permissions. Both the
    /// protected package and the protected standalone HTML use this mapping.
    /// </summary>
    private ProtectedPackagePermissions BuildProtectedExportPermissions()
    {
        return new ProtectedPackagePermissions
        {
            AllowDataImports = ProtectedExportAllowDataImports,
            AllowCsvExports = ProtectedExportAllowCsvExports,
            AllowDocumentExports = ProtectedExportAllowDocumentExports,
            AllowNarrativeTimelineExports = ProtectedExportAllowNarrativeTimelineExports,
            AllowAttachmentDownloads = ProtectedExportAllowAttachmentDownloads,
            AllowAttachmentEvidenceExport = ProtectedExportAllowAttachmentEvidenceExport,
            AllowProtectedReExport = ProtectedExportAllowProtectedReExport,
            AllowInvoicePdfExport = ProtectedExportAllowInvoicePdfExport,
            AllowInvoiceDataExport = ProtectedExportAllowInvoiceDataExport
        };
    }

    [RelayCommand]
    private async Task ExportReportJsonAsync(CancellationToken cancellationToken)
    {
        // JSON re-export is gated by the protected re-export permission, not the document-export
        // permission.
        if (!EnsureProtectedPermission(_protectedPackagePermissions.AllowProtectedReExport, "JSON re-export"))
        {
            return;
        }

        // Requires at least one table as well as HasReportData.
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

        var defaultFileName = $"{JsonExportFileName(CurrentReportData)}.json";
        await using var destination = await PickJsonDestinationAsync(defaultFileName, cancellationToken).ConfigureAwait(true);
        if (destination is null)
        {
            StatusMessage = "JSON export cancelled.";
            return;
        }

        // The same report payload builder also feeds the protected standalone viewer below.
        var payload = BuildReportJsonPayload(CurrentReportData);
        await JsonSerializer.SerializeAsync(destination, payload, SavedSearchJsonOptions, cancellationToken).ConfigureAwait(true);
        StatusMessage = $"Exported {CurrentReportData.TotalRows:N0} rows across {CurrentReportData.TableCount:N0} sections to JSON.";
    }

    [RelayCommand]
    private async Task ExportStandaloneHtmlAsync(CancellationToken cancellationToken)
    {
        // Standalone HTML is gated by the document-export permission.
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

        var defaultFileName = $"{JsonExportFileName(CurrentReportData)}-standalone.html";
        await using var destination = await PickDocumentDestinationAsync(
            defaultFileName,
            "Export Standalone HTML",
            "html",
            "text/html",
            cancellationToken).ConfigureAwait(true);
        if (destination is null)
        {
            StatusMessage = "Standalone HTML export cancelled.";
            return;
        }

        // The AI story payload is built only when StandaloneIncludeAiStory is set; otherwise null
        // is passed.
        var html = BuildStandaloneHtml(CurrentReportData, StandaloneIncludeAiStory ? BuildStandaloneNarrativeAiPayload() : null);
        // The whole page is built and encoded to UTF-8 in memory before a single write.
        var bytes = Encoding.UTF8.GetBytes(html);
        await destination.WriteAsync(bytes, cancellationToken).ConfigureAwait(true);
        // Called with false here and with true after the protected standalone export.
        SaveStandaloneExportState(false);
        StatusMessage = $"Exported standalone HTML with {CurrentReportData.TotalRows:N0} rows across {CurrentReportData.TableCount:N0} sections.";
    }

    [RelayCommand]
    private async Task ExportProtectedStandaloneHtmlAsync(CancellationToken cancellationToken)
    {
        if (!EnsureProtectedPermission(_protectedPackagePermissions.AllowProtectedReExport, "Protected standalone HTML export"))
        {
            return;
        }

        if (!HasReportData || CurrentReportData.Tables.Count == 0)
        {
            StatusMessage = "Import or open a workspace before exporting protected standalone HTML.";
            return;
        }

        if (PickDocumentDestinationAsync is null || RequestProtectedExportPassphraseAsync is null)
        {
            StatusMessage = "Protected standalone HTML export is unavailable until the desktop save picker and passphrase prompt are attached.";
            return;
        }

        // The expiry is validated before the passphrase prompt, so a badly formatted date fails
        // without asking for a passphrase. The sentinel value marks a date that does not parse.
        var expiry = NormalizeProtectedStandaloneExpiryDate(ProtectedStandaloneExpiryDate);
        if (expiry == InvalidProtectedStandaloneExpiryDate)
        {
            StatusMessage = "Use yyyy-MM-dd for protected standalone expiry.";
            return;
        }

        var passphrase = await RequestProtectedExportPassphraseAsync(cancellationToken).ConfigureAwait(true);
        if (string.IsNullOrWhiteSpace(passphrase))
        {
            StatusMessage = "Protected standalone HTML export cancelled.";
            return;
        }

        var defaultFileName = $"{JsonExportFileName(CurrentReportData)}-protected-standalone.html";
        await using var destination = await PickDocumentDestinationAsync(
            defaultFileName,
            "Export Protected Standalone HTML",
            "html",
            "text/html",
            cancellationToken).ConfigureAwait(true);
        if (destination is null)
        {
            StatusMessage = "Protected standalone HTML export cancelled.";
            return;
        }

        // The report payload and the optional AI story are wrapped in one viewer payload and
        // serialized to a string. That string is encrypted together with the permissions and
        // expiry, and the envelope is embedded in the HTML.
        var reportPayload = BuildReportJsonPayload(CurrentReportData);
        var viewerPayload = new StandaloneViewerPayload(
            reportPayload,
            ProtectedStandaloneIncludeAiStory ? BuildStandaloneNarrativeAiPayload() : null);
        var viewerJson = JsonSerializer.Serialize(viewerPayload, SavedSearchJsonOptions);
        var permissions = BuildProtectedExportPermissions();
        var envelope = ProtectStandaloneReportJson(viewerJson, passphrase, permissions, expiry);
        var html = BuildProtectedStandaloneHtml(envelope);
        var bytes = Encoding.UTF8.GetBytes(html);
        await destination.WriteAsync(bytes, cancellationToken).ConfigureAwait(true);
        SaveStandaloneExportState(true);
        StatusMessage = $"Exported protected standalone HTML with {CurrentReportData.TotalRows:N0} encrypted rows.";
    }

    [RelayCommand]
    private async Task OpenProtectedPackageAsync(CancellationToken cancellationToken)
    {
        // Both the file picker and the passphrase prompt must be attached. The file is picked
        // before the passphrase is requested.
        if (PickProtectedPackageFileAsync is null || RequestProtectedExportPassphraseAsync is null)
        {
            StatusMessage = "Open Protected Package is unavailable until the desktop file picker and passphrase prompt are attached.";
            return;
        }

        await using var pickedFile = await PickProtectedPackageFileAsync(cancellationToken).ConfigureAwait(true);
        if (pickedFile is null)
        {
            StatusMessage = "Open Protected Package cancelled.";
            return;
        }

        var passphrase = await RequestProtectedExportPassphraseAsync(cancellationToken).ConfigureAwait(true);
        if (string.IsNullOrWhiteSpace(passphrase))
        {
            StatusMessage = "Open Protected Package cancelled.";
            return;
        }

        try
        {
            // Deserialization reads straight from the picked stream. A JSON null literal yields a
            // null envelope.
            var envelope = await JsonSerializer.DeserializeAsync<ProtectedPackageEnvelope>(
                pickedFile.Content,
                SavedSearchJsonOptions,
                cancellationToken).ConfigureAwait(true);
            if (envelope is null)
            {
                StatusMessage = "Protected package is empty or invalid.";
                return;
            }

            // Unprotect runs before any state changes, so a failure leaves the current workspace
            // untouched.
            var payload = _protectedPackageService.Unprotect(envelope, passphrase);
            // Clears the workspace database path and passphrase, so the opened package is not
            // associated with the previously open workspace.
            _currentWorkspaceDatabasePath = null;
            _currentWorkspacePassphrase = null;
            LoadReportData(payload.ReportData, payload.WorkspaceName, $"Protected package opened from {pickedFile.FileName}");
            // Package permissions are applied after LoadReportData, so they govern the newly
            // loaded data.
            ApplyProtectedPackageMode(payload.Permissions);
            StatusMessage = $"Opened protected package with {payload.ReportData.TableCount:N0} tables and {payload.ReportData.TotalRows:N0} rows.";
        }
        catch (Exception ex) when (ex is JsonException or FormatException or CryptographicException or InvalidOperationException)
        {
            // Only JSON, format, cryptographic and invalid-operation exceptions become this
            // message; any other exception propagates out of the command.
            StatusMessage = $"Protected package could not be opened: {ex.Message}";
        }
    }
}
