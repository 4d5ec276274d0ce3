/*
 * Saves the current report data into an encrypted workspace store and returns the database path,
 * passphrase and metadata that were used. When a workspace path and passphrase are already held
 * and the database file still exists, that store is reopened and its contents are overwritten in
 * place. Otherwise a new timestamped directory is created under the workspace root, holding a
 * fresh database and a key file with a random passphrase.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using GardeVo.QuareVik.App.Services;
using GardeVo.QuareVik.Core;
using GardeVo.QuareVik.Storage;

namespace GardeVo.QuareVik.App.ViewModels;

public partial class MainWindowViewModel
{
    /// <summary>
    /// Either branch ends by writing report data and then import settings into the chosen store,
    /// and the returned result tells the caller which store now holds the workspace.
    /// </summary>
    private async Task<WorkspaceSaveResult> SaveAsNewWorkspaceCoreAsync(
        string displayName,
        string? sourceFileName,
        string? importKind,
        int snapshotCount,
        string? latestImportSummary,
        ReportData reportData,
        string? sourceLocalPath,
        string? sourceXml,
        CancellationToken cancellationToken)
    {
        // Metadata starts from the arguments, with the current PII visibility and privacy-notice
        // flags copied from the view model.
        var metadata = WorkspaceMetadata.Create(displayName, sourceFileName, importKind, snapshotCount, latestImportSummary) with
        {
            IsPiiVisible = IsPiiVisible,
            IsPrivacyNoticeAcknowledged = IsPrivacyNoticeAcknowledged
        };

        // All three conditions must hold to reuse the open workspace; if the file has been
        // deleted, control falls through and a new workspace is created instead.
        if (!string.IsNullOrWhiteSpace(_currentWorkspaceDatabasePath) &&
            !string.IsNullOrWhiteSpace(_currentWorkspacePassphrase) &&
            File.Exists(_currentWorkspaceDatabasePath))
        {
            await using var currentStore = await EncryptedWorkspaceStore.OpenAsync(
                _currentWorkspaceDatabasePath,
                _currentWorkspacePassphrase,
                cancellationToken).ConfigureAwait(false);
            var existingMetadata = await currentStore.LoadMetadataAsync(cancellationToken).ConfigureAwait(false);
            if (existingMetadata is not null)
            {
                // Keeps the existing workspace's identity, name and creation time, so the
                // displayName argument is ignored here; only UpdatedAt and the two flags change.
                metadata = metadata with
                {
                    WorkspaceId = existingMetadata.WorkspaceId,
                    DisplayName = existingMetadata.DisplayName,
                    CreatedAt = existingMetadata.CreatedAt,
                    UpdatedAt = DateTimeOffset.UtcNow,
                    IsPiiVisible = IsPiiVisible,
                    IsPrivacyNoticeAcknowledged = IsPrivacyNoticeAcknowledged
                };
            }

            await currentStore.SaveMetadataAsync(metadata, cancellationToken).ConfigureAwait(false);
            await currentStore.SaveReportDataAsync(reportData, cancellationToken).ConfigureAwait(false);
            await ReplaceImportSettingsAsync(currentStore, sourceLocalPath, sourceXml, cancellationToken).ConfigureAwait(false);
            // The existing path and passphrase are returned unchanged.
            return new WorkspaceSaveResult(_currentWorkspaceDatabasePath, _currentWorkspacePassphrase, metadata);
        }

        var workspaceRootPath = GetWorkspaceRoot();
        Directory.CreateDirectory(workspaceRootPath);

        var sanitizedName = SanitizeFileName(displayName);
        // The name is a 14-digit UTC timestamp, then a hyphen, then the sanitized display name, so
        // saves of the same name in different seconds get separate directories.
        var workspaceDirectoryName = $"{DateTimeOffset.UtcNow:yyyyMMddHHmmss}-{sanitizedName}";
        var workspaceDirectoryPath = Path.Combine(workspaceRootPath, workspaceDirectoryName);
        Directory.CreateDirectory(workspaceDirectoryPath);

        var databasePath = Path.Combine(workspaceDirectoryPath, "workspace.quarevik.sqlite");
        var keyFilePath = Path.Combine(workspaceDirectoryPath, "workspace.key");
        // Hex encoding yields two uppercase characters per random byte, so the passphrase length
        // is twice ProtectedStandaloneKeySizeBytes.
        var passphrase = Convert.ToHexString(RandomNumberGenerator.GetBytes(ProtectedStandaloneKeySizeBytes));
        // The key file, readable by its owner only, is written before the store is created, so
        // the database never exists without its key beside it.
        await SecureGardeVoTokenStore.WriteOwnerOnlyAsync(keyFilePath, Encoding.UTF8.GetBytes(passphrase), cancellationToken).ConfigureAwait(false);

        // The store is created with the metadata and disposed when the block ends, before the
        // result is returned.
        await using (var store = await EncryptedWorkspaceStore.CreateAsync(databasePath, passphrase, metadata, cancellationToken).ConfigureAwait(false))
        {
            await store.SaveReportDataAsync(reportData, cancellationToken).ConfigureAwait(false);
            await ReplaceImportSettingsAsync(store, sourceLocalPath, sourceXml, cancellationToken).ConfigureAwait(false);
        }

        return new WorkspaceSaveResult(databasePath, passphrase, metadata);
    }
}
