/*
 * Runs the main window's table-view commands: choosing a section, sorting, paging, filtering and
 * reordering columns, selecting rows into a record popup, following links to related records, and
 * exporting the selected invoice or a narrative timeline to a user-picked file. Most table
 * commands first change shared state (_selectedSection, _currentPageIndex, the sort and filter
 * properties, _columnOrderBySection) and then call RefreshSelectedTable, which rebuilds
 * PreviewRows from that state. The state must be set before the refresh, or the refresh shows
 * stale rows. The export methods here check permission, then check that the picker delegate is
 * attached, then show the picker and write the file, reporting each early exit through
 * StatusMessage.
 */
using System.Text;
using System.Text.Json;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GardeVo.QuareVik.App.Services;
using GardeVo.QuareVik.Core;
using GardeVo.QuareVik.Export;
using GardeVo.QuareVik.Storage;

namespace GardeVo.QuareVik.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Shared path for every narrative timeline format: render turns the events and a title into
    /// the full document text. Permission, the picker delegate and the event count are all checked
    /// before the save dialog opens, so the user is never asked for a file when nothing can be
    /// written.
    /// </summary>
    private async Task ExportNarrativeTimelineDocumentAsync(
        string formatLabel,
        string extension,
        string mimeType,
        Func<IReadOnlyList<NarrativeTimelineEvent>, string, string> render,
        CancellationToken cancellationToken)
    {
        if (!EnsureProtectedPermission(_protectedPackagePermissions.AllowNarrativeTimelineExports, $"Narrative Timeline {formatLabel} export"))
        {
            return;
        }

        if (PickDocumentDestinationAsync is null)
        {
            StatusMessage = $"Narrative Timeline {formatLabel} export is unavailable until the desktop save picker is attached.";
            return;
        }

        var report = BuildNarrativeTimelineReport();
        if (report.Events.Count == 0)
        {
            StatusMessage = "There are no narrative events to export.";
            return;
        }

        // The title names the focused record only in single-record mode with a focus. For example,
        // "Focused on INV-001" becomes "Narrative Timeline - INV-001"; Replace removes every
        // ordinal match of the prefix, not just a leading one.
        var title = IsNarrativeSingleRecordMode && HasNarrativeRecordFocus
            ? $"Narrative Timeline - {NarrativeTimelineFocusLabel.Replace("Focused on ", "", StringComparison.Ordinal)}"
            : "Narrative Timeline - Dataset";
        // The date comes from UTC, so near midnight it can differ from the user's local date.
        var suggestedName = $"Narrative_Timeline_{DateTimeOffset.UtcNow:yyyy-MM-dd}.{extension}";
        // await using disposes the picked stream when the method exits, including when render or
        // the write throws.
        await using var destination = await PickDocumentDestinationAsync(
            suggestedName,
            $"Export Narrative Timeline {formatLabel}",
            extension,
            mimeType,
            cancellationToken);
        if (destination is null)
        {
            StatusMessage = $"Narrative Timeline {formatLabel} export cancelled.";
            return;
        }

        var content = render(report.Events, title);
        // UTF8Encoding(false) writes no byte order mark. leaveOpen keeps the writer's disposal
        // from closing the stream, which the outer await using owns and disposes afterwards.
        await using var writer = new StreamWriter(destination, new UTF8Encoding(false), leaveOpen: true);
        await writer.WriteAsync(content.AsMemory(), cancellationToken);
        // Flushing before the status update makes a write failure throw here, so the success
        // message only appears after the text reached the stream.
        await writer.FlushAsync(cancellationToken);
        StatusMessage = $"Exported {report.Events.Count:N0} narrative timeline events to {formatLabel}.";
    }

    /// <summary>
    /// The generated command drops the Async suffix, and the CancellationToken parameter lets the
    /// command be cancelled; this and the next command only forward to the shared export methods.
    /// </summary>
    [RelayCommand]
    private Task ExportChainFracturesCsvAsync(CancellationToken cancellationToken)
    {
        return ExportChainFracturesAsync(cancellationToken);
    }

    [RelayCommand]
    private Task ExportBackDatedCsvAsync(CancellationToken cancellationToken)
    {
        return ExportBackDatedAdjustmentsAsync(cancellationToken);
    }

    [RelayCommand]
    private void SelectSection(SectionSummaryViewModel section)
    {
        // A missing section leaves the current selection, page and filters untouched and only
        // reports why.
        if (section.IsMissing)
        {
            StatusMessage = $"{section.DisplayName} has no imported rows in this workspace.";
            return;
        }

        _selectedSection = section;
        // The section's saved search is restored before the page, sort and section filters are
        // reset, and all of it happens before the refresh reads them.
        RestoreSectionSearch(section.Name);
        _currentPageIndex = 0;
        SortHeader = string.Empty;
        IsSortDescending = false;
        SortSummary = "Unsorted";
        ResetTableSectionFilters();

        foreach (var item in Sections)
        {
            // Reference equality flags exactly the passed instance, even if two summaries share a
            // name.
            item.IsSelected = ReferenceEquals(item, section);
        }

        RefreshSelectedTable();
    }

    [RelayCommand]
    private void SelectSectionFromNavigation(SectionSummaryViewModel section)
    {
        // The navigation shell is switched to the item keyed "data-tables" first; if no such item
        // exists that step is skipped and the section is still selected.
        var dataTablesItem = NavigationGroups
            .SelectMany(group => group.Items)
            .FirstOrDefault(item => string.Equals(item.Key, "data-tables", StringComparison.Ordinal));

        if (dataTablesItem is not null)
        {
            foreach (var item in NavigationGroups.SelectMany(group => group.Items))
            {
                item.IsSelected = ReferenceEquals(item, dataTablesItem);
            }

            var dataTablesGroup = NavigationGroups.FirstOrDefault(group => group.Items.Contains(dataTablesItem));
            if (dataTablesGroup is not null)
            {
                dataTablesGroup.IsOpen = true;
                ApplyNavigationMenuVisibility();
            }

            SelectedTitle = dataTablesItem.Title;
            SelectedDescription = dataTablesItem.Description;
            _selectedNavigationKey = dataTablesItem.Key;
            // The report PDF and XLSX exports are turned off while the data tables surface is
            // shown.
            CanExportCurrentReportPdf = false;
            CanExportCurrentReportXlsx = false;
            UpdateSelectedSurface(dataTablesItem.Key);
        }

        SelectSection(section);
        StatusMessage = $"Data Tables opened {section.DisplayName}.";
    }

    [RelayCommand]
    private void SortByHeader(string? header)
    {
        if (string.IsNullOrWhiteSpace(header))
        {
            return;
        }

        // Repeated clicks cycle three states. Clicking "Date" three times gives Date ascending,
        // then Date descending, then unsorted; clicking a different header always starts at
        // ascending.
        if (!string.Equals(SortHeader, header, StringComparison.Ordinal))
        {
            SortHeader = header;
            IsSortDescending = false;
        }
        else if (!IsSortDescending)
        {
            IsSortDescending = true;
        }
        else
        {
            SortHeader = string.Empty;
            IsSortDescending = false;
        }

        SortSummary = string.IsNullOrWhiteSpace(SortHeader)
            ? "Unsorted"
            : $"Sorted by {SortHeader} {(IsSortDescending ? "desc" : "asc")}";
        // Paging restarts at the first page because the row order has changed.
        _currentPageIndex = 0;
        RefreshSelectedTable();
    }

    [RelayCommand]
    private void NextPage()
    {
        if (!CanGoToNextPage)
        {
            return;
        }

        _currentPageIndex++;
        RefreshSelectedTable();
    }

    [RelayCommand]
    private void GoToTablePage(TablePageButtonViewModel? page)
    {
        // PageNumber is 1-based while _currentPageIndex is 0-based, so page 3 becomes index 2;
        // disabled buttons and out-of-range numbers are ignored.
        if (page is null || !page.IsEnabled || page.PageNumber < 1 || page.PageNumber > TotalPages)
        {
            return;
        }

        _currentPageIndex = page.PageNumber - 1;
        RefreshSelectedTable();
    }

    [RelayCommand]
    private void PreviousPage()
    {
        if (!CanGoToPreviousPage)
        {
            return;
        }

        _currentPageIndex--;
        RefreshSelectedTable();
    }

    [RelayCommand]
    private void ClearTableFilter()
    {
        // Clears every text, column, date and section filter and re-enables all history sections;
        // sort order and custom column order are kept.
        TableFilterText = string.Empty;
        SelectedColumnFilter = string.Empty;
        ColumnFilterText = string.Empty;
        HistoryNotesDateFrom = string.Empty;
        HistoryNotesDateTo = string.Empty;
        HistoryNotesSearchText = string.Empty;
        SetAllHistoryFilterSections(true);
        ResetTableSectionFilters();
        _currentPageIndex = 0;
        RefreshSelectedTable();
    }

    [RelayCommand]
    private void SelectTableSectionStatusFilter(TableSectionFilterOptionViewModel? option)
    {
        if (option is null)
        {
            return;
        }

        // Unlike the history section commands, this only sets the property and does no page reset
        // or refresh itself.
        SelectedTableSectionStatus = option.Value;
    }

    [RelayCommand]
    private void SelectTableSectionTypeFilter(TableSectionFilterOptionViewModel? option)
    {
        if (option is null)
        {
            return;
        }

        SelectedTableSectionType = option.Value;
    }

    [RelayCommand]
    private void SelectAllHistoryFilterSections()
    {
        SetAllHistoryFilterSections(true);
        _currentPageIndex = 0;
        RefreshSelectedTable();
    }

    [RelayCommand]
    private void ClearAllHistoryFilterSections()
    {
        SetAllHistoryFilterSections(false);
        _currentPageIndex = 0;
        RefreshSelectedTable();
    }

    [RelayCommand]
    private void MoveSelectedColumnLeft()
    {
        MoveSelectedColumn(-1);
    }

    [RelayCommand]
    private void MoveSelectedColumnRight()
    {
        MoveSelectedColumn(1);
    }

    [RelayCommand]
    private void ResetColumnOrder()
    {
        if (_selectedSection is null)
        {
            StatusMessage = "Select a table before resetting column order.";
            return;
        }

        // Dropping the section's entry discards its custom column order before the headers are
        // rebuilt.
        _columnOrderBySection.Remove(_selectedSection.Name);
        RefreshSelectedTable(true, true);
        StatusMessage = $"Reset {SelectedTableName} column order.";
    }

    private void MoveSelectedColumn(int direction)
    {
        // The null-forgiving operator adds no check, so this requires CurrentReportData to be
        // loaded whenever a section is selected.
        if (_selectedSection is null || !CurrentReportData!.Tables.TryGetValue(_selectedSection.Name, out var table))
        {
            StatusMessage = "Select a table before reordering columns.";
            return;
        }

        // The column to move is the column filter's column when one is chosen, otherwise the first
        // selected header.
        var selectedHeader = string.IsNullOrWhiteSpace(SelectedColumnFilter)
            ? SelectedHeaders.FirstOrDefault()
            : SelectedColumnFilter;
        if (string.IsNullOrWhiteSpace(selectedHeader) || !table.Headers.Contains(selectedHeader))
        {
            StatusMessage = "Choose a column before reordering.";
            return;
        }

        // The move swaps neighbours in the current display order. With [A, B, C], moving B right
        // (direction 1) gives selectedIndex 1 and targetIndex 2, producing [A, C, B]; moving A
        // left gives targetIndex -1 and only a status message.
        var displayHeaders = GetDisplayHeaders(table).ToList();
        var selectedIndex = displayHeaders.FindIndex(header => string.Equals(header, selectedHeader, StringComparison.Ordinal));
        var targetIndex = selectedIndex + direction;
        if (selectedIndex < 0 || targetIndex < 0 || targetIndex >= displayHeaders.Count)
        {
            StatusMessage = direction < 0
                ? $"{selectedHeader} is already the first visible column."
                : $"{selectedHeader} is already the last visible column.";
            return;
        }

        (displayHeaders[selectedIndex], displayHeaders[targetIndex]) = (displayHeaders[targetIndex], displayHeaders[selectedIndex]);
        // The whole reordered list is stored as the section's order, so later moves start from it.
        _columnOrderBySection[_selectedSection.Name] = displayHeaders;
        // Keeping the moved column as the filter column makes repeated left or right moves act on
        // the same column.
        SelectedColumnFilter = selectedHeader;
        RefreshSelectedTable(true, true);
        StatusMessage = $"Moved {selectedHeader} {(direction < 0 ? "left" : "right")}.";
    }

    [RelayCommand]
    private void SelectPreviewRow(TablePreviewRowViewModel row)
    {
        SelectPreviewRow(row, true);
    }

    /// <summary>
    /// Callers can pass openPopup false to select a row without showing the popup; the command
    /// always passes true.
    /// </summary>
    private void SelectPreviewRow(TablePreviewRowViewModel row, bool openPopup)
    {
        foreach (var item in PreviewRows)
        {
            item.IsSelected = ReferenceEquals(item, row);
        }

        // This must run before the popup fields are set, because the title and subtitle read
        // SelectedRecordTitle and SelectedRecordSummary.
        PopulateSelectedRecord(row.SourceIndex, row.SourceRow);
        if (!openPopup)
        {
            return;
        }

        SearchResultPopupTitle = SelectedRecordTitle;
        // SourceIndex is 0-based, so index 0 is shown as row 1.
        SearchResultPopupSubtitle = $"{SelectedTableName} row {row.SourceIndex + 1:N0} · {SelectedRecordSummary}";
        IsSearchResultPopupVisible = true;
    }

    [RelayCommand]
    private async Task ExportSelectedInvoicePdfAsync(CancellationToken cancellationToken)
    {
        if (!EnsureProtectedPermission(_protectedPackagePermissions.AllowInvoicePdfExport, "Invoice PDF export"))
        {
            return;
        }

        // Only rows from the section named exactly "Invoices" (ordinal, case-sensitive) can be
        // exported.
        if (!string.Equals(_selectedRecordSectionName, "Invoices", StringComparison.Ordinal)
            || _selectedRecordSourceRow is null)
        {
            StatusMessage = "Select an invoice before exporting invoice PDF.";
            return;
        }

        if (PickDocumentDestinationAsync is null)
        {
            StatusMessage = "Invoice PDF export is unavailable until the desktop save picker is attached.";
            return;
        }

        var invoiceNumber = Value(_selectedRecordSourceRow, "InvoiceNumber");
        // The ID falls back from XeroId to Id.
        var invoiceId = FirstNonEmpty(Value(_selectedRecordSourceRow, "XeroId"), Value(_selectedRecordSourceRow, "Id"));
        // A Type of ACCPAY, in any case, names the file as a Bill. With no invoice number and Id
        // "123" the name is Invoice_123.pdf; with neither it is Invoice_export.pdf.
        var documentType = string.Equals(Value(_selectedRecordSourceRow, "Type"), "ACCPAY", StringComparison.OrdinalIgnoreCase)
            ? "Bill"
            : "Invoice";
        var suggestedName = $"{documentType}_{SanitizeFileName(FirstNonEmpty(invoiceNumber, invoiceId, "export"))}.pdf";
        await using var destination = await PickDocumentDestinationAsync(
            suggestedName,
            "pdf",
            "pdf",
            "application/pdf",
            cancellationToken);
        if (destination is null)
        {
            StatusMessage = "Invoice PDF export cancelled.";
            return;
        }

        // IsPiiVisible is passed so the PDF follows the current PII display setting.
        await _invoicePdfExportService.ExportAsync(CurrentReportData!, _selectedRecordSourceRow, destination, IsPiiVisible, cancellationToken);
        StatusMessage = $"Exported invoice PDF for {FirstNonEmpty(invoiceNumber, invoiceId, "selected invoice")}.";
    }

    [RelayCommand]
    private async Task ExportSelectedInvoiceDataAsync(CancellationToken cancellationToken)
    {
        if (!EnsureProtectedPermission(_protectedPackagePermissions.AllowInvoiceDataExport, "Invoice data export"))
        {
            return;
        }

        if (!string.Equals(_selectedRecordSectionName, "Invoices", StringComparison.Ordinal)
            || _selectedRecordSourceRow is null)
        {
            StatusMessage = "Select an invoice before exporting invoice data.";
            return;
        }

        if (PickJsonDestinationAsync is null)
        {
            StatusMessage = "Invoice data export is unavailable until the desktop save picker is attached.";
            return;
        }

        var invoiceNumber = Value(_selectedRecordSourceRow, "InvoiceNumber");
        var invoiceId = FirstNonEmpty(Value(_selectedRecordSourceRow, "XeroId"), Value(_selectedRecordSourceRow, "Id"));
        var suggestedName = $"Invoice_{SanitizeFileName(FirstNonEmpty(invoiceNumber, invoiceId, "export"))}.json";
        await using var destination = await PickJsonDestinationAsync(suggestedName, cancellationToken);
        if (destination is null)
        {
            StatusMessage = "Invoice data export cancelled.";
            return;
        }

        var payload = BuildInvoiceDataPayload(_selectedRecordSourceRow);
        // The payload is serialized straight into the picked stream using the saved-search JSON
        // options.
        await JsonSerializer.SerializeAsync(destination, payload, SavedSearchJsonOptions, cancellationToken);
        StatusMessage = $"Exported invoice data for {FirstNonEmpty(invoiceNumber, invoiceId, "selected invoice")}.";
    }

    [RelayCommand]
    private async Task OpenSelectedAttachmentAsync()
    {
        if (!EnsureProtectedPermission(_protectedPackagePermissions.AllowAttachmentDownloads, "Attachment open"))
        {
            return;
        }

        // An empty path and a missing open delegate both give the same message.
        if (string.IsNullOrWhiteSpace(SelectedAttachmentPath) || OpenLocalFileAsync is null)
        {
            StatusMessage = "No matched local attachment file is selected.";
            return;
        }

        await OpenLocalFileAsync(SelectedAttachmentPath);
        StatusMessage = $"Opened {Path.GetFileName(SelectedAttachmentPath)}.";
    }

    [RelayCommand]
    private async Task RevealSelectedAttachmentAsync()
    {
        if (!EnsureProtectedPermission(_protectedPackagePermissions.AllowAttachmentDownloads, "Attachment reveal"))
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(SelectedAttachmentPath) || RevealLocalFileAsync is null)
        {
            StatusMessage = "No matched local attachment file is selected.";
            return;
        }

        // The message text names the macOS file browser whatever the platform.
        await RevealLocalFileAsync(SelectedAttachmentPath);
        StatusMessage = $"Revealed {Path.GetFileName(SelectedAttachmentPath)} in Finder.";
    }

    [RelayCommand]
    private void NavigateToRelatedRecord(RelatedRecordLinkViewModel link)
    {
        // The link's row index must fall inside the target table's rows before any selection state
        // changes.
        if (!CurrentReportData!.Tables.TryGetValue(link.SectionName, out var table)
            || link.RowIndex < 0
            || link.RowIndex >= table.Rows.Count)
        {
            StatusMessage = $"Related record in {link.SectionName} is not available.";
            return;
        }

        var targetSection = Sections.FirstOrDefault(item => item.Name == link.SectionName);
        if (targetSection is null)
        {
            StatusMessage = $"Related section {link.SectionName} is not available.";
            return;
        }

        // The section is selected directly rather than through SelectSection, so the search
        // restore there is not applied here; the section filters are reset as OpenRecord does.
        _selectedSection = targetSection;
        foreach (var item in Sections)
        {
            item.IsSelected = ReferenceEquals(item, targetSection);
        }

        TableFilterText = string.Empty;
        SelectedColumnFilter = string.Empty;
        ColumnFilterText = string.Empty;
        SortHeader = string.Empty;
        IsSortDescending = false;
        SortSummary = "Unsorted";
        ResetTableSectionFilters();
        // Row 45 lands on page index 2 (rows 40 to 59). This only lines up because the text
        // filter, column filter, section filters and sort are cleared just above.
        _currentPageIndex = link.RowIndex / PageSize;
        RefreshSelectedTable(true, false);

        // The row is looked up by SourceIndex in the refreshed page. If it is absent, nothing is
        // selected but the section and page still change.
        var previewRow = PreviewRows.FirstOrDefault(row => row.SourceIndex == link.RowIndex);
        if (previewRow is not null)
        {
            SelectPreviewRow(previewRow);
        }

        StatusMessage = $"Opened related {link.SectionName} record.";
    }

    /// <summary>
    /// Wraps a single picked XML file as a one-snapshot workspace: the file name without extension
    /// becomes the workspace name, and the local path and source XML are kept.
    /// ConfigureAwait(false) lets code after the await run off the calling context.
    /// </summary>
    private async Task<WorkspaceSaveResult> SaveEncryptedWorkspaceAsync(
        ReportData reportData,
        PickedXmlFile pickedFile,
        string sourceXml,
        CancellationToken cancellationToken)
    {
        return await SaveEncryptedWorkspaceAsync(
            reportData,
            Path.GetFileNameWithoutExtension(pickedFile.FileName),
            pickedFile.FileName,
            cancellationToken,
            pickedFile.LocalPath,
            sourceXml,
            "Single XML import",
            snapshotCount: 1,
            latestImportSummary: $"Imported {pickedFile.FileName}").ConfigureAwait(false);
    }
}
