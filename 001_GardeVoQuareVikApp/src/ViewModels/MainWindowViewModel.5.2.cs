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
    private async Task ImportXmlAsync(CancellationToken cancellationToken)
    {
        if (!EnsureProtectedPermission(_protectedPackagePermissions.AllowDataImports, "XML import"))
        {
            return;
        }

        if (PickXmlFileAsync is null)
        {
            StatusMessage = "XML import is unavailable until the desktop file picker is attached.";
            return;
        }

        await using PickedXmlFile? pickedFile = await PickXmlFileAsync(cancellationToken).ConfigureAwait(true);
        if (pickedFile is null)
        {
            StatusMessage = "Import cancelled.";
            return;
        }

        if (!pickedFile.FileName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
        {
            XmlImportScanSummary = $"{pickedFile.FileName}: not an XML file.";
            XmlImportScanDetails = "Please select a .xml backup file.";
            StatusMessage = "Please select an XML file.";
            return;
        }

        StatusMessage = $"Importing {pickedFile.FileName}...";

        // Streaming imports never load the whole file as a string. In that case sourceXml stays
        // null, so the workspace is saved without the raw XML and the raw XML viewer has nothing
        // to show.
        bool isStreamingImport = IsStreamingXmlImport(pickedFile.Content);
        string? sourceXml = null;
        ReportData reportData;

        if (isStreamingImport)
        {
            XmlScanResult streamedScanResult = await ScanXmlSliceAsync(pickedFile.Content, cancellationToken).ConfigureAwait(true);
            ApplyXmlImportScan(streamedScanResult, pickedFile.FileName);

            // The scan result is shown in the UI before this check, so the user can see why an
            // invalid file was blocked.
            if (!streamedScanResult.IsValidXml)
            {
                StatusMessage = $"XML import blocked: {streamedScanResult.ErrorMessage}";
                return;
            }

            // When no preview callback is attached, the import goes ahead without asking for
            // confirmation.
            if (ConfirmXmlImportPreviewAsync is not null &&
                !await ConfirmXmlImportPreviewAsync(new XmlImportPreviewRequest(pickedFile.FileName, pickedFile.Content.Length, streamedScanResult), cancellationToken).ConfigureAwait(true))
            {
                StatusMessage = "XML import cancelled after preview.";
                return;
            }

            reportData = await _importService.ImportXmlAsync(
                pickedFile.Content,
                cancellationToken).ConfigureAwait(true);
        }
        else
        {
            using StreamReader reader = new(pickedFile.Content, Encoding.UTF8, detectEncodingFromByteOrderMarks: true, bufferSize: -1, leaveOpen: true);
            sourceXml = await reader.ReadToEndAsync(cancellationToken).ConfigureAwait(true);
            XmlScanResult scanResult = _importService.ScanXml(sourceXml);
            ApplyXmlImportScan(scanResult, pickedFile.FileName);

            if (!scanResult.IsValidXml)
            {
                StatusMessage = $"XML import blocked: {scanResult.ErrorMessage}";
                return;
            }

            if (ConfirmXmlImportPreviewAsync is not null &&
                !await ConfirmXmlImportPreviewAsync(new XmlImportPreviewRequest(pickedFile.FileName, pickedFile.Content.Length, scanResult), cancellationToken).ConfigureAwait(true))
            {
                StatusMessage = "XML import cancelled after preview.";
                return;
            }

            reportData = _importService.ParseXmlToReportData(sourceXml);
        }

        // A file can be well-formed XML yet produce no tables. Such a file is rejected here,
        // before any encrypted workspace is created for it.
        if (reportData.TableCount == 0)
        {
            StatusMessage = "No valid data sections found in the XML file.";
            return;
        }

        // The database path and passphrase are kept so that later rename, delete and setting
        // writes can reopen the same encrypted store.
        WorkspaceSaveResult saveResult = await SaveEncryptedWorkspaceAsync(reportData, pickedFile, sourceXml, cancellationToken).ConfigureAwait(true);
        _currentWorkspaceDatabasePath = saveResult.DatabasePath;
        _currentWorkspacePassphrase = saveResult.Passphrase;

        LoadReportData(
            reportData,
            saveResult.Metadata.DisplayName,
            $"Encrypted workspace saved: {Path.GetFileName(saveResult.DatabasePath)}",
            sourceXml: sourceXml);
        AddRecentWorkspace(saveResult.Metadata, saveResult.DatabasePath);
        SelectNavigationItem(_defaultItem);
        StatusMessage = isStreamingImport
            ? $"Stream-imported {reportData.TableCount:N0} tables and {reportData.TotalRows:N0} rows from {pickedFile.FileName}. Raw XML viewer skipped for large file."
            : $"Imported {reportData.TableCount:N0} tables and {reportData.TotalRows:N0} rows from {pickedFile.FileName}.";
    }

    [RelayCommand]
    private async Task LoadDemoWorkspaceAsync(CancellationToken cancellationToken)
    {
        if (!EnsureProtectedPermission(_protectedPackagePermissions.AllowDataImports, "Demo workspace load"))
        {
            return;
        }

        ReportData reportData = BuildDemoReportData();
        string sourceXml = BuildDemoSourceXml();
        WorkspaceSaveResult saveResult = await SaveEncryptedWorkspaceAsync(
            reportData,
            displayName: "QuareVik Demo Workspace",
            fileName: "quarevik-demo.xml",
            cancellationToken,
            sourceXml: sourceXml,
            sourceDescription: "Demo workspace",
            fileSizeBytes: 1,
            classificationSummary: "Bundled demo data").ConfigureAwait(true);
        _currentWorkspaceDatabasePath = saveResult.DatabasePath;
        _currentWorkspacePassphrase = saveResult.Passphrase;

        LoadReportData(
            reportData,
            saveResult.Metadata.DisplayName,
            $"Encrypted demo workspace saved: {Path.GetFileName(saveResult.DatabasePath)}",
            sourceXml: sourceXml);
        AddRecentWorkspace(saveResult.Metadata, saveResult.DatabasePath);
        SelectNavigationItem(_defaultItem);
        StatusMessage = $"Loaded demo workspace with {reportData.TableCount:N0} tables and {reportData.TotalRows:N0} rows.";
    }

    [RelayCommand]
    private async Task OpenWorkspaceAsync(CancellationToken cancellationToken)
    {
        if (PickWorkspaceDatabaseAsync is null)
        {
            StatusMessage = "Open Workspace is unavailable until the desktop file picker is attached.";
            return;
        }

        string? databasePath = await PickWorkspaceDatabaseAsync(cancellationToken).ConfigureAwait(true);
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
        // An entry whose database has gone is dropped from the list and the list is saved again,
        // instead of trying to open the file.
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

        await RenameWorkspaceAtPathAsync(_currentWorkspaceDatabasePath, WorkspaceName, cancellationToken).ConfigureAwait(true);
    }

    [RelayCommand]
    private async Task RenameRecentWorkspaceAsync(RecentWorkspaceViewModel? recentWorkspace, CancellationToken cancellationToken)
    {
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
        // The passphrase is read from workspace.key in the same folder as the database. A database
        // copied without that file cannot be opened here.
        string keyPath = Path.Combine(workspaceDirectory ?? "", "workspace.key");
        if (!File.Exists(keyPath))
        {
            StatusMessage = "Workspace key file was not found beside the encrypted database.";
            return;
        }

        // Trim removes surrounding whitespace or a trailing newline from the key file before it is
        // used.
        string passphrase = (await File.ReadAllTextAsync(keyPath, cancellationToken).ConfigureAwait(true)).Trim();
        await using EncryptedWorkspaceStore store = await EncryptedWorkspaceStore.OpenAsync(databasePath, passphrase, cancellationToken).ConfigureAwait(true);
        WorkspaceMetadata? metadata = await store.LoadMetadataAsync(cancellationToken).ConfigureAwait(true);
        ReportData reportData = await store.LoadReportDataAsync(cancellationToken).ConfigureAwait(true);
        string? attachmentFolderPath = await store.GetSettingAsync("attachments.folderPath", cancellationToken).ConfigureAwait(true);
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, IReadOnlyList<RecordVersion>>>? batchTimeline = DeserializeBatchTimeline(
            await store.GetSettingAsync("batch.timeline", cancellationToken).ConfigureAwait(true));
        string? sourceXml = await store.GetSettingAsync("source.xml", cancellationToken).ConfigureAwait(true);

        _currentWorkspaceDatabasePath = databasePath;
        _currentWorkspacePassphrase = passphrase;
        // LoadReportData resets the attachment folder, so the stored folder is restored
        // afterwards, and likewise the privacy preferences are applied after the load.
        LoadReportData(
            reportData,
            metadata?.DisplayName ?? Path.GetFileNameWithoutExtension(databasePath),
            $"Encrypted workspace opened: {Path.GetFileName(databasePath)}",
            batchTimeline,
            sourceXml);
        ApplyWorkspacePrivacyPreferences(metadata);
        RestoreAttachmentFolder(attachmentFolderPath);
        SelectNavigationItem(_defaultItem);
        AddRecentWorkspace(
            metadata ?? WorkspaceMetadata.Create(Path.GetFileNameWithoutExtension(databasePath), null, null, 0, null),
            databasePath);
        StatusMessage = $"Opened workspace with {reportData.TableCount:N0} tables and {reportData.TotalRows:N0} rows.";
    }

    public void LoadReportData(ReportData reportData, string workspaceName, string workspaceState, IReadOnlyDictionary<string, IReadOnlyDictionary<string, IReadOnlyList<RecordVersion>>>? timeline = null, string? sourceXml = null)
    {
        // The PII policy is applied before the data is stored, so the latest data and every
        // snapshot view derived from it start from the policy-applied tables.
        reportData = PiiFieldPolicy.Apply(reportData);
        // Loading any workspace leaves protected-package mode. The attachment links and matches
        // are reset below because they belong to the previous workspace.
        ClearProtectedPackageMode();
        _latestReportData = reportData;
        CurrentReportData = reportData;
        _currentBatchTimeline = timeline;
        HasReportData = reportData.TableCount > 0;
        _attachmentMatches = new Dictionary<string, string>();
        SetSourceXml(sourceXml);
        LinkedAttachmentFolder = "No folder linked";
        AttachmentLinkSummary = "Link the exported GardeVo/Xero attachment folder to open local evidence files.";
        SelectedAttachmentPath = "";
        WorkspaceName = workspaceName;
        WorkspaceState = workspaceState;
        // Snapshot options are refreshed before the report surfaces, and that refresh resets the
        // selection to "Latest" without triggering a rebuild. The surfaces are then built once
        // from the latest data.
        RefreshSnapshotOptions(reportData, timeline);
        RefreshReportSurfaces(reportData);
    }

    /// <summary>
    /// Option lists are refreshed before the report that reads the selected option, so each report
    /// is computed against choices that are valid for the new data.
    /// </summary>
    private void RefreshReportSurfaces(ReportData reportData)
    {
        UpdateWorkspaceMetrics(reportData);
        RefreshFinancialDashboard(reportData);
        PopulateSections(reportData);
        RefreshOrganisationDetailsSurface(reportData);
        RefreshGardeVoMetadataSurface(reportData);
        RefreshGlobalSearch();
        RefreshAdvancedSearchOptions();
        RefreshSalesReport();
        RefreshAgeingReports();
        BankSummaryFeature.LoadReportData(reportData);
        TrialBalanceFeature.LoadReportData(reportData);
        RefreshProfitAndLossSourceTypes();
        RefreshProfitAndLoss();
        RefreshBalanceSheet();
        RefreshAttachmentComplianceReportOptions();
        RefreshAttachmentComplianceReport();
        RefreshDocumentAttachmentExportPreview();
        RefreshPaymentAuditOptions();
        RefreshPaymentAudit();
        RefreshChainFractureOptions();
        RefreshChainFractures();
        RefreshPaymentPerformanceOptions();
        RefreshPaymentPerformance();
        RefreshBackDatedOptions();
        RefreshBackDatedAdjustments();
        RefreshTrackingUsageOptions();
        RefreshTrackingUsage();
        RefreshTransactionTrailOptions();
        RefreshTransactionTrail();
        RefreshNarrativeTimelineOptions();
        RefreshNarrativeTimeline();
        RefreshGeneralLedgerOptions();
        RefreshGeneralLedger();
        RefreshGlExceptionOptions();
        RefreshGlExceptions();
    }

    private void RefreshSnapshotOptions(ReportData reportData, IReadOnlyDictionary<string, IReadOnlyDictionary<string, IReadOnlyList<RecordVersion>>>? timeline)
    {
        IReadOnlyList<string> snapshots = DiscoverSnapshots(reportData, timeline);
        // This guard stops ApplySelectedSnapshotView from running while the option lists and
        // selections are being reset, because each assignment below can trigger it and would
        // otherwise rebuild every report several times.
        _isApplyingSnapshotSelection = true;
        try
        {
            SnapshotOptions.Clear();
            SnapshotOptions.Add("Latest");
            SnapshotCompareOptions.Clear();

            foreach (string snapshot in snapshots)
            {
                SnapshotOptions.Add(snapshot);
                SnapshotCompareOptions.Add(snapshot);
            }

            SelectedSnapshotOption = "Latest";
            IsSnapshotCompareMode = false;
            // Compare mode defaults to the ordinally first and last snapshots. When there is one
            // snapshot, B stays empty, and the compare branch is skipped until both sides are
            // chosen.
            SelectedSnapshotCompareA = snapshots.Count > 0 ? snapshots[0] : "";
            SelectedSnapshotCompareB = snapshots.Count > 1 ? snapshots[^1] : "";
        }
        finally
        {
            _isApplyingSnapshotSelection = false;
        }

        // The snapshot picker is only offered when a timeline exists. Snapshots found only in row
        // "_snapshot" values still fill the lists but cannot be projected.
        HasSnapshotOptions = snapshots.Count > 1 && timeline is not null;
        SnapshotSummary = HasSnapshotOptions
            ? $"Latest cumulative ({snapshots[^1]}) - base + {snapshots.Count - 1:N0} incrementals"
            : "Single snapshot view.";
    }

    private void ApplySelectedSnapshotView()
    {
        if (_isApplyingSnapshotSelection)
        {
            return;
        }

        // Compare mode takes priority over the single-snapshot selection, and it is only used when
        // both sides are chosen.
        if (_currentBatchTimeline is not null &&
            HasSnapshotOptions &&
            IsSnapshotCompareMode &&
            !string.IsNullOrWhiteSpace(SelectedSnapshotCompareA) &&
            !string.IsNullOrWhiteSpace(SelectedSnapshotCompareB))
        {
            // Snapshot views are always built from _latestReportData, never from
            // CurrentReportData, so switching between views does not build on an already-projected
            // dataset.
            CurrentReportData = BuildSnapshotCompareReportData(_latestReportData!, _currentBatchTimeline, SelectedSnapshotCompareA, SelectedSnapshotCompareB);
            SnapshotSummary = $"Comparing: {SelectedSnapshotCompareA} vs {SelectedSnapshotCompareB}.";
            RefreshReportSurfaces(CurrentReportData);
            StatusMessage = $"Comparing batch snapshots {SelectedSnapshotCompareA} and {SelectedSnapshotCompareB}.";
            return;
        }

        if (_currentBatchTimeline is null || !HasSnapshotOptions || string.Equals(SelectedSnapshotOption, "Latest", StringComparison.Ordinal))
        {
            CurrentReportData = _latestReportData!;
            // SnapshotOptions begins with the "Latest" entry, so the incremental count here
            // subtracts 2, where RefreshSnapshotOptions subtracts 1 from the raw snapshot list.
            // Both describe the same number.
            SnapshotSummary = SnapshotOptions.Count <= 1
                ? "Single snapshot view."
                : $"Latest cumulative ({SnapshotOptions[^1]}) - base + {SnapshotOptions.Count - 2:N0} incrementals";
            RefreshReportSurfaces(CurrentReportData);
            return;
        }

        CurrentReportData = BuildSnapshotReportData(_latestReportData!, _currentBatchTimeline, SelectedSnapshotOption);
        SnapshotSummary = $"Viewing as of {SelectedSnapshotOption} - synthetic full dataset.";
        RefreshReportSurfaces(CurrentReportData);
        StatusMessage = $"Viewing batch snapshot as of {SelectedSnapshotOption}.";
    }

    private static IReadOnlyList<string> DiscoverSnapshots(ReportData reportData, IReadOnlyDictionary<string, IReadOnlyDictionary<string, IReadOnlyList<RecordVersion>>>? timeline)
    {
        // A sorted, ordinal set removes duplicate labels gathered from the timeline and from the
        // rows, and gives the first and last entries used as the compare defaults.
        SortedSet<string> snapshots = new(StringComparer.Ordinal);
        if (timeline is not null)
        {
            foreach (RecordVersion version in timeline.Values.SelectMany(section => section.Values).SelectMany(versions => versions))
            {
                if (!string.IsNullOrWhiteSpace(version.Snapshot))
                {
                    snapshots.Add(version.Snapshot);
                }
            }
        }

        foreach (IReadOnlyDictionary<string, string> row in reportData.Tables.Values.SelectMany(table => table.Rows))
        {
            string snapshot = Value(row, "_snapshot");
            if (!string.IsNullOrWhiteSpace(snapshot))
            {
                snapshots.Add(snapshot);
            }
        }

        return snapshots.ToList();
    }

    private static ReportData BuildSnapshotReportData(ReportData latestReportData, IReadOnlyDictionary<string, IReadOnlyDictionary<string, IReadOnlyList<RecordVersion>>> timeline, string asOfSnapshot)
    {
        Dictionary<string, TableData> tables = new(StringComparer.Ordinal);
        foreach ((string sectionName, IReadOnlyDictionary<string, IReadOnlyList<RecordVersion>> sectionTimeline) in timeline)
        {
            latestReportData.Tables.TryGetValue(sectionName, out TableData? latestTable);
            List<string> headers = latestTable?.Headers.ToList() ?? new List<string>();
            foreach (string auditHeader in new[] { "_snapshot", "_firstSeen", "_changeType", "_versions" })
            {
                if (!headers.Contains(auditHeader, StringComparer.Ordinal))
                {
                    // Each audit header goes back to its fixed position in the list { _snapshot,
                    // _firstSeen, _changeType, _versions }, capped at the current header count, so
                    // the audit columns lead the table when they are missing. With an empty header
                    // list, "_changeType" (index 2) is inserted at position 0, because Math.Min
                    // clamps it to the list length.
                    headers.Insert(Math.Min(headers.Count, Array.IndexOf(new[] { "_snapshot", "_firstSeen", "_changeType", "_versions" }, auditHeader)), auditHeader);
                }
            }

            foreach (RecordVersion version in sectionTimeline.Values.SelectMany(versions => versions))
            {
                foreach (string key in version.Data.Keys)
                {
                    if (!headers.Contains(key, StringComparer.Ordinal))
                    {
                        headers.Add(key);
                    }
                }
            }

            List<IReadOnlyDictionary<string, string>> rows = new();
            foreach (IReadOnlyList<RecordVersion> versions in sectionTimeline.Values)
            {
                // Snapshot labels are compared ordinally, so the as-of cut and the ordering only
                // follow time if the labels sort lexically in time order. A version whose label
                // equals asOfSnapshot counts as already present.
                List<RecordVersion> asOfVersions = versions
                    .Where(version => string.Compare(version.Snapshot, asOfSnapshot, StringComparison.Ordinal) <= 0)
                    .OrderBy(version => version.Snapshot, StringComparer.Ordinal)
                    .ToList();
                // A record whose first version comes after the chosen snapshot did not exist yet
                // at that point, so it is left out of the projected table entirely rather than
                // shown blank.
                if (asOfVersions.Count == 0)
                {
                    continue;
                }

                // The row shows the newest version at or before the snapshot. _firstSeen takes the
                // oldest one, and _versions counts how many versions fall in range. For example,
                // with versions in A, C and E and an as-of of D, the row shows C's data,
                // _firstSeen is A and _versions is 3.
                RecordVersion current = asOfVersions[^1];
                Dictionary<string, string> projectedRow = new(StringComparer.Ordinal);
                foreach (string header in headers)
                {
                    projectedRow[header] = current.Data.TryGetValue(header, out string? value) ? value : "";
                }

                // These four values are written after the header projection so they replace any
                // same-named keys that came from the record data.
                projectedRow["_snapshot"] = current.Snapshot;
                projectedRow["_firstSeen"] = asOfVersions[0].Snapshot;
                projectedRow["_changeType"] = current.ChangeType;
                projectedRow["_versions"] = asOfVersions.Count.ToString(System.Globalization.CultureInfo.InvariantCulture);
                rows.Add(projectedRow);
            }

            // Only sections that appear in the timeline are rebuilt. Tables that exist in the
            // latest data but have no timeline entry are absent from the snapshot view.
            tables[sectionName] = new TableData
            {
                Headers = headers,
                Rows = rows,
                PiiColumns = latestTable?.PiiColumns ?? Array.Empty<String>()
            };
        }

        return new ReportData
        {
            Tables = tables
        };
    }
}
