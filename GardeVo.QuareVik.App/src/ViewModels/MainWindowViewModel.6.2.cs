/*
 * Compares two stored snapshots into a single report, applies the viewer restrictions of a
 * protected package, and runs the import, attachment-linking and attachment-browser commands of
 * the main window. Import commands each check the protected-package permission, then the shell
 * delegate, then the file or pack selection. Batch and GardeVo imports then import the files, save
 * a new encrypted workspace and load it into the report view. The saved workspace path and
 * passphrase become the current workspace, and the GardeVo settings methods open that store to
 * read and write receipt and connection state. Protected-package permissions set by
 * ApplyProtectedPackageMode or ClearProtectedPackageMode are read by every gated command through
 * EnsureProtectedPermission.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Claims;
using System.Security.Cryptography;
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
using Duende.IdentityModel.Client;
using Duende.IdentityModel.OidcClient;

namespace GardeVo.QuareVik.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Builds each snapshot's report, then merges them table by table into one report whose rows
    /// carry a comparison state. Headers start with "_snapshotCompare", followed by the first-seen
    /// union of A's headers and then B's headers. For each record key, up to two rows are emitted:
    /// A's row first, then B's. For example, a key present only in B yields one row marked "added"
    /// and tagged with snapshotB.
    /// </summary>
    private static ReportData BuildSnapshotCompareReportData(
        ReportData latestReportData,
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, IReadOnlyList<RecordVersion>>> timeline,
        string snapshotA,
        string snapshotB)
    {
        var reportA = BuildSnapshotReportData(latestReportData, timeline, snapshotA);
        var reportB = BuildSnapshotReportData(latestReportData, timeline, snapshotB);
        var tables = new Dictionary<string, TableData>(StringComparer.Ordinal);

        // Table names from both snapshots are merged and sorted ordinally, so the output order
        // does not depend on dictionary order.
        foreach (var tableName in reportA.Tables.Keys.Concat(reportB.Tables.Keys).Distinct(StringComparer.Ordinal).OrderBy(value => value, StringComparer.Ordinal))
        {
            reportA.Tables.TryGetValue(tableName, out var tableA);
            reportB.Tables.TryGetValue(tableName, out var tableB);
            // The latest report is consulted only to choose the PII column list for the merged
            // table.
            latestReportData.Tables.TryGetValue(tableName, out var latestTable);

            // The leading underscore keeps this column out of the change test in
            // CompareSnapshotRows. The "_snapshot" value written into each row is not added to the
            // header list.
            var headers = new List<string> { "_snapshotCompare" };
            foreach (var header in (tableA?.Headers ?? Array.Empty<string>()).Concat(tableB?.Headers ?? Array.Empty<string>()))
            {
                if (!headers.Contains(header, StringComparer.Ordinal))
                {
                    headers.Add(header);
                }
            }

            // ToDictionary throws if two rows in the same snapshot produce the same
            // CompareRecordKey.
            var rowsA = (tableA?.Rows ?? Array.Empty<IReadOnlyDictionary<string, string>>())
                .ToDictionary(CompareRecordKey, row => row, StringComparer.Ordinal);
            var rowsB = (tableB?.Rows ?? Array.Empty<IReadOnlyDictionary<string, string>>())
                .ToDictionary(CompareRecordKey, row => row, StringComparer.Ordinal);
            var rows = new List<IReadOnlyDictionary<string, string>>();
            foreach (var rowKey in rowsA.Keys.Concat(rowsB.Keys).Distinct(StringComparer.Ordinal).OrderBy(value => value, StringComparer.Ordinal))
            {
                rowsA.TryGetValue(rowKey, out var rowA);
                rowsB.TryGetValue(rowKey, out var rowB);
                // The state is computed once per key and written onto both rows of a pair, so a
                // changed record shows "modified" on both its A and B rows.
                var state = CompareSnapshotRows(rowA, rowB, headers);
                if (rowA is not null)
                {
                    rows.Add(NormalizeCompareRow(rowA, headers, state, snapshotA));
                }
                if (rowB is not null)
                {
                    rows.Add(NormalizeCompareRow(rowB, headers, state, snapshotB));
                }
            }

            tables[tableName] = new TableData
            {
                Headers = headers,
                Rows = rows,
                PiiColumns = latestTable?.PiiColumns ?? tableA?.PiiColumns ?? tableB?.PiiColumns ?? Array.Empty<string>(),
            };
        }

        return new ReportData
        {
            Tables = tables,
        };
    }

    /// <summary>
    /// Projects a source row onto the merged headers, filling absent columns with "". It then sets
    /// the two comparison columns last, so they override any same-named values copied from the
    /// source.
    /// </summary>
    private static IReadOnlyDictionary<string, string> NormalizeCompareRow(
        IReadOnlyDictionary<string, string> source,
        IReadOnlyList<string> headers,
        string state,
        string snapshot)
    {
        var row = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var header in headers)
        {
            row[header] = source.TryGetValue(header, out var value) ? value : "";
        }
        row["_snapshotCompare"] = state;
        row["_snapshot"] = snapshot;
        return row;
    }

    /// <summary>
    /// Returns "added" when the key exists only in B and "removed" when it exists only in A.
    /// Otherwise it compares every header not starting with '_' by ordinal string equality. For
    /// example, Amount "10" in A and "10.0" in B counts as "modified", because values are compared
    /// as text.
    /// </summary>
    private static string CompareSnapshotRows(
        IReadOnlyDictionary<string, string>? rowA,
        IReadOnlyDictionary<string, string>? rowB,
        IReadOnlyList<string> headers)
    {
        if (rowA is null)
        {
            return "added";
        }
        if (rowB is null)
        {
            return "removed";
        }

        var changed = headers.Any(header =>
            !header.StartsWith('_') &&
            !string.Equals(Value(rowA, header), Value(rowB, header), StringComparison.Ordinal));

        return changed ? "modified" : "unchanged";
    }

    /// <summary>
    /// The first identity field in IdentityFields order with a non-blank value gives a key such as
    /// "field:value". Without one, the key joins every non-underscore column sorted by name, e.g.
    /// {Name=Ann, Amount=5} becomes "Amount=5|Name=Ann". With that fallback, any value change
    /// alters the key, so such a record shows as one "removed" row and one "added" row instead of
    /// "modified".
    /// </summary>
    private static string CompareRecordKey(IReadOnlyDictionary<string, string> row)
    {
        foreach (var field in IdentityFields)
        {
            var value = Value(row, field);
            if (!string.IsNullOrWhiteSpace(value))
            {
                return $"{field}:{value}";
            }
        }

        return string.Join("|", row
            .Where(pair => !pair.Key.StartsWith('_'))
            .OrderBy(pair => pair.Key, StringComparer.Ordinal)
            .Select(pair => $"{pair.Key}={pair.Value}"));
    }

    /// <summary>
    /// Returns to full access, after which EnsureProtectedPermission lets every gated command
    /// through.
    /// </summary>
    private void ClearProtectedPackageMode()
    {
        IsProtectedPackageMode = false;
        _protectedPackagePermissions = ProtectedPackagePermissions.FullAccess;
        ProtectedPackagePermissionSummary = "Full desktop workspace permissions.";
    }

    /// <summary>
    /// Stores the permissions and builds a summary naming each disabled capability in a fixed
    /// order. For example, with only CSV exports and invoice PDF export denied, the summary reads
    /// "Protected package restrictions: CSV exports, invoice PDF export disabled."
    /// </summary>
    private void ApplyProtectedPackageMode(ProtectedPackagePermissions permissions)
    {
        IsProtectedPackageMode = true;
        _protectedPackagePermissions = permissions;
        var disabled = new List<string>();
        if (!permissions.AllowDataImports)
        {
            disabled.Add("imports");
        }
        if (!permissions.AllowCsvExports)
        {
            disabled.Add("CSV exports");
        }
        if (!permissions.AllowDocumentExports)
        {
            disabled.Add("document exports");
        }
        if (!permissions.AllowNarrativeTimelineExports)
        {
            disabled.Add("narrative timeline exports");
        }
        if (!permissions.AllowAttachmentDownloads)
        {
            disabled.Add("attachment downloads");
        }
        if (!permissions.AllowAttachmentEvidenceExport)
        {
            disabled.Add("attachment evidence ZIP");
        }
        if (!permissions.AllowProtectedReExport)
        {
            disabled.Add("protected re-export");
        }
        if (!permissions.AllowInvoicePdfExport)
        {
            disabled.Add("invoice PDF export");
        }
        if (!permissions.AllowInvoiceDataExport)
        {
            disabled.Add("invoice data export");
        }

        ProtectedPackagePermissionSummary = disabled.Count == 0
            ? "Protected package opened with full viewer permissions."
            : $"Protected package restrictions: {string.Join(", ", disabled)} disabled.";
    }

    /// <summary>
    /// Outside protected mode this returns true whatever the flag says. In protected mode it
    /// returns the flag, and on false it also sets a status message naming the action. Callers pass
    /// the matching flag from _protectedPackagePermissions.
    /// </summary>
    private bool EnsureProtectedPermission(bool isAllowed, string action)
    {
        if (!IsProtectedPackageMode || isAllowed)
        {
            return true;
        }

        StatusMessage = $"{action} is disabled by this protected package.";
        return false;
    }

    [RelayCommand]
    private async Task ImportDataAsync(CancellationToken cancellationToken)
    {
        if (RequestImportWorkflowModeAsync is null)
        {
            StatusMessage = "Import wizard is unavailable until the desktop shell is attached.";
            return;
        }

        // ConfigureAwait(true) resumes on the captured context, so the status message and the
        // dispatched imports continue there.
        var mode = await RequestImportWorkflowModeAsync(cancellationToken).ConfigureAwait(true);
        if (mode is null || cancellationToken.IsCancellationRequested)
        {
            StatusMessage = "Import cancelled.";
            return;
        }

        switch (mode.Value)
        {
            case ImportWorkflowMode.GardeVo:
                await ImportGardeVoAsync(cancellationToken).ConfigureAwait(true);
                break;
            case ImportWorkflowMode.SingleXml:
                await ImportXmlAsync(cancellationToken).ConfigureAwait(true);
                break;
            case ImportWorkflowMode.BatchFolder:
            case ImportWorkflowMode.BatchManifest:
            case ImportWorkflowMode.BatchXmlFiles:
                await BatchImportAsync(mode.Value, cancellationToken).ConfigureAwait(true);
                break;
            case ImportWorkflowMode.CsvSections:
                await ImportCsvSectionsAsync(cancellationToken).ConfigureAwait(true);
                break;
            case ImportWorkflowMode.XmlSections:
                await ImportXmlSectionsAsync(cancellationToken).ConfigureAwait(true);
                break;
        }
    }

    [RelayCommand]
    private async Task ImportGardeVoAsync(CancellationToken cancellationToken)
    {
        if (!EnsureProtectedPermission(_protectedPackagePermissions.AllowDataImports, "GardeVo import"))
        {
            return;
        }

        if (ImportFromGardeVoAsync is null)
        {
            StatusMessage = "GardeVo import is unavailable until the desktop shell is attached.";
            return;
        }

        StatusMessage = "Connecting to GardeVo...";
        var selection = await ImportFromGardeVoAsync(cancellationToken).ConfigureAwait(true);
        if (selection is null)
        {
            StatusMessage = "GardeVo import cancelled.";
            return;
        }

        if (await IsGardeVoArtifactAlreadyImportedAsync(selection.Receipt.ArtifactHash, cancellationToken).ConfigureAwait(true))
        {
            // On the duplicate path the files never reach ImportPickedBatchXmlFilesAsync, which
            // would otherwise dispose them, so they are disposed here before returning.
            await using var alreadyImportedDisposer = new PickedBatchXmlFileDisposer(selection.Files);
            StatusMessage = "This audited GardeVo pack is already imported in the current workspace.";
            return;
        }

        await ImportPickedBatchXmlFilesAsync(selection.Files, cancellationToken, selection.Receipt).ConfigureAwait(true);
    }

    /// <summary>
    /// Used by the wizard: the selected mode decides how the picker gathers XML files. An empty
    /// result is reported as a cancel by ImportPickedBatchXmlFilesAsync.
    /// </summary>
    private async Task BatchImportAsync(ImportWorkflowMode mode, CancellationToken cancellationToken)
    {
        if (!EnsureProtectedPermission(_protectedPackagePermissions.AllowDataImports, "Batch import"))
        {
            return;
        }

        if (PickBatchXmlFilesForModeAsync is null)
        {
            StatusMessage = "Batch import is unavailable until the desktop file picker is attached.";
            return;
        }

        var files = await PickBatchXmlFilesForModeAsync(mode, cancellationToken).ConfigureAwait(true);
        await ImportPickedBatchXmlFilesAsync(files, cancellationToken).ConfigureAwait(true);
    }

    [RelayCommand]
    private async Task BatchImportAsync(CancellationToken cancellationToken)
    {
        if (!EnsureProtectedPermission(_protectedPackagePermissions.AllowDataImports, "Batch import"))
        {
            return;
        }

        if (PickBatchXmlFilesAsync is null)
        {
            StatusMessage = "Batch import is unavailable until the desktop file picker is attached.";
            return;
        }

        var files = await PickBatchXmlFilesAsync(cancellationToken).ConfigureAwait(true);
        await ImportPickedBatchXmlFilesAsync(files, cancellationToken).ConfigureAwait(true);
    }

    /// <summary>
    /// Imports the picked XML files, saves them as a new encrypted workspace, records the batch
    /// summary and optional GardeVo receipt, and then loads the result into the view. An empty list
    /// is treated as a cancel.
    /// </summary>
    private async Task ImportPickedBatchXmlFilesAsync(
        IReadOnlyList<PickedBatchXmlFile> pickedFiles,
        CancellationToken cancellationToken,
        GardeVoImportReceipt? gardeVoReceipt = null)
    {
        if (pickedFiles.Count == 0)
        {
            StatusMessage = "Batch import cancelled.";
            return;
        }

        // The picked files are disposed when this method exits, including when an import or save
        // step throws.
        await using var disposer = new PickedBatchXmlFileDisposer(pickedFiles);
        StatusMessage = $"Batch importing {pickedFiles.Count:N0} XML files...";
        // The content is wrapped in a lambda, so the batch service reads each file only when it
        // asks for it.
        var batchInputs = pickedFiles.Select(file => new BatchXmlInput(file.FileName, () => file.Content)).ToList();
        var result = await _batchImportService.ImportAsync(batchInputs, cancellationToken).ConfigureAwait(true);
        var workspace = await SaveEncryptedWorkspaceAsync(result.Data, "Batch XML Import", $"Batch Import ({result.Snapshots.Count} snapshots)", cancellationToken, null, null, "Batch XML import", result.Snapshots.Count, $"{result.Snapshots.Count:N0} snapshots imported").ConfigureAwait(true);
        // From here the new workspace is the current one. PersistBatchSummaryAsync and
        // PersistGardeVoImportReceiptAsync depend on these two fields, so they must be set first.
        _currentWorkspaceDatabasePath = workspace.DatabasePath;
        _currentWorkspacePassphrase = workspace.Passphrase;
        await PersistBatchSummaryAsync(result, cancellationToken).ConfigureAwait(true);
        // The receipt is stored only for GardeVo imports. It is written after the new workspace
        // exists, so the duplicate check on the next import compares against this pack's hash.
        if (gardeVoReceipt is not null)
        {
            await PersistGardeVoImportReceiptAsync(gardeVoReceipt, cancellationToken).ConfigureAwait(true);
            // The connection view is updated from the receipt with a null status string.
            GardeVoConnection.Apply(gardeVoReceipt, null);
        }
        LoadReportData(
            result.Data,
            workspace.Metadata.DisplayName,
            $"Encrypted workspace saved: {Path.GetFileName(workspace.DatabasePath)}",
            result.Timeline,
            null);
        BatchImportSummary = $"{result.Snapshots.Count:N0} snapshots imported: {string.Join(", ", result.Snapshots)}";
        AddRecentWorkspace(workspace.Metadata, workspace.DatabasePath);
        // After the report is loaded, navigation returns to the default item.
        SelectNavigationItem(_defaultItem);
        StatusMessage = $"Batch imported {result.Snapshots.Count:N0} snapshots into {result.Data.TableCount:N0} tables.";
    }

    /// <summary>
    /// Returns false when there is no current workspace or its database file is missing. Otherwise
    /// it compares the stored last artifact hash with the new one, ignoring letter case.
    /// </summary>
    private async Task<bool> IsGardeVoArtifactAlreadyImportedAsync(string artifactHash, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(_currentWorkspaceDatabasePath)
            || string.IsNullOrWhiteSpace(_currentWorkspacePassphrase)
            || !File.Exists(_currentWorkspaceDatabasePath))
        {
            return false;
        }

        // ConfigureAwait(false) here is sound only because nothing after it touches view
        // properties; the caller resumes on its own context.
        await using var store = await EncryptedWorkspaceStore.OpenAsync(_currentWorkspaceDatabasePath, _currentWorkspacePassphrase, cancellationToken).ConfigureAwait(false);
        var existingHash = await store.GetSettingAsync("gardevo.lastArtifactHash", cancellationToken).ConfigureAwait(false);
        return string.Equals(existingHash, artifactHash, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Writes the receipt into the current workspace's settings, returning silently when no path or
    /// passphrase is set. Unlike the duplicate check, it does not test whether the file exists.
    /// </summary>
    private async Task PersistGardeVoImportReceiptAsync(GardeVoImportReceipt receipt, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(_currentWorkspaceDatabasePath) || string.IsNullOrWhiteSpace(_currentWorkspacePassphrase))
        {
            return;
        }

        await using var store = await EncryptedWorkspaceStore.OpenAsync(_currentWorkspaceDatabasePath, _currentWorkspacePassphrase, cancellationToken).ConfigureAwait(false);
        // Each import overwrites these settings, so only the most recent GardeVo receipt is
        // remembered. The connection status is reset to "Active".
        await store.SetSettingAsync("gardevo.lastArtifactHash", receipt.ArtifactHash, cancellationToken).ConfigureAwait(false);
        // GUIDs are stored in "D" format and the organisation id in invariant culture, so the
        // stored strings are the same on every locale.
        await store.SetSettingAsync("gardevo.attachmentId", receipt.AttachmentId.ToString("D"), cancellationToken).ConfigureAwait(false);
        await store.SetSettingAsync("gardevo.organisationId", receipt.GardeVoOrganisationId.ToString(CultureInfo.InvariantCulture), cancellationToken).ConfigureAwait(false);
        await store.SetSettingAsync("gardevo.xeroTenantId", receipt.XeroTenantId.ToString("D"), cancellationToken).ConfigureAwait(false);
        await store.SetSettingAsync("gardevo.lastExportJobId", receipt.ExportJobId.ToString("D"), cancellationToken).ConfigureAwait(false);
        // This full JSON copy is what RefreshGardeVoConnectionAsync deserializes to rebuild the
        // connection view.
        await store.SetSettingAsync("gardevo.lastImportReceipt", JsonSerializer.Serialize(receipt), cancellationToken).ConfigureAwait(false);
        await store.SetSettingAsync("gardevo.lastManifest", receipt.ManifestJson, cancellationToken).ConfigureAwait(false);
        await store.SetSettingAsync("gardevo.connectionStatus", "Active", cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Rebuilds the GardeVo connection view from the current workspace's stored receipt and status.
    /// With no usable workspace, both are cleared.
    /// </summary>
    private async Task RefreshGardeVoConnectionAsync(CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(_currentWorkspaceDatabasePath)
            || string.IsNullOrWhiteSpace(_currentWorkspacePassphrase)
            || !File.Exists(_currentWorkspaceDatabasePath))
        {
            GardeVoConnection.Apply(null, null);
            return;
        }

        await using var store = await EncryptedWorkspaceStore.OpenAsync(_currentWorkspaceDatabasePath, _currentWorkspacePassphrase, cancellationToken).ConfigureAwait(false);
        var receiptJson = await store.GetSettingAsync("gardevo.lastImportReceipt", cancellationToken).ConfigureAwait(false);
        var status = await store.GetSettingAsync("gardevo.connectionStatus", cancellationToken).ConfigureAwait(false);
        // A blank stored value yields a null receipt. Malformed JSON makes JsonSerializer throw.
        var receipt = string.IsNullOrWhiteSpace(receiptJson)
            ? null
            : JsonSerializer.Deserialize<GardeVoImportReceipt>(receiptJson);
        GardeVoConnection.Apply(receipt, status);
    }

    /// <summary>
    /// Updates only the stored status key, leaving the receipt untouched. It does nothing without a
    /// current path and passphrase.
    /// </summary>
    private async Task PersistGardeVoConnectionStatusAsync(string status, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(_currentWorkspaceDatabasePath) || string.IsNullOrWhiteSpace(_currentWorkspacePassphrase))
        {
            return;
        }

        await using var store = await EncryptedWorkspaceStore.OpenAsync(_currentWorkspaceDatabasePath, _currentWorkspacePassphrase, cancellationToken).ConfigureAwait(false);
        await store.SetSettingAsync("gardevo.connectionStatus", status, cancellationToken).ConfigureAwait(false);
    }

    [RelayCommand]
    private async Task ImportCsvSectionsAsync(CancellationToken cancellationToken)
    {
        if (!EnsureProtectedPermission(_protectedPackagePermissions.AllowDataImports, "CSV section import"))
        {
            return;
        }

        if (PickCsvSectionFilesAsync is null)
        {
            StatusMessage = "CSV section import is unavailable until the desktop file picker is attached.";
            return;
        }

        var files = await PickCsvSectionFilesAsync(cancellationToken).ConfigureAwait(true);
        if (files.Count == 0)
        {
            StatusMessage = "CSV section import cancelled.";
            return;
        }

        await using var disposer = new PickedSectionImportFileDisposer(files);
        StatusMessage = $"Importing {files.Count:N0} CSV section files...";
        var result = await _csvSectionImportService.ImportAsync(ToSectionInputs(files), cancellationToken).ConfigureAwait(true);
        await LoadSectionImportResultAsync(result, "CSV Import", "CSV Section Import", cancellationToken).ConfigureAwait(true);
    }

    [RelayCommand]
    private async Task ImportXmlSectionsAsync(CancellationToken cancellationToken)
    {
        if (!EnsureProtectedPermission(_protectedPackagePermissions.AllowDataImports, "XML section import"))
        {
            return;
        }

        if (PickXmlSectionFilesAsync is null)
        {
            StatusMessage = "XML section import is unavailable until the desktop file picker is attached.";
            return;
        }

        var files = await PickXmlSectionFilesAsync(cancellationToken).ConfigureAwait(true);
        if (files.Count == 0)
        {
            StatusMessage = "XML section import cancelled.";
            return;
        }

        await using var disposer = new PickedSectionImportFileDisposer(files);
        StatusMessage = $"Importing {files.Count:N0} XML section files...";
        var result = await _xmlSectionImportService.ImportAsync(ToSectionInputs(files), cancellationToken).ConfigureAwait(true);
        await LoadSectionImportResultAsync(result, "XML Sections Import", "XML Section Import", cancellationToken).ConfigureAwait(true);
    }

    [RelayCommand]
    private async Task LinkAttachmentsAsync(CancellationToken cancellationToken)
    {
        if (!EnsureProtectedPermission(_protectedPackagePermissions.AllowAttachmentDownloads, "Attachment folder linking"))
        {
            return;
        }

        if (!CurrentReportData.Tables.ContainsKey("Attachments"))
        {
            StatusMessage = "No Attachments table is loaded. Import a backup with attachments first.";
            return;
        }

        if (PickAttachmentFolderAsync is null)
        {
            StatusMessage = "Attachment folder linking is unavailable until the desktop folder picker is attached.";
            return;
        }

        var folder = await PickAttachmentFolderAsync(cancellationToken).ConfigureAwait(true);
        if (string.IsNullOrWhiteSpace(folder))
        {
            StatusMessage = "Attachment folder linking cancelled.";
            return;
        }

        // The matches replace any earlier set rather than adding to it.
        var result = LinkCurrentAttachmentFolder(folder);
        _attachmentMatches = result.Matches;
        LinkedAttachmentFolder = Path.GetFileName(folder);
        AttachmentLinkSummary = $"{result.MatchedFiles:N0} of {result.AttachmentRows:N0} attachment rows matched in {folder}.";
        // Writes into the third workspace metric, so WorkspaceMetrics must hold at least three
        // entries. With 12 of 40 rows matched, the metric shows "12/40".
        WorkspaceMetrics[2].Value = $"{result.MatchedFiles:N0}/{result.AttachmentRows:N0}";
        WorkspaceMetrics[2].Note = "Attachment files matched locally";
        await PersistAttachmentFolderAsync(result, cancellationToken).ConfigureAwait(true);
        StatusMessage = $"Linked attachment folder. {result.MatchedFiles:N0} of {result.AttachmentRows:N0} files matched.";
        // These refreshes run after the matches are stored, so each view reads the new links.
        RefreshSelectedRecord();
        RefreshAttachmentComplianceReport();
        RefreshAttachmentFolderBrowser();
        RefreshDocumentAttachmentExportPreview();
    }

    [RelayCommand]
    private void BrowseAttachmentFiles()
    {
        if (!CurrentReportData.Tables.ContainsKey("Attachments"))
        {
            StatusMessage = "No Attachments table is loaded. Import a backup with attachments first.";
            return;
        }

        IsAttachmentFolderBrowserVisible = true;
        if (_expandedAttachmentBrowserFolders.Count == 0)
        {
            _expandedAttachmentBrowserFolders.Add("root");
        }
        RefreshAttachmentFolderBrowser();
        StatusMessage = "Attachment file browser opened.";
    }

    [RelayCommand]
    private void CloseAttachmentFolderBrowser()
    {
        IsAttachmentFolderBrowserVisible = false;
        StatusMessage = "Attachment file browser closed.";
    }

    [RelayCommand]
    private void ToggleAttachmentFolderBrowserNode(AttachmentFolderBrowserNodeViewModel node)
    {
        // File nodes have nothing to expand.
        if (!node.IsFolder)
        {
            return;
        }

        // Add returns false when the id is already present, so a second toggle removes it and
        // collapses the folder.
        if (!_expandedAttachmentBrowserFolders.Add(node.Id))
        {
            _expandedAttachmentBrowserFolders.Remove(node.Id);
        }

        RefreshAttachmentFolderBrowser();
    }

    [RelayCommand]
    private async Task OpenAttachmentFolderBrowserNodeAsync(AttachmentFolderBrowserNodeViewModel node)
    {
        if (!EnsureProtectedPermission(_protectedPackagePermissions.AllowAttachmentDownloads, "Attachment open"))
        {
            return;
        }

        if (!node.IsFile || !node.IsLinked || string.IsNullOrWhiteSpace(node.LocalPath) || !File.Exists(node.LocalPath))
        {
            StatusMessage = "This attachment is not linked to a local file.";
            return;
        }

        if (OpenLocalFileAsync is null)
        {
            StatusMessage = "Attachment opening is unavailable until the desktop file opener is attached.";
            return;
        }

        SelectedAttachmentPath = node.LocalPath;
        await OpenLocalFileAsync(node.LocalPath).ConfigureAwait(true);
        StatusMessage = $"Opened {Path.GetFileName(node.LocalPath)}.";
    }
}
