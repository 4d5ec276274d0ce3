/*
 * Handles the main window's workspace commands: loading bundled demo data into a new encrypted
 * workspace, opening a workspace picked by the user or chosen from the recent list, and renaming
 * or deleting the current or a recent workspace. Both open commands go through
 * OpenWorkspaceFromPathAsync, which reads the passphrase from a workspace.key file beside the
 * database, opens the encrypted store, reads its metadata, report data and stored settings, and
 * passes them to LoadReportData. The fields _currentWorkspaceDatabasePath and
 * _currentWorkspacePassphrase record which workspace is open. Renaming or deleting the current
 * workspace requires that path to be set.
 */
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GardeVo.QuareVik.App.Services;
using GardeVo.QuareVik.App.ViewModels.Features;
using GardeVo.QuareVik.Core;
using GardeVo.QuareVik.Export;
using GardeVo.QuareVik.Import;
using GardeVo.QuareVik.Reports;
using GardeVo.QuareVik.Storage;

namespace GardeVo.QuareVik.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    [RelayCommand]
    private async Task LoadDemoWorkspaceAsync(CancellationToken cancellationToken)
    {
        // The demo load is gated by the data-import permission. When the check returns false, the
        // method stops before any demo data is built or saved.
        if (!EnsureProtectedPermission(_protectedPackagePermissions.AllowDataImports, "Demo workspace load"))
        {
            return;
        }

        ReportData reportData = BuildDemoReportData();
        string sourceXml = BuildDemoSourceXml();
        // The save writes into the open workspace while one is set, so it is let go here and
        // the demo gets a workspace of its own.
        _currentWorkspaceDatabasePath = null;
        _currentWorkspacePassphrase = null;
        WorkspaceSaveResult saveResult = await SaveEncryptedWorkspaceAsync(
            reportData,
            "QuareVik Demo Workspace",
            "quarevik-demo.xml",
            cancellationToken,
            sourceXml: sourceXml,
            importKind: "Demo workspace",
            snapshotCount: 1,
            latestImportSummary: "Bundled demo data").ConfigureAwait(true);
        // The saved demo becomes the current workspace, so later rename or delete commands act on
        // the demo database.
        _currentWorkspaceDatabasePath = saveResult.DatabasePath;
        _currentWorkspacePassphrase = saveResult.Passphrase;

        // The same sourceXml that was saved is passed in, so the in-memory copy matches what the
        // store holds.
        LoadReportData(
            reportData,
            saveResult.Metadata.DisplayName,
            $"Encrypted demo workspace saved: {Path.GetFileName(saveResult.DatabasePath)}",
            sourceXml: sourceXml);
        AddRecentWorkspace(saveResult.Metadata, saveResult.DatabasePath);
        SelectNavigationItem(_defaultItem);
        // The N0 format gives digit grouping without decimals, for example 12345 rows shows as
        // "12,345" under an English culture.
        StatusMessage = $"Loaded demo workspace with {reportData.TableCount:N0} tables and {reportData.TotalRows:N0} rows.";
    }

    [RelayCommand]
    private async Task OpenWorkspaceAsync(CancellationToken cancellationToken)
    {
        // PickWorkspaceDatabaseAsync is a delegate supplied from outside this view model. While it
        // is null, there is no way to ask the user for a path.
        if (PickWorkspaceDatabaseAsync is null)
        {
            StatusMessage = "Open Workspace is unavailable until the desktop file picker is attached.";
            return;
        }

        string? databasePath = await PickWorkspaceDatabaseAsync(cancellationToken).ConfigureAwait(true);
        // A null, empty or whitespace-only result is treated as the user cancelling the picker.
        if (string.IsNullOrWhiteSpace(databasePath))
        {
            StatusMessage = "Open Workspace cancelled.";
            return;
        }

        await OpenWorkspaceFromPathAsync(databasePath, cancellationToken).ConfigureAwait(true);
    }

    [RelayCommand]
    private async Task OpenRecentWorkspaceAsync(RecentWorkspaceViewModel recentWorkspace, CancellationToken cancellationToken)
    {
        // A stale entry is removed and the list is saved again, so the missing file is not offered
        // on later runs.
        if (!File.Exists(recentWorkspace.DatabasePath))
        {
            RecentWorkspaces.Remove(recentWorkspace);
            SaveRecentWorkspaces();
            StatusMessage = "Recent workspace file no longer exists.";
            return;
        }

        await OpenWorkspaceFromPathAsync(recentWorkspace.DatabasePath, cancellationToken).ConfigureAwait(true);
    }

    [RelayCommand]
    private async Task RenameCurrentWorkspaceAsync(CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(_currentWorkspaceDatabasePath))
        {
            StatusMessage = "Open or import a workspace before renaming it.";
            return;
        }

        // The current WorkspaceName value is passed as the name to use for the workspace at the
        // current path.
        await RenameWorkspaceAtPathAsync(_currentWorkspaceDatabasePath, WorkspaceName, cancellationToken).ConfigureAwait(true);
    }

    [RelayCommand]
    private async Task RenameRecentWorkspaceAsync(RecentWorkspaceViewModel? recentWorkspace, CancellationToken cancellationToken)
    {
        // A null parameter, such as a command fired without a selected entry, is ignored without
        // any message.
        if (recentWorkspace == null)
        {
            return;
        }

        await RenameWorkspaceAtPathAsync(recentWorkspace.DatabasePath, recentWorkspace.DisplayName, cancellationToken).ConfigureAwait(true);
    }

    [RelayCommand]
    private async Task DeleteCurrentWorkspaceAsync(CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(_currentWorkspaceDatabasePath))
        {
            StatusMessage = "Open or import a workspace before deleting it.";
            return;
        }

        await DeleteWorkspaceAtPathAsync(_currentWorkspaceDatabasePath, WorkspaceName, cancellationToken).ConfigureAwait(true);
    }

    [RelayCommand]
    private async Task DeleteRecentWorkspaceAsync(RecentWorkspaceViewModel? recentWorkspace, CancellationToken cancellationToken)
    {
        if (recentWorkspace == null)
        {
            return;
        }

        await DeleteWorkspaceAtPathAsync(recentWorkspace.DatabasePath, recentWorkspace.DisplayName, cancellationToken).ConfigureAwait(true);
    }

    private async Task OpenWorkspaceFromPathAsync(string databasePath, CancellationToken cancellationToken)
    {
        string? workspaceDirectory = Path.GetDirectoryName(databasePath);
        // If GetDirectoryName returns null, combining with an empty string gives the bare relative
        // path "workspace.key".
        string keyPath = Path.Combine(workspaceDirectory ?? "", "workspace.key");
        if (!File.Exists(keyPath))
        {
            StatusMessage = "Workspace key file was not found beside the encrypted database.";
            return;
        }

        // Trimming drops surrounding whitespace, such as a trailing line break in the key file,
        // before the text is used as the passphrase.
        string passphrase = (await File.ReadAllTextAsync(keyPath, cancellationToken).ConfigureAwait(true)).Trim();
        // With await using, the store is disposed when the method exits, including when a later
        // read throws. Every read from the store happens before that point.
        await using EncryptedWorkspaceStore store = await EncryptedWorkspaceStore.OpenAsync(databasePath, passphrase, cancellationToken).ConfigureAwait(true);
        WorkspaceMetadata? metadata = await store.LoadMetadataAsync(cancellationToken).ConfigureAwait(true);
        ReportData reportData = await store.LoadReportDataAsync(cancellationToken).ConfigureAwait(true);
        string? attachmentFolderPath = await store.GetSettingAsync("attachments.folderPath", cancellationToken).ConfigureAwait(true);
        // The batch timeline is stored as a serialized setting and is turned back into nested
        // dictionaries here. The result may be null.
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, IReadOnlyList<RecordVersion>>>? batchTimeline = DeserializeBatchTimeline(
            await store.GetSettingAsync("batch.timeline", cancellationToken).ConfigureAwait(true));
        string? sourceXml = await store.GetSettingAsync("source.xml", cancellationToken).ConfigureAwait(true);

        // These fields are set only after every read has succeeded. If opening or reading throws,
        // the previously open workspace stays current.
        _currentWorkspaceDatabasePath = databasePath;
        _currentWorkspacePassphrase = passphrase;
        // Without stored metadata, the display name falls back to the file name, for example
        // "audit" for a database named audit.db.
        LoadReportData(
            reportData,
            metadata?.DisplayName ?? Path.GetFileNameWithoutExtension(databasePath),
            $"Encrypted workspace opened: {Path.GetFileName(databasePath)}",
            batchTimeline,
            sourceXml);
        ApplyWorkspacePrivacyPreferences(metadata);
        RestoreAttachmentFolder(attachmentFolderPath);
        SelectNavigationItem(_defaultItem);
        // When the metadata is missing, a minimal metadata record built from the file name is
        // used, so the workspace still gets a recent-list entry.
        AddRecentWorkspace(
            metadata ?? WorkspaceMetadata.Create(Path.GetFileNameWithoutExtension(databasePath), null, null, 0, null),
            databasePath);
        StatusMessage = $"Opened workspace with {reportData.TableCount:N0} tables and {reportData.TotalRows:N0} rows.";
    }

}
