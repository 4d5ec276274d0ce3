/*
 * Builds the main window's table-browsing views from a ReportData: the section list, the
 * organisation details panel, the metadata and snapshot provenance panel, and a paged, filtered
 * and sorted preview of the selected table. PopulateSections rebuilds Sections and either selects
 * a preferred section or clears the selection and calls RefreshSelectedTable directly.
 * RefreshSelectedTable runs the lazy GetFilteredRows pipeline, stores the result in
 * _currentFilteredRows, cuts one page using _currentPageIndex and PageSize, rebuilds the page
 * buttons and reselects a row. Row counts go through CurrentViewRows, which outside snapshot
 * compare mode collapses rows from several snapshots to the latest version of each record.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GardeVo.QuareVik.Core;
using GardeVo.QuareVik.Export;
using GardeVo.QuareVik.Import;
using GardeVo.QuareVik.Storage;
using Duende.IdentityModel.OidcClient;
using Duende.IdentityModel.OidcClient.Browser;


namespace GardeVo.QuareVik.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Rebuilds the section list and tries to keep the user on the same section across reloads. If
    /// no section qualifies, it resets paging and row state before refreshing, so the table view
    /// shows its empty state.
    /// </summary>
    private void PopulateSections(ReportData reportData)
    {
        // The name is read before Sections is cleared, because clearing drops the entries the old
        // selection came from.
        var selectedName = _selectedSection?.Name;
        Sections.Clear();

        // Each table except those in SpecialExploreTables becomes a summary entry. The row count
        // comes from CurrentViewRows, so outside compare mode it counts collapsed records rather
        // than raw snapshot rows.
        var items = reportData.Tables
            .Where(pair => !SpecialExploreTables.Contains(pair.Key))
            .Select(pair => new SectionSummaryViewModel(
                pair.Key,
                CurrentViewRows(pair.Key, pair.Value).Count,
                pair.Value.Headers.Count,
                pair.Value.PiiColumns.Count > 0,
                false))
            .ToList();

        if (IsMissingSectionsListVisible)
        {
            // Expected sections that were not loaded are added with zero rows and zero columns,
            // and their final flag is true instead of false. The ordinal set of loaded names keeps
            // a section that is already present from being added twice.
            var loaded = items.Select(section => section.Name).ToHashSet(StringComparer.Ordinal);
            items.AddRange(
                ExpectedXeroSections
                    .Where(section => !SpecialExploreTables.Contains(section))
                    .Where(section => !loaded.Contains(section))
                    .Select(section => new SectionSummaryViewModel(
                        section,
                        0,
                        0,
                        false,
                        true)));
        }

        // Loaded and missing sections are mixed into one list, sorted by display name while
        // ignoring case.
        foreach (var section in items.OrderBy(section => section.DisplayName, StringComparer.OrdinalIgnoreCase))
        {
            Sections.Add(section);
        }

        // The preference order is: the previous selection if it is still available, then
        // "Invoices", then the first available section. The "Invoices" fallback does not check
        // IsAvailable.
        var preferred =
            Sections.FirstOrDefault(section => string.Equals(section.Name, selectedName, StringComparison.Ordinal) && section.IsAvailable)
            ?? Sections.FirstOrDefault(section => section.Name == "Invoices")
            ?? Sections.FirstOrDefault(section => section.IsAvailable);

        if (preferred is not null)
        {
            SelectSection(preferred);
            return;
        }

        _selectedSection = null;
        _currentPageIndex = 0;
        _currentFilteredRows = Array.Empty<IReadOnlyDictionary<string, string>>();
        RefreshSelectedTable();
    }

    /// <summary>
    /// Fills the organisation panel from the first row of the "OrganisationDetails" table only.
    /// Blank values are skipped, and PII columns are passed through FormatCell and flagged on each
    /// field.
    /// </summary>
    private void RefreshOrganisationDetailsSurface(ReportData reportData)
    {
        OrganisationDetailFields.Clear();
        OrganisationDetailsSummary = "Organisation information extracted from the XeroOrganisation element in the XML backup.";
        if (!reportData.Tables.TryGetValue("OrganisationDetails", out var organisationTable) || organisationTable.Rows.Count == 0)
        {
            OrganisationDetailsSummary = "No organisation data found in this workspace.";
            return;
        }

        var organisationRow = organisationTable.Rows[0];
        var organisationPii = organisationTable.PiiColumns.ToHashSet(StringComparer.Ordinal);

        // The PreferredOrganisationHeaders order decides field order. A field is dropped when its
        // formatted value is blank, even if its header exists.
        foreach (var header in PreferredOrganisationHeaders(organisationTable.Headers))
        {
            var value = FormatCell(organisationRow, header, organisationPii);
            if (string.IsNullOrWhiteSpace(value))
            {
                continue;
            }

            OrganisationDetailFields.Add(new RecordFieldViewModel(
                DisplayHeaderLabel(header),
                value,
                organisationPii.Contains(header),
                null));
        }

        // The summary names the organisation using the first non-empty value of
        // XeroOrganisationName, OrganisationName or LegalName, and falls back to the generic
        // sentence when all three are blank.
        var organisationName = FirstNonEmpty(Value(organisationRow, "XeroOrganisationName"), Value(organisationRow, "OrganisationName"), Value(organisationRow, "LegalName"));
        OrganisationDetailsSummary = string.IsNullOrWhiteSpace(organisationName)
            ? "Organisation information extracted from the XeroOrganisation element in the XML backup."
            : $"{organisationName} organisation information extracted from the XeroOrganisation element in the XML backup.";
    }

    /// <summary>
    /// Fills two lists: manifest fields taken from one metadata row, and one provenance entry per
    /// snapshot. Both lists and their visibility flags are reset first, so an early return never
    /// leaves entries from the previous workspace.
    /// </summary>
    private void RefreshGardeVoMetadataSurface(ReportData reportData)
    {
        GardeVoManifestFields.Clear();
        GardeVoMetadataSnapshots.Clear();
        HasGardeVoManifestFields = false;
        HasGardeVoMetadataSnapshots = false;
        // Snapshots come from the report data combined with _currentBatchTimeline. A count above
        // one switches the summary wording to batch provenance.
        var snapshotIds = DiscoverSnapshots(reportData, _currentBatchTimeline);

        GardeVoMetadataSummary = snapshotIds.Count > 1
            ? $"Batch provenance for {snapshotIds.Count:N0} imported snapshots. Snapshot rows are shown separately from manifest/datapack metadata."
            : "Backup provenance and GardeVo data.";

        // Without a metadata table, each discovered snapshot still gets a row, with dashes in
        // place of change, versions and completion time, and "Timeline" as its source.
        if (!reportData.Tables.TryGetValue("GardeVoMetadata", out var metadataTable) || metadataTable.Rows.Count == 0)
        {
            GardeVoManifestSummary = snapshotIds.Count > 1
                ? "No GardeVoMetadata XML element was found. This workspace still has snapshot provenance from the batch import timeline."
                : "No GardeVoMetadata XML element was found in this backup.";
            foreach (var snapshotId in snapshotIds)
            {
                GardeVoMetadataSnapshots.Add(new GardeVoMetadataSnapshotViewModel(
                    snapshotId,
                    "Discovered from batch timeline",
                    "-",
                    "-",
                    "-",
                    "Timeline"));
            }

            HasGardeVoMetadataSnapshots = GardeVoMetadataSnapshots.Count > 0;
            return;
        }

        // Manifest fields exclude snapshot provenance headers and are read from the last row. With
        // three metadata rows, only index 2 feeds the manifest list.
        var manifestHeaders = metadataTable.Headers
            .Where(header => !IsSnapshotProvenanceHeader(header))
            .ToList();
        var manifestRow = metadataTable.Rows[metadataTable.Rows.Count - 1];

        foreach (var header in manifestHeaders)
        {
            var value = Value(manifestRow, header);
            if (string.IsNullOrWhiteSpace(value))
            {
                continue;
            }

            GardeVoManifestFields.Add(new RecordFieldViewModel(DisplayHeaderLabel(header), FormatBoolean(value), false, null));
        }

        HasGardeVoManifestFields = GardeVoManifestFields.Count > 0;
        GardeVoManifestSummary = HasGardeVoManifestFields
            ? "Fields embedded by GardeVo in the XML metadata element. Snapshot provenance is listed below."
            : "This workspace exposes snapshot provenance, but no separate manifest/datapack fields were persisted in the imported data.";
        // Every metadata row, including the one used for the manifest, becomes a snapshot entry.
        // Its identifier falls back from _snapshot to BackupCompletedUtc to BackupStartedUtc.
        foreach (var row in metadataTable.Rows)
        {
            var snapshotId = FirstNonEmpty(Value(row, "_snapshot"), Value(row, "BackupCompletedUtc"), Value(row, "BackupStartedUtc"));
            var firstSeen = Value(row, "_firstSeen");
            var change = FirstNonEmpty(Value(row, "_changeType"), Value(row, "Change"));
            var versions = FirstNonEmpty(Value(row, "_versions"), Value(row, "Versions"));
            var completed = Value(row, "BackupCompletedUtc");
            var libraryId = Value(row, "BackupLibraryId");
            // A row with a BackupLibraryId is labelled "Library <id>"; any other row is labelled
            // "GardeVoMetadata".
            var source = string.IsNullOrWhiteSpace(libraryId) ? "GardeVoMetadata" : $"Library {libraryId}";
            GardeVoMetadataSnapshots.Add(new GardeVoMetadataSnapshotViewModel(
                string.IsNullOrWhiteSpace(snapshotId) ? "Snapshot provenance row" : snapshotId,
                string.IsNullOrWhiteSpace(firstSeen) ? "First seen not recorded" : $"First seen {firstSeen}",
                string.IsNullOrWhiteSpace(change) ? "-" : FormatBoolean(change),
                string.IsNullOrWhiteSpace(versions) ? "-" : versions,
                string.IsNullOrWhiteSpace(completed) ? "-" : completed,
                source));
        }

        HasGardeVoMetadataSnapshots = GardeVoMetadataSnapshots.Count > 0;
    }

    /// <summary>
    /// Rebuilds the visible page of the selected table. preservePage only changes how the page
    /// index is clamped. preserveSelection keeps the highlighted row if that row is still on the
    /// page.
    /// </summary>
    private void RefreshSelectedTable(bool preservePage = false, bool preserveSelection = false)
    {
        // The selected SourceIndex is captured before PreviewRows is cleared; after clearing,
        // nothing would remain to read.
        var selectedSourceIndex = preserveSelection
            ? PreviewRows.FirstOrDefault(row => row.IsSelected)?.SourceIndex
            : null;
        SelectedHeaders.Clear();
        SelectedHeaderItems.Clear();
        PreviewRows.Clear();
        TablePageButtons.Clear();
        if (_selectedSection is null || !CurrentReportData.Tables.TryGetValue(_selectedSection.Name, out var table))
        {
            SelectedTableName = "No table selected";
            SelectedTableSummary = "Import a backup to browse sections.";
            ResetSelectedRecord();
            return;
        }

        SelectedTableName = _selectedSection.Name;
        var filter = TableFilterText.Trim();
        var piiColumns = table.PiiColumns.ToHashSet(StringComparer.Ordinal);

        // The History & Notes table has its own filters and hides the per-table section filter.
        // Any other table clears the history filters and rebuilds its section filter options.
        if (IsHistoryNotesTableSelected)
        {
            RefreshHistoryFilterSections(table);
            IsTableSectionFilterVisible = false;
        }
        else
        {
            HistoryFilterSections.Clear();
            HistoryNotesFilterSummary = "History & Notes filters appear when that table is selected.";
            RefreshTableSectionFilterOptions(table);
        }

        // Materialised once, so the count, the paging and later record navigation all use the same
        // filtered and sorted snapshot.
        _currentFilteredRows = GetFilteredRows(table).ToList();

        // There is always at least one page. With a page size of 50, 0 rows gives 1 page and 101
        // rows gives 3.
        TotalPages = Math.Max(1, (int)Math.Ceiling(_currentFilteredRows.Count / (double)PageSize));
        // Both branches cap the index at the last page. Only the preservePage branch also enforces
        // a lower bound of zero.
        if (!preservePage)
        {
            _currentPageIndex = Math.Min(_currentPageIndex, TotalPages - 1);
        }
        else
        {
            _currentPageIndex = Math.Clamp(_currentPageIndex, 0, TotalPages - 1);
        }
        // CurrentPageNumber must be set before RefreshTablePageButtons, which reads it to centre
        // the page window.
        CurrentPageNumber = _currentPageIndex + 1;
        RefreshTablePageButtons();
        // SourceIndex is a position in _currentFilteredRows, not in table.Rows. With a page size
        // of 50, the third row on page index 2 gets 102.
        var pageRows = _currentFilteredRows
            .Skip(_currentPageIndex * PageSize)
            .Take(PageSize)
            .Select((row, index) => new { Row = row, SourceIndex = _currentPageIndex * PageSize + index })
            .ToList();
        var headers = GetDisplayHeaders(table);
        foreach (var header in headers)
        {
            SelectedHeaders.Add(header);
            SelectedHeaderItems.Add(new TableHeaderViewModel(header, DisplayHeaderLabel(header)));
        }
        // A column filter that points at a header no longer displayed is cleared, so a hidden
        // column cannot keep narrowing the results.
        if (!string.IsNullOrWhiteSpace(SelectedColumnFilter) &&
            !headers.Contains(SelectedColumnFilter, StringComparer.Ordinal))
        {
            SelectedColumnFilter = "";
        }

        foreach (var item in pageRows)
        {
            // Cells whose header is among the row's changed fields get the "Info" background; all
            // other cells stay transparent.
            var changedFields = ChangedFieldsForPreviewRow(_selectedSection.Name, item.Row);
            var cells = headers.Select(header => new TablePreviewCellViewModel(
                    header,
                    FormatCell(item.Row, header, piiColumns),
                    changedFields.Contains(header) ? "Info" : "Transparent"));

            var rowViewModel = new TablePreviewRowViewModel(
                item.SourceIndex,
                item.Row,
                cells,
                ResolveRowBackground(_selectedSection.Name, item.Row));
            PreviewRows.Add(rowViewModel);
        }

        // The free-text note and the column note are combined. For example, filter "acme" with
        // column Status containing "paid" gives: matching "acme" and Status contains "paid".
        var filterNote = string.IsNullOrWhiteSpace(filter)
            ? string.IsNullOrWhiteSpace(ColumnFilterText) || string.IsNullOrWhiteSpace(SelectedColumnFilter)
                ? ""
                : $" and {SelectedColumnFilter} contains \"{ColumnFilterText.Trim()}\""
            : $" matching \"{filter}\"" + (string.IsNullOrWhiteSpace(ColumnFilterText) || string.IsNullOrWhiteSpace(SelectedColumnFilter)
                ? ""
                : $" and {SelectedColumnFilter} contains \"{ColumnFilterText.Trim()}\"");
        // The first count is after filtering; the second is the unfiltered current-view count. The
        // column count uses all table headers, not only the displayed ones.
        SelectedTableSummary = $"{_currentFilteredRows.Count:N0} of {CurrentViewRows(_selectedSection.Name, table).Count:N0} rows{filterNote}. {table.Headers.Count:N0} columns.";
        // The range is 1-based and inclusive. With 101 rows, a page size of 50 and page index 2,
        // it reads 101 to 101; with no rows, it reads 0 to 0.
        var pageStart = _currentFilteredRows.Count == 0 ? 0 : (_currentPageIndex * PageSize) + 1;
        var pageEnd = Math.Min((_currentPageIndex + 1) * PageSize, _currentFilteredRows.Count);
        PageSummary = $"Showing {pageStart:N0} to {pageEnd:N0} of {_currentFilteredRows.Count:N0}";
        // The previously selected index is used when it lands on the current page; otherwise the
        // first row on the page is selected, without opening the record popup.
        var selectedRow = selectedSourceIndex is null
            ? PreviewRows.FirstOrDefault()
            : PreviewRows.FirstOrDefault(row => row.SourceIndex == selectedSourceIndex.Value)
            ?? PreviewRows.FirstOrDefault();
        if (selectedRow is not null)
        {
            SelectPreviewRow(selectedRow, false);
        }
        else
        {
            ResetSelectedRecord();
        }
    }

    /// <summary>
    /// Merges a saved per-section column order with the default headers. Saved headers that are no
    /// longer defaults are dropped, duplicates are removed, and new defaults are appended at the
    /// end. For example, saved [B, X] with defaults [A, B, C] gives [B, A, C].
    /// </summary>
    private IReadOnlyList<string> GetDisplayHeaders(TableData table)
    {
        var defaultHeaders = GetDefaultDisplayHeaders(table).ToList();
        if (_selectedSection is null || !_columnOrderBySection.TryGetValue(_selectedSection.Name, out var configuredOrder))
        {
            return defaultHeaders;
        }

        var defaultHeaderSet = defaultHeaders.ToHashSet(StringComparer.Ordinal);
        var ordered = configuredOrder
            .Where(defaultHeaderSet.Contains)
            .Distinct(StringComparer.Ordinal)
            .ToList();

        foreach (var header in defaultHeaders)
        {
            if (!ordered.Contains(header, StringComparer.Ordinal))
            {
                ordered.Add(header);
            }
        }

        // The merged order is written back only when its length differs from the saved list's
        // length.
        if (ordered.Count != configuredOrder.Count)
        {
            _columnOrderBySection[_selectedSection.Name] = ordered;
        }

        return ordered;
    }

    /// <summary>
    /// Forensic mode, no selected section, or no DataModeColumns entry for the section means every
    /// table header is shown. Otherwise, the preferred list is kept to headers that exist in the
    /// table or are supported virtual columns.
    /// </summary>
    private IReadOnlyList<string> GetDefaultDisplayHeaders(TableData table)
    {
        if (IsForensicMode || _selectedSection is null || !DataModeColumns.TryGetValue(_selectedSection.Name, out var preferredHeaders))
        {
            return table.Headers;
        }

        var filtered = preferredHeaders
            .Where(header =>
                table.Headers.Contains(header, StringComparer.Ordinal) ||
                IsSupportedVirtualColumn(_selectedSection.Name, header))
            .Distinct(StringComparer.Ordinal)
            .ToList();

        // If too few preferred headers survive, the view falls back to all headers. With 8
        // preferred and only 2 present, all headers are shown; with 2 preferred and both present,
        // those 2 are used.
        return filtered.Count >= Math.Min(3, preferredHeaders.Length)
            ? filtered
            : table.Headers;
    }

    /// <summary>
    /// Lists the underscore-prefixed computed columns that may appear in data mode without being
    /// stored headers. _attachmentCount is allowed in every section; each other column is allowed
    /// only for the sections named beside it.
    /// </summary>
    private static bool IsSupportedVirtualColumn(string sectionName, string header)
        => header switch
        {
            "_attachmentCount" => true,
            "_contactType" or "_related" => string.Equals(sectionName, "Contacts", StringComparison.Ordinal),
            "_accountNumber" => sectionName is "BankTransactions" or "Payments",
            "_invoiceNumber" => string.Equals(sectionName, "Payments", StringComparison.Ordinal),
            "_totalDebits" or "_totalCredits" => string.Equals(sectionName, "Journals", StringComparison.Ordinal),
            "_poContactName" => string.Equals(sectionName, "PurchaseOrders", StringComparison.Ordinal),
            "_quoteContactName" => string.Equals(sectionName, "Quotes", StringComparison.Ordinal),
            "_riContactName" => string.Equals(sectionName, "RepeatingInvoices", StringComparison.Ordinal),
            "_receiptUserName" or "_receiptContactName" => string.Equals(sectionName, "Receipts", StringComparison.Ordinal),
            _ => false
        };

    /// <summary>
    /// Shows up to five consecutive page buttons around the current page, plus first and last page
    /// buttons, with an ellipsis where pages are skipped. With 10 pages on page 9, the window
    /// shifts to 6–10 and shows 1, …, 6–10. On page 1, it shows 1–5, …, 10.
    /// </summary>
    private void RefreshTablePageButtons()
    {
        TablePageButtons.Clear();
        if (TotalPages <= 1)
        {
            return;
        }

        var visibleSpan = 5;
        var startPage = Math.Max(1, CurrentPageNumber - 2);
        var endPage = Math.Min(TotalPages, startPage + visibleSpan - 1);
        // Near the last page the window is shorter than five, so its start is moved back to keep
        // five buttons where the total allows.
        if (endPage - startPage + 1 < visibleSpan)
        {
            startPage = Math.Max(1, endPage - visibleSpan + 1);
        }

        if (startPage > 1)
        {
            TablePageButtons.Add(new TablePageButtonViewModel("1", 1, false, true));
            if (startPage > 2)
            {
                TablePageButtons.Add(TablePageButtonViewModel.Ellipsis);
            }
        }

        for (var page = startPage; page <= endPage; page++)
        {
            TablePageButtons.Add(new TablePageButtonViewModel(
                page.ToString(CultureInfo.InvariantCulture),
                page,
                page == CurrentPageNumber,
                true));
        }

        if (endPage < TotalPages)
        {
            if (endPage < TotalPages - 1)
            {
                TablePageButtons.Add(TablePageButtonViewModel.Ellipsis);
            }

            TablePageButtons.Add(new TablePageButtonViewModel(
                TotalPages.ToString(CultureInfo.InvariantCulture),
                TotalPages,
                false,
                true));
        }
    }

    /// <summary>
    /// Builds a lazy query, which runs when RefreshSelectedTable calls ToList. The steps apply in
    /// this order: current-view rows, the history or section filters, free text across the default
    /// display headers, the single-column filter, and finally sorting.
    /// </summary>
    private IEnumerable<IReadOnlyDictionary<string, string>> GetFilteredRows(TableData table)
    {
        var filter = TableFilterText.Trim();
        var piiColumns = table.PiiColumns.ToHashSet(StringComparer.Ordinal);
        var displayHeaders = GetDefaultDisplayHeaders(table);
        IEnumerable<IReadOnlyDictionary<string, string>> filtered = CurrentViewRows(_selectedSection?.Name ?? "", table);

        if (IsHistoryNotesTableSelected)
        {
            filtered = ApplyHistoryNotesFilters(filtered, table);
        }
        else if (IsTableSectionFilterVisible)
        {
            filtered = ApplyTableSectionFilters(filtered, table);
        }

        if (!string.IsNullOrWhiteSpace(filter))
        {
            filtered = filtered.Where(row => RowMatchesFilter(row, displayHeaders, piiColumns, filter));
        }

        var columnFilter = ColumnFilterText.Trim();
        // The column filter applies only when its header is among the display headers. This
        // matches the reset in RefreshSelectedTable.
        if (!string.IsNullOrWhiteSpace(columnFilter) &&
            !string.IsNullOrWhiteSpace(SelectedColumnFilter) &&
            displayHeaders.Contains(SelectedColumnFilter, StringComparer.Ordinal))
        {
            filtered = filtered.Where(row => ColumnMatchesFilter(row, SelectedColumnFilter, piiColumns, columnFilter));
        }

        // Sorting compares SortValue strings ordinally while ignoring case, so numbers and dates
        // sort as text unless SortValue formats them to sort that way.
        if (!string.IsNullOrWhiteSpace(SortHeader) && displayHeaders.Contains(SortHeader, StringComparer.Ordinal))
        {
            filtered = IsSortDescending
                ? filtered.OrderByDescending(row => SortValue(row, SortHeader), StringComparer.OrdinalIgnoreCase)
                : filtered.OrderBy(row => SortValue(row, SortHeader), StringComparer.OrdinalIgnoreCase);
        }

        return filtered;
    }

    /// <summary>
    /// Sums current-view rows across every table, including the special explore tables that the
    /// section list leaves out.
    /// </summary>
    private int CurrentViewTotalRowCount(ReportData reportData)
        => reportData.Tables.Sum(pair => CurrentViewRows(pair.Key, pair.Value).Count);

    /// <summary>
    /// Compare mode shows every snapshot row. Any other mode shows one row per record.
    /// </summary>
    private IReadOnlyList<IReadOnlyDictionary<string, string>> CurrentViewRows(string sectionName, TableData table)
        => IsSnapshotCompareMode
            ? table.Rows
            : CollapseSnapshotRowsToLatest(sectionName, table);

    /// <summary>
    /// Keeps one row per natural record key: the row that CompareSnapshotOrder ranks latest, where
    /// a tie goes to the later row in table order. Each kept row is placed where its key first
    /// appeared, and rows without a key stay as they are. For example, rows A@s1, B@s1, A@s2 become
    /// A@s2, B@s1.
    /// </summary>
    private static IReadOnlyList<IReadOnlyDictionary<string, string>> CollapseSnapshotRowsToLatest(string sectionName, TableData table)
    {
        if (!HasSnapshotProvenance(table))
        {
            return table.Rows;
        }

        var latestByNaturalKey = new Dictionary<string, IReadOnlyDictionary<string, string>>(StringComparer.Ordinal);
        var unkeyedRows = new List<IReadOnlyDictionary<string, string>>();

        foreach (var row in table.Rows)
        {
            var naturalKey = SnapshotNaturalRecordKey(sectionName, row);
            if (naturalKey is null)
            {
                unkeyedRows.Add(row);
                continue;
            }

            if (!latestByNaturalKey.TryGetValue(naturalKey, out var existing) ||
                CompareSnapshotOrder(row, existing) >= 0)
            {
                latestByNaturalKey[naturalKey] = row;
            }
        }

        // If no row yields a key, the table is returned as it is rather than as a copy.
        if (latestByNaturalKey.Count == 0)
        {
            return table.Rows;
        }

        var collapsed = new List<IReadOnlyDictionary<string, string>>();
        var emittedNaturalKeys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var row in table.Rows)
        {
            var naturalKey = SnapshotNaturalRecordKey(sectionName, row);
            if (naturalKey is null)
            {
                collapsed.Add(row);
                continue;
            }

            if (emittedNaturalKeys.Add(naturalKey))
            {
                collapsed.Add(latestByNaturalKey[naturalKey]);
            }
        }

        return collapsed;
    }

    /// <summary>
    /// Any one of these four headers counts as snapshot provenance; tables without them are never
    /// collapsed.
    /// </summary>
    private static bool HasSnapshotProvenance(TableData table)
        => table.Headers.Contains("_snapshot", StringComparer.Ordinal) ||
           table.Headers.Contains("_firstSeen", StringComparer.Ordinal) ||
           table.Headers.Contains("BackupLibraryId", StringComparer.Ordinal) ||
           table.Headers.Contains("BackupId", StringComparer.Ordinal);

    /// <summary>
    /// The identity fields for the section are tried first, and their values are used untrimmed.
    /// Otherwise, the first header in the row's enumeration order that ends in "ID" or "Id" is used
    /// with its value trimmed, skipping "Id", Parent and Backup headers, and provenance headers.
    /// The field name is kept in the key so equal values in different fields stay distinct.
    /// </summary>
    private static string? SnapshotNaturalRecordKey(string sectionName, IReadOnlyDictionary<string, string> row)
    {
        foreach (var field in SnapshotNaturalIdentityFields(sectionName))
        {
            var value = Value(row, field);
            if (!string.IsNullOrWhiteSpace(value))
            {
                return $"{field}:{value}";
            }
        }

        foreach (var (header, rawValue) in row)
        {
            if (string.IsNullOrWhiteSpace(rawValue) ||
                IsSnapshotProvenanceHeader(header) ||
                string.Equals(header, "Id", StringComparison.Ordinal))
            {
                continue;
            }

            if ((header.EndsWith("ID", StringComparison.Ordinal) || header.EndsWith("Id", StringComparison.Ordinal)) &&
                !header.StartsWith("Parent", StringComparison.Ordinal) &&
                !header.StartsWith("Backup", StringComparison.Ordinal))
            {
                return $"{header}:{rawValue.Trim()}";
            }
        }

        return null;
    }
}
