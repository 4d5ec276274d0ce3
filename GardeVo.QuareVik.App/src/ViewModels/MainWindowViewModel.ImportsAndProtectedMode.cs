/*
 * Builds a snapshot-versus-snapshot comparison report, switches the window into or out of a
 * restricted protected-package mode, and runs data imports and attachment folder linking. Imports
 * go through delegates that the desktop shell assigns, such as pickers and the GardeVo connector.
 * Each import command first checks the protected-package permission, then checks that its delegate
 * is attached, and treats an empty pick as a cancellation. A batch import saves an encrypted
 * workspace and keeps its path and passphrase in fields. The GardeVo helpers later reopen that
 * store through those fields to read or write "gardevo.*" settings. The attachment commands share
 * a set of expanded folder ids and rebuild the folder browser after each change.
 */
using GardeVo.QuareVik.App.Services;
using GardeVo.QuareVik.Core;
using GardeVo.QuareVik.Import;
using GardeVo.QuareVik.Storage;
using CommunityToolkit.Mvvm.Input;
using System.Text.Json;

namespace GardeVo.QuareVik.App.ViewModels;

public partial class MainWindowViewModel
{
    /// <summary>
    /// Builds a separate view for each snapshot with BuildSnapshotReportData, then merges the two
    /// table by table. Each merged table starts with a "_snapshotCompare" column, followed by the
    /// left headers and then any new right headers, in first-seen order. Rows are paired by
    /// CompareRecordKey. Each key emits the left row tagged snapshotA, then the right row tagged
    /// snapshotB, and both carry the same state. A key found only in snapshotB yields one row with
    /// state "added" and _snapshot = snapshotB.
    /// </summary>
    private ReportData BuildSnapshotCompareReportData(
        ReportData latestReportData,
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, IReadOnlyList<RecordVersion>>> timeline,
        string snapshotA,
        string snapshotB)
    {
        var left = BuildSnapshotReportData(latestReportData, timeline, snapshotA);
        var right = BuildSnapshotReportData(latestReportData, timeline, snapshotB);
        var tables = new Dictionary<string, TableData>(StringComparer.Ordinal);
        // Takes the union of table names and sorts it ordinally, so a table present in only one
        // snapshot still appears and the output order is stable.
        foreach (var logicalTable in left.Tables.Keys.Concat(right.Tables.Keys).Distinct(StringComparer.Ordinal).OrderBy(static value => value, StringComparer.Ordinal))
        {
            left.Tables.TryGetValue(logicalTable, out var leftTable);
            right.Tables.TryGetValue(logicalTable, out var rightTable);
            // The latest table is only consulted below, as the first choice for PiiColumns.
            latestReportData.Tables.TryGetValue(logicalTable, out var currentTable);
            var headers = new List<string> { "_snapshotCompare" };
            foreach (var header in (leftTable?.Headers ?? Array.Empty<string>()).Concat(rightTable?.Headers ?? Array.Empty<string>()))
            {
                if (!headers.Contains(header, StringComparer.Ordinal))
                {
                    headers.Add(header);
                }
            }
            // Rows are indexed by compare key. If two rows in one table yield the same key,
            // ToDictionary throws.
            var leftRows = (leftTable?.Rows ?? Array.Empty<IReadOnlyDictionary<string, string>>()).ToDictionary(CompareRecordKey, static row => row, StringComparer.Ordinal);
            var rightRows = (rightTable?.Rows ?? Array.Empty<IReadOnlyDictionary<string, string>>()).ToDictionary(CompareRecordKey, static row => row, StringComparer.Ordinal);
            var rows = new List<IReadOnlyDictionary<string, string>>();
            foreach (var key in leftRows.Keys.Concat(rightRows.Keys).Distinct(StringComparer.Ordinal).OrderBy(static value => value, StringComparer.Ordinal))
            {
                leftRows.TryGetValue(key, out var leftRow);
                rightRows.TryGetValue(key, out var rightRow);
                // The state is computed once per key against the merged headers, so both emitted
                // rows agree on it.
                var state = CompareSnapshotRows(leftRow, rightRow, headers);
                if (leftRow is not null)
                {
                    rows.Add(NormalizeCompareRow(leftRow, headers, state, snapshotA));
                }
                if (rightRow is not null)
                {
                    rows.Add(NormalizeCompareRow(rightRow, headers, state, snapshotB));
                }
            }
            // PII columns are taken from the latest data first, then from the left snapshot, then
            // from the right, so the current classification wins when it exists.
            tables[logicalTable] = new TableData
            {
                Headers = headers,
                Rows = rows,
                PiiColumns = currentTable?.PiiColumns ?? leftTable?.PiiColumns ?? rightTable?.PiiColumns ?? Array.Empty<string>()
            };
        }
        return new ReportData { Tables = tables };
    }

