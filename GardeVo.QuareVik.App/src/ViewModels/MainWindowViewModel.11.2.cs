/*
 * Handles table paging, filter resets, column reordering, row selection, invoice and attachment
 * export commands, and navigation to related records, and it persists workspace privacy and import
 * settings to an encrypted store. The page and filter commands share _currentPageIndex and end by
 * calling RefreshSelectedTable, so the preview always reflects the state they just set. Column
 * order is kept per section name in _columnOrderBySection, and commands that act on a record read
 * the selection fields set by PopulateSelectedRecord. The privacy settings save is fire-and-forget
 * and is guarded by a flag, so loading preferences from a workspace does not write them straight
 * back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using GardeVo.QuareVik.Core;
using GardeVo.QuareVik.Storage;

namespace GardeVo.QuareVik.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    [RelayCommand]
    private void NextPage()
    {
        // CanGoToNextPage is checked first, so a repeated invocation on the last page leaves the
        // index unchanged instead of moving past the data.
        if (!CanGoToNextPage)
        {
            return;
        }

        _currentPageIndex++;
        RefreshSelectedTable();
    }

    [RelayCommand]
    private void GoToTablePage(TablePageButtonViewModel page)
    {
        // Page buttons are numbered from 1 while _currentPageIndex counts from 0, so page 3 maps
        // to index 2. A null button, a disabled button, or a number outside 1..TotalPages is
        // ignored without touching the current page.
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
        // The guard keeps _currentPageIndex from going below zero when already on the first page.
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
        // Every text, column, date and notes filter is cleared, all history sections are included
        // again and section filters are reset. The page goes back to 0 because the filtered row
        // count can change, so the old page may no longer exist.
        TableFilterText = "";
        SelectedColumnFilter = "";
        ColumnFilterText = "";
        HistoryNotesDateFrom = "";
        HistoryNotesDateTo = "";
        HistoryNotesSearchText = "";
        SetAllHistoryFilterSections(include: true);
        ResetTableSectionFilters();
        _currentPageIndex = 0;
        RefreshSelectedTable();
    }

    [RelayCommand]
    private void SelectTableSectionStatusFilter(TableSectionFilterOptionViewModel option)
    {
        // Only the selected value is set here, and no refresh is called directly in this method.
        if (option is null)
        {
            return;
        }

        SelectedTableSectionStatus = option.Value;
    }

    [RelayCommand]
    private void SelectTableSectionTypeFilter(TableSectionFilterOptionViewModel option)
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
        // Including or excluding every history section changes which rows match, so both commands
        // return to the first page before refreshing.
        SetAllHistoryFilterSections(include: true);
        _currentPageIndex = 0;
        RefreshSelectedTable();
    }

    [RelayCommand]
    private void ClearAllHistoryFilterSections()
    {
        SetAllHistoryFilterSections(include: false);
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
        // A column order is stored under a section name, so with no selected section there is
        // nothing to reset.
        if (_selectedSection is null)
        {
            StatusMessage = "Select a table before resetting column order.";
            return;
        }

        // Removing the saved order for this section leaves GetDisplayHeaders with no stored order
        // for it. The headers are then refreshed so the grid picks up the change.
        _columnOrderBySection.Remove(_selectedSection.Name);
        RefreshSelectedTable(resetPage: true, refreshHeaders: true);
        StatusMessage = $"Reset {SelectedTableName} column order.";
    }

    private void MoveSelectedColumn(int direction)
    {
        if (_selectedSection is null || !CurrentReportData.Tables.TryGetValue(_selectedSection.Name, out var table))
        {
            StatusMessage = "Select a table before reordering columns.";
            return;
        }

        // The column to move is the chosen column filter, or the first header when no column
        // filter is set. It must be one of the table's real headers.
        var selectedHeader = string.IsNullOrWhiteSpace(SelectedColumnFilter)
            ? SelectedHeaders.FirstOrDefault()
            : SelectedColumnFilter;
        if (string.IsNullOrWhiteSpace(selectedHeader) || !table.Headers.Contains(selectedHeader))
        {
            StatusMessage = "Choose a column before reordering.";
            return;
        }

        // Positions come from the current display order, not the raw header order, so repeated
        // moves build on earlier ones. A header missing from that order gives index -1 and falls
        // into the boundary message below.
        var orderedHeaders = GetDisplayHeaders(table).ToList();
        var currentIndex = orderedHeaders.FindIndex(header => string.Equals(header, selectedHeader, StringComparison.Ordinal));
        var destinationIndex = currentIndex + direction;
        // Moving is a swap with the neighbouring column. For [A, B, C], moving B left gives
        // currentIndex 1 and destination 0, which yields [B, A, C]. Moving A left gives
        // destination -1 and only reports that A is already first.
        if (currentIndex < 0 || destinationIndex < 0 || destinationIndex >= orderedHeaders.Count)
        {
            StatusMessage = direction < 0
                ? $"{selectedHeader} is already the first visible column."
                : $"{selectedHeader} is already the last visible column.";
            return;
        }

        (orderedHeaders[currentIndex], orderedHeaders[destinationIndex]) =
            (orderedHeaders[destinationIndex], orderedHeaders[currentIndex]);
        // The whole reordered list is stored for the section, replacing any earlier order.
        // SelectedColumnFilter is set to the moved header so the next left or right move acts on
        // the same column.
        _columnOrderBySection[_selectedSection.Name] = orderedHeaders;
        SelectedColumnFilter = selectedHeader;
        RefreshSelectedTable(resetPage: true, refreshHeaders: true);
        StatusMessage = $"Moved {selectedHeader} {(direction < 0 ? "left" : "right")}.";
    }

    [RelayCommand]
    private void SelectPreviewRow(TablePreviewRowViewModel row)
    {
        // Selecting a row from the command always opens the details popup. Other callers can use
        // the two-argument overload to select a row without showing the popup.
        SelectPreviewRow(row, openPopup: true);
    }

    private void SelectPreviewRow(TablePreviewRowViewModel row, bool openPopup)
    {
        // Rows are matched by reference, so exactly the passed row instance ends up selected, even
        // when another row holds equal values.
        foreach (var previewRow in PreviewRows)
        {
            previewRow.IsSelected = ReferenceEquals(previewRow, row);
        }

        // The selected record is filled even when no popup is shown, so export and attachment
        // commands can work from it.
        PopulateSelectedRecord(row.SourceIndex, row.SourceRow);
        if (!openPopup)
        {
            return;
        }

        SearchResultPopupTitle = SelectedRecordTitle;
        // SourceIndex counts from 0, so it is shown plus one with group separators; index 1233
        // appears as "row 1,234".
        SearchResultPopupSubtitle = $"{SelectedTableName} row {row.SourceIndex + 1:N0} · {SelectedRecordSummary}";
        IsSearchResultPopupVisible = true;
    }

    [RelayCommand]
    private async Task ExportSelectedInvoicePdfAsync(CancellationToken cancellationToken)
    {
        // The package permission is checked before anything else, so a denied export stops without
        // needing a selection or a picker.
        if (!EnsureProtectedPermission(_protectedPackagePermissions.AllowInvoicePdfExport, "Invoice PDF export"))
        {
            return;
        }

        // Only a record selected from the Invoices section counts; a selected row from any other
        // table is rejected.
        if (!string.Equals(_selectedRecordSectionName, "Invoices", StringComparison.Ordinal) || _selectedRecordSourceRow is null)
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
        // The id comes from the first non-empty of the XeroId and Id columns, and it is used only
        // when the invoice number is blank.
        var invoiceId = FirstNonEmpty(Value(_selectedRecordSourceRow, "XeroId"), Value(_selectedRecordSourceRow, "Id"));
        // The file name prefix is "Bill" when Type is ACCPAY in any letter case, and "Invoice"
        // otherwise. The rest is the sanitized invoice number, then the id, then "export". A row
        // with blank number and ids gives "Invoice_" followed by the sanitized "export".
        var defaultFileName = $"{(string.Equals(Value(_selectedRecordSourceRow, "Type"), "ACCPAY", StringComparison.OrdinalIgnoreCase) ? "Bill" : "Invoice")}_{SanitizeFileName(FirstNonEmpty(invoiceNumber, invoiceId, "export"))}.pdf";
        // The picked stream is disposed when the method ends, after the export has written to it.
        // ConfigureAwait(true) resumes on the captured context, where StatusMessage is then set.
        await using var destination = await PickDocumentDestinationAsync(defaultFileName, "pdf", "pdf", "application/pdf", cancellationToken).ConfigureAwait(true);
        if (destination is null)
        {
            StatusMessage = "Invoice PDF export cancelled.";
            return;
        }

        // The current PII visibility flag is passed along with the full report data, so the export
        // receives both the record and the tables it can draw on.
        await _invoicePdfExportService.ExportAsync(
            CurrentReportData,
            _selectedRecordSourceRow,
            destination,
            IsPiiVisible,
            cancellationToken).ConfigureAwait(true);
        StatusMessage = $"Exported invoice PDF for {FirstNonEmpty(invoiceNumber, invoiceId, "selected invoice")}.";
    }

    [RelayCommand]
    private async Task ExportSelectedInvoiceDataAsync(CancellationToken cancellationToken)
    {
        if (!EnsureProtectedPermission(_protectedPackagePermissions.AllowInvoiceDataExport, "Invoice data export"))
        {
            return;
        }

        if (!string.Equals(_selectedRecordSectionName, "Invoices", StringComparison.Ordinal) || _selectedRecordSourceRow is null)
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
        // Unlike the PDF export, the file prefix is always "Invoice_", even for ACCPAY rows.
        var defaultFileName = $"Invoice_{SanitizeFileName(FirstNonEmpty(invoiceNumber, invoiceId, "export"))}.json";
        await using var destination = await PickJsonDestinationAsync(defaultFileName, cancellationToken).ConfigureAwait(true);
        if (destination is null)
        {
            StatusMessage = "Invoice data export cancelled.";
            return;
        }

        var payload = BuildInvoiceDataPayload(_selectedRecordSourceRow);
        // The payload is written with the same JSON options used for saved searches, straight into
        // the picked stream.
        await JsonSerializer.SerializeAsync(destination, payload, SavedSearchJsonOptions, cancellationToken).ConfigureAwait(true);
        StatusMessage = $"Exported invoice data for {FirstNonEmpty(invoiceNumber, invoiceId, "selected invoice")}.";
    }

    [RelayCommand]
    private async Task OpenSelectedAttachmentAsync()
    {
        // Opening and revealing both depend on the attachment download permission.
        if (!EnsureProtectedPermission(_protectedPackagePermissions.AllowAttachmentDownloads, "Attachment open"))
        {
            return;
        }

        // A blank path and a missing open handler lead to the same message, so the user sees one
        // outcome for both.
        if (string.IsNullOrWhiteSpace(SelectedAttachmentPath) || OpenLocalFileAsync is null)
        {
            StatusMessage = "No matched local attachment file is selected.";
            return;
        }

        await OpenLocalFileAsync(SelectedAttachmentPath).ConfigureAwait(true);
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

        await RevealLocalFileAsync(SelectedAttachmentPath).ConfigureAwait(true);
        StatusMessage = $"Revealed {Path.GetFileName(SelectedAttachmentPath)} in Finder.";
    }

    [RelayCommand]
    private void NavigateToRelatedRecord(RelatedRecordLinkViewModel link)
    {
        // The link is checked against the loaded report before any selection changes, so a stale
        // link or an out-of-range row leaves the current view untouched.
        if (!CurrentReportData.Tables.TryGetValue(link.SectionName, out var table) ||
            link.RowIndex < 0 ||
            link.RowIndex >= table.Rows.Count)
        {
            StatusMessage = $"Related record in {link.SectionName} is not available.";
            return;
        }

        var targetSection = Sections.FirstOrDefault(section => section.Name == link.SectionName);
        if (targetSection is null)
        {
            StatusMessage = $"Related section {link.SectionName} is not available.";
            return;
        }

        // The section selection flags are set by reference so only the target section shows as
        // selected.
        _selectedSection = targetSection;
        foreach (var section in Sections)
        {
            section.IsSelected = ReferenceEquals(section, targetSection);
        }

        // Filters and sorting are cleared so that a row's source index matches its position in the
        // unfiltered table, which the page calculation below relies on.
        TableFilterText = "";
        SelectedColumnFilter = "";
        ColumnFilterText = "";
        SortHeader = "";
        IsSortDescending = false;
        SortSummary = "Unsorted";
        // Integer division gives the zero-based page that holds the row; with a PageSize of 50,
        // row index 120 lands on page index 2.
        _currentPageIndex = link.RowIndex / PageSize;
        RefreshSelectedTable(resetPage: true);

        // The row is found by its source index in the refreshed preview. If it is not among the
        // preview rows, nothing is selected, but the section and page change still applies.
        var row = PreviewRows.FirstOrDefault(previewRow => previewRow.SourceIndex == link.RowIndex);
        if (row is not null)
        {
            // Calling the single-argument overload also opens the record popup.
            SelectPreviewRow(row);
        }

        StatusMessage = $"Opened related {link.SectionName} record.";
    }

    private async Task<WorkspaceSaveResult?> SaveEncryptedWorkspaceAsync(
        ReportData reportData,
        PickedXmlFile pickedFile,
        string sourceXml,
        CancellationToken cancellationToken)
    {
        // The workspace name is the picked file name without its extension, so "backup.xml"
        // becomes "backup". The import is recorded as a single XML import with one snapshot.
        return await SaveEncryptedWorkspaceAsync(
            reportData,
            Path.GetFileNameWithoutExtension(pickedFile.FileName),
            pickedFile.FileName,
            cancellationToken,
            pickedFile.LocalPath,
            sourceXml,
            importKind: "Single XML import",
            snapshotCount: 1,
            latestImportSummary: $"Imported {pickedFile.FileName}").ConfigureAwait(false);
    }

    /// <summary>
    /// The tables link to each other through shared values. The contact id appears in Contacts and
    /// Invoices, and the invoice id in Invoices, Payments, Attachments and HistoryAndNotes. The
    /// account codes used by the line items and journal lines match the Accounts rows, so
    /// related-record navigation has targets.
    /// </summary>
    private static ReportData BuildDemoReportData()
    {
        // Section names are matched with ordinal comparison, so lookups by name are
        // case-sensitive.
        var tables = new Dictionary<string, TableData>(StringComparer.Ordinal)
        {
            ["OrganisationDetails"] = new()
            {
                Headers = ["XeroOrganisationName", "CountryCode", "BaseCurrency"],
                Rows = [new Dictionary<string, string>
                {
                    ["XeroOrganisationName"] = "Demo Company",
                    ["CountryCode"] = "AU",
                    ["BaseCurrency"] = "AUD"
                }],
                PiiColumns = Array.Empty<string>()
            },
            ["Contacts"] = new()
            {
                Headers = ["ContactID", "Name", "EmailAddress"],
                Rows = [new Dictionary<string, string>
                {
                    ["ContactID"] = "contact-demo-1",
                    ["Name"] = "Acme Demo Pty Ltd",
                    ["EmailAddress"] = "accounts@acmedemo.example"
                }],
                PiiColumns = ["Name", "EmailAddress"]
            },
            ["Invoices"] = new()
            {
                Headers = ["InvoiceID", "XeroId", "InvoiceNumber", "Type", "Status", "ContactID", "ContactName", "Date", "DueDate", "Total", "AmountDue", "UpdatedDateUTC", "InvoiceLineItems"],
                Rows = [new Dictionary<string, string>
                {
                    ["InvoiceID"] = "invoice-demo-1",
                    ["XeroId"] = "invoice-demo-1",
                    ["InvoiceNumber"] = "INV-DEMO-001",
                    ["Type"] = "ACCREC",
                    ["Status"] = "AUTHORISED",
                    ["ContactID"] = "contact-demo-1",
                    ["ContactName"] = "Acme Demo Pty Ltd",
                    ["Date"] = "2026-06-01",
                    ["DueDate"] = "2026-06-15",
                    ["Total"] = "1200.00",
                    ["AmountDue"] = "0.00",
                    ["UpdatedDateUTC"] = "2026-06-03T10:00:00Z",
                    ["InvoiceLineItems"] = "[{\"Description\":\"Demo consulting\",\"Quantity\":\"1\",\"UnitAmount\":\"1200.00\",\"LineAmount\":\"1200.00\",\"AccountCode\":\"200\"}]"
                }],
                PiiColumns = ["ContactName"]
            },
            ["Payments"] = new()
            {
                Headers = ["PaymentID", "InvoiceID", "PaymentType", "Status", "Date", "Amount", "Reference"],
                Rows = [new Dictionary<string, string>
                {
                    ["PaymentID"] = "payment-demo-1",
                    ["InvoiceID"] = "invoice-demo-1",
                    ["PaymentType"] = "ACCRECPAYMENT",
                    ["Status"] = "AUTHORISED",
                    ["Date"] = "2026-06-10",
                    ["Amount"] = "1200.00",
                    ["Reference"] = "Demo bank receipt"
                }],
                PiiColumns = Array.Empty<string>()
            },
            ["Accounts"] = new()
            {
                Headers = ["AccountID", "Code", "Name", "Type", "Class"],
                Rows =
                [
                    new Dictionary<string, string>
                    {
                        ["AccountID"] = "account-bank",
                        ["Code"] = "090",
                        ["Name"] = "Business Bank",
                        ["Type"] = "BANK",
                        ["Class"] = "ASSET"
                    },
                    new Dictionary<string, string>
                    {
                        ["AccountID"] = "account-sales",
                        ["Code"] = "200",
                        ["Name"] = "Sales",
                        ["Type"] = "REVENUE",
                        ["Class"] = "REVENUE"
                    }
                ],
                PiiColumns = Array.Empty<string>()
            },
            ["JournalLines"] = new()
            {
                Headers = ["JournalID", "JournalNumber", "JournalDate", "AccountCode", "AccountName", "Description", "NetAmount"],
                Rows =
                [
                    new Dictionary<string, string>
                    {
                        ["JournalID"] = "journal-demo-1",
                        ["JournalNumber"] = "1",
                        ["JournalDate"] = "2026-06-01",
                        ["AccountCode"] = "200",
                        ["AccountName"] = "Sales",
                        ["Description"] = "Demo invoice revenue",
                        ["NetAmount"] = "1200.00"
                    },
                    new Dictionary<string, string>
                    {
                        ["JournalID"] = "journal-demo-2",
                        ["JournalNumber"] = "2",
                        ["JournalDate"] = "2026-06-10",
                        ["AccountCode"] = "090",
                        ["AccountName"] = "Business Bank",
                        ["Description"] = "Demo invoice payment",
                        ["NetAmount"] = "1200.00"
                    }
                ],
                PiiColumns = Array.Empty<string>()
            },
            ["Attachments"] = new()
            {
                Headers = ["AttachmentID", "ParentSection", "ParentId", "FileName", "MimeType", "ContentLength"],
                Rows = [new Dictionary<string, string>
                {
                    ["AttachmentID"] = "attachment-demo-1",
                    ["ParentSection"] = "Invoices",
                    ["ParentId"] = "invoice-demo-1",
                    ["FileName"] = "INV-DEMO-001.pdf",
                    ["MimeType"] = "application/pdf",
                    ["ContentLength"] = "2048"
                }],
                PiiColumns = Array.Empty<string>()
            },
            ["HistoryAndNotes"] = new()
            {
                Headers = ["ParentSection", "ParentId", "DateUTC", "Changes", "Details", "User"],
                Rows = [new Dictionary<string, string>
                {
                    ["ParentSection"] = "Invoices",
                    ["ParentId"] = "invoice-demo-1",
                    ["DateUTC"] = "2026-06-03T10:00:00Z",
                    ["Changes"] = "Updated",
                    ["Details"] = "Demo invoice approved for payment.",
                    ["User"] = "demo.user@example.com"
                }],
                PiiColumns = Array.Empty<string>()
            }
        };

        return new ReportData
        {
            Tables = tables
        };
    }

    /// <summary>
    /// The raw string's closing quotes sit at column zero, so no indentation is stripped. The XML
    /// carries only a subset of the demo tables and fields.
    /// </summary>
    private static string BuildDemoSourceXml() => """
<?xml version="1.0" encoding="utf-8"?>
<Backup>
  <OrganisationDetails><XeroOrganisationName>Demo Company</XeroOrganisationName></OrganisationDetails>
  <Contacts><Contact><ContactID>contact-demo-1</ContactID><Name>Acme Demo Pty Ltd</Name></Contact></Contacts>
  <Invoices><Invoice><InvoiceID>invoice-demo-1</InvoiceID><InvoiceNumber>INV-DEMO-001</InvoiceNumber><Type>ACCREC</Type><Status>AUTHORISED</Status></Invoice></Invoices>
</Backup>
""";

    private void ApplyWorkspacePrivacyPreferences(WorkspaceMetadata? metadata)
    {
        // While the flag is set, the privacy property changes made here do not queue a save, which
        // would otherwise write the loaded values straight back to the store.
        _isApplyingWorkspacePrivacyPreferences = true;
        try
        {
            // Without metadata, PII is hidden and the privacy notice counts as not acknowledged.
            IsPiiVisible = metadata?.IsPiiVisible ?? false;
            IsPrivacyNoticeAcknowledged = metadata?.IsPrivacyNoticeAcknowledged ?? false;
        }
        finally
        {
            // The flag is cleared in finally, so a throwing property setter cannot leave later
            // saves suppressed.
            _isApplyingWorkspacePrivacyPreferences = false;
        }
    }

    private void QueueWorkspacePrivacyPreferencesSave()
    {
        // Saves are skipped while preferences are being applied, or when no workspace path or
        // passphrase is known.
        if (_isApplyingWorkspacePrivacyPreferences ||
            string.IsNullOrWhiteSpace(_currentWorkspaceDatabasePath) ||
            string.IsNullOrWhiteSpace(_currentWorkspacePassphrase))
        {
            return;
        }

        if (!File.Exists(_currentWorkspaceDatabasePath))
        {
            return;
        }

        // The task is discarded, so the caller returns at once and the save's own catch block
        // reports any expected failure.
        _ = SaveWorkspacePrivacyPreferencesAsync();
    }

    private async Task SaveWorkspacePrivacyPreferencesAsync()
    {
        // The path and passphrase are copied into locals and checked again, because the fields may
        // change between queuing and running the save.
        var databasePath = _currentWorkspaceDatabasePath;
        var passphrase = _currentWorkspacePassphrase;
        if (string.IsNullOrWhiteSpace(databasePath) ||
            string.IsNullOrWhiteSpace(passphrase) ||
            !File.Exists(databasePath))
        {
            return;
        }

        try
        {
            await using var store = await EncryptedWorkspaceStore.OpenAsync(databasePath, passphrase).ConfigureAwait(false);
            // If the store has no metadata yet, a new record is created with the current workspace
            // name and empty or zero values.
            var metadata = await store.LoadMetadataAsync().ConfigureAwait(false) ??
                WorkspaceMetadata.Create(WorkspaceName, null, null, 0, null);
            // The record is copied with only the two privacy flags and UpdatedAt replaced; every
            // other metadata value is kept.
            await store.SaveMetadataAsync(metadata with
            {
                IsPiiVisible = IsPiiVisible,
                IsPrivacyNoticeAcknowledged = IsPrivacyNoticeAcknowledged,
                UpdatedAt = DateTimeOffset.UtcNow
            }).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            StatusMessage = $"Could not save workspace privacy settings: {exception.Message}";
        }
    }

    private static async Task ReplaceImportSettingsAsync(
        EncryptedWorkspaceStore store,
        string? sourceLocalPath,
        string? sourceXml,
        CancellationToken cancellationToken)
    {
        // Every import setting key is removed first so that values from an earlier import do not
        // remain when the new import has no source path or XML.
        foreach (var key in ImportWorkspaceSettingKeys)
        {
            await store.RemoveSettingAsync(key, cancellationToken).ConfigureAwait(false);
        }

        // Blank values are not written, so a missing source leaves that key absent rather than
        // empty.
        if (!string.IsNullOrWhiteSpace(sourceLocalPath))
        {
            await store.SetSettingAsync("source.localPath", sourceLocalPath, cancellationToken).ConfigureAwait(false);
        }

        if (!string.IsNullOrWhiteSpace(sourceXml))
        {
            await store.SetSettingAsync("source.xml", sourceXml, cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task PersistBatchSummaryAsync(
        BatchImportResult result,
        CancellationToken cancellationToken)
    {
        // Without an open workspace there is nowhere to store the summary, so the batch result is
        // not persisted.
        if (string.IsNullOrWhiteSpace(_currentWorkspaceDatabasePath) ||
            string.IsNullOrWhiteSpace(_currentWorkspacePassphrase))
        {
            return;
        }

        await using var store = await EncryptedWorkspaceStore.OpenAsync(_currentWorkspaceDatabasePath, _currentWorkspacePassphrase, cancellationToken).ConfigureAwait(false);
        // The snapshot list and timeline are stored as JSON text, while the two counts are stored
        // as plain numbers in string form.
        await store.SetSettingAsync("batch.snapshots", JsonSerializer.Serialize(result.Snapshots), cancellationToken).ConfigureAwait(false);
        await store.SetSettingAsync("batch.timelineSections", result.Timeline.Count.ToString(), cancellationToken).ConfigureAwait(false);
        // The version count adds up the version collections of every record in every section. Two
        // sections, one with records of 3 and 2 versions and one with a single version, store "2"
        // timeline sections and "6" record versions.
        await store.SetSettingAsync(
            "batch.recordVersions",
            result.Timeline.Values.Sum(section => section.Values.Sum(versions => versions.Count)).ToString(),
            cancellationToken).ConfigureAwait(false);
        await store.SetSettingAsync("batch.timeline", JsonSerializer.Serialize(result.Timeline), cancellationToken).ConfigureAwait(false);
    }
}
