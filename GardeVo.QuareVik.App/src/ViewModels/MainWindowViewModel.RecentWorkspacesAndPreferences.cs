/*
 * Keeps the main window's recent-workspace list and its per-user settings on disk, and renames or
 * deletes encrypted workspaces from that list. Rename and delete check the file, ask through a
 * prompt delegate that must already be attached, act on disk, and then update RecentWorkspaces,
 * which is rewritten to JSON on every change. Each settings area has a Load method that reads its
 * own JSON file and falls back to defaults on bad JSON, and a matching Save method that writes the
 * current property values back. Saved searches can also be turned into a share payload and parsed
 * back from three accepted JSON shapes.
 */
using System.Collections;
using System.ComponentModel;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Avalonia;
using System.Threading;
using System.Windows.Input;
using Avalonia.Styling;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GardeVo.QuareVik.App.Services;
using GardeVo.QuareVik.Core;
using GardeVo.QuareVik.Export;
using GardeVo.QuareVik.Reports;
using GardeVo.QuareVik.Storage;

namespace GardeVo.QuareVik.App.ViewModels;

public partial class MainWindowViewModel
{
    /// <summary>
    /// Renames a workspace by rewriting the display name inside its encrypted metadata, not by
    /// moving any file. It opens the store with the passphrase from the key file beside the
    /// database and saves the changed metadata. It then refreshes the recent entry.
    /// ConfigureAwait(true) resumes on the captured context, so the view-model properties set after
    /// each await are updated where they were read.
    /// </summary>
    private async Task RenameWorkspaceAtPathAsync(
        string databasePath,
        string currentName,
        CancellationToken cancellationToken)
    {
        if (RequestWorkspaceNameAsync is null)
        {
            StatusMessage = "Rename Workspace is unavailable until the desktop prompt is attached.";
            return;
        }

        // A missing database also drops its stale recent entry, so the list heals itself when a
        // user picks a workspace that has since gone.
        if (!File.Exists(databasePath))
        {
            RemoveRecentWorkspace(databasePath);
            StatusMessage = "Workspace file no longer exists.";
            return;
        }

        var renamedName = await RequestWorkspaceNameAsync("Rename Workspace", currentName, cancellationToken)
            .ConfigureAwait(true);
        var displayName = NormalizeWorkspaceDisplayName(renamedName);
        // A blank or whitespace-only reply counts as a cancel, because normalization turns it into
        // an empty string.
        if (string.IsNullOrWhiteSpace(displayName))
        {
            StatusMessage = "Rename Workspace cancelled.";
            return;
        }

        var keyPath = GetWorkspaceKeyPath(databasePath);
        if (!File.Exists(keyPath))
        {
            StatusMessage = "Workspace key file was not found beside the encrypted database.";
            return;
        }

        // The key file holds the passphrase as text. Trimming removes a trailing newline that
        // would otherwise change the passphrase.
        var passphrase = (await File.ReadAllTextAsync(keyPath, cancellationToken).ConfigureAwait(true)).Trim();
        await using var store = await EncryptedWorkspaceStore
            .OpenAsync(databasePath, passphrase, cancellationToken)
            .ConfigureAwait(true);
        // A store with no metadata yet gets a fresh record built from the current name, so a
        // rename still succeeds and creates the metadata.
        var metadata = await store.LoadMetadataAsync(cancellationToken).ConfigureAwait(true)
            ?? WorkspaceMetadata.Create(currentName, null, null, 0, null);
        // A record copy changes only the name and timestamp and keeps the import details the
        // summary is built from.
        var renamedMetadata = metadata with
        {
            DisplayName = displayName,
            UpdatedAt = DateTimeOffset.UtcNow
        };
        await store.SaveMetadataAsync(renamedMetadata, cancellationToken).ConfigureAwait(true);
        ReplaceRecentWorkspace(databasePath, displayName, BuildRecentWorkspaceSummary(renamedMetadata), "Stored locally on this Mac");

        if (IsCurrentWorkspacePath(databasePath))
        {
            WorkspaceName = displayName;
            // The passphrase is stored again for the open workspace so later saves in this session
            // use the same value that was just read from the key file.
            _currentWorkspacePassphrase = passphrase;
        }

        StatusMessage = $"Renamed workspace to {displayName}.";
    }