    /// <summary>
    /// Projects a source row onto the merged headers and writes an empty string for any header the
    /// row lacks. This keeps left and right rows shaped alike. The compare state and the
    /// originating snapshot name are then written into the row.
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
            row[header] = source.TryGetValue(header, out var value) ? value : string.Empty;
        }
        // This is set after the header loop so it overwrites whatever the header copy put in the
        // "_snapshotCompare" slot.
        row["_snapshotCompare"] = state;
        row["_snapshot"] = snapshot;
        return row;
    }

    /// <summary>
    /// A row missing from A means it exists only in B, so it is "added". A row missing from B is
    /// "removed". Both rows cannot be null, because keys come from the union of the two sides.
    /// Otherwise headers beginning with '_' are skipped, which includes "_snapshotCompare", and any
    /// ordinal difference makes the rows "modified". For example, Name=x against Name=y gives
    /// "modified".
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
        var changed = headers
            .Where(static header => !header.StartsWith('_'))
            .Any(header => !string.Equals(Value(rowA, header), Value(rowB, header), StringComparison.Ordinal));
        return changed ? "modified" : "unchanged";
    }

    /// <summary>
    /// Uses the first IdentityFields entry with a non-blank value. The field name is prefixed so
    /// the same value under different fields cannot collide: field F with value 42 gives "F:42".
    /// The order of IdentityFields therefore decides which identity wins. Without an identity,
    /// every non-underscore pair is sorted by key and joined, so {B=2, A=1, _x=9} gives "A=1|B=2".
    /// </summary>
    private static string CompareRecordKey(IReadOnlyDictionary<string, string> row)
    {
        foreach (var key in IdentityFields)
        {
            var value = Value(row, key);
            if (!string.IsNullOrWhiteSpace(value))
            {
                return key + ":" + value;
            }
        }
        return string.Join("|", row
            .Where(static pair => !pair.Key.StartsWith('_'))
            .OrderBy(static pair => pair.Key, StringComparer.Ordinal)
            .Select(static pair => pair.Key + "=" + pair.Value));
    }

    /// <summary>
    /// Drops the package's article list and restores full access. PublishedArticles is re-announced
    /// so bound views read it again now that _packageArticles is cleared.
    /// </summary>
    private void ClearProtectedPackageMode()
    {
        _packageArticles = null;
        OnPropertyChanged(nameof(PublishedArticles));
        IsProtectedPackageMode = false;
        _protectedPackagePermissions = ProtectedPackagePermissions.FullAccess;
        ProtectedPackagePermissionSummary = "Full desktop workspace permissions.";
    }

    /// <summary>
    /// Stores the permissions that EnsureProtectedPermission later consults, and builds a summary
    /// naming each disabled capability in a fixed order. If only CSV exports and invoice PDF export
    /// are disallowed, the summary is "Protected package restrictions: CSV exports, invoice PDF
    /// export disabled."
    /// </summary>
    private void ApplyProtectedPackageMode(ProtectedPackagePermissions permissions)
    {
        IsProtectedPackageMode = true;
        _protectedPackagePermissions = permissions;
        var restricted = new List<string>();
        if (!permissions.AllowDataImports)
        {
            restricted.Add("imports");
        }
        if (!permissions.AllowCsvExports)
        {
            restricted.Add("CSV exports");
        }
        if (!permissions.AllowDocumentExports)
        {
            restricted.Add("document exports");
        }
        if (!permissions.AllowNarrativeTimelineExports)
        {
            restricted.Add("narrative timeline exports");
        }
        if (!permissions.AllowAttachmentDownloads)
        {
            restricted.Add("attachment downloads");
        }
        if (!permissions.AllowAttachmentEvidenceExport)
        {
            restricted.Add("attachment evidence ZIP");
        }
        if (!permissions.AllowProtectedReExport)
        {
            restricted.Add("protected re-export");
        }
        if (!permissions.AllowInvoicePdfExport)
        {
            restricted.Add("invoice PDF export");
        }
        if (!permissions.AllowInvoiceDataExport)
        {
            restricted.Add("invoice data export");
        }
        ProtectedPackagePermissionSummary = restricted.Count == 0
            ? "Protected package opened with full viewer permissions."
            : "Protected package restrictions: " + string.Join(", ", restricted) + " disabled.";
    }

    /// <summary>
    /// Outside protected mode this returns true whatever isAllowed is. In protected mode it returns
    /// isAllowed, and on false it also sets the status message. Callers stop as soon as it returns
    /// false.
    /// </summary>
    private bool EnsureProtectedPermission(bool isAllowed, string action)
    {
        if (!IsProtectedPackageMode || isAllowed)
        {
            return true;
        }
        StatusMessage = action + " is disabled by this protected package.";
        return false;
    }

    /// <summary>
    /// Asks the shell's wizard for a mode, then dispatches to that import. This command does no
    /// permission check itself, because each target performs its own. A mode not matched by the
    /// switch does nothing and sets no message.
    /// </summary>
    [RelayCommand]
    private async Task ImportDataAsync(CancellationToken cancellationToken)
    {
        if (RequestImportWorkflowModeAsync is null)
        {
            StatusMessage = "Import wizard is unavailable until the desktop shell is attached.";
            return;
        }

        // A null mode from the wizard, or a cancellation raised while it was open, both end as
        // "Import cancelled."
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
            // The three batch modes share the overload that passes the mode on to the
            // mode-specific picker.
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

    /// <summary>
    /// On the non-duplicate path, ownership of the selected files passes to
    /// ImportPickedBatchXmlFilesAsync, which disposes them.
    /// </summary>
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
        var selection = await ImportFromGardeVoAsync(GardeVoConnection.SourceEndpointProfile, cancellationToken).ConfigureAwait(true);
        if (selection is null)
        {
            StatusMessage = "GardeVo import cancelled.";
            return;
        }

        // Only the most recent GardeVo artifact hash of the current workspace is checked, so
        // re-importing an older pack is not detected.
        if (await IsGardeVoArtifactAlreadyImportedAsync(selection.Receipt.ArtifactHash, cancellationToken).ConfigureAwait(true))
        {
            // The disposer still releases the downloaded files when the import is skipped as a
            // duplicate.
            await using (var disposer = new PickedBatchXmlFileDisposer(selection.Files))
            {
                StatusMessage = "This audited GardeVo pack is already imported in the current workspace.";
                return;
            }
        }

        await ImportPickedBatchXmlFilesAsync(selection.Files, cancellationToken, selection.Receipt).ConfigureAwait(true);
    }

    /// <summary>
    /// Uses the picker for the chosen mode. An empty result is reported as cancelled further down.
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
        var pickedFiles = await PickBatchXmlFilesForModeAsync(mode, cancellationToken).ConfigureAwait(true);
        await ImportPickedBatchXmlFilesAsync(pickedFiles, cancellationToken).ConfigureAwait(true);
    }

    /// <summary>
    /// This command variant uses the general batch picker instead of a mode-specific one.
    /// </summary>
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

        var pickedFiles = await PickBatchXmlFilesAsync(cancellationToken).ConfigureAwait(true);
        await ImportPickedBatchXmlFilesAsync(pickedFiles, cancellationToken).ConfigureAwait(true);
    }

    /// <summary>
    /// Imports the files, saves them as a new encrypted workspace, then loads and shows the result.
    /// The GardeVo receipt is passed only when the files came from a GardeVo pack. All work runs
    /// inside the disposer, so picked files stay available while they are read and are released
    /// afterwards, even on failure.
    /// </summary>
    private async Task ImportPickedBatchXmlFilesAsync(
        IReadOnlyList<PickedBatchXmlFile> pickedFiles,
        CancellationToken cancellationToken,
        GardeVoImportReceipt? gardeVoReceipt = null)
    {
        // An empty list is how the pickers signal cancellation.
        if (pickedFiles.Count == 0)
        {
            StatusMessage = "Batch import cancelled.";
            return;
        }

        await using (var disposer = new PickedBatchXmlFileDisposer(pickedFiles))
        {
            StatusMessage = $"Batch importing {pickedFiles.Count:N0} XML files...";
            // Content is handed to the service as a lambda, so it is read when the service calls
            // it, while the disposer still holds the file.
            var inputs = pickedFiles
                .Select(file => new BatchXmlInput(file.FileName, () => file.Content))
                .ToList();
            var result = await _batchImportService.ImportAsync(inputs, cancellationToken).ConfigureAwait(true);
            var workspace = await SaveEncryptedWorkspaceAsync(
                result.Data,
                "Batch XML Import",
                $"Batch Import ({result.Snapshots.Count} snapshots)",
                cancellationToken,
                importKind: "Batch XML import",
                snapshotCount: result.Snapshots.Count,
                latestImportSummary: $"{result.Snapshots.Count:N0} snapshots imported").ConfigureAwait(true);
            // These fields must be set before the GardeVo receipt is persisted.
            // PersistGardeVoImportReceiptAsync opens the store through them and silently returns
            // if they are blank.
            _currentWorkspaceDatabasePath = workspace.DatabasePath;
            _currentWorkspacePassphrase = workspace.Passphrase;
            await PersistBatchSummaryAsync(result, cancellationToken).ConfigureAwait(true);
            if (gardeVoReceipt is not null)
            {
                await PersistGardeVoImportReceiptAsync(gardeVoReceipt, cancellationToken).ConfigureAwait(true);
                // A null status is passed; the stored "Active" status is only read back by
                // RefreshGardeVoConnectionAsync.
                GardeVoConnection.Apply(gardeVoReceipt, null);
            }
            // The report is loaded only after the workspace and its settings have been written.
            LoadReportData(result.Data, workspace.Metadata.DisplayName, "Encrypted workspace saved: " + Path.GetFileName(workspace.DatabasePath), result.Timeline, observations: result.Observations);
            BatchImportSummary = $"{result.Snapshots.Count:N0} snapshots imported: {string.Join(", ", result.Snapshots)}";
            AddRecentWorkspace(workspace.Metadata, workspace.DatabasePath);
            SelectNavigationItem(_defaultItem);
            StatusMessage = $"Batch imported {result.Snapshots.Count:N0} snapshots into {result.Data.TableCount:N0} tables.";
        }
    }

    /// <summary>
    /// Returns false when there is no workspace, the passphrase is blank, or the database file is
    /// missing. Otherwise it compares the stored hash ignoring case, so "AB12" matches "ab12".
    /// </summary>
    private async Task<bool> IsGardeVoArtifactAlreadyImportedAsync(string artifactHash, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(_currentWorkspaceDatabasePath) ||
            string.IsNullOrWhiteSpace(_currentWorkspacePassphrase) ||
            !File.Exists(_currentWorkspaceDatabasePath))
        {
            return false;
        }

        await using var store = await EncryptedWorkspaceStore.OpenAsync(
            _currentWorkspaceDatabasePath,
            _currentWorkspacePassphrase,
            cancellationToken).ConfigureAwait(false);
        var lastArtifactHash = await store.GetSettingAsync("gardevo.lastArtifactHash", cancellationToken).ConfigureAwait(false);
        return string.Equals(lastArtifactHash, artifactHash, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Writes the receipt into the workspace settings, one key per identifier. It also stores the
    /// whole receipt as JSON, which RefreshGardeVoConnectionAsync deserializes later. Unlike the
    /// reader, it does not check that the database file exists.
    /// </summary>
    private async Task PersistGardeVoImportReceiptAsync(GardeVoImportReceipt receipt, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(_currentWorkspaceDatabasePath) ||
            string.IsNullOrWhiteSpace(_currentWorkspacePassphrase))
        {
            return;
        }

        await using var store = await EncryptedWorkspaceStore.OpenAsync(
            _currentWorkspaceDatabasePath,
            _currentWorkspacePassphrase,
            cancellationToken).ConfigureAwait(false);
        await store.SetSettingAsync("gardevo.lastArtifactHash", receipt.ArtifactHash, cancellationToken).ConfigureAwait(false);
        // Guids use the "D" format, which is 32 hex digits separated by hyphens, so stored ids
        // have one stable textual form.
        await store.SetSettingAsync("gardevo.attachmentId", receipt.AttachmentId.ToString("D"), cancellationToken).ConfigureAwait(false);
        // The organisation id is formatted with the invariant culture, so the stored text does not
        // vary with the user's locale.
        await store.SetSettingAsync("gardevo.organisationId", receipt.GardeVoOrganisationId.ToString(System.Globalization.CultureInfo.InvariantCulture), cancellationToken).ConfigureAwait(false);
        await store.SetSettingAsync("gardevo.xeroTenantId", receipt.XeroTenantId.ToString("D"), cancellationToken).ConfigureAwait(false);
        await store.SetSettingAsync("gardevo.lastExportJobId", receipt.ExportJobId.ToString("D"), cancellationToken).ConfigureAwait(false);
        await store.SetSettingAsync("gardevo.lastImportReceipt", JsonSerializer.Serialize(receipt), cancellationToken).ConfigureAwait(false);
        await store.SetSettingAsync("gardevo.lastManifest", receipt.ManifestJson, cancellationToken).ConfigureAwait(false);
        // Null source values are stored as empty strings.
        await store.SetSettingAsync("gardevo.sourceInstanceId", receipt.SourceInstanceId ?? string.Empty, cancellationToken).ConfigureAwait(false);
        await store.SetSettingAsync("gardevo.sourceApiBaseUrl", receipt.SourceApiBaseUrl ?? string.Empty, cancellationToken).ConfigureAwait(false);
        await store.SetSettingAsync("gardevo.connectionStatus", "Active", cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// With no usable workspace, the connection is reset with Apply(null, null). Otherwise the
    /// stored receipt JSON and status are read back and applied. ConfigureAwait(true) keeps Apply
    /// on the captured context.
    /// </summary>
    private async Task RefreshGardeVoConnectionAsync(CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(_currentWorkspaceDatabasePath) ||
            string.IsNullOrWhiteSpace(_currentWorkspacePassphrase) ||
            !File.Exists(_currentWorkspaceDatabasePath))
        {
            GardeVoConnection.Apply(null, null);
            return;
        }

        await using var store = await EncryptedWorkspaceStore.OpenAsync(
            _currentWorkspaceDatabasePath,
            _currentWorkspacePassphrase,
            cancellationToken).ConfigureAwait(true);
        var receiptJson = await store.GetSettingAsync("gardevo.lastImportReceipt", cancellationToken).ConfigureAwait(true);
        var status = await store.GetSettingAsync("gardevo.connectionStatus", cancellationToken).ConfigureAwait(true);
        // A blank receipt setting yields a null receipt rather than a deserialization attempt.
        var receipt = string.IsNullOrWhiteSpace(receiptJson) ? null : JsonSerializer.Deserialize<GardeVoImportReceipt>(receiptJson);
        GardeVoConnection.Apply(receipt, status);
    }

    /// <summary>
    /// Overwrites only the status key and leaves the stored receipt untouched. It uses the same
    /// guard as the receipt writer.
    /// </summary>
    private async Task PersistGardeVoConnectionStatusAsync(string status, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(_currentWorkspaceDatabasePath) ||
            string.IsNullOrWhiteSpace(_currentWorkspacePassphrase))
        {
            return;
        }

        await using var store = await EncryptedWorkspaceStore.OpenAsync(
            _currentWorkspaceDatabasePath,
            _currentWorkspacePassphrase,
            cancellationToken).ConfigureAwait(false);
        await store.SetSettingAsync("gardevo.connectionStatus", status, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The picked CSV files are disposed only after LoadSectionImportResultAsync finishes, so the
    /// service and the loader can still read them.
    /// </summary>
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

        var pickedFiles = await PickCsvSectionFilesAsync(cancellationToken).ConfigureAwait(true);
        if (pickedFiles.Count == 0)
        {
            StatusMessage = "CSV section import cancelled.";
            return;
        }

        await using (var disposer = new PickedSectionImportFileDisposer(pickedFiles))
        {
            StatusMessage = $"Importing {pickedFiles.Count:N0} CSV section files...";
            // ToSectionInputs turns the picked files into the service's input type. The labels
            // passed next name the workspace and the import kind.
            var result = await _csvSectionImportService.ImportAsync(ToSectionInputs(pickedFiles), cancellationToken).ConfigureAwait(true);
            await LoadSectionImportResultAsync(result, "CSV Import", "CSV Section Import", cancellationToken).ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Follows the CSV section flow step for step, with the XML service and its own labels.
    /// </summary>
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

        var pickedFiles = await PickXmlSectionFilesAsync(cancellationToken).ConfigureAwait(true);
        if (pickedFiles.Count == 0)
        {
            StatusMessage = "XML section import cancelled.";
            return;
        }

        await using (var disposer = new PickedSectionImportFileDisposer(pickedFiles))
        {
            StatusMessage = $"Importing {pickedFiles.Count:N0} XML section files...";
            var result = await _xmlSectionImportService.ImportAsync(ToSectionInputs(pickedFiles), cancellationToken).ConfigureAwait(true);
            await LoadSectionImportResultAsync(result, "XML Sections Import", "XML Section Import", cancellationToken).ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Linking is gated by the attachment-download permission and needs an Attachments table to be
    /// loaded. After matching, it updates the summary and the third workspace metric, persists the
    /// folder, then refreshes the selected record, compliance report, folder browser and export
    /// preview. All of that happens after _attachmentMatches holds the new matches.
    /// </summary>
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

        var folderPath = await PickAttachmentFolderAsync(cancellationToken).ConfigureAwait(true);
        if (string.IsNullOrWhiteSpace(folderPath))
        {
            StatusMessage = "Attachment folder linking cancelled.";
            return;
        }

        var result = LinkCurrentAttachmentFolder(folderPath);
        _attachmentMatches = result.Matches;
        // Only the folder's last path segment is shown here. The summary below carries the full
        // path.
        LinkedAttachmentFolder = Path.GetFileName(folderPath);
        AttachmentLinkSummary = $"{result.MatchedFiles:N0} of {result.AttachmentRows:N0} attachment rows matched in {folderPath}.";
        WorkspaceMetrics[2].Value = $"{result.MatchedFiles:N0}/{result.AttachmentRows:N0}";
        WorkspaceMetrics[2].Note = "Attachment files matched locally";
        await PersistAttachmentFolderAsync(result, cancellationToken).ConfigureAwait(true);
        StatusMessage = $"Linked attachment folder. {result.MatchedFiles:N0} of {result.AttachmentRows:N0} files matched.";
        RefreshSelectedRecord();
        RefreshAttachmentComplianceReport();
        RefreshAttachmentFolderBrowser();
        RefreshDocumentAttachmentExportPreview();
    }

    /// <summary>
    /// Opening the browser needs an Attachments table but no permission check.
    /// </summary>
    [RelayCommand]
    private void BrowseAttachmentFiles()
    {
        if (!CurrentReportData.Tables.ContainsKey("Attachments"))
        {
            StatusMessage = "No Attachments table is loaded. Import a backup with attachments first.";
            return;
        }

        IsAttachmentFolderBrowserVisible = true;
        // On the first open the "root" folder is marked expanded, so the top level is visible at
        // once.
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
        if (!node.IsFolder)
        {
            return;
        }
        // Add returns false when the id is already present, so a second call removes it. This
        // toggles the folder: expanded to collapsed and back.
        if (!_expandedAttachmentBrowserFolders.Add(node.Id))
        {
            _expandedAttachmentBrowserFolders.Remove(node.Id);
        }
        RefreshAttachmentFolderBrowser();
    }

    /// <summary>
    /// Opens a browser node only if it is a linked file whose local path still exists on disk.
    /// SelectedAttachmentPath is set before the shell's opener runs.
    /// </summary>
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
