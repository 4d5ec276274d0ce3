/*
 * Exports the transaction trail report as CSV and saves import snapshots into an encrypted
 * workspace store. The export turns each chain into one row per node, repeating the chain's fields
 * on every row. It passes headers, rows and the PII visibility flag to the CSV export service.
 * Saving reuses the current workspace database when a path and passphrase are held and the file
 * exists. Otherwise it creates a timestamped folder, writes a random hex passphrase to an
 * owner-only key file, and then creates a new database. On either path, metadata is written first,
 * then report data, then import settings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GardeVo.QuareVik.App.Services;
using GardeVo.QuareVik.Core;
using GardeVo.QuareVik.Storage;

namespace GardeVo.QuareVik.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    public async Task ExportCsvAsync(CancellationToken cancellationToken)
    {
        // Stops before any report is built when the package's CSV export permission is not
        // granted.
        if (!EnsureProtectedPermission(_protectedPackagePermissions.AllowCsvExports, "Transaction Trail CSV export"))
        {
            return;
        }

        // The picker is a delegate that the desktop layer must attach; without it the export
        // cannot obtain a destination.
        if (PickCsvDestinationAsync is null)
        {
            StatusMessage = "Transaction Trail CSV export is unavailable until the desktop save picker is attached.";
            return;
        }

        var report = BuildTransactionTrailReport();
        // One tuple per node, so a chain with three nodes yields three rows that share the same
        // chain columns, and a chain with no nodes contributes no rows.
        var rows = report.Chains
            .SelectMany(chain => chain.Nodes.Select(node => (chain, node)))
            .ToList();
        if (rows.Count == 0)
        {
            StatusMessage = "There are no transaction trail rows to export.";
            return;
        }

        // The date in the suggested name comes from UTC, so near midnight it can differ from the
        // user's local date.
        var suggestedFileName = $"Transaction_Trail_Export_{DateTimeOffset.UtcNow:yyyy-MM-dd}.csv";
        // A null destination means the picker was dismissed; otherwise await using disposes the
        // stream after the export finishes or fails.
        await using var destination = await PickCsvDestinationAsync(suggestedFileName, cancellationToken).ConfigureAwait(true);
        if (destination is null)
        {
            StatusMessage = "Transaction Trail CSV export cancelled.";
            return;
        }

        // Contact is listed as a PII column only while PII is hidden; the service receives both
        // this list and IsPiiVisible.
        var csvData = new TableData
        {
            Headers =
            [
                "View Mode",
                "Chain Status",
                "Chain Type",
                "Detailed Type",
                "Root Section",
                "Root Ref",
                "Contact",
                "Chain Date",
                "Chain Amount",
                "Currency",
                "Missing Links",
                "Node Section",
                "Node Ref",
                "Node Date",
                "Node Amount",
                "Node Status"
            ],
            Rows = [],
            PiiColumns = IsPiiVisible ? [] : ["Contact"]
        };
        // Keys must match the Headers entries exactly, since the dictionary compares them
        // ordinally. Amounts use N2 with the invariant culture, so 1234.5 becomes "1,234.50".
        // Missing link descriptions are joined with "; ", and the field is empty when there are
        // none.
        var csvRows = rows
            .Select(row => new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["View Mode"] = SelectedTransactionTrailViewMode,
                ["Chain Status"] = CultureInfo.InvariantCulture.TextInfo.ToTitleCase(row.chain.Status),
                ["Chain Type"] = TransactionTrailTypeLabel(row.chain.ChainType),
                ["Detailed Type"] = row.chain.DetailedType,
                ["Root Section"] = row.chain.RootSection,
                ["Root Ref"] = row.chain.RootLabel,
                ["Contact"] = row.chain.ContactName,
                ["Chain Date"] = row.chain.Date,
                ["Chain Amount"] = row.chain.TotalAmount.ToString("N2", CultureInfo.InvariantCulture),
                ["Currency"] = row.chain.Currency,
                ["Missing Links"] = row.chain.Missing.Count == 0 ? "" : string.Join("; ", row.chain.Missing.Select(link => link.Description)),
                ["Node Section"] = row.node.Section,
                ["Node Ref"] = row.node.Label,
                ["Node Date"] = row.node.Date,
                ["Node Amount"] = row.node.Amount.ToString("N2", CultureInfo.InvariantCulture),
                ["Node Status"] = row.node.Status
            })
            .ToList();
        await _csvExportService.ExportAsync(
            csvData,
            csvRows,
            destination,
            IsPiiVisible,
            cancellationToken).ConfigureAwait(true);
        // The count is node rows, not chains.
        StatusMessage = $"Exported {rows.Count:N0} transaction trail rows to CSV.";
    }

    private async Task<WorkspaceSaveResult?> SaveWorkspaceSnapshotAsync(
        string? displayName,
        string? sourceFileName,
        string? importKind,
        int snapshotCount,
        string? latestImportSummary,
        ReportData reportData,
        string sourceLocalPath,
        string sourceXml,
        CancellationToken cancellationToken)
    {
        // Seeds the metadata with the current PII and privacy notice flags; on the new-workspace
        // path it is stored as is.
        var initialWorkspace = WorkspaceMetadata.Create(
            displayName,
            sourceFileName,
            importKind,
            snapshotCount,
            latestImportSummary) with
        {
            IsPiiVisible = IsPiiVisible,
            IsPrivacyNoticeAcknowledged = IsPrivacyNoticeAcknowledged
        };

        // Reuse needs all three: a path, a passphrase and an existing file. If any is missing, a
        // new workspace folder is created instead.
        if (!string.IsNullOrWhiteSpace(_currentWorkspaceDatabasePath)
            && !string.IsNullOrWhiteSpace(_currentWorkspacePassphrase)
            && File.Exists(_currentWorkspaceDatabasePath))
        {
            await using var existingStore = await EncryptedWorkspaceStore.OpenAsync(
                _currentWorkspaceDatabasePath,
                _currentWorkspacePassphrase,
                cancellationToken).ConfigureAwait(false);

            var existingMetadata = await existingStore.LoadMetadataAsync(cancellationToken).ConfigureAwait(false);

            var workspace = initialWorkspace;

            if (existingMetadata is not null)
            {
                // Keeps the stored ID, display name and creation time, so a displayName passed in
                // is ignored on reuse. UpdatedAt and the flags are refreshed. If no metadata is
                // stored, initialWorkspace is saved unchanged.
                workspace = workspace with
                {
                    WorkspaceId = existingMetadata.WorkspaceId,
                    DisplayName = existingMetadata.DisplayName,
                    CreatedAt = existingMetadata.CreatedAt,
                    UpdatedAt = DateTimeOffset.UtcNow,
                    IsPiiVisible = IsPiiVisible,
                    IsPrivacyNoticeAcknowledged = IsPrivacyNoticeAcknowledged
                };
            }

            await existingStore.SaveMetadataAsync(workspace, cancellationToken).ConfigureAwait(false);
            await existingStore.SaveReportDataAsync(reportData, cancellationToken).ConfigureAwait(false);
            await ReplaceImportSettingsAsync(existingStore, sourceLocalPath, sourceXml, cancellationToken).ConfigureAwait(false);
            // Returns the same path and passphrase that were already held, together with the
            // metadata that was just saved.
            return new WorkspaceSaveResult(
                _currentWorkspaceDatabasePath!,
                _currentWorkspacePassphrase!,
                workspace);
        }

        var workspaceRoot = GetWorkspaceRoot();
        Directory.CreateDirectory(workspaceRoot);

        // The folder name starts with a UTC timestamp in yyyyMMddHHmmss form, followed by the
        // sanitized display name.
        var workspaceFolderName = $"{DateTimeOffset.UtcNow:yyyyMMddHHmmss}-{SanitizeFileName(displayName!)}";
        var workspaceFolder = Path.Combine(workspaceRoot, workspaceFolderName);
        Directory.CreateDirectory(workspaceFolder);

        var databasePath = Path.Combine(workspaceFolder, "workspace.quarevik.sqlite");
        var keyPath = Path.Combine(workspaceFolder, "workspace.key");
        // Hex encoding doubles the length, so 32 random bytes would give a 64-character
        // passphrase.
        var passphrase = Convert.ToHexString(RandomNumberGenerator.GetBytes(ProtectedStandaloneKeySizeBytes));
        // The key file, readable by its owner only, is written before the database is created, so
        // a failure after this point can leave a key file beside a missing or partial database.
        await SecureGardeVoTokenStore.WriteOwnerOnlyAsync(keyPath, Encoding.UTF8.GetBytes(passphrase), cancellationToken).ConfigureAwait(false);

        // The database is created with initialWorkspace as its metadata, so no separate metadata
        // save follows.
        await using var store = await EncryptedWorkspaceStore.CreateAsync(
            databasePath,
            passphrase,
            initialWorkspace,
            cancellationToken).ConfigureAwait(false);
        await store.SaveReportDataAsync(reportData, cancellationToken).ConfigureAwait(false);
        await ReplaceImportSettingsAsync(store, sourceLocalPath, sourceXml, cancellationToken).ConfigureAwait(false);

        // The caller gets the plain passphrase along with the path, so it can reopen this store
        // later.
        return new WorkspaceSaveResult(
            databasePath,
            passphrase,
            initialWorkspace);
    }
}
