/*
 * Turns section imports into saved encrypted workspaces and loads them into the report view. It
 * also links attachment folders and stores that link in the open workspace, and maintains the
 * recent-workspaces list through add, rename and delete. It reads and writes small JSON files for
 * saved searches, appearance and app links. The import sets _currentWorkspaceDatabasePath and
 * _currentWorkspacePassphrase, and PersistAttachmentFolderAsync, IsCurrentWorkspacePath and the
 * rename path later read them. The methods that add, replace or remove recent entries write the
 * list to disk afterwards through SaveRecentWorkspaces.
 */
using System.Text.Json;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Threading;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GardeVo.QuareVik.App.Services;
using GardeVo.QuareVik.Core;
using GardeVo.QuareVik.Import;
using GardeVo.QuareVik.Reports;
using GardeVo.QuareVik.Storage;
using Duende.IdentityModel;
using Duende.IdentityModel.OidcClient;

namespace GardeVo.QuareVik.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Parses a JSON object shaped as section key, then record key, then a list of RecordVersion,
    /// for example {"Invoices":{"INV-1":[...]}}. It rebuilds both dictionary levels with ordinal,
    /// case-sensitive key comparison, so "Invoices" and "invoices" stay distinct.
    /// </summary>
    private static IReadOnlyDictionary<string, IReadOnlyDictionary<string, IReadOnlyList<RecordVersion>>>? DeserializeBatchTimeline(string? value)
    {
        // A null, empty or whitespace value means no timeline and returns null without calling the
        // serializer.
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        try
        {
            // The casts are needed because Dictionary of List does not convert implicitly to the
            // read-only interface types. The literal JSON null deserializes to null, and the ?.
            // then returns null.
            return JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, List<RecordVersion>>>>(value, (JsonSerializerOptions?)null)?
                .ToDictionary(
                    section => section.Key,
                    section => (IReadOnlyDictionary<string, IReadOnlyList<RecordVersion>>)section.Value.ToDictionary(
                        static record => record.Key,
                        static record => (IReadOnlyList<RecordVersion>)record.Value,
                        StringComparer.Ordinal),
                    StringComparer.Ordinal);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private async Task LoadSectionImportResultAsync(SectionImportResult result, string workspaceName, string sourceName, CancellationToken cancellationToken)
    {
        // A result with no tables is never saved. The status names at most two failures, for
        // example "X failed. Invoices: bad header; Vendors: empty" even when five files failed.
        // With no errors it reports that nothing was importable.
        if (result.Data.TableCount == 0)
        {
            var failedFiles = result.Results
                .Where(static item => !string.IsNullOrWhiteSpace(item.Error))
                .Select(static item => $"{item.Section}: {item.Error}")
                .ToList();
            StatusMessage = failedFiles.Count == 0
                ? $"{workspaceName} found no importable records."
                : $"{workspaceName} failed. {string.Join("; ", failedFiles.Take(2))}";
            return;
        }

        // The import data is written to a new encrypted workspace before anything is shown. The
        // workspace name is passed twice, once as the display name and once in a later position.
        var saveResult = await SaveEncryptedWorkspaceAsync(
            result.Data,
            workspaceName,
            sourceName,
            cancellationToken,
            null,
            null,
            workspaceName,
            1,
            $"{result.Data.TableCount:N0} sections imported from {sourceName}");
        // The path and passphrase are stored before the report loads. Later calls such as
        // PersistAttachmentFolderAsync need both to reopen this store, and they return silently if
        // either is blank.
        _currentWorkspaceDatabasePath = saveResult.DatabasePath;
        _currentWorkspacePassphrase = saveResult.Passphrase;

        // Line items are summed only over results with at least one record. The failed count
        // includes every result with an error, whatever its Count.
        var usefulResults = result.Results.Where(static item => item.Count > 0).ToList();
        var failedCount = result.Results.Count(static item => !string.IsNullOrWhiteSpace(item.Error));
        var lineItemCount = usefulResults.Sum(static item => item.LineItemCount);
        // Builds text such as "1,234 records across 5 sections with 40 invoice line items merged;
        // 2 files skipped". Each clause is added only when its count is above zero, and N0 applies
        // the current culture's thousands separator.
        SectionImportSummary = $"{result.Data.TotalRows:N0} records across {result.Data.TableCount:N0} sections";
        if (lineItemCount > 0)
        {
            SectionImportSummary += $" with {lineItemCount:N0} invoice line items merged";
        }
        if (failedCount > 0)
        {
            SectionImportSummary += $"; {failedCount:N0} files skipped";
        }

        LoadReportData(result.Data, saveResult.Metadata.DisplayName, $"Encrypted workspace saved: {Path.GetFileName(saveResult.DatabasePath)}");
        AddRecentWorkspace(saveResult.Metadata, saveResult.DatabasePath);
        // After loading, the view switches to the default navigation item, then the final status
        // replaces any message set along the way.
        SelectNavigationItem(_defaultItem);
        StatusMessage = $"{workspaceName} imported {result.Data.TableCount:N0} sections and {result.Data.TotalRows:N0} records.";
    }

    private static IReadOnlyList<SectionImportInput> ToSectionInputs(IReadOnlyList<PickedSectionImportFile> pickedFiles)
    {
        // Each input's delegate reads the picked file's Content property when invoked, rather than
        // reading it while the list is built.
        return pickedFiles
            .Select(file => new SectionImportInput(file.FileName, () => file.Content))
            .ToList();
    }

    private async Task PersistAttachmentFolderAsync(AttachmentLinkResult result, CancellationToken cancellationToken)
    {
        // Without an open workspace path and passphrase there is no store to write to, so the link
        // simply isn't persisted.
        if (string.IsNullOrWhiteSpace(_currentWorkspaceDatabasePath) || string.IsNullOrWhiteSpace(_currentWorkspacePassphrase))
        {
            return;
        }

        // ConfigureAwait(false) lets the continuations run off the UI thread, so no view-bound
        // property should be set after these awaits. The store is disposed when the method exits.
        await using var store = await EncryptedWorkspaceStore.OpenAsync(_currentWorkspaceDatabasePath, _currentWorkspacePassphrase, cancellationToken).ConfigureAwait(false);
        await store.SetSettingAsync("attachments.folderPath", result.FolderPath, cancellationToken).ConfigureAwait(false);
        // Counts are saved as plain integer strings under the "attachments." keys beside the
        // folder path.
        await store.SetSettingAsync("attachments.matchedFiles", result.MatchedFiles.ToString(), cancellationToken).ConfigureAwait(false);
        await store.SetSettingAsync("attachments.attachmentRows", result.AttachmentRows.ToString(), cancellationToken).ConfigureAwait(false);
    }

    private void RestoreAttachmentFolder(string folderPath)
    {
        // A blank path ends quietly. A path whose folder no longer exists keeps its name visible
        // and marks metric slot 2 as needing relinking, leaving the previous value and matches
        // untouched.
        if (string.IsNullOrWhiteSpace(folderPath) || !Directory.Exists(folderPath))
        {
            if (!string.IsNullOrWhiteSpace(folderPath))
            {
                LinkedAttachmentFolder = Path.GetFileName(folderPath);
                AttachmentLinkSummary = $"Previously linked folder is unavailable: {folderPath}.";
                WorkspaceMetrics[2].Note = "Attachment folder needs relinking";
            }
            return;
        }

        // Matching follows the current view filter of the Attachments table (see
        // LinkCurrentAttachmentFolder). The three refreshes run last, after the matches, summary
        // and metric are updated.
        var result = LinkCurrentAttachmentFolder(folderPath);
        _attachmentMatches = result.Matches;
        LinkedAttachmentFolder = Path.GetFileName(folderPath);
        // For example "12 of 15 attachment rows matched in /data/files.", with the metric value
        // shown as "12/15".
        AttachmentLinkSummary = $"{result.MatchedFiles:N0} of {result.AttachmentRows:N0} attachment rows matched in {folderPath}.";
        WorkspaceMetrics[2].Value = $"{result.MatchedFiles:N0}/{result.AttachmentRows:N0}";
        WorkspaceMetrics[2].Note = "Attachment files matched locally";
        RefreshSelectedRecord();
        RefreshAttachmentComplianceReport();
        RefreshDocumentAttachmentExportPreview();
    }

    private AttachmentLinkResult LinkCurrentAttachmentFolder(string folderPath)
    {
        // Without an Attachments table the linker receives the full report data unchanged.
        if (!CurrentReportData.Tables.TryGetValue("Attachments", out var attachments))
        {
            return _attachmentFolderLinker.LinkFolder(CurrentReportData, folderPath);
        }

        // The record copy swaps in only the rows the current view shows. Counts and matches
        // therefore cover visible attachment rows, and the linker sees no other table.
        var filteredAttachments = attachments with { Rows = CurrentViewRows("Attachments", attachments) };
        var data = new ReportData
        {
            Tables = new Dictionary<string, TableData>(StringComparer.Ordinal)
            {
                ["Attachments"] = filteredAttachments
            }
        };
        return _attachmentFolderLinker.LinkFolder(data, folderPath);
    }

    private void AddRecentWorkspace(WorkspaceMetadata metadata, string databasePath)
    {
        // Entries made from metadata always use the fixed local-storage location text.
        AddRecentWorkspace(
            metadata.DisplayName,
            databasePath,
            BuildRecentWorkspaceSummary(metadata),
            "Stored locally on this Mac");
    }

    /// <summary>
    /// Keeps at most six entries, newest first. A path already in the list (ordinal match) is
    /// removed and reinserted at the front with the new text. With six entries, adding a seventh
    /// path inserts it at index 0 and drops the entry now at index 6.
    /// </summary>
    private void AddRecentWorkspace(
        string displayName,
        string databasePath,
        string? summary = null,
        string? locationText = null)
    {
        var existing = RecentWorkspaces.FirstOrDefault(item => string.Equals(item.DatabasePath, databasePath, StringComparison.Ordinal));
        if (existing is not null)
        {
            RecentWorkspaces.Remove(existing);
        }

        RecentWorkspaces.Insert(0, new RecentWorkspaceViewModel(displayName, databasePath, summary, locationText));
        while (RecentWorkspaces.Count > 6)
        {
            RecentWorkspaces.RemoveAt(RecentWorkspaces.Count - 1);
        }

        SaveRecentWorkspaces();
    }

    private async Task RenameWorkspaceAtPathAsync(string databasePath, string currentName, CancellationToken cancellationToken)
    {
        // Without the prompt delegate no name can be requested, so nothing is touched.
        if (RequestWorkspaceNameAsync is null)
        {
            StatusMessage = "Rename Workspace is unavailable until the desktop prompt is attached.";
            return;
        }

        // A workspace whose file has vanished is dropped from the recent list instead of being
        // renamed.
        if (!File.Exists(databasePath))
        {
            RemoveRecentWorkspace(databasePath);
            StatusMessage = "Workspace file no longer exists.";
            return;
        }

        var requestedName = await RequestWorkspaceNameAsync("Rename Workspace", currentName, cancellationToken);
        // Null or whitespace input, including a dismissed prompt, becomes "" and counts as
        // cancelled. Otherwise the name is trimmed, so "  Q3 Audit " becomes "Q3 Audit".
        var displayName = NormalizeWorkspaceDisplayName(requestedName);
        if (string.IsNullOrWhiteSpace(displayName))
        {
            StatusMessage = "Rename Workspace cancelled.";
            return;
        }

        // The passphrase comes from the key file next to the database; without it the store cannot
        // be opened.
        var keyPath = GetWorkspaceKeyPath(databasePath);
        if (!File.Exists(keyPath))
        {
            StatusMessage = "Workspace key file was not found beside the encrypted database.";
            return;
        }

        // Trimming removes surrounding whitespace such as a trailing newline, which would
        // otherwise become part of the passphrase.
        var passphrase = (await File.ReadAllTextAsync(keyPath, cancellationToken)).Trim();

        // These awaits keep the default context capture, unlike PersistAttachmentFolderAsync, and
        // view-bound properties are set after them.
        await using var store = await EncryptedWorkspaceStore.OpenAsync(databasePath, passphrase, cancellationToken);
        // A store without metadata gets fresh metadata under the old name, so the rename can still
        // be saved.
        var metadata = await store.LoadMetadataAsync(cancellationToken)
            ?? WorkspaceMetadata.Create(currentName, null, null, 0);
        var renamedMetadata = metadata with
        {
            DisplayName = displayName,
            UpdatedAt = DateTimeOffset.UtcNow
        };
        await store.SaveMetadataAsync(renamedMetadata, cancellationToken);

        // Replacing in place keeps the entry's position in the recent list instead of moving it to
        // the front.
        ReplaceRecentWorkspace(
            databasePath,
            displayName,
            BuildRecentWorkspaceSummary(renamedMetadata),
            "Stored locally on this Mac");

        // The open workspace's title changes only when the renamed file is the one loaded. The
        // passphrase just read is kept for later store access.
        if (IsCurrentWorkspacePath(databasePath))
        {
            WorkspaceName = displayName;
            _currentWorkspacePassphrase = passphrase;
        }

        StatusMessage = $"Renamed workspace to {displayName}.";
    }

    private async Task DeleteWorkspaceAtPathAsync(string databasePath, string displayName, CancellationToken cancellationToken)
    {
        if (ConfirmDeleteWorkspaceAsync is null)
        {
            StatusMessage = "Delete Workspace is unavailable until the desktop confirmation is attached.";
            return;
        }

        if (!File.Exists(databasePath))
        {
            RemoveRecentWorkspace(databasePath);
            StatusMessage = "Workspace file no longer exists.";
            return;
        }

        var confirmed = await ConfirmDeleteWorkspaceAsync(displayName, databasePath, cancellationToken);
        if (!confirmed)
        {
            StatusMessage = "Delete Workspace cancelled.";
            return;
        }

        // Whether this is the open workspace is checked before deleting, while the current path
        // still matches.
        var deletingCurrentWorkspace = IsCurrentWorkspacePath(databasePath);
        var keyPath = GetWorkspaceKeyPath(databasePath);
        try
        {
            File.Delete(databasePath);
            // The key file is removed only if present; its absence does not stop the deletion.
            if (File.Exists(keyPath))
            {
                File.Delete(keyPath);
            }

            var folderPath = Path.GetDirectoryName(databasePath);
            // The containing folder is removed only when nothing else is left in it, so unrelated
            // files keep it in place.
            if (!string.IsNullOrWhiteSpace(folderPath) && Directory.Exists(folderPath) && !Directory.EnumerateFileSystemEntries(folderPath).Any())
            {
                Directory.Delete(folderPath);
            }
        }
        catch (IOException error)
        {
            StatusMessage = $"Could not delete workspace: {error.Message}";
            return;
        }
        catch (UnauthorizedAccessException error)
        {
            StatusMessage = $"Could not delete workspace: {error.Message}";
            return;
        }

        RemoveRecentWorkspace(databasePath);
        // An open workspace being deleted is closed so the view no longer shows data from the
        // removed file.
        if (deletingCurrentWorkspace)
        {
            CloseWorkspace();
            StatusMessage = $"Deleted workspace {displayName}.";
        }
        else
        {
            StatusMessage = $"Deleted workspace {displayName}.";
        }
    }

    private void ReplaceRecentWorkspace(string databasePath, string displayName, string summary, string locationText)
    {
        // An existing entry is overwritten at its index. An unknown path is inserted at the front.
        var index = FindRecentWorkspaceIndex(databasePath);
        if (index >= 0)
        {
            RecentWorkspaces[index] = new RecentWorkspaceViewModel(displayName, databasePath, summary, locationText);
        }
        else
        {
            RecentWorkspaces.Insert(0, new RecentWorkspaceViewModel(displayName, databasePath, summary, locationText));
        }

        SaveRecentWorkspaces();
    }

    private void RemoveRecentWorkspace(string databasePath)
    {
        var index = FindRecentWorkspaceIndex(databasePath);
        // The list is rewritten only when an entry was actually removed.
        if (index >= 0)
        {
            RecentWorkspaces.RemoveAt(index);
            SaveRecentWorkspaces();
        }
    }

    /// <summary>
    /// Linear ordinal search; returns -1 when absent. Paths that differ only in letter case count
    /// as different.
    /// </summary>
    private int FindRecentWorkspaceIndex(string databasePath)
    {
        for (var i = 0; i < RecentWorkspaces.Count; i++)
        {
            if (string.Equals(RecentWorkspaces[i].DatabasePath, databasePath, StringComparison.Ordinal))
            {
                return i;
            }
        }

        return -1;
    }

    private bool IsCurrentWorkspacePath(string databasePath)
    {
        // With no workspace open, a blank current path matches nothing, including a blank
        // argument.
        return !string.IsNullOrWhiteSpace(_currentWorkspaceDatabasePath)
               && string.Equals(_currentWorkspaceDatabasePath, databasePath, StringComparison.Ordinal);
    }

    private static string GetWorkspaceKeyPath(string databasePath)
    {
        // For example "/data/ws/records.db" gives "/data/ws/workspace.key". A path with no
        // directory part yields the bare relative name "workspace.key".
        return Path.Combine(Path.GetDirectoryName(databasePath) ?? "", "workspace.key");
    }

    private static string NormalizeWorkspaceDisplayName(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? "" : value.Trim();
    }

    private static string BuildRecentWorkspaceSummary(WorkspaceMetadata metadata)
    {
        // The fallback order is the latest import summary, then snapshot count, then source file
        // name. With no import summary, a blank ImportKind and 3 snapshots the result is
        // "Encrypted workspace - 3 snapshots". With 1 snapshot and source "export.zip" it is
        // "Encrypted workspace - export.zip".
        if (!string.IsNullOrWhiteSpace(metadata.LatestImportSummary))
        {
            return metadata.LatestImportSummary;
        }

        var source = string.IsNullOrWhiteSpace(metadata.ImportKind) ? "Encrypted workspace" : metadata.ImportKind;
        if (metadata.SnapshotCount > 1)
        {
            return $"{source} - {metadata.SnapshotCount:N0} snapshots";
        }

        return string.IsNullOrWhiteSpace(metadata.SourceFileName)
            ? source
            : $"{source} - {metadata.SourceFileName}";
    }

    private void LoadRecentWorkspaces()
    {
        var path = GetRecentWorkspacesPath();
        if (!File.Exists(path))
        {
            return;
        }

        try
        {
            // Entries are appended after any already in RecentWorkspaces, and the cap of six
            // counts those too.
            var items = JsonSerializer.Deserialize<List<RecentWorkspaceItem>>(File.ReadAllText(path), (JsonSerializerOptions?)null) ?? [];
            var pruned = false;
            foreach (var item in items.Where(static item => !string.IsNullOrWhiteSpace(item.DatabasePath)))
            {
                // Stopping here at six entries means later stored entries are dropped. Marking
                // pruned makes the shortened list get written back.
                if (RecentWorkspaces.Count >= 6)
                {
                    pruned = true;
                    break;
                }

                // Entries whose database file is gone are skipped and removed from the saved file
                // on rewrite.
                if (!File.Exists(item.DatabasePath))
                {
                    pruned = true;
                    continue;
                }

                RecentWorkspaces.Add(new RecentWorkspaceViewModel(
                    string.IsNullOrWhiteSpace(item.DisplayName) ? Path.GetFileNameWithoutExtension(item.DatabasePath) : item.DisplayName,
                    item.DatabasePath,
                    item.Summary,
                    item.LocationText));
            }

            if (pruned)
            {
                SaveRecentWorkspaces();
            }
        }
        catch (JsonException)
        {
            // Malformed JSON discards the whole list, including entries already added in this
            // call; file read errors are not caught.
            RecentWorkspaces.Clear();
        }
    }

    private void SaveRecentWorkspaces()
    {
        var path = GetRecentWorkspacesPath();
        // Creates the settings folder if needed, then overwrites the file with the full current
        // list.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var items = RecentWorkspaces
            .Select(item => new RecentWorkspaceItem(
                item.DisplayName,
                item.DatabasePath,
                item.Summary,
                item.LocationText))
            .ToList();
        File.WriteAllText(path, JsonSerializer.Serialize(items));
    }

    private void LoadSavedSearches()
    {
        var path = GetSavedSearchesPath();
        if (!File.Exists(path))
        {
            return;
        }

        try
        {
            // The size limit is checked before the file is read, so an oversized file is never
            // loaded into memory.
            if (new FileInfo(path).Length > MaxSavedSearchesFileBytes)
            {
                SavedSearches.Clear();
                StatusMessage = "Saved searches were skipped because the local file is unexpectedly large.";
                return;
            }

            var items = JsonSerializer.Deserialize<List<SavedSearchItem>>(File.ReadAllText(path), SavedSearchJsonOptions) ?? [];
            // An entry is kept only with a non-blank Id and Name and at least one of a query, a
            // condition or a selected section. Null lists are treated as empty.
            foreach (var item in items.Where(static item =>
                         !string.IsNullOrWhiteSpace(item.Id) &&
                         !string.IsNullOrWhiteSpace(item.Name) &&
                         (!string.IsNullOrWhiteSpace(item.Query) ||
                          (item.Conditions?.Count ?? 0) > 0 ||
                          (item.SelectedSections?.Count ?? 0) > 0)))
            {
                SavedSearches.Add(new SavedSearchViewModel(
                    item.Id,
                    item.Name,
                    item.Query,
                    NormalizeMatchMode(item.MatchMode),
                    item.SelectedSections ?? [],
                    (item.Conditions ?? [])
                        .Select(static condition => new AdvancedSearchCondition(
                            condition.Field,
                            condition.Operator,
                            condition.Value))
                        .ToList()));
            }
        }
        catch (JsonException)
        {
            // Bad JSON drops every saved search, including any added before the error.
            SavedSearches.Clear();
        }
    }

    private void SaveSavedSearches()
    {
        var path = GetSavedSearchesPath();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var items = SavedSearches.Select(ToSavedSearchItem).ToList();
        // Uses the same serializer options as LoadSavedSearches so saved files read back in the
        // same shape.
        File.WriteAllText(path, JsonSerializer.Serialize(items, SavedSearchJsonOptions));
    }

    private void LoadAppearancePreferences()
    {
        var path = GetAppearancePreferencesPath();
        // With no file the current values stay as they are, but they are still applied below.
        if (File.Exists(path))
        {
            try
            {
                var item = JsonSerializer.Deserialize<AppearancePreferencesItem>(File.ReadAllText(path), SavedSearchJsonOptions);
                if (item is not null)
                {
                    SelectedAppearanceTheme = NormalizeAppearanceTheme(item.Theme);
                    IsGreyscaleMode = item.Greyscale;
                    // A file without RowColorCoding turns row colouring on. A missing Greyscale
                    // reads as false.
                    IsRowColorCodingEnabled = item.RowColorCoding ?? true;
                }
            }
            catch (JsonException)
            {
                // Malformed JSON resets all three preferences to their defaults.
                SelectedAppearanceTheme = "System";
                IsGreyscaleMode = false;
                IsRowColorCodingEnabled = true;
            }
        }

        ApplyAppearancePreferences();
    }

    private void SaveAppearancePreferencesFile()
    {
        var path = GetAppearancePreferencesPath();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The theme is normalized before saving, so only "Light", "Dark" or "System" is ever
        // written.
        var item = new AppearancePreferencesItem(
            NormalizeAppearanceTheme(SelectedAppearanceTheme),
            IsGreyscaleMode,
            IsRowColorCodingEnabled);
        File.WriteAllText(path, JsonSerializer.Serialize(item, SavedSearchJsonOptions));
    }

    private void ApplyAppearancePreferences()
    {
        SelectedAppearanceTheme = NormalizeAppearanceTheme(SelectedAppearanceTheme);

        // Without a running Avalonia application the theme variant is not touched, but the summary
        // text is still built.
        if (Avalonia.Application.Current is not null)
        {
            // "System" maps to ThemeVariant.Default, which follows the platform setting.
            // ActualThemeVariant then gives the variant really in use.
            Avalonia.Application.Current.RequestedThemeVariant = SelectedAppearanceTheme switch
            {
                "Light" => Avalonia.Styling.ThemeVariant.Light,
                "Dark" => Avalonia.Styling.ThemeVariant.Dark,
                _ => Avalonia.Styling.ThemeVariant.Default
            };
            UpdateEffectiveThemeVariant(Avalonia.Application.Current.ActualThemeVariant);
        }

        var themeText = SelectedAppearanceTheme == "System" ? "Theme follows the system setting" : $"{SelectedAppearanceTheme} theme selected";
        var colorText = IsGreyscaleMode ? "greyscale preference on" : "full colour preference on";
        var rowColorText = IsRowColorCodingEnabled ? "row colours on" : "row colours off";
        // Example result: "Theme follows the system setting; full colour preference on; row
        // colours on."
        AppearanceSummary = $"{themeText}; {colorText}; {rowColorText}.";
    }

    public void UpdateEffectiveThemeVariant(Avalonia.Styling.ThemeVariant themeVariant)
    {
        // Every variant that is not dark, including Default, is reported as "Light".
        EffectiveAppearanceTheme = IsDarkThemeVariant(themeVariant) ? "Dark" : "Light";
    }

    private static bool IsDarkThemeVariant(Avalonia.Styling.ThemeVariant themeVariant)
    {
        // Compares variant keys as strings, ignoring case. A null variant or key never equals the
        // Dark key, so it returns false.
        return string.Equals(themeVariant?.Key?.ToString(), Avalonia.Styling.ThemeVariant.Dark.Key?.ToString(), StringComparison.OrdinalIgnoreCase);
    }

    private static string NormalizeAppearanceTheme(string? value)
    {
        // Matching is case-sensitive after trimming: " Dark " becomes "Dark", while "light" falls
        // back to "System".
        return value?.Trim() switch
        {
            "Light" => "Light",
            "Dark" => "Dark",
            _ => "System"
        };
    }

    private void LoadAppLinkSettings()
    {
        var path = GetAppLinkSettingsPath();
        if (!File.Exists(path))
        {
            return;
        }

        try
        {
            var item = JsonSerializer.Deserialize<AppLinkSettingsItem>(File.ReadAllText(path), SavedSearchJsonOptions);
            if (item is null)
            {
                return;
            }

            // Only values that TryNormalizeHttpUrl accepts replace the current URL, in the form it
            // returns. A rejected or missing value leaves the existing URL unchanged.
            if (TryNormalizeHttpUrl(item.RegistrationUrl, out var registrationUrl))
            {
                RegistrationUrl = registrationUrl;
            }

            if (TryNormalizeHttpUrl(item.GardeVoHomeUrl, out var homeUrl))
            {
                GardeVoHomeUrl = homeUrl;
            }
        }
        catch (JsonException)
        {
            // Malformed JSON restores both URLs to their defaults rather than keeping current
            // values.
            RegistrationUrl = DefaultRegistrationUrl;
            GardeVoHomeUrl = DefaultGardeVoHomeUrl;
        }
    }

    private void SaveAppLinkSettingsFile()
    {
        var path = GetAppLinkSettingsPath();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Writes the current URLs as they are, using the same options that LoadAppLinkSettings
        // reads with.
        var item = new AppLinkSettingsItem(RegistrationUrl, GardeVoHomeUrl);
        File.WriteAllText(path, JsonSerializer.Serialize(item, SavedSearchJsonOptions));
    }
}
