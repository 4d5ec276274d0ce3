/*
 * Drives the section-specific filter bar of the table view and the cell text it shows. The code
 * chooses status, type, date and two free-text search columns from the table's headers and the
 * selected section's name, then fills the option lists and visibility flags.
 * ApplyTableSectionFilters resolves those columns again through the same resolvers, so the rows it
 * narrows match the controls on screen. Bulk updates set _isRefreshingTableSectionFilterOptions to
 * true and clear it in a finally block, so it is reset even if a setter throws. Further helpers
 * mask and shorten cell text and find which fields changed for a row in snapshot-compare or
 * batch-timeline views.
 */
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GardeVo.QuareVik.Core;
using GardeVo.QuareVik.Export;
using GardeVo.QuareVik.Import;
using GardeVo.QuareVik.Reports;
using GardeVo.QuareVik.Storage;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace GardeVo.QuareVik.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Describes one free-text search box: its caption, its hint text and the columns it searches;
    /// zero Fields hides the box.
    /// </summary>
    private sealed record SectionSearchSpec(string Label, string Placeholder, IReadOnlyList<string> Fields)
    {
        /// <summary>
        /// Returned when no section rule matches; its zero Fields count keeps the search box
        /// hidden.
        /// </summary>
        public static readonly SectionSearchSpec Empty = new("", "", Array.Empty<string>());
    }

    /// <summary>
    /// Puts every filter input back to neutral: "All" for status and type, "Any" for attachments,
    /// and empty text and null dates everywhere else.
    /// </summary>
    private void ResetTableSectionFilters()
    {
        _isRefreshingTableSectionFilterOptions = true;
        try
        {
            SelectedTableSectionStatus = "All";
            SelectedTableSectionType = "All";
            TableSectionDateFromValue = null;
            TableSectionDateToValue = null;
            TableSectionDateFrom = "";
            TableSectionDateTo = "";
            TableSectionContactSearch = "";
            TableSectionReferenceSearch = "";
            // The chained assignment clears both amount bounds in one statement.
            TableAmountMinimum = TableAmountMaximum = "";
            SelectedHistoryActor = null;
            SelectedAttachmentState = "Any";
        }
        finally
        {
            _isRefreshingTableSectionFilterOptions = false;
        }
    }

    /// <summary>
    /// Works out which filter controls the table supports, fills their option lists and fixes stale
    /// selections. It shows the filter bar only when at least one control applies.
    /// </summary>
    private void RefreshTableSectionFilterOptions(TableData table)
    {
        var statusField = ResolveSectionStatusField(table);
        var typeField = ResolveSectionTypeField(table);
        var dateField = ResolveSectionDateField(table);
        var sectionName = _selectedSection?.Name ?? string.Empty;
        var primarySearch = ResolveSectionPrimarySearch(sectionName, table);
        var secondarySearch = ResolveSectionSecondarySearch(sectionName, table);
        // Runs before the early return below, so the explore filters are refreshed even for tables
        // with no section-specific filter.
        RefreshExploreFilters(sectionName, table);
        var hasFilters = HasAmountRange || HasActorFilter || HasAttachmentFilter ||
                         statusField is not null || typeField is not null || dateField is not null ||
                         primarySearch.Fields.Count > 0 ||
                         secondarySearch.Fields.Count > 0;

        IsTableSectionFilterVisible = hasFilters;
        // With nothing to filter on, the option lists are emptied and the selections go back to
        // "All". This happens through ResetTableSectionOptionCollections rather than the block
        // below.
        if (!hasFilters)
        {
            TableSectionFilterSummary = "No section-specific filters for this table.";
            ResetTableSectionOptionCollections();
            return;
        }

        _isRefreshingTableSectionFilterOptions = true;
        try
        {
            // ReplaceOptions always puts "All" first, so a count above 1 below means at least one
            // real value exists. A Status column whose cells are all blank yields only ["All"],
            // and that dropdown stays hidden.
            ReplaceOptions(TableSectionStatusOptions, DiscoverSectionOptions(table, statusField));
            ReplaceOptions(TableSectionTypeOptions, DiscoverSectionOptions(table, typeField));

            IsTableSectionStatusFilterVisible = statusField is not null && TableSectionStatusOptions.Count > 1;
            IsTableSectionTypeFilterVisible = typeField is not null && TableSectionTypeOptions.Count > 1;
            IsTableSectionDateFilterVisible = dateField is not null;
            IsTableSectionPrimarySearchVisible = primarySearch.Fields.Count > 0;
            IsTableSectionSecondarySearchVisible = secondarySearch.Fields.Count > 0;
            TableSectionPrimarySearchLabel = primarySearch.Label;
            TableSectionPrimarySearchPlaceholder = primarySearch.Placeholder;
            TableSectionSecondarySearchLabel = secondarySearch.Label;
            TableSectionSecondarySearchPlaceholder = secondarySearch.Placeholder;

            // A selection carried over from another table is reset if the new list lacks it. The
            // check is ordinal, while ReplaceOptions dedups ignoring case, so a selection that
            // differs only in letter case from the kept spelling also resets.
            if (!TableSectionStatusOptions.Contains(SelectedTableSectionStatus, StringComparer.Ordinal))
            {
                SelectedTableSectionStatus = "All";
            }

            if (!TableSectionTypeOptions.Contains(SelectedTableSectionType, StringComparer.Ordinal))
            {
                SelectedTableSectionType = "All";
            }

            // Built after the selections are corrected, so each option's IsSelected reflects the
            // final selection.
            ReplaceFilterOptions(TableSectionStatusFilterOptions, TableSectionStatusOptions, SelectedTableSectionStatus);
            ReplaceFilterOptions(TableSectionTypeFilterOptions, TableSectionTypeOptions, SelectedTableSectionType);
        }
        finally
        {
            _isRefreshingTableSectionFilterOptions = false;
        }

        // Called after the flag is cleared, to resync IsSelected on every option view model.
        RefreshTableSectionFilterOptionSelections();
    }

    /// <summary>
    /// Chains lazy Where clauses for status, type, date, explore filters and the two text searches.
    /// It then materialises them once, so the returned list and the count in the summary come from
    /// the same pass.
    /// </summary>
    private IEnumerable<IReadOnlyDictionary<string, string>> ApplyTableSectionFilters(
        IEnumerable<IReadOnlyDictionary<string, string>> rows,
        TableData table)
    {
        var statusField = ResolveSectionStatusField(table);
        // A blank or "All" selection skips the filter; otherwise the cell must equal the
        // selection, ignoring case.
        if (statusField is not null && !IsAllFilter(SelectedTableSectionStatus))
        {
            rows = rows.Where(row => string.Equals(Value(row, statusField), SelectedTableSectionStatus, StringComparison.OrdinalIgnoreCase));
        }

        var typeField = ResolveSectionTypeField(table);
        if (typeField is not null && !IsAllFilter(SelectedTableSectionType))
        {
            rows = rows.Where(row => string.Equals(Value(row, typeField), SelectedTableSectionType, StringComparison.OrdinalIgnoreCase));
        }

        var dateField = ResolveSectionDateField(table);
        // A picked date takes priority over the typed text, which is parsed only when no date is
        // picked.
        var from = DatePickerOrText(TableSectionDateFromValue, TableSectionDateFrom);
        // The upper bound moves to the last tick of its day (23:59:59.9999999), so rows stamped
        // later that same day still pass.
        var to = DatePickerOrText(TableSectionDateToValue, TableSectionDateTo)?.Date.AddDays(1).AddTicks(-1);
        // Once either bound is set, rows whose date cell gives no date are dropped, because of the
        // null check below.
        if (dateField is not null && (from.HasValue || to.HasValue))
        {
            rows = rows.Where(row =>
            {
                var value = ExploreDate(_selectedSection?.Name ?? "", row, dateField);
                return value is not null && (!from.HasValue || value >= from.Value) && (!to.HasValue || value <= to.Value);
            });
        }

        // Used as the columns to search when a search spec has no fields of its own.
        var displayHeaders = GetDefaultDisplayHeaders(table);
        var searchSection = _selectedSection?.Name ?? string.Empty;
        var primarySearch = ResolveSectionPrimarySearch(searchSection, table);
        var secondarySearch = ResolveSectionSecondarySearch(searchSection, table);
        // Explore filters run after the status, type and date filters and before the text
        // searches.
        rows = FilterExploreRows(rows, searchSection);
        // While PII is hidden, these columns cannot produce a text match (see
        // RowMatchesAnyDisplayedField).
        var piiColumns = table.PiiColumns.ToHashSet(StringComparer.Ordinal);
        // This text feeds the primary spec, whose caption may read ACCOUNT:, FILE: or ITEM: rather
        // than contact.
        var firstFieldSearch = TableSectionContactSearch.Trim();
        if (!string.IsNullOrWhiteSpace(firstFieldSearch))
        {
            rows = rows.Where(row => RowMatchesAnySearchField(row, primarySearch.Fields, displayHeaders, piiColumns, firstFieldSearch));
        }

        var secondFieldSearch = TableSectionReferenceSearch.Trim();
        if (!string.IsNullOrWhiteSpace(secondFieldSearch))
        {
            // When the secondary spec is Empty, the search falls back to the display headers
            // instead of matching nothing.
            rows = rows.Where(row => RowMatchesAnySearchField(row, secondarySearch.Fields, displayHeaders, piiColumns, secondFieldSearch));
        }

        var filteredRows = rows.ToList();
        // The total is table.Rows.Count, the whole table, not the number of rows passed in; N0
        // groups digits by the current culture.
        TableSectionFilterSummary = $"Showing {filteredRows.Count:N0} of {table.Rows.Count:N0} rows";
        return filteredRows;
    }

    /// <summary>
    /// Leaves both option lists holding only "All", forces both selections to "All" and hides every
    /// section control.
    /// </summary>
    private void ResetTableSectionOptionCollections()
    {
        _isRefreshingTableSectionFilterOptions = true;
        try
        {
            ReplaceOptions(TableSectionStatusOptions, Array.Empty<string>());
            ReplaceOptions(TableSectionTypeOptions, Array.Empty<string>());
            SelectedTableSectionStatus = "All";
            SelectedTableSectionType = "All";
            ReplaceFilterOptions(TableSectionStatusFilterOptions, TableSectionStatusOptions, SelectedTableSectionStatus);
            ReplaceFilterOptions(TableSectionTypeFilterOptions, TableSectionTypeOptions, SelectedTableSectionType);
            IsTableSectionStatusFilterVisible = false;
            IsTableSectionTypeFilterVisible = false;
            IsTableSectionDateFilterVisible = false;
            IsTableSectionPrimarySearchVisible = false;
            IsTableSectionSecondarySearchVisible = false;
        }
        finally
        {
            _isRefreshingTableSectionFilterOptions = false;
        }

        RefreshTableSectionFilterOptionSelections();
    }

    /// <summary>
    /// Marks as selected only the option whose value matches the current selection exactly
    /// (ordinal).
    /// </summary>
    private void RefreshTableSectionFilterOptionSelections()
    {
        foreach (var option in TableSectionStatusFilterOptions)
        {
            option.IsSelected = string.Equals(option.Value, SelectedTableSectionStatus, StringComparison.Ordinal);
        }

        foreach (var option in TableSectionTypeFilterOptions)
        {
            option.IsSelected = string.Equals(option.Value, SelectedTableSectionType, StringComparison.Ordinal);
        }
    }

    /// <summary>
    /// Rebuilds the list as "All" followed by the non-blank values, deduplicated and sorted
    /// ignoring case. Distinct keeps the first spelling met in row order, so if a "Paid" row comes
    /// before a "PAID" row, only "Paid" is listed.
    /// </summary>
    private static void ReplaceOptions(ObservableCollection<string> target, IEnumerable<string> values)
    {
        target.Clear();
        target.Add("All");
        foreach (var value in values.Where(value => !string.IsNullOrWhiteSpace(value)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(value => value, StringComparer.OrdinalIgnoreCase))
        {
            target.Add(value);
        }
    }

    /// <summary>
    /// Creates one option view model per value, flagged selected where it equals selectedValue
    /// under an ordinal comparison.
    /// </summary>
    private static void ReplaceFilterOptions(
        ObservableCollection<TableSectionFilterOptionViewModel> target,
        IEnumerable<string> values,
        string? selectedValue)
    {
        target.Clear();
        foreach (var value in values)
        {
            target.Add(new TableSectionFilterOptionViewModel(
                value,
                string.Equals(value, selectedValue, StringComparison.Ordinal)));
        }
    }

    /// <summary>
    /// Yields the non-blank cells of the column in row order; removing duplicates and sorting are
    /// left to ReplaceOptions.
    /// </summary>
    private static IEnumerable<string> DiscoverSectionOptions(TableData table, string? field) =>
        field is null ? Array.Empty<string>() : table.Rows.Select(row => Value(row, field)).Where(value => !string.IsNullOrWhiteSpace(value));

    /// <summary>
    /// Tries contact, account, file and item rules in that order; the first rule whose section
    /// matches and whose columns exist wins. For example, an Invoices table with ContactName and
    /// Name columns gets "CONTACT:" over [ContactName, Name].
    /// </summary>
    private static SectionSearchSpec ResolveSectionPrimarySearch(string sectionName, TableData table)
    {
        var contactFields = ExistingHeaders(
            table,
            "ContactName", "_contactName", "_poContactName", "_quoteContactName", "_riContactName",
            "_receiptContactName", "_receiptUserName", "Name", "FirstName", "LastName", "EmailAddress");
        if (contactFields.Count > 0 && IsContactLedSection(sectionName))
        {
            return new SectionSearchSpec("CONTACT:", "Any contact", contactFields);
        }

        // ExistingHeaders keeps the candidate order, so the fields are searched in the order
        // listed here.
        var accountFields = ExistingHeaders(table, "Account", "AccountName", "AccountNumber", "_accountNumber", "Code", "Name");
        if (accountFields.Count > 0 && IsAccountLedSection(sectionName))
        {
            return new SectionSearchSpec("ACCOUNT:", "Account name, code or number", accountFields);
        }

        var fileFields = ExistingHeaders(table, "FileName", "Name", "ParentSection", "ParentName", "ParentId");
        if (fileFields.Count > 0 && string.Equals(sectionName, "Attachments", StringComparison.Ordinal))
        {
            return new SectionSearchSpec("FILE:", "File or parent record", fileFields);
        }

        var itemFields = ExistingHeaders(table, "Code", "Name", "Description");
        if (itemFields.Count > 0 && string.Equals(sectionName, "Items", StringComparison.Ordinal))
        {
            return new SectionSearchSpec("ITEM:", "Item code, name or description", itemFields);
        }

        return SectionSearchSpec.Empty;
    }

    /// <summary>
    /// Transaction-led sections search amount and reference columns together. Any other section
    /// with reference columns gets a reference-only search, whatever its name.
    /// </summary>
    private static SectionSearchSpec ResolveSectionSecondarySearch(string sectionName, TableData table)
    {
        var referenceFields = ExistingHeaders(
            table,
            "Reference", "PaymentRef", "InvoiceNumber", "_invoiceNumber", "CreditNoteNumber", "PurchaseOrderNumber",
            "QuoteNumber", "ReceiptNumber", "JournalNumber", "BankTransactionID", "XeroId", "Id");
        // Amount columns come first and reference columns are appended; Distinct drops any header
        // named in both lists.
        var transactionFields = ExistingHeaders(
            table,
            "Total", "Amount", "SubTotal", "TotalTax", "AmountDue", "AmountPaid", "RemainingCredit", "TotalDebits", "TotalCredits")
            .Concat(referenceFields)
            .Distinct(StringComparer.Ordinal)
            .ToList();

        // Because reference columns are included, a transaction-led table with no amount columns
        // still gets the "AMOUNT / REF:" caption.
        if (transactionFields.Count > 0 && IsTransactionLedSection(sectionName))
        {
            return new SectionSearchSpec("AMOUNT / REF:", "Amount or reference contains", transactionFields);
        }

        if (referenceFields.Count > 0)
        {
            return new SectionSearchSpec("REF:", "Reference contains", referenceFields);
        }

        return SectionSearchSpec.Empty;
    }

    /// <summary>
    /// Keeps the candidates that appear as headers, matched with exact case, in candidate order and
    /// without repeats.
    /// </summary>
    private static IReadOnlyList<string> ExistingHeaders(TableData table, params string[] candidates) =>
        candidates.Where(candidate => table.Headers.Contains(candidate, StringComparer.Ordinal)).Distinct(StringComparer.Ordinal).ToList();

    private static bool IsContactLedSection(string sectionName) =>
        sectionName is "Invoices" or "Payments" or "Receipts" or "Contacts" or "CreditNotes" or "Prepayments" or "PurchaseOrders" or "Quotes" or "RepeatingInvoices" or "Overpayments";

    private static bool IsTransactionLedSection(string sectionName) =>
        sectionName is "Invoices" or "Payments" or "Receipts" or "Journals" or "CreditNotes" or "Prepayments" or
                       "PurchaseOrders" or "ManualJournals" or "Quotes" or "RepeatingInvoices" or "Overpayments" or "JournalLines" or "BankTransactions";

    private static bool IsAccountLedSection(string sectionName) =>
        sectionName is "BankTransactions" or "BankAccounts" or "TrialBalance";

    /// <summary>
    /// Treats null, whitespace and the exact text "All" as no filter.
    /// </summary>
    private static bool IsAllFilter(string? value) =>
        string.IsNullOrWhiteSpace(value) || string.Equals(value, "All", StringComparison.Ordinal);

    /// <summary>
    /// Takes the calendar date of the picker value as the offset shows it, without converting time
    /// zones.
    /// </summary>
    private static DateTime? DatePickerOrText(DateTimeOffset? selectedDate, string? textValue) =>
        selectedDate is { } value ? value.Date : ParseIsoDate(textValue);

    /// <summary>
    /// Mirrors typed text into the date picker: blank text clears the picker, and text that does
    /// not parse leaves the picker unchanged. Each sync method calls its setter only when the value
    /// differs, so text and picker updating each other settle after one round.
    /// </summary>
    private static void SyncDatePickerFromText(string? textValue, DateTimeOffset? currentValue, Action<DateTimeOffset?> setValue)
    {
        if (string.IsNullOrWhiteSpace(textValue))
        {
            if (currentValue is not null) setValue(null);
            return;
        }

        var parsed = ParseIsoDate(textValue);
        if (parsed is null) return;

        // The picker value is midnight with a zero offset, so the date checked on the next line is
        // the parsed day.
        var selected = new DateTimeOffset(parsed.Value.Year, parsed.Value.Month, parsed.Value.Day, 0, 0, 0, TimeSpan.Zero);
        if (currentValue?.Date == parsed.Value.Date) return;
        setValue(selected);
    }

    /// <summary>
    /// Writes the picked day as yyyy-MM-dd in the invariant culture; a cleared picker gives empty
    /// text.
    /// </summary>
    private static void SyncTextFromDatePicker(DateTimeOffset? selectedDate, string? currentText, Action<string> setText)
    {
        var newText = selectedDate?.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "";
        if (string.Equals(currentText, newText, StringComparison.Ordinal)) return;
        setText(newText);
    }

    /// <summary>
    /// Returns the first of these headers the table has, in priority order, or null to hide the
    /// status filter.
    /// </summary>
    private static string? ResolveSectionStatusField(TableData table) =>
        FirstExistingHeader(table, "Status", "AccountStatus", "ContactsStatus", "ContactStatus");

    private static string? ResolveSectionTypeField(TableData table) =>
        FirstExistingHeader(table, "Type", "PaymentType", "SourceType", "AccountType", "OrganisationRole");

    /// <summary>
    /// Journal sections always use JournalDate and expense claims use PaymentDueDate.
    /// RepeatingInvoices get no date filter, and other sections take the first generic date header
    /// present.
    /// </summary>
    private string? ResolveSectionDateField(TableData table) =>
        _selectedSection?.Name switch
        {
            "JournalLines" or "Journals" => "JournalDate",
            "ExpenseClaims" => "PaymentDueDate",
            "RepeatingInvoices" => null,
            _ => FirstExistingHeader(table, "Date", "UpdatedDateUTC", "UpdatedDateUtc", "DateUTC", "DateUtc", "CreatedDateUTC", "CreatedDateUtc")
        };

    /// <summary>
    /// Linear search in candidate order using an exact-case header match; returns null when none
    /// exist.
    /// </summary>
    private static string? FirstExistingHeader(TableData table, params string[] candidates)
    {
        foreach (var candidate in candidates)
        {
            if (table.Headers.Contains(candidate, StringComparer.Ordinal))
            {
                return candidate;
            }
        }

        return null;
    }

    /// <summary>
    /// A row matches if any listed column contains the text, ignoring case; PII columns are skipped
    /// while PII is hidden.
    /// </summary>
    private bool RowMatchesFilter(IReadOnlyDictionary<string, string> row, IReadOnlyList<string> headers, IReadOnlySet<string> piiColumns, string filter) =>
        headers.Any(header => (IsPiiVisible || !piiColumns.Contains(header)) &&
                              ResolveTableCellValue(row, header).Contains(filter, StringComparison.OrdinalIgnoreCase));

    private bool RowMatchesAnyDisplayedField(
        IReadOnlyDictionary<string, string> row,
        IReadOnlyList<string> headers,
        IReadOnlySet<string> piiColumns,
        string filter) =>
        headers.Any(header => (IsPiiVisible || !piiColumns.Contains(header)) &&
                              ResolveTableCellValue(row, header).Contains(filter, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Uses the search spec's columns, or the fallback columns when the spec has none.
    /// </summary>
    private bool RowMatchesAnySearchField(
        IReadOnlyDictionary<string, string> row,
        IReadOnlyList<string> searchHeaders,
        IReadOnlyList<string> fallbackHeaders,
        IReadOnlySet<string> piiColumns,
        string filter)
    {
        var headers = searchHeaders.Count > 0 ? searchHeaders : fallbackHeaders;
        return RowMatchesAnyDisplayedField(row, headers, piiColumns, filter);
    }

    /// <summary>
    /// Same test as RowMatchesFilter, applied to a single column.
    /// </summary>
    private bool ColumnMatchesFilter(IReadOnlyDictionary<string, string> row, string header, IReadOnlySet<string> piiColumns, string filter) =>
        (IsPiiVisible || !piiColumns.Contains(header)) &&
        ResolveTableCellValue(row, header).Contains(filter, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns the fields to highlight for a "modified" row. It compares the two chosen snapshots
    /// in snapshot-compare mode, otherwise it reads the batch timeline.
    /// </summary>
    private IReadOnlySet<string> ChangedFieldsForPreviewRow(string sectionName, IReadOnlyDictionary<string, string> row)
    {
        if (IsSnapshotCompareMode && row.TryGetValue("_snapshotCompare", out var compareType) &&
            string.Equals(compareType, "modified", StringComparison.Ordinal))
        {
            return ChangedFieldsForSnapshotCompareRow(sectionName, row);
        }

        // Any missing piece gives an empty set: no timeline, a row not marked "modified", or a
        // section with no timeline.
        if (_currentBatchTimeline is null ||
            !row.TryGetValue("_changeType", out var changeType) ||
            !string.Equals(changeType, "modified", StringComparison.Ordinal) ||
            !_currentBatchTimeline.TryGetValue(sectionName, out var recordTimelines))
        {
            return new HashSet<string>(StringComparer.Ordinal);
        }

        var recordKey = BatchTimelineRecordKey(row);
        // Among the record's versions, the "modified" one whose snapshot has the highest position
        // wins. Snapshots missing from _snapshotPositions rank -1, so they are tried last.
        return !string.IsNullOrWhiteSpace(recordKey) && recordTimelines.TryGetValue(recordKey, out var versions)
            ? versions
                .OrderByDescending(version => _snapshotPositions.GetValueOrDefault(version.Snapshot, -1))
                .FirstOrDefault(version => string.Equals(version.ChangeType, "modified", StringComparison.Ordinal))
                ?.ChangedFields.ToHashSet(StringComparer.Ordinal)
              ?? new HashSet<string>(StringComparer.Ordinal)
            : new HashSet<string>(StringComparer.Ordinal);
    }

    /// <summary>
    /// Finds the first row with the same record key in snapshot A and in snapshot B, then lists the
    /// headers whose values differ. If either row is missing, nothing is highlighted.
    /// </summary>
    private IReadOnlySet<string> ChangedFieldsForSnapshotCompareRow(string sectionName, IReadOnlyDictionary<string, string> row)
    {
        if (!CurrentReportData.Tables.TryGetValue(sectionName, out var table))
        {
            return new HashSet<string>(StringComparer.Ordinal);
        }

        var key = CompareRecordKey(row);
        var first = table.Rows.FirstOrDefault(candidate => string.Equals(CompareRecordKey(candidate), key, StringComparison.Ordinal) && string.Equals(Value(candidate, "_snapshot"), SelectedSnapshotCompareA, StringComparison.Ordinal));
        var second = table.Rows.FirstOrDefault(candidate => string.Equals(CompareRecordKey(candidate), key, StringComparison.Ordinal) && string.Equals(Value(candidate, "_snapshot"), SelectedSnapshotCompareB, StringComparison.Ordinal));
        if (first is null || second is null)
        {
            return new HashSet<string>(StringComparer.Ordinal);
        }

        // Headers starting with '_' are skipped, so bookkeeping columns such as _snapshot are
        // never flagged as changed.
        return table.Headers
            .Where(header => !header.StartsWith('_') && !string.Equals(Value(first, header), Value(second, header), StringComparison.Ordinal))
            .ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>
    /// Masks PII before reading the value, so a hidden cell's text is never used. Nested payloads
    /// are shown as a summary, and long text is cut to 157 characters plus "..." (160 in all); a
    /// 200-character value shows as 160.
    /// </summary>
    private string FormatCell(IReadOnlyDictionary<string, string> row, string header, IReadOnlySet<string> piiColumns)
    {
        if (!IsPiiVisible && piiColumns.Contains(header))
        {
            return MaskedValue;
        }

        var raw = ResolveTableCellValue(row, header);
        if (string.IsNullOrWhiteSpace(raw))
        {
            return string.Empty;
        }

        if (IsNestedPayloadHeader(header))
        {
            var summary = NestedPayloadSummary(raw);
            return summary.Length > 160 ? summary[..157] + "..." : summary;
        }

        return raw.Length > 160 ? raw[..157] + "..." : raw;
    }

    /// <summary>
    /// Outside forensic mode, any column whose name contains "Date" (any case) keeps only the text
    /// before the first 'T', turning an ISO timestamp into its date part. Headers missing from the
    /// row are resolved as virtual cells for the selected section, or as empty text when no section
    /// is selected.
    /// </summary>
    private string ResolveTableCellValue(IReadOnlyDictionary<string, string> row, string header) =>
        row.TryGetValue(header, out var value)
            ? (!IsForensicMode && header.Contains("Date", StringComparison.OrdinalIgnoreCase) ? value.Split('T')[0] : value)
            : _selectedSection is { } section ? ResolveVirtualCellValue(section.Name, row, header) : string.Empty;
}
