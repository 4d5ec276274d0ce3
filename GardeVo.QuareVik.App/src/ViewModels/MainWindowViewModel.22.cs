/*
 * Builds the paged table preview for the selected report section: RefreshSelectedTable clears the
 * bound collections, rebuilds the history or section filter options, runs GetFilteredRows, slices
 * out a twenty-row page, and fills headers, cells, page buttons and summary text before
 * reselecting a row. Rows come from CurrentViewRows, which outside snapshot compare mode collapses
 * repeated snapshot copies of a record to its latest copy, using a natural record key and a
 * snapshot ordering. Column order starts from a preferred per-section list or the table's own
 * headers and can be overridden by a stored custom order. The flags
 * _isRefreshingHistoryFilterSections and _isRefreshingTableSectionFilterOptions stop filter
 * checkbox callbacks from re-running the refresh while options are being rebuilt or bulk-changed.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Duende.IdentityModel;
using Duende.IdentityModel.OidcClient;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GardeVo.QuareVik.Core;
using GardeVo.QuareVik.Import;
using GardeVo.QuareVik.Reports;
using GardeVo.QuareVik.Storage;
using GardeVo.QuareVik.Export;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using System.IO.Compression;

namespace GardeVo.QuareVik.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// With preservePage false the page index is only capped at the last page, not reset, so
    /// callers that want page one set _currentPageIndex to 0 first, as both filter callbacks at the
    /// end of this class do.
    /// </summary>
    private void RefreshSelectedTable(bool preservePage = false, bool preserveSelection = false)
    {
        // Captured before PreviewRows is cleared below; afterwards the old selection could no
        // longer be read, and the same record could not be reselected when it is still on the
        // rebuilt page.
        var selectedSourceIndex = preserveSelection
            ? PreviewRows.FirstOrDefault(row => row.IsSelected)?.SourceIndex
            : null;

        SelectedHeaders.Clear();
        SelectedHeaderItems.Clear();
        PreviewRows.Clear();
        TablePageButtons.Clear();
        // Without a selected section or a table of that name, every bound collection stays empty
        // and only placeholder text and a cleared record remain.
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
        // Must run before GetFilteredRows, which reads HistoryFilterSections and
        // IsTableSectionFilterVisible to decide which extra filters to apply.
        if (IsHistoryNotesTableSelected)
        {
            RefreshHistoryFilterSections(table);
            RefreshExploreFilters("HistoryAndNotes", table);
            IsTableSectionFilterVisible = false;
        }
        else
        {
            HistoryFilterSections.Clear();
            HistoryNotesFilterSummary = "History & Notes filters appear when that table is selected.";
            RefreshTableSectionFilterOptions(table);
        }
        _currentFilteredRows = GetFilteredRows(table).ToList();
        // One page is the minimum, so an empty result still shows page 1; for example 41 rows give
        // ceil(2.05) = 3 pages and 0 rows give 1.
        TotalPages = Math.Max(1, (int)Math.Ceiling(_currentFilteredRows.Count / 20d));
        if (!preservePage)
        {
            // Caps the index when the filtered list shrank; for example index 4 with only 3 pages
            // becomes 2. The Clamp branch additionally keeps it from going negative.
            _currentPageIndex = Math.Min(_currentPageIndex, TotalPages - 1);
        }
        else
        {
            _currentPageIndex = Math.Clamp(_currentPageIndex, 0, TotalPages - 1);
        }
        CurrentPageNumber = _currentPageIndex + 1;
        RefreshTablePageButtons();
        // SourceIndex is the position in the whole filtered list, not within the page: on page
        // index 2 the third row gets 2 * 20 + 2 = 42.
        var pageRows = _currentFilteredRows
            .Skip(_currentPageIndex * 20)
            .Take(20)
            .Select((row, index) => new { Row = row, SourceIndex = _currentPageIndex * 20 + index })
            .ToList();
        var displayHeaders = GetDisplayHeaders(table);
        foreach (var header in displayHeaders)
        {
            SelectedHeaders.Add(header);
            SelectedHeaderItems.Add(new TableHeaderViewModel(header, DisplayHeaderLabel(header)));
        }

        // Clears a column filter whose column is no longer shown, such as after switching
        // sections; GetFilteredRows already ignored it, since it requires the column to be
        // displayed.
        if (!string.IsNullOrWhiteSpace(SelectedColumnFilter) &&
            !displayHeaders.Contains(SelectedColumnFilter, StringComparer.Ordinal))
        {
            SelectedColumnFilter = "";
        }

        foreach (var pageRow in pageRows)
        {
            var changedFields = ChangedFieldsForPreviewRow(_selectedSection.Name, pageRow.Row);
            // The first row of the filtered list never has cells marked as changed, whatever
            // ChangedFieldsForPreviewRow returns, because IsDiff requires SourceIndex above zero.
            var cells = displayHeaders.Select(header => new TablePreviewCellViewModel
                {
                    Header = header,
                    Value = DisplayValue(header, Value(pageRow.Row, header), piiColumns),
                    IsDiff = pageRow.SourceIndex > 0 && changedFields.Contains(header)
                });
            var previewRow = new TablePreviewRowViewModel(
                pageRow.SourceIndex,
                pageRow.Row,
                cells,
                ResolveRowBackground(_selectedSection.Name, pageRow.Row));
            PreviewRows.Add(previewRow);
        }

        // With table filter "acme" and column Name containing "ltd", the summary suffix reads:
        // matching "acme" and Name contains "ltd". The column part appears only when both column
        // and text are set.
        var columnFilterSummary = string.IsNullOrWhiteSpace(ColumnFilterText) || string.IsNullOrWhiteSpace(SelectedColumnFilter)
            ? ""
            : $" and {SelectedColumnFilter} contains \"{ColumnFilterText.Trim()}\"";
        var filterSummary = string.IsNullOrWhiteSpace(filter) ? columnFilterSummary : $" matching \"{filter}\"{columnFilterSummary}";
        // The denominator is the collapsed or full view row count before any filter, so the
        // summary reads as filtered rows out of viewable rows.
        var sourceRowCount = CurrentViewRows(_selectedSection.Name, table).Count;
        SelectedTableSummary = $"{_currentFilteredRows.Count:N0} of {sourceRowCount:N0} rows{filterSummary}. {table.Headers.Count:N0} columns.";
        // Gives a 1-based inclusive range: page index 1 with 35 rows shows 21 to 35 of 35; an
        // empty result shows 0 to 0.
        var pageStart = _currentFilteredRows.Count == 0 ? 0 : _currentPageIndex * 20 + 1;
        var pageEnd = Math.Min((_currentPageIndex + 1) * 20, _currentFilteredRows.Count);
        PageSummary = $"Showing {pageStart:N0} to {pageEnd:N0} of {_currentFilteredRows.Count:N0}";
        // Prefers the previously selected record when it survived onto this page, otherwise the
        // first row; an empty page clears the record view.
        var firstRecordRow = (selectedSourceIndex.HasValue
            ? PreviewRows.FirstOrDefault(row => row.SourceIndex == selectedSourceIndex.Value)
            : null)
            ?? PreviewRows.FirstOrDefault();
        if (firstRecordRow is not null)
        {
            SelectPreviewRow(firstRecordRow);
        }
        else
        {
            ResetSelectedRecord();
        }
    }

    /// <summary>
    /// Overlays the stored custom order on the default headers: unknown and duplicate entries are
    /// dropped and missing defaults are appended in default order. For example, default [A, B, C]
    /// with custom [C, X, A] gives [C, A, B].
    /// </summary>
    private IReadOnlyList<string> GetDisplayHeaders(TableData table)
    {
        var defaultHeaders = GetDefaultDisplayHeaders(table).ToList();
        if (_selectedSection is null ||
            !_columnOrderBySection.TryGetValue(_selectedSection.Name, out var customOrder))
        {
            return defaultHeaders;
        }

        var defaultHeaderSet = defaultHeaders.ToHashSet(StringComparer.Ordinal);
        var orderedHeaders = customOrder
            .Where(defaultHeaderSet.Contains)
            .Distinct(StringComparer.Ordinal)
            .ToList();

        foreach (var header in defaultHeaders)
        {
            if (!orderedHeaders.Contains(header, StringComparer.Ordinal))
            {
                orderedHeaders.Add(header);
            }
        }

        // Stores the cleaned order back when its length changed, so stale or duplicate entries are
        // not carried into later refreshes.
        if (orderedHeaders.Count != customOrder.Count)
        {
            _columnOrderBySection[_selectedSection.Name] = orderedHeaders;
        }

        return orderedHeaders;
    }

    /// <summary>
    /// Forensic mode, no selected section, or no preferred list for the section all show raw
    /// headers. Otherwise only preferred headers that exist or are supported virtual columns are
    /// kept, and if fewer than min(3, list length) survive it falls back to all headers: 2 of 8
    /// present falls back, 2 of 2 present does not.
    /// </summary>
    private IReadOnlyList<string> GetDefaultDisplayHeaders(TableData table)
    {
        if (IsForensicMode ||
            _selectedSection is null ||
            !DataModeColumns.TryGetValue(_selectedSection.Name, out var preferredHeaders))
        {
            return table.Headers;
        }

        var presentPreferredHeaders = preferredHeaders
            .Where(header =>
                table.Headers.Contains(header, StringComparer.Ordinal) ||
                IsSupportedVirtualColumn(_selectedSection.Name, header))
            .Distinct(StringComparer.Ordinal)
            .ToList();

        return presentPreferredHeaders.Count < Math.Min(3, preferredHeaders.Length)
            ? table.Headers
            : presentPreferredHeaders;
    }

    /// <summary>
    /// Underscore headers are computed columns that are valid only in the listed sections, except
    /// _attachmentCount, which every section accepts.
    /// </summary>
    private static bool IsSupportedVirtualColumn(string sectionName, string header) =>
        header switch
        {
            "_attachmentCount" => true,
            "_contactType" or "_related" => string.Equals(sectionName, "Contacts", StringComparison.Ordinal),
            "_accountNumber" => sectionName == "BankTransactions" || sectionName == "Payments",
            "_invoiceNumber" => string.Equals(sectionName, "Payments", StringComparison.Ordinal),
            "_totalDebits" or "_totalCredits" => string.Equals(sectionName, "Journals", StringComparison.Ordinal),
            "_poContactName" => string.Equals(sectionName, "PurchaseOrders", StringComparison.Ordinal),
            "_quoteContactName" => string.Equals(sectionName, "Quotes", StringComparison.Ordinal),
            "_riContactName" => string.Equals(sectionName, "RepeatingInvoices", StringComparison.Ordinal),
            "_receiptUserName" or "_receiptContactName" => string.Equals(sectionName, "Receipts", StringComparison.Ordinal),
            _ => false
        };

    /// <summary>
    /// Shows a window of up to five pages around the current one, plus first and last pages and
    /// ellipses for gaps. With 12 pages and page 7 current this gives 1, …, 5–9, …, 12; with page
    /// 11 the window 9–12 is too short and shifts to 8–12, giving 1, …, 8–12.
    /// </summary>
    private void RefreshTablePageButtons()
    {
        TablePageButtons.Clear();
        if (TotalPages <= 1)
        {
            return;
        }

        var start = Math.Max(1, CurrentPageNumber - 2);
        var end = Math.Min(TotalPages, start + 5 - 1);
        if (end - start + 1 < 5)
        {
            start = Math.Max(1, end - 5 + 1);
        }

        if (start > 1)
        {
            TablePageButtons.Add(new TablePageButtonViewModel("1", 1, false));
            // An ellipsis appears only when pages are skipped; with start 2, page 1 sits directly
            // next to the window.
            if (start > 2)
            {
                TablePageButtons.Add(TablePageButtonViewModel.Ellipsis);
            }
        }

        for (var page = start; page <= end; page++)
        {
            TablePageButtons.Add(new TablePageButtonViewModel(
                page.ToString(CultureInfo.InvariantCulture),
                page,
                page == CurrentPageNumber));
        }

        if (end < TotalPages)
        {
            if (end < TotalPages - 1)
            {
                TablePageButtons.Add(TablePageButtonViewModel.Ellipsis);
            }

            TablePageButtons.Add(new TablePageButtonViewModel(
                TotalPages.ToString(CultureInfo.InvariantCulture),
                TotalPages,
                false));
        }
    }

    /// <summary>
    /// Composes lazy filters in a fixed order: view rows, then history or section filters, then the
    /// free-text filter, column filter and sort. Matching uses the default display headers, so a
    /// custom column order never changes which rows match. Sorting compares SortValue strings by
    /// ordinal, case-insensitive order.
    /// </summary>
    private IEnumerable<IReadOnlyDictionary<string, string>> GetFilteredRows(TableData table)
    {
        var filter = TableFilterText.Trim();
        var piiColumns = table.PiiColumns.ToHashSet(StringComparer.Ordinal);
        var displayHeaders = GetDefaultDisplayHeaders(table);
        var rows = CurrentViewRows(_selectedSection?.Name ?? "", table).AsEnumerable();
        if (IsHistoryNotesTableSelected)
        {
            // The history filters take precedence; the generic section filter applies only to
            // other tables and only while it is visible.
            rows = ApplyHistoryNotesFilters(rows, table);
        }
        else if (IsTableSectionFilterVisible)
        {
            rows = ApplyTableSectionFilters(rows, table);
        }

        if (!string.IsNullOrWhiteSpace(filter))
        {
            rows = rows.Where(row => RowMatchesFilter(row, displayHeaders, piiColumns, filter));
        }

        var columnFilter = ColumnFilterText.Trim();
        if (!string.IsNullOrWhiteSpace(columnFilter) &&
            !string.IsNullOrWhiteSpace(SelectedColumnFilter) &&
            displayHeaders.Contains(SelectedColumnFilter, StringComparer.Ordinal))
        {
            rows = rows.Where(row => ColumnMatchesFilter(row, SelectedColumnFilter, piiColumns, columnFilter));
        }

        // A sort on a column the current section does not display is ignored rather than sorting
        // by missing values.
        if (!string.IsNullOrWhiteSpace(SortHeader) &&
            displayHeaders.Contains(SortHeader, StringComparer.Ordinal))
        {
            rows = IsSortDescending
                ? rows.OrderByDescending(row => SortValue(row, SortHeader), StringComparer.OrdinalIgnoreCase)
                : rows.OrderBy(row => SortValue(row, SortHeader), StringComparer.OrdinalIgnoreCase);
        }

        return rows;
    }

    /// <summary>
    /// In collapsed mode this counts only the latest copy of each keyed record across all tables.
    /// </summary>
    private int CurrentViewTotalRowCount(ReportData reportData) =>
        reportData.Tables.Sum(pair => CurrentViewRows(pair.Key, pair.Value).Count);

    /// <summary>
    /// Snapshot compare mode shows every stored copy of each record; any other mode collapses
    /// repeated copies to the latest.
    /// </summary>
    private IReadOnlyList<IReadOnlyDictionary<string, string>> CurrentViewRows(string sectionName, TableData table) =>
        IsSnapshotCompareMode ? table.Rows : CollapseSnapshotRowsToLatest(sectionName, table);

    /// <summary>
    /// Runs two passes: the first picks the latest row for each natural key, the second walks the
    /// original order and emits each keyed record once, at its first position but with its latest
    /// copy, while unkeyed rows pass through unchanged. For example, A(s1), B(s1), A(s2) become
    /// A(s2), B(s1).
    /// </summary>
    private static IReadOnlyList<IReadOnlyDictionary<string, string>> CollapseSnapshotRowsToLatest(
        string sectionName,
        TableData table)
    {
        // Tables with none of the provenance columns are returned as they are.
        if (!HasSnapshotProvenance(table))
        {
            return table.Rows;
        }

        var latestByRecord = new Dictionary<string, IReadOnlyDictionary<string, string>>(StringComparer.Ordinal);
        var unkeyedRows = new List<IReadOnlyDictionary<string, string>>();
        foreach (var row in table.Rows)
        {
            var recordKey = SnapshotNaturalRecordKey(sectionName, row);
            if (recordKey is null)
            {
                unkeyedRows.Add(row);
                continue;
            }

            // Using >= 0 means that on a tie the row later in the table replaces the earlier one.
            if (!latestByRecord.TryGetValue(recordKey, out var existing) ||
                CompareSnapshotOrder(row, existing) >= 0)
            {
                latestByRecord[recordKey] = row;
            }
        }

        // If no row yielded a key, the original list is returned unchanged.
        if (latestByRecord.Count == 0)
        {
            return table.Rows;
        }

        var rows = new List<IReadOnlyDictionary<string, string>>();
        var emittedKeys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var row in table.Rows)
        {
            var recordKey = SnapshotNaturalRecordKey(sectionName, row);
            if (recordKey is null)
            {
                rows.Add(row);
                continue;
            }

            if (emittedKeys.Add(recordKey))
            {
                rows.Add(latestByRecord[recordKey]);
            }
        }

        return rows;
    }

    private static bool HasSnapshotProvenance(TableData table) =>
        table.Headers.Contains("_snapshot", StringComparer.Ordinal) ||
        table.Headers.Contains("_firstSeen", StringComparer.Ordinal) ||
        table.Headers.Contains("BackupLibraryId", StringComparer.Ordinal) ||
        table.Headers.Contains("BackupId", StringComparer.Ordinal);

    /// <summary>
    /// Uses the first non-blank field from the identity list, as "field:value"; the field prefix
    /// keeps equal values in different ID kinds apart. Failing that, it takes the first non-blank
    /// header ending in ID or Id, other than plain Id, provenance headers and Parent… or Backup…
    /// headers, in the row's own enumeration order. For example, a row with InvoiceID "abc" gives
    /// "InvoiceID:abc".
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

        foreach (var pair in row)
        {
            var header = pair.Key;
            var value = pair.Value;
            if (string.IsNullOrWhiteSpace(value) ||
                IsSnapshotProvenanceHeader(header) ||
                string.Equals(header, "Id", StringComparison.Ordinal))
            {
                continue;
            }

            if ((header.EndsWith("ID", StringComparison.Ordinal) ||
                 header.EndsWith("Id", StringComparison.Ordinal)) &&
                !header.StartsWith("Parent", StringComparison.Ordinal) &&
                !header.StartsWith("Backup", StringComparison.Ordinal))
            {
                return $"{header}:{value.Trim()}";
            }
        }

        return null;
    }

    /// <summary>
    /// Order decides precedence, because the key uses the first non-blank match. Name counts as an
    /// identity field only in sections whose name contains "Asset", ignoring case, and only after
    /// every ID and number field.
    /// </summary>
    private static IEnumerable<string> SnapshotNaturalIdentityFields(string sectionName)
    {
        yield return "XeroId";
        yield return "InvoiceID";
        yield return "InvoiceId";
        yield return "InvoiceNumber";
        yield return "CreditNoteID";
        yield return "CreditNoteId";
        yield return "CreditNoteNumber";
        yield return "BankTransactionID";
        yield return "BankTransactionId";
        yield return "ContactID";
        yield return "ContactId";
        yield return "ContactNumber";
        yield return "AccountID";
        yield return "AccountId";
        yield return "Code";
        yield return "ManualJournalID";
        yield return "ManualJournalId";
        yield return "JournalID";
        yield return "JournalId";
        yield return "JournalNumber";
        yield return "PaymentID";
        yield return "PaymentId";
        yield return "ReceiptID";
        yield return "ReceiptId";
        yield return "ReceiptNumber";
        yield return "PurchaseOrderID";
        yield return "PurchaseOrderId";
        yield return "PurchaseOrderNumber";
        yield return "QuoteID";
        yield return "QuoteId";
        yield return "QuoteNumber";
        yield return "OverpaymentID";
        yield return "OverpaymentId";
        yield return "PrepaymentID";
        yield return "PrepaymentId";
        yield return "ExpenseClaimID";
        yield return "ExpenseClaimId";
        yield return "EmployeeID";
        yield return "EmployeeId";
        yield return "BatchPaymentID";
        yield return "BatchPaymentId";
        yield return "BankTransferID";
        yield return "BankTransferId";
        yield return "RepeatingInvoiceID";
        yield return "RepeatingInvoiceId";
        yield return "LinkedTransactionID";
        yield return "LinkedTransactionId";
        yield return "FixedAssetID";
        yield return "FixedAssetId";
        yield return "AssetID";
        yield return "AssetId";
        yield return "FixedAssetNumber";
        yield return "AssetNumber";
        yield return "PayrollCalendarID";
        yield return "PayrollCalendarId";
        yield return "PayRunID";
        yield return "PayRunId";
        yield return "PayslipID";
        yield return "PayslipId";
        yield return "TimesheetID";
        yield return "TimesheetId";
        yield return "LeaveApplicationID";
        yield return "LeaveApplicationId";
        if (sectionName.Contains("Asset", StringComparison.OrdinalIgnoreCase))
        {
            yield return "Name";
        }
    }

    /// <summary>
    /// Orders copies by the snapshot token compared ordinally, then numerically by BackupLibraryId,
    /// then by Id. Ordinal token order matches time order only when both tokens use the same
    /// fixed-width timestamp format.
    /// </summary>
    private static int CompareSnapshotOrder(
        IReadOnlyDictionary<string, string> left,
        IReadOnlyDictionary<string, string> right)
    {
        var leftToken = SnapshotSortToken(left);
        var rightToken = SnapshotSortToken(right);
        var comparison = string.Compare(leftToken, rightToken, StringComparison.Ordinal);
        if (comparison != 0)
        {
            return comparison;
        }

        var leftBackupLibraryId = ParseLong(Value(left, "BackupLibraryId"));
        var rightBackupLibraryId = ParseLong(Value(right, "BackupLibraryId"));
        var backupComparison = leftBackupLibraryId.CompareTo(rightBackupLibraryId);
        if (backupComparison != 0)
        {
            return backupComparison;
        }

        return ParseLong(Value(left, "Id")).CompareTo(ParseLong(Value(right, "Id")));
    }

    /// <summary>
    /// Takes the first non-empty value in this priority, so a row with _snapshot is ordered by it
    /// even when it also has backup or update times.
    /// </summary>
    private static string SnapshotSortToken(IReadOnlyDictionary<string, string> row) =>
        FirstNonEmpty(
            Value(row, "_snapshot"),
            Value(row, "BackupCompletedUtc"),
            Value(row, "BackupStartedUtc"),
            Value(row, "DateUtc"),
            Value(row, "DateUTC"),
            Value(row, "UpdatedDateUtc"),
            Value(row, "UpdatedDateUTC"));

    /// <summary>
    /// Rebuilds the parent-section checkboxes with row counts in ordinal order. On the first build
    /// every section is checked; later builds keep earlier choices and add newly appearing sections
    /// unchecked. For example, with A checked and B unchecked before, a new C stays unchecked. The
    /// flag keeps checkbox callbacks from refreshing mid-rebuild.
    /// </summary>
    private void RefreshHistoryFilterSections(TableData table)
    {
        var existingSections = HistoryFilterSections.Count > 0;
        var selectedSections = HistoryFilterSections
            .Where(section => section.IsSelected)
            .Select(section => section.Name)
            .ToHashSet(StringComparer.Ordinal);
        var availableSections = table.Rows
            .Select(row => Value(row, "ParentSection"))
            .Where(section => !string.IsNullOrWhiteSpace(section))
            .GroupBy(section => section, StringComparer.Ordinal)
            .OrderBy(group => group.Key, StringComparer.Ordinal)
            .ToList();
        _isRefreshingHistoryFilterSections = true;
        try
        {
            HistoryFilterSections.Clear();
            foreach (var section in availableSections)
            {
                HistoryFilterSections.Add(new AttachmentReportFilterViewModel(
                    section.Key,
                    section.Count(),
                    !existingSections || selectedSections.Contains(section.Key),
                    RefreshHistoryNotesFromSectionFilter));
            }
        }
        finally
        {
            _isRefreshingHistoryFilterSections = false;
        }
    }

    private IEnumerable<IReadOnlyDictionary<string, string>> ApplyHistoryNotesFilters(
        IEnumerable<IReadOnlyDictionary<string, string>> rows,
        TableData table)
    {
        var totalRows = table.Rows.Count;
        // The actor filter applies only while PII is visible and needs an exact match on the
        // trimmed User value.
        if (IsPiiVisible && SelectedHistoryActor is { } actor)
        {
            rows = rows.Where(row => Value(row, "User").Trim() == actor);
        }

        var selectedSections = HistoryFilterSections
            .Where(section => section.IsSelected)
            .Select(section => section.Name)
            .ToHashSet(StringComparer.Ordinal);
        // No options, or all of them checked, means no section filter; unchecking every section
        // filters out every row.
        var allSectionsSelected = HistoryFilterSections.Count == 0 ||
            selectedSections.Count == HistoryFilterSections.Count;
        var from = ParseIsoDate(HistoryNotesDateFrom);
        // The To date is extended to the last tick of that day, so a range ending on day D
        // includes entries at any time on D.
        var to = ParseIsoDate(HistoryNotesDateTo)?.Date.AddDays(1).AddTicks(-1);
        var search = HistoryNotesSearchText.Trim();

        if (!allSectionsSelected)
        {
            rows = rows.Where(row => selectedSections.Contains(Value(row, "ParentSection")));
        }
        if (from is not null || to is not null)
        {
            rows = rows.Where(row =>
            {
                // Uses the first non-empty of DateUTC, DateUtc and Date; once a range is set, rows
                // whose date cannot be read are excluded.
                var day = UtcCalendarDay(FirstNonEmpty(
                    Value(row, "DateUTC"),
                    Value(row, "DateUtc"),
                    Value(row, "Date")));
                if (day is null)
                {
                    return false;
                }

                return (from is null || day.Value >= from.Value) &&
                    (to is null || day.Value <= to.Value);
            });
        }
        if (!string.IsNullOrWhiteSpace(search))
        {
            // User and ParentName are searched only while PII is visible, so a search never
            // matches on text the user cannot see.
            rows = rows.Where(row => new[]
            {
                Value(row, "Changes"),
                Value(row, "Details"),
                IsPiiVisible ? Value(row, "User") : "",
                IsPiiVisible ? Value(row, "ParentName") : "",
                Value(row, "ParentSection")
            }.Any(value => value.Contains(search, StringComparison.OrdinalIgnoreCase)));
        }

        // Materialised so the summary can count it; totalRows is the table's raw row count, giving
        // text such as "12 of 40 history entries".
        var filteredRows = rows.ToList();
        HistoryNotesFilterSummary = filteredRows.Count == totalRows
            ? $"{totalRows:N0} history entries"
            : $"{filteredRows.Count:N0} of {totalRows:N0} history entries";
        return filteredRows;
    }

    /// <summary>
    /// Called by each section checkbox; it is ignored during a rebuild and otherwise returns to
    /// page one before refreshing.
    /// </summary>
    private void RefreshHistoryNotesFromSectionFilter()
    {
        if (_isRefreshingHistoryFilterSections)
        {
            return;
        }

        _currentPageIndex = 0;
        RefreshSelectedTable();
    }

    /// <summary>
    /// The flag keeps each checkbox change from triggering its own refresh, and no refresh happens
    /// here, so one is needed afterward for the table to reflect the new selection.
    /// </summary>
    private void SetAllHistoryFilterSections(bool isSelected)
    {
        _isRefreshingHistoryFilterSections = true;
        try
        {
            foreach (var section in HistoryFilterSections)
            {
                section.IsSelected = isSelected;
            }
        }
        finally
        {
            _isRefreshingHistoryFilterSections = false;
        }
    }

    /// <summary>
    /// Same guard for the generic section filter: changes made while its options are being rebuilt
    /// do not refresh, and user changes restart at page one.
    /// </summary>
    private void RefreshSelectedTableFromSectionFilter()
    {
        if (_isRefreshingTableSectionFilterOptions)
        {
            return;
        }

        _currentPageIndex = 0;
        RefreshSelectedTable();
    }
}
