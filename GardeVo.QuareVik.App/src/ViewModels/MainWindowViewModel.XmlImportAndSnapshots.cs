/*
 * Imports a user-picked XML backup into an encrypted workspace, loads the resulting report data
 * into the view model, and lets the user view or compare batch snapshots. ImportXmlAsync checks
 * permission and file type, then scans and parses the XML either as a stream or as full text, with
 * an optional preview confirmation. It saves the workspace and hands the data to LoadReportData.
 * LoadReportData resets the shared state that the snapshot code later reads: the latest data, the
 * batch timeline, the snapshot observations and their positions. RefreshSnapshotOptions rebuilds
 * the selection lists under a guard flag, and ApplySelectedSnapshotView returns early while that
 * flag is set.
 */
using System.ComponentModel;
using System.Globalization;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GardeVo.QuareVik.App.Services;
using GardeVo.QuareVik.App.ViewModels.Features;
using GardeVo.QuareVik.Core;
using GardeVo.QuareVik.Import;
using GardeVo.QuareVik.Storage;

namespace GardeVo.QuareVik.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// The toolkit generates an ImportXmlCommand from this method, and the command supplies the
    /// cancellation token.
    /// </summary>
    [RelayCommand]
    private async Task ImportXmlAsync(CancellationToken cancellationToken)
    {
        // When the data-import permission is refused, the method ends before any file picker
        // opens.
        if (!EnsureProtectedPermission(_protectedPackagePermissions.AllowDataImports, "XML import"))
        {
            return;
        }

        // The picker is a delegate property, so until the desktop layer assigns it the import
        // cannot start.
        if (PickXmlFileAsync is null)
        {
            StatusMessage = "XML import is unavailable until the desktop file picker is attached.";
            return;
        }

        // The await using disposes the picked file on every exit path below, early returns
        // included.
        await using var pickedFile = await PickXmlFileAsync(cancellationToken);
        if (pickedFile is null)
        {
            StatusMessage = "Import cancelled.";
            return;
        }

        // Only the extension is checked, case-insensitively, so "Backup.XML" passes; whether the
        // content is valid XML is left to the scan.
        if (!pickedFile.FileName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
        {
            XmlImportScanSummary = $"{pickedFile.FileName}: not an XML file.";
            XmlImportScanDetails = "Please select a .xml backup file.";
            StatusMessage = "Please select an XML file.";
            return;
        }

        StatusMessage = $"Importing {pickedFile.FileName}...";

        // The streaming path never reads the whole text, so sourceXml stays null for it; that null
        // is passed to saving and loading, and it is why the status message says the raw XML
        // viewer is skipped.
        var isStreamingImport = IsStreamingXmlImport(pickedFile.Content);
        string? sourceXml = null;
        ReportData reportData;

        if (isStreamingImport)
        {
            // ConfigureAwait(true) resumes on the captured context, because the scan summary and
            // status properties are set right after.
            var scanResult = await ScanXmlSliceAsync(pickedFile.Content, cancellationToken).ConfigureAwait(true);
            ApplyXmlImportScan(scanResult, pickedFile.FileName);
            if (!scanResult.IsValidXml)
            {
                StatusMessage = $"XML import blocked: {scanResult.ErrorMessage}";
                return;
            }

            // With no confirmation delegate attached the import goes ahead without a preview;
            // Content.Length is reported as the file size.
            if (ConfirmXmlImportPreviewAsync is not null &&
                !await ConfirmXmlImportPreviewAsync(new XmlImportPreviewRequest(
                    pickedFile.FileName,
                    pickedFile.Content.Length,
                    scanResult), cancellationToken).ConfigureAwait(true))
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
            // leaveOpen keeps pickedFile.Content usable after the reader is disposed, because its
            // Length is read for the preview and the file is passed on to saving. A byte order
            // mark overrides the UTF-8 default, and -1 selects the default buffer size.
            using var reader = new StreamReader(
                pickedFile.Content,
                System.Text.Encoding.UTF8,
                detectEncodingFromByteOrderMarks: true,
                bufferSize: -1,
                leaveOpen: true);
            sourceXml = await reader.ReadToEndAsync(cancellationToken).ConfigureAwait(true);

            var scannedImport = _importService.ScanXml(sourceXml);
            ApplyXmlImportScan(scannedImport, pickedFile.FileName);
            if (!scannedImport.IsValidXml)
            {
                StatusMessage = $"XML import blocked: {scannedImport.ErrorMessage}";
                return;
            }

            if (ConfirmXmlImportPreviewAsync is not null &&
                !await ConfirmXmlImportPreviewAsync(new XmlImportPreviewRequest(
                    pickedFile.FileName,
                    pickedFile.Content.Length,
                    scannedImport), cancellationToken).ConfigureAwait(true))
            {
                StatusMessage = "XML import cancelled after preview.";
                return;
            }

            // The same string that passed the scan is parsed, so the text is read only once.
            reportData = _importService.ParseXmlToReportData(sourceXml);
        }
        // An empty result stops here, before anything is saved, so no workspace is written for it.
        if (reportData.TableCount == 0)
        {
            StatusMessage = "No valid data sections found in the XML file.";
            return;
        }

        // The database path and passphrase from the save become the current workspace identity.
        var saveResult = await SaveEncryptedWorkspaceAsync(reportData, pickedFile, sourceXml, cancellationToken);
        _currentWorkspaceDatabasePath = saveResult.DatabasePath;
        _currentWorkspacePassphrase = saveResult.Passphrase;

        LoadReportData(reportData, saveResult.Metadata.DisplayName, $"Encrypted workspace saved: {Path.GetFileName(saveResult.DatabasePath)}", sourceXml: sourceXml);
        AddRecentWorkspace(saveResult.Metadata, saveResult.DatabasePath);
        SelectNavigationItem(_defaultItem);
        StatusMessage = isStreamingImport
            ? $"Stream-imported {reportData.TableCount:N0} tables and {reportData.TotalRows:N0} rows from {pickedFile.FileName}. Raw XML viewer skipped for large file."
            : $"Imported {reportData.TableCount:N0} tables and {reportData.TotalRows:N0} rows from {pickedFile.FileName}.";
    }

    /// <summary>
    /// Takes report data plus an optional timeline keyed by section id, then by record, and
    /// optional snapshot observations. When observations is null they are derived from the data and
    /// timeline. It resets the attachment, XML and snapshot state, then redraws every report
    /// surface from the new data.
    /// </summary>
    public void LoadReportData(
        ReportData reportData,
        string workspaceName,
        string workspaceState,
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, IReadOnlyList<RecordVersion>>>? timeline = null,
        string? sourceXml = null,
        IReadOnlyList<SnapshotObservation>? observations = null)
    {
        // The PII policy runs before anything stores the data, so _latestReportData and every
        // surface hold the policy-applied copy.
        reportData = PiiFieldPolicy.Apply(reportData);
        ClearProtectedPackageMode();
        _latestReportData = reportData;
        CurrentReportData = reportData;
        _currentBatchTimeline = timeline;
        _snapshotObservations = observations ?? LegacySnapshotObservations(reportData, timeline);
        // ToDictionary throws on two observations with the same label. The label-to-index map
        // orders versions and sets the cutoff in BuildSnapshotReportData.
        _snapshotPositions = _snapshotObservations.ToDictionary(item => item.Label, item => item.Index, StringComparer.Ordinal);
        HasReportData = reportData.TableCount > 0;
        InvalidateSnapshotAudit();
        // Attachment matches and the linked folder are cleared because they belong to the
        // previously loaded data.
        _attachmentMatches = new Dictionary<string, string>();
        SetSourceXml(sourceXml);
        LinkedAttachmentFolder = "No folder linked";
        AttachmentLinkSummary = "Link the exported GardeVo/Xero attachment folder to open local evidence files.";
        SelectedAttachmentPath = string.Empty;
        WorkspaceName = workspaceName;
        WorkspaceState = workspaceState;
        // This must follow the assignment of _snapshotObservations, because it builds its lists
        // from those observations.
        RefreshSnapshotOptions(reportData, timeline);
        RefreshReportSurfaces(reportData);
    }

    /// <summary>
    /// Called with whichever data is being shown: the latest, an as-of snapshot, or a comparison.
    /// Each Refresh...Options call sits immediately before its matching report refresh.
    /// </summary>
    private void RefreshReportSurfaces(ReportData reportData)
    {
        if (IsJournalReversalsVisible)
        {
            // Reversals are reloaded only when their view is visible.
            LoadReversalsAsync();
        }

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

    /// <summary>
    /// "Latest" comes first, then the labels in observation order, while the compare lists hold
    /// only the labels. For example, observations base, inc1, inc2 give options Latest, base, inc1,
    /// inc2, compare A base, compare B inc2, and the summary "Latest cumulative (inc2) - base + 2
    /// incrementals".
    /// </summary>
    private void RefreshSnapshotOptions(
        ReportData reportData,
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, IReadOnlyList<RecordVersion>>>? timeline)
    {
        var snapshots = _snapshotObservations.Select(item => item.Label).ToList();
        // While this flag is set, ApplySelectedSnapshotView returns immediately, so setting the
        // selections below does not redraw the reports partway through.
        _isApplyingSnapshotSelection = true;
        try
        {
            SnapshotOptions.Clear();
            SnapshotOptions.Add("Latest");
            SnapshotCompareOptions.Clear();
            foreach (var snapshot in snapshots)
            {
                SnapshotOptions.Add(snapshot);
                SnapshotCompareOptions.Add(snapshot);
            }

            SelectedSnapshotOption = "Latest";
            IsSnapshotCompareMode = false;
            SelectedSnapshotCompareA = snapshots.Count > 0 ? snapshots[0] : string.Empty;
            // With one snapshot, B stays empty while A holds that single label.
            SelectedSnapshotCompareB = snapshots.Count > 1 ? snapshots[^1] : string.Empty;
        }
        finally
        {
            _isApplyingSnapshotSelection = false;
        }

        // Snapshot switching needs at least two labels and a timeline; otherwise the view is a
        // single snapshot.
        HasSnapshotOptions = snapshots.Count > 1 && timeline is not null;
        SnapshotSummary = HasSnapshotOptions
            ? $"Latest cumulative ({snapshots[^1]}) - base + {snapshots.Count - 1:N0} incrementals"
            : "Single snapshot view.";
    }

    /// <summary>
    /// Picks one of three views. Compare mode with both labels set comes first, then "Latest" or no
    /// timeline, and any other label builds an as-of dataset.
    /// </summary>
    private void ApplySelectedSnapshotView()
    {
        if (_isApplyingSnapshotSelection)
        {
            return;
        }

        if (_currentBatchTimeline is not null &&
            HasSnapshotOptions &&
            IsSnapshotCompareMode &&
            !string.IsNullOrWhiteSpace(SelectedSnapshotCompareA) &&
            !string.IsNullOrWhiteSpace(SelectedSnapshotCompareB))
        {
            CurrentReportData = BuildSnapshotCompareReportData(
                _latestReportData!,
                _currentBatchTimeline,
                SelectedSnapshotCompareA,
                SelectedSnapshotCompareB);
            SnapshotSummary = $"Comparing: {SelectedSnapshotCompareA} vs {SelectedSnapshotCompareB}.";
            RefreshReportSurfaces(CurrentReportData);
            StatusMessage = $"Comparing batch snapshots {SelectedSnapshotCompareA} and {SelectedSnapshotCompareB}.";
            return;
        }

        if (_currentBatchTimeline is null || !HasSnapshotOptions || string.Equals(SelectedSnapshotOption, "Latest", StringComparison.Ordinal))
        {
            CurrentReportData = _latestReportData;
            // SnapshotOptions includes "Latest", hence Count - 2. With Latest, base, inc1, inc2,
            // Count is 4, which gives 2 incrementals, matching the text RefreshSnapshotOptions
            // writes.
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

    /// <summary>
    /// Collects distinct labels from the timeline versions and from each row's "_snapshot" column,
    /// skipping blank ones. The result is sorted ordinally, so "inc10" sorts before "inc2".
    /// </summary>
    private static IReadOnlyList<string> DiscoverSnapshots(
        ReportData reportData,
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, IReadOnlyList<RecordVersion>>>? timeline)
    {
        var snapshots = new SortedSet<string>(StringComparer.Ordinal);
        if (timeline is not null)
        {
            foreach (var version in timeline.Values.SelectMany(section => section.Values).SelectMany(versions => versions))
            {
                if (!string.IsNullOrWhiteSpace(version.Snapshot))
                {
                    snapshots.Add(version.Snapshot);
                }
            }
        }

        foreach (var row in reportData.Tables.Values.SelectMany(table => table.Rows))
        {
            var snapshot = Value(row, "_snapshot");
            if (!string.IsNullOrWhiteSpace(snapshot))
            {
                snapshots.Add(snapshot);
            }
        }

        return snapshots.ToList();
    }

    /// <summary>
    /// Rebuilds each timeline section as one row per record, showing that record's last version at
    /// or before asOfSnapshot. Tables that are absent from the timeline are not carried into the
    /// result.
    /// </summary>
    private ReportData BuildSnapshotReportData(
        ReportData latestReportData,
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, IReadOnlyList<RecordVersion>>> timeline,
        string asOfSnapshot)
    {
        var tables = new Dictionary<string, TableData>(StringComparer.Ordinal);
        foreach (var (sectionId, recordVersions) in timeline)
        {
            var latestHeaders = latestReportData.Tables.TryGetValue(sectionId, out var latestTable)
                ? latestTable.Headers.ToList()
                : [];
            // Missing bookkeeping columns are inserted at their index in this fixed order, clamped
            // to the list length. For headers A, B the result is _snapshot, _firstSeen,
            // _changeType, _versions, A, B.
            foreach (var header in new[] { "_snapshot", "_firstSeen", "_changeType", "_versions" })
            {
                if (!latestHeaders.Contains(header, StringComparer.Ordinal))
                {
                    latestHeaders.Insert(Math.Min(latestHeaders.Count, Array.IndexOf(new[] { "_snapshot", "_firstSeen", "_changeType", "_versions" }, header)), header);
                }
            }

            // Keys from every version are appended in encounter order, so a field that later
            // versions dropped still gets a column.
            foreach (var version in recordVersions.Values.SelectMany(versions => versions))
            {
                foreach (var key in version.Data.Keys)
                {
                    if (!latestHeaders.Contains(key, StringComparer.Ordinal))
                    {
                        latestHeaders.Add(key);
                    }
                }
            }

            var rows = new List<IReadOnlyDictionary<string, string>>();
            foreach (var versions in recordVersions.Values)
            {
                // Labels missing from the map count as -1, so their versions always pass the
                // filter. If asOfSnapshot itself is unknown, only those unknown-label versions
                // remain. With base=0, inc1=1, inc2=2 and asOf inc1, the base and inc1 versions
                // are kept.
                var ordered = versions
                    .Where(version => (_snapshotPositions.GetValueOrDefault(version.Snapshot, -1)) <= _snapshotPositions.GetValueOrDefault(asOfSnapshot, -1))
                    .OrderBy(version => _snapshotPositions.GetValueOrDefault(version.Snapshot, -1))
                    .ToList();

                // A record whose first version comes after the chosen snapshot is left out of the
                // view.
                if (ordered.Count == 0)
                {
                    continue;
                }

                var current = ordered[^1];
                var row = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (var header in latestHeaders)
                {
                    // Fields that this version lacks are filled with empty strings, so every row
                    // has every header.
                    row[header] = current.Data.TryGetValue(header, out var value) ? value : string.Empty;
                }

                // These assignments overwrite any same-named fields copied from the version data.
                row["_snapshot"] = current.Snapshot;
                row["_firstSeen"] = ordered[0].Snapshot;
                row["_changeType"] = current.ChangeType;
                // In the inc1 example the row gets _firstSeen base, _snapshot inc1 and _versions
                // "2".
                row["_versions"] = ordered.Count.ToString(CultureInfo.InvariantCulture);
                rows.Add(row);
            }

            // PII columns come from the latest table of the same section, or none when that
            // section is absent.
            tables[sectionId] = new TableData
            {
                Headers = latestHeaders,
                Rows = rows,
                PiiColumns = latestTable?.PiiColumns ?? Array.Empty<string>()
            };
        }

        // Only Tables is set here; every other ReportData member keeps its default.
        return new ReportData
        {
            Tables = tables
        };
    }
}