    /// <summary>
    /// Deletes a workspace folder's contents after confirmation. It deletes the database file, then
    /// the workspace.key beside it if there is one, then the parent directory only if nothing else
    /// is left in it. The recent list and the open workspace change only after the file work
    /// succeeds.
    /// </summary>
    private async Task DeleteWorkspaceAtPathAsync(
        string databasePath,
        string displayName,
        CancellationToken cancellationToken)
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

        var confirmed = await ConfirmDeleteWorkspaceAsync(displayName, databasePath, cancellationToken)
            .ConfigureAwait(true);
        if (!confirmed)
        {
            StatusMessage = "Delete Workspace cancelled.";
            return;
        }

        // Read before deletion so the later CloseWorkspace decision uses the state the user
        // confirmed against.
        var deletingCurrentWorkspace = IsCurrentWorkspacePath(databasePath);
        var keyPath = GetWorkspaceKeyPath(databasePath);
        try
        {
            File.Delete(databasePath);
            if (File.Exists(keyPath))
            {
                File.Delete(keyPath);
            }

            // The directory check stops the delete from removing a folder the user shares with
            // other files. Directory.Delete here is non-recursive and only reached when the folder
            // is empty.
            var directoryPath = Path.GetDirectoryName(databasePath);
            if (!string.IsNullOrWhiteSpace(directoryPath)
                && Directory.Exists(directoryPath)
                && !Directory.EnumerateFileSystemEntries(directoryPath).Any())
            {
                Directory.Delete(directoryPath);
            }
        }
        catch (IOException exception)
        {
            StatusMessage = $"Could not delete workspace: {exception.Message}";
            return;
        }
        catch (UnauthorizedAccessException exception)
        {
            StatusMessage = $"Could not delete workspace: {exception.Message}";
            return;
        }

        RemoveRecentWorkspace(databasePath);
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

    /// <summary>
    /// Upserts a recent entry by database path. An existing entry is replaced at its current
    /// position, so renaming does not reorder the list, while a new path is inserted at the top.
    /// The list is saved to disk each time.
    /// </summary>
    private void ReplaceRecentWorkspace(
        string databasePath,
        string displayName,
        string summary,
        string locationText)
    {
        var existingIndex = FindRecentWorkspaceIndex(databasePath);
        if (existingIndex >= 0)
        {
            RecentWorkspaces[existingIndex] = new RecentWorkspaceViewModel(
                displayName,
                databasePath,
                summary,
                locationText);
        }
        else
        {
            RecentWorkspaces.Insert(0, new RecentWorkspaceViewModel(
                displayName,
                databasePath,
                summary,
                locationText));
        }

        SaveRecentWorkspaces();
    }

    private void RemoveRecentWorkspace(string databasePath)
    {
        var existingIndex = FindRecentWorkspaceIndex(databasePath);
        if (existingIndex >= 0)
        {
            RecentWorkspaces.RemoveAt(existingIndex);
            SaveRecentWorkspaces();
        }
    }

    /// <summary>
    /// Linear search with ordinal, case-sensitive comparison, so two paths differing only in letter
    /// case are treated as different workspaces. Returns -1 when there is no match.
    /// </summary>
    private int FindRecentWorkspaceIndex(string databasePath)
    {
        for (var index = 0; index < RecentWorkspaces.Count; index++)
        {
            if (string.Equals(RecentWorkspaces[index].DatabasePath, databasePath, StringComparison.Ordinal))
            {
                return index;
            }
        }

        return -1;
    }

    /// <summary>
    /// False whenever no workspace is open, even if databasePath is also blank.
    /// </summary>
    private bool IsCurrentWorkspacePath(string databasePath)
    {
        return !string.IsNullOrWhiteSpace(_currentWorkspaceDatabasePath)
            && string.Equals(_currentWorkspaceDatabasePath, databasePath, StringComparison.Ordinal);
    }

    /// <summary>
    /// The key file always sits in the same folder as the database under a fixed name. A path with
    /// no directory part yields a bare relative "workspace.key".
    /// </summary>
    private static string GetWorkspaceKeyPath(string databasePath)
    {
        return Path.Combine(Path.GetDirectoryName(databasePath) ?? "", "workspace.key");
    }

    private static string NormalizeWorkspaceDisplayName(string value)
    {
        return string.IsNullOrWhiteSpace(value) ? "" : value.Trim();
    }

    /// <summary>
    /// Prefers the stored import summary. Otherwise it builds "kind - detail". For example, with no
    /// summary, a blank ImportKind and SnapshotCount 3, it gives "Encrypted workspace - 3
    /// snapshots". With SnapshotCount 1 and SourceFileName "a.csv" it gives "Encrypted workspace -
    /// a.csv". N0 adds thousands separators in the current culture.
    /// </summary>
    private static string BuildRecentWorkspaceSummary(WorkspaceMetadata metadata)
    {
        if (!string.IsNullOrWhiteSpace(metadata.LatestImportSummary))
        {
            return metadata.LatestImportSummary;
        }

        var kind = string.IsNullOrWhiteSpace(metadata.ImportKind)
            ? "Encrypted workspace"
            : metadata.ImportKind;
        return metadata.SnapshotCount > 1
            ? $"{kind} - {metadata.SnapshotCount:N0} snapshots"
            : string.IsNullOrWhiteSpace(metadata.SourceFileName)
                ? kind
                : $"{kind} - {metadata.SourceFileName}";
    }

    /// <summary>
    /// Fills RecentWorkspaces from the saved JSON. It skips blank paths and files that no longer
    /// exist, and stops at six entries. Whenever anything was dropped the file is rewritten, so it
    /// shrinks to match. For example, eight saved entries that all exist load as six, and the file
    /// is saved with six.
    /// </summary>
    private void LoadRecentWorkspaces()
    {
        var path = GetRecentWorkspacesPath();
        if (!File.Exists(path))
        {
            return;
        }

        try
        {
            var json = File.ReadAllText(path);
            var saved = JsonSerializer.Deserialize<List<RecentWorkspaceItem>>(json) ?? [];
            var removedMissingWorkspace = false;
            // Entries without a path are filtered out silently and do not by themselves trigger a
            // rewrite.
            foreach (var item in saved.Where(item => !string.IsNullOrWhiteSpace(item.DatabasePath)))
            {
                if (RecentWorkspaces.Count >= 6)
                {
                    removedMissingWorkspace = true;
                    break;
                }

                if (!File.Exists(item.DatabasePath))
                {
                    removedMissingWorkspace = true;
                    continue;
                }

                // An entry with no display name falls back to the database file name without its
                // extension.
                RecentWorkspaces.Add(new RecentWorkspaceViewModel(
                    string.IsNullOrWhiteSpace(item.DisplayName) ? Path.GetFileNameWithoutExtension(item.DatabasePath) : item.DisplayName,
                    item.DatabasePath,
                    item.Summary,
                    item.LocationText));
            }

            if (removedMissingWorkspace)
            {
                SaveRecentWorkspaces();
            }
        }
        catch (JsonException)
        {
            // Unreadable JSON leaves the list empty. The file on disk is kept until the next save
            // overwrites it.
            RecentWorkspaces.Clear();
        }
    }

    private void SaveRecentWorkspaces()
    {
        var path = GetRecentWorkspacesPath();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var saved = RecentWorkspaces
            .Select(item => new RecentWorkspaceItem(
                item.DisplayName,
                item.DatabasePath,
                item.Summary,
                item.LocationText))
            .ToList();
        // Writes the whole list each time, in its on-screen order, so the first entry on disk is
        // the first shown.
        File.WriteAllText(path, JsonSerializer.Serialize(saved));
    }

    /// <summary>
    /// Appends stored saved searches to SavedSearches. An oversized file is refused before it is
    /// read, with a status message.
    /// </summary>
    private void LoadSavedSearches()
    {
        var path = GetSavedSearchesPath();
        if (!File.Exists(path))
        {
            return;
        }

        try
        {
            var fileInfo = new FileInfo(path);
            if (fileInfo.Length > MaxSavedSearchesFileBytes)
            {
                SavedSearches.Clear();
                StatusMessage = "Saved searches were skipped because the local file is unexpectedly large.";
                return;
            }

            var json = File.ReadAllText(path);
            var saved = JsonSerializer.Deserialize<List<SavedSearchItem>>(json, SavedSearchJsonOptions) ?? [];
            // An entry is kept only if it has an Id and a Name and at least one of a query, a
            // condition or a selected section. Null lists are treated as empty.
            foreach (var item in saved.Where(item =>
                         !string.IsNullOrWhiteSpace(item.Id)
                         && !string.IsNullOrWhiteSpace(item.Name)
                         && (!string.IsNullOrWhiteSpace(item.Query)
                             || (item.Conditions?.Count ?? 0) > 0
                             || (item.SelectedSections?.Count ?? 0) > 0)))
            {
                SavedSearches.Add(new SavedSearchViewModel(
                    item.Id,
                    item.Name,
                    item.Query,
                    NormalizeMatchMode(item.MatchMode),
                    item.SelectedSections ?? [],
                    (item.Conditions ?? []).Select(condition => new AdvancedSearchCondition(
                        condition.Field,
                        condition.Operator,
                        condition.Value)).ToList()));
            }
        }
        catch (JsonException)
        {
            SavedSearches.Clear();
        }
    }

    private void SaveSavedSearches()
    {
        var path = GetSavedSearchesPath();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var saved = SavedSearches.Select(ToSavedSearchItem).ToList();
        File.WriteAllText(path, JsonSerializer.Serialize(saved, SavedSearchJsonOptions));
    }

    /// <summary>
    /// Applies stored theme, greyscale and row-colour settings. ApplyAppearancePreferences runs
    /// even when there is no file, so the current values still reach the application theme and the
    /// summary.
    /// </summary>
    private void LoadAppearancePreferences()
    {
        var path = GetAppearancePreferencesPath();
        if (File.Exists(path))
        {
            try
            {
                var saved = JsonSerializer.Deserialize<AppearancePreferencesItem>(
                    File.ReadAllText(path),
                    SavedSearchJsonOptions);
                if (saved is not null)
                {
                    SelectedAppearanceTheme = NormalizeAppearanceTheme(saved.Theme);
                    IsGreyscaleMode = saved.Greyscale;
                    // A file without the row-colour field keeps row colours on.
                    IsRowColorCodingEnabled = saved.RowColorCoding ?? true;
                }
            }
            catch (JsonException)
            {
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
        var saved = new AppearancePreferencesItem(
            NormalizeAppearanceTheme(SelectedAppearanceTheme),
            IsGreyscaleMode,
            IsRowColorCodingEnabled);
        File.WriteAllText(path, JsonSerializer.Serialize(saved, SavedSearchJsonOptions));
    }

    /// <summary>
    /// Maps the theme name to an Avalonia ThemeVariant, where Default follows the operating system,
    /// then reads back the variant actually in effect. It also builds the summary line, for example
    /// "Dark theme selected; full colour preference on; row colours off.".
    /// </summary>
    private void ApplyAppearancePreferences()
    {
        SelectedAppearanceTheme = NormalizeAppearanceTheme(SelectedAppearanceTheme);
        if (Application.Current is not null)
        {
            Application.Current.RequestedThemeVariant = SelectedAppearanceTheme switch
            {
                "Light" => ThemeVariant.Light,
                "Dark" => ThemeVariant.Dark,
                _ => ThemeVariant.Default
            };
            // ActualThemeVariant, not the requested one, decides Light or Dark, so "System"
            // resolves to what the platform is really showing.
            UpdateEffectiveThemeVariant(Application.Current.ActualThemeVariant);
        }

        var themeText = SelectedAppearanceTheme == "System"
            ? "Theme follows the system setting"
            : $"{SelectedAppearanceTheme} theme selected";
        var greyscalePreference = IsGreyscaleMode ? "greyscale preference on" : "full colour preference on";
        var rowColorPreference = IsRowColorCodingEnabled ? "row colours on" : "row colours off";
        AppearanceSummary = $"{themeText}; {greyscalePreference}; {rowColorPreference}.";
    }

    /// <summary>
    /// Public so the view can report a system theme change. Any variant whose key is not Dark is
    /// shown as Light.
    /// </summary>
    public void UpdateEffectiveThemeVariant(ThemeVariant themeVariant)
    {
        EffectiveAppearanceTheme = IsDarkThemeVariant(themeVariant) ? "Dark" : "Light";
    }

    private static bool IsDarkThemeVariant(ThemeVariant themeVariant)
    {
        // Compares variant keys as text, ignoring case. A null variant or key gives false and
        // therefore Light.
        return string.Equals(themeVariant?.Key?.ToString(), ThemeVariant.Dark.Key?.ToString(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Matching is case-sensitive after trimming. " Dark " becomes "Dark", but "dark", null or
    /// anything else becomes "System".
    /// </summary>
    private static string NormalizeAppearanceTheme(string? value)
    {
        return value?.Trim() switch
        {
            "Light" => "Light",
            "Dark" => "Dark",
            _ => "System"
        };
    }

    /// <summary>
    /// Loads the two link settings. Each URL replaces the current value only if it parses as an
    /// absolute http or https address, so one bad entry does not discard the other. Bad JSON resets
    /// both to their defaults.
    /// </summary>
    private void LoadAppLinkSettings()
    {
        var path = GetAppLinkSettingsPath();
        if (!File.Exists(path))
        {
            return;
        }

        try
        {
            var saved = JsonSerializer.Deserialize<AppLinkSettingsItem>(File.ReadAllText(path), SavedSearchJsonOptions);
            if (saved is null)
            {
                return;
            }

            if (TryNormalizeHttpUrl(saved.RegistrationUrl, out var registrationUrl))
            {
                RegistrationUrl = registrationUrl;
            }

            if (TryNormalizeHttpUrl(saved.GardeVoHomeUrl, out var gardeVoHomeUrl))
            {
                GardeVoHomeUrl = gardeVoHomeUrl;
            }
        }
        catch (JsonException)
        {
            RegistrationUrl = DefaultRegistrationUrl;
            GardeVoHomeUrl = DefaultGardeVoHomeUrl;
        }
    }

    private void SaveAppLinkSettingsFile()
    {
        var path = GetAppLinkSettingsPath();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var saved = new AppLinkSettingsItem(RegistrationUrl, GardeVoHomeUrl);
        File.WriteAllText(path, JsonSerializer.Serialize(saved, SavedSearchJsonOptions));
    }

    /// <summary>
    /// A blank subject falls back to the default, while the body falls back only when it is null,
    /// so an intentionally empty body read from the file is kept.
    /// </summary>
    private void LoadEmailTemplateSettings()
    {
        var path = GetEmailTemplateSettingsPath();
        if (!File.Exists(path))
        {
            return;
        }

        try
        {
            var saved = JsonSerializer.Deserialize<EmailTemplateSettingsItem>(File.ReadAllText(path), SavedSearchJsonOptions);
            if (saved is not null)
            {
                EmailTemplateSubject = string.IsNullOrWhiteSpace(saved.Subject) ? DefaultEmailTemplateSubject : saved.Subject;
                EmailTemplateBody = saved.Body ?? DefaultEmailTemplateBody;
            }
        }
        catch (JsonException)
        {
            EmailTemplateSubject = DefaultEmailTemplateSubject;
            EmailTemplateBody = DefaultEmailTemplateBody;
        }
    }

    private void SaveEmailTemplateSettingsFile()
    {
        var path = GetEmailTemplateSettingsPath();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // On save the subject is trimmed and a whitespace-only body is swapped for the default, so
        // the file never holds an empty body.
        var saved = new EmailTemplateSettingsItem(EmailTemplateSubject.Trim(), string.IsNullOrWhiteSpace(EmailTemplateBody) ? DefaultEmailTemplateBody : EmailTemplateBody);
        File.WriteAllText(path, JsonSerializer.Serialize(saved, SavedSearchJsonOptions));
    }

    /// <summary>
    /// The flag is true only while IsNavigationMenuPinned is assigned from the file, and finally
    /// clears it even after bad JSON. Pin mode is then applied to the groups whether or not the
    /// file existed.
    /// </summary>
    private void LoadMenuPreferences()
    {
        var path = GetMenuPreferencesPath();
        _isLoadingMenuPreferences = true;
        try
        {
            if (File.Exists(path))
            {
                var saved = JsonSerializer.Deserialize<MenuPreferencesItem>(File.ReadAllText(path), SavedSearchJsonOptions);
                IsNavigationMenuPinned = saved?.Pinned ?? false;
            }
        }
        catch (JsonException)
        {
            IsNavigationMenuPinned = false;
        }
        finally
        {
            _isLoadingMenuPreferences = false;
        }

        ApplyNavigationPinMode();
    }

    private void SaveMenuPreferencesFile()
    {
        var path = GetMenuPreferencesPath();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var saved = new MenuPreferencesItem(IsNavigationMenuPinned);
        File.WriteAllText(path, JsonSerializer.Serialize(saved, SavedSearchJsonOptions));
    }

    /// <summary>
    /// The same flag pattern as the menu load is used here. Both onboarding flags default to false
    /// on a missing field or bad JSON, and nothing is applied afterwards.
    /// </summary>
    private void LoadOnboardingPreferences()
    {
        var path = GetOnboardingPreferencesPath();
        _isLoadingOnboardingPreferences = true;
        try
        {
            if (File.Exists(path))
            {
                var saved = JsonSerializer.Deserialize<OnboardingPreferencesItem>(File.ReadAllText(path), SavedSearchJsonOptions);
                IsGettingStartedDismissed = saved?.GettingStartedDismissed ?? false;
                IsPrivacyNoticeAcknowledged = saved?.PrivacyNoticeAcknowledged ?? false;
            }
        }
        catch (JsonException)
        {
            IsGettingStartedDismissed = false;
            IsPrivacyNoticeAcknowledged = false;
        }
        finally
        {
            _isLoadingOnboardingPreferences = false;
        }
    }

    private void SaveOnboardingPreferencesFile()
    {
        var path = GetOnboardingPreferencesPath();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var saved = new OnboardingPreferencesItem(IsGettingStartedDismissed, IsPrivacyNoticeAcknowledged);
        File.WriteAllText(path, JsonSerializer.Serialize(saved, SavedSearchJsonOptions));
    }

    /// <summary>
    /// The summary is refreshed on every path, including when no file exists, so the label never
    /// stays unset.
    /// </summary>
    private void LoadStandaloneExportState()
    {
        var path = GetStandaloneExportStatePath();
        if (!File.Exists(path))
        {
            UpdateStandaloneExportSummary();
            return;
        }

        try
        {
            var saved = JsonSerializer.Deserialize<StandaloneExportStateItem>(File.ReadAllText(path), SavedSearchJsonOptions);
            if (saved is not null)
            {
                LastStandaloneExportVersion = saved.Version ?? "";
                WasLastStandaloneExportProtected = saved.Protected;
            }
        }
        catch (JsonException)
        {
            LastStandaloneExportVersion = "";
            WasLastStandaloneExportProtected = false;
        }

        UpdateStandaloneExportSummary();
    }

    /// <summary>
    /// Records the running app's VersionLabel as the last export and updates the summary before
    /// writing the file. The shown state therefore changes even if the write then throws.
    /// </summary>
    private void SaveStandaloneExportState(bool protectedExport)
    {
        LastStandaloneExportVersion = VersionLabel;
        WasLastStandaloneExportProtected = protectedExport;
        UpdateStandaloneExportSummary();

        var path = GetStandaloneExportStatePath();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var saved = new StandaloneExportStateItem(LastStandaloneExportVersion, WasLastStandaloneExportProtected);
        File.WriteAllText(path, JsonSerializer.Serialize(saved, SavedSearchJsonOptions));
    }

    private void UpdateStandaloneExportSummary()
    {
        // An empty version means no export is recorded. Otherwise, for example, version "2.1" with
        // protection on reads "Last standalone export: 2.1, protected.".
        LastStandaloneExportSummary = string.IsNullOrWhiteSpace(LastStandaloneExportVersion)
            ? "No standalone export recorded on this Mac."
            : WasLastStandaloneExportProtected
                ? $"Last standalone export: {LastStandaloneExportVersion}, protected."
                : $"Last standalone export: {LastStandaloneExportVersion}, plain HTML.";
    }

    /// <summary>
    /// Pinning forces every group open. Item visibility always mirrors IsOpen, so a closed group
    /// hides its items.
    /// </summary>
    private void ApplyNavigationMenuVisibility()
    {
        foreach (var group in NavigationGroups)
        {
            if (IsNavigationMenuPinned)
            {
                group.IsOpen = true;
            }

            group.AreItemsVisible = group.IsOpen;
        }
    }

    /// <summary>
    /// When unpinned, only the group that holds the selected item stays open, and all groups close
    /// if nothing is selected. When pinned, all groups open.
    /// </summary>
    private void ApplyNavigationPinMode()
    {
        var selectedGroup = NavigationGroups.FirstOrDefault(group => group.Items.Any(item => item.IsSelected));
        foreach (var group in NavigationGroups)
        {
            group.IsOpen = IsNavigationMenuPinned || ReferenceEquals(group, selectedGroup);
        }

        ApplyNavigationMenuVisibility();
    }

    /// <summary>
    /// Accepts only absolute http or https URIs after trimming. The result is Uri.ToString(), so a
    /// host-only address gains a trailing slash.
    /// </summary>
    private static bool TryNormalizeHttpUrl(string value, out string normalized)
    {
        normalized = "";
        if (!Uri.TryCreate(value.Trim(), UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
        {
            return false;
        }

        normalized = uri.ToString();
        return true;
    }

    /// <summary>
    /// The stored form keeps the Id. Match mode is normalized on the way out, just as it is on
    /// load.
    /// </summary>
    private static SavedSearchItem ToSavedSearchItem(SavedSearchViewModel item)
    {
        return new SavedSearchItem(
            item.Id,
            item.Name,
            item.Query,
            NormalizeMatchMode(item.MatchMode),
            item.SelectedSections.ToList(),
            item.Conditions.Select(ToConditionItem).ToList());
    }

    /// <summary>
    /// Wraps searches in a payload tagged with a format name and version 1. With no argument it
    /// shares every saved search.
    /// </summary>
    private SavedSearchSharePayload BuildSavedSearchSharePayload(IEnumerable<SavedSearchViewModel>? searches = null)
    {
        return new SavedSearchSharePayload(
            "quarevik-saved-searches",
            1,
            (searches ?? SavedSearches).Select(ToShareItem).ToList());
    }

    /// <summary>
    /// The share form has no Id, so an imported search must be given its own identity.
    /// </summary>
    private static SavedSearchShareItem ToShareItem(SavedSearchViewModel item)
    {
        return new SavedSearchShareItem(
            item.Name,
            item.Query,
            NormalizeMatchMode(item.MatchMode),
            item.SelectedSections.ToList(),
            item.Conditions.Select(ToConditionItem).ToList());
    }

    /// <summary>
    /// Each condition gets a new GUID in "N" format, 32 hex digits without hyphens, every time it
    /// is serialized. Condition ids therefore differ between two saves of the same search.
    /// </summary>
    private static SavedSearchConditionItem ToConditionItem(AdvancedSearchCondition condition)
    {
        return new SavedSearchConditionItem(
            Guid.NewGuid().ToString("N"),
            condition.Field,
            condition.Operator,
            condition.Value);
    }

    /// <summary>
    /// Turns the internal "__any__" sentinel into the label the UI shows. AdvancedFieldServiceName
    /// below does the reverse.
    /// </summary>
    private static string AdvancedFieldDisplayName(string field)
    {
        return string.Equals(field, "__any__", StringComparison.Ordinal)
            ? "Any field"
            : field;
    }

    internal static string AdvancedFieldServiceName(string field)
    {
        // Blank input is also mapped to the sentinel, so a condition with no field chosen searches
        // every field.
        return string.IsNullOrWhiteSpace(field)
            || string.Equals(field, "Any field", StringComparison.Ordinal)
            ? "__any__"
            : field;
    }

    /// <summary>
    /// Tries three JSON shapes in order: the wrapped share payload, a bare array of searches, then
    /// a single search object. A shape that fails to parse or holds no searches falls through to
    /// the next try. For example, a bare array makes the first attempt throw a JsonException and
    /// the second succeed.
    /// </summary>
    private static IEnumerable<SavedSearchShareItem> ParseImportedSavedSearches(string json)
    {
        try
        {
            var payload = JsonSerializer.Deserialize<SavedSearchSharePayload>(json, SavedSearchJsonOptions);
            if (payload?.Searches is { Count: > 0 })
            {
                // The filter is lazy and runs IsValidImportedSearch when the caller enumerates the
                // result.
                return payload.Searches.Where(IsValidImportedSearch);
            }
        }
        catch (JsonException)
        {
        }

        try
        {
            var searches = JsonSerializer.Deserialize<List<SavedSearchShareItem>>(json, SavedSearchJsonOptions);
            if (searches is { Count: > 0 })
            {
                return searches.Where(IsValidImportedSearch);
            }
        }
        catch (JsonException)
        {
        }

        try
        {
            var search = JsonSerializer.Deserialize<SavedSearchShareItem>(json, SavedSearchJsonOptions);
            return search is not null && IsValidImportedSearch(search) ? [search] : [];
        }
        catch (JsonException)
        {
            return [];
        }
    }

    /// <summary>
    /// Imported searches need a name and at least one of a query, a condition or a section, but no
    /// Id, which the share form does not carry.
    /// </summary>
    private static bool IsValidImportedSearch(SavedSearchShareItem item)
    {
        return !string.IsNullOrWhiteSpace(item.Name)
               && (!string.IsNullOrWhiteSpace(item.Query)
                   || item.Conditions.Count > 0
                   || item.SelectedSections.Count > 0);
    }

}
