/*
 * Adds the export, protected-package and report drill-down commands to the main window view model.
 * Each export command follows the same sequence. It checks the protected-package permission and
 * then the data. It confirms the desktop picker and prompt delegates are attached, asks the user
 * for a destination and writes to it, setting StatusMessage at every exit. Opening a protected
 * package replaces the current report with the decrypted payload and applies the package's
 * permissions. The drill-down commands keep the full set of contributing rows in
 * _allReportDrillDownRows. They copy the search-filtered subset into ReportDrillDownRows for
 * display, for record navigation and for the drill-down XLSX export.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using GardeVo.QuareVik.App.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GardeVo.QuareVik.Core;
using GardeVo.QuareVik.Export;
using GardeVo.QuareVik.Import;
using GardeVo.QuareVik.Reports;
using GardeVo.QuareVik.Storage;

namespace GardeVo.QuareVik.App.ViewModels;

public partial class MainWindowViewModel
{
    /// <summary>
    /// A mode of "audit" produces an audit workspace package, and any other value, including null,
    /// produces the standalone viewer. The expiry date is validated before any prompt appears, so a
    /// bad date never asks for a passphrase.
    /// </summary>
    [RelayCommand]
    private async Task ExportProtectedStandaloneHtmlAsync(string? mode, CancellationToken cancellationToken)
    {
        if (!EnsureProtectedPermission(_protectedPackagePermissions.AllowProtectedReExport, "Protected standalone HTML export"))
        {
            return;
        }

        // HasReportData alone is not enough, because at least one table is needed to export
        // anything.
        if (!HasReportData || CurrentReportData.Tables.Count == 0)
        {
            StatusMessage = "Import or open a workspace before exporting protected standalone HTML.";
            return;
        }

        // Both delegates are checked up front so the user is never asked for a passphrase and then
        // denied a save dialog.
        if (PickDocumentDestinationAsync is null || RequestProtectedExportPassphraseAsync is null)
        {
            StatusMessage = "Protected standalone HTML export is unavailable until the desktop save picker and passphrase prompt are attached.";
            return;
        }

        // The normalized value is compared to the InvalidProtectedStandaloneExpiryDate sentinel,
        // and any other value is passed on unchanged to ProtectStandaloneReportJson.
        var expiryDate = NormalizeProtectedStandaloneExpiryDate(ProtectedStandaloneExpiryDate);
        if (expiryDate == InvalidProtectedStandaloneExpiryDate)
        {
            StatusMessage = "Use yyyy-MM-dd for protected standalone expiry.";
            return;
        }

        // ConfigureAwait(true) resumes on the captured context, which the rest of the method needs
        // because it keeps setting view-model properties after each await.
        var passphrase = await RequestProtectedExportPassphraseAsync(cancellationToken).ConfigureAwait(true);
        // A null or whitespace-only passphrase counts as a cancellation, and nothing is written.
        if (string.IsNullOrWhiteSpace(passphrase))
        {
            StatusMessage = "Protected standalone HTML export cancelled.";
            return;
        }

        // If JsonExportFileName returns "Report", the suggestion is
        // "Report-protected-audit-workspace.html" in audit mode or
        // "Report-protected-standalone.html" otherwise.
        var suggestedFileName = JsonExportFileName(CurrentReportData) + "-protected-" + (mode == "audit" ? "audit-workspace" : "standalone") + ".html";
        // await using disposes the destination stream on every exit after this point, including
        // the early return just below.
        await using var destination = await PickDocumentDestinationAsync(suggestedFileName, "Export Protected Standalone HTML", "html", "text/html", cancellationToken).ConfigureAwait(true);
        if (destination is null)
        {
            StatusMessage = "Protected standalone HTML export cancelled.";
            return;
        }

        // Audit mode serializes the package from BuildAuditPackageJson. Otherwise the report JSON,
        // the help articles and an AI narrative are wrapped in a StandaloneViewerPayload. The
        // narrative is built only when ProtectedStandaloneIncludeAiStory is set and is null
        // otherwise.
        var payloadJson = mode == "audit"
            ? BuildAuditPackageJson()
            : JsonSerializer.Serialize(new StandaloneViewerPayload(
                BuildReportJsonPayload(CurrentReportData),
                ProtectedStandaloneIncludeAiStory ? BuildStandaloneNarrativeAiPayload() : null,
                ExportHelpArticles()),
                SavedSearchJsonOptions);
        // The export permissions and the normalized expiry go into ProtectStandaloneReportJson
        // together with the passphrase.
        var permissions = BuildProtectedExportPermissions();
        var payload = ProtectStandaloneReportJson(payloadJson, passphrase, permissions, expiryDate);
        // The audit HTML receives the protected payload already serialized with
        // ProtectedStandaloneJsonOptions and flagged as encrypted, while the standalone builder
        // takes the payload object itself.
        var html = mode == "audit"
            ? BuildAuditHtml(JsonSerializer.Serialize(payload, ProtectedStandaloneJsonOptions), encrypted: true)
            : BuildProtectedStandaloneHtml(payload);
        // The whole HTML document is encoded as UTF-8 in memory and written in a single call.
        var bytes = Encoding.UTF8.GetBytes(html);
        await destination.WriteAsync(bytes, cancellationToken).ConfigureAwait(true);
        // The export state is saved only after the write returns, so a failed or cancelled write
        // leaves it untouched.
        SaveStandaloneExportState(true);
        StatusMessage = $"Exported protected standalone HTML with {CurrentReportData.TotalRows:N0} encrypted rows.";
    }

    /// <summary>
    /// The file is picked before the passphrase is requested, the reverse of the export order. The
    /// envelope is then deserialized, unprotected, and loaded in place of the current report.
    /// </summary>
    [RelayCommand]
    private async Task OpenProtectedPackageAsync(CancellationToken cancellationToken)
    {
        if (PickProtectedPackageFileAsync is null || RequestProtectedExportPassphraseAsync is null)
        {
            StatusMessage = "Open Protected Package is unavailable until the desktop file picker and passphrase prompt are attached.";
            return;
        }

        await using var pickedFile = await PickProtectedPackageFileAsync(cancellationToken).ConfigureAwait(true);
        if (pickedFile is null)
        {
            StatusMessage = "Open Protected Package cancelled.";
            return;
        }

        var passphrase = await RequestProtectedExportPassphraseAsync(cancellationToken).ConfigureAwait(true);
        if (string.IsNullOrWhiteSpace(passphrase))
        {
            StatusMessage = "Open Protected Package cancelled.";
            return;
        }

        try
        {
            // The envelope is read straight from the picked file's content stream, and a null
            // result means the JSON held no envelope.
            var envelope = await JsonSerializer.DeserializeAsync<ProtectedPackageEnvelope>(pickedFile.Content, SavedSearchJsonOptions, cancellationToken).ConfigureAwait(true);
            if (envelope is null)
            {
                StatusMessage = "Protected package is empty or invalid.";
                return;
            }

            // The database path and passphrase are cleared after a successful unprotect, so no
            // earlier workspace stays associated with the package data loaded next.
            var payload = _protectedPackageService.Unprotect(envelope, passphrase);
            _currentWorkspaceDatabasePath = null;
            _currentWorkspacePassphrase = null;
            LoadReportData(
                payload.ReportData,
                payload.WorkspaceName,
                $"Protected package opened from {pickedFile.FileName}",
                payload.Timeline,
                null,
                payload.Observations);
            // Assigning the field raises no change notification, so PublishedArticles is notified
            // by hand.
            _packageArticles = payload.HelpArticles;
            OnPropertyChanged(nameof(PublishedArticles));
            // The package's permissions are applied last, after the data and articles have been
            // loaded.
            ApplyProtectedPackageMode(payload.Permissions);
            StatusMessage = $"Opened protected package with {payload.ReportData.TableCount:N0} tables and {payload.ReportData.TotalRows:N0} rows.";
        }
        catch (Exception ex) when (ex is JsonException or FormatException or CryptographicException or InvalidOperationException)
        {
            StatusMessage = $"Protected package could not be opened: {ex.Message}";
        }
    }

    [RelayCommand]
    private async Task ExportSelectedTableCsvAsync(CancellationToken cancellationToken)
    {
        if (!EnsureProtectedPermission(_protectedPackagePermissions.AllowCsvExports, "CSV export"))
        {
            return;
        }

        // The selected section must also exist as a key in CurrentReportData.Tables, so a stale
        // selection is rejected here.
        if (_selectedSection is null || !CurrentReportData.Tables.TryGetValue(_selectedSection.Name, out var table))
        {
            StatusMessage = "Select a table before exporting CSV.";
            return;
        }

        if (PickCsvDestinationAsync is null)
        {
            StatusMessage = "CSV export is unavailable until the desktop save picker is attached.";
            return;
        }

        // The date part is the UTC date in yyyy-MM-dd format, so near midnight it can differ from
        // the local date.
        var suggestedFileName = $"{SanitizeFileName(_selectedSection.Name)}_Export_{DateTimeOffset.UtcNow:yyyy-MM-dd}.csv";
        await using var destination = await PickCsvDestinationAsync(suggestedFileName, cancellationToken).ConfigureAwait(true);
        if (destination is null)
        {
            StatusMessage = "CSV export cancelled.";
            return;
        }

        // Materializing the rows once means the count in the status message is exactly the number
        // handed to the export service.
        var rows = GetFilteredRows(table).ToList();
        await _csvExportService.ExportAsync(table, rows, destination, IsPiiVisible, cancellationToken).ConfigureAwait(true);
        StatusMessage = $"Exported {rows.Count:N0} rows from {_selectedSection.Name} to CSV.";
    }

    [RelayCommand]
    private async Task ExportAttachmentReportCsvAsync(CancellationToken cancellationToken)
    {
        if (!EnsureProtectedPermission(_protectedPackagePermissions.AllowCsvExports, "Attachment report CSV export"))
        {
            return;
        }

        if (PickCsvDestinationAsync is null)
        {
            StatusMessage = "Attachment report CSV export is unavailable until the desktop save picker is attached.";
            return;
        }

        // The report is built before the picker opens, so an empty report ends with a message and
        // no dialog.
        var report = BuildAttachmentComplianceReport();
        if (report.Rows.Count == 0)
        {
            StatusMessage = "There are no attachment report rows to export.";
            return;
        }

        var suggestedFileName = $"Attachment_Compliance_Export_{DateTimeOffset.UtcNow:yyyy-MM-dd}.csv";
        await using var destination = await PickCsvDestinationAsync(suggestedFileName, cancellationToken).ConfigureAwait(true);
        if (destination is null)
        {
            StatusMessage = "Attachment report CSV export cancelled.";
            return;
        }

        // This table only carries the headers and the PII column list, with no rows of its own;
        // the rows are passed to the export service separately.
        var table = new TableData
        {
            Headers = ["Section", "Record Ref", "Date", "Amount", "Contact", "Status", "Attachment Count", "Linked Attachments", "Attachment Files"],
            Rows = Array.Empty<IReadOnlyDictionary<string, string>>(),
            PiiColumns = ["Contact"]
        };

        // Each report row is flattened into a dictionary keyed by the header names. Counts use the
        // invariant culture. Files are joined with "; ", so two attachments a.pdf and b.png become
        // "a.pdf; b.png", with 1 of them counted as linked if only one has IsLinked set.
        var rows = report.Rows.Select(row => (IReadOnlyDictionary<string, string>)new Dictionary<string, string>
        {
            ["Section"] = row.Section,
            ["Record Ref"] = row.Name,
            ["Date"] = FormatReportDate(row.Date),
            ["Amount"] = row.Total,
            ["Contact"] = row.ContactName,
            ["Status"] = row.Status,
            ["Attachment Count"] = row.Attachments.Count.ToString(CultureInfo.InvariantCulture),
            ["Linked Attachments"] = row.Attachments.Count(attachment => attachment.IsLinked).ToString(CultureInfo.InvariantCulture),
            ["Attachment Files"] = string.Join("; ", row.Attachments.Select(attachment => attachment.FileName))
        }).ToList();

        // The Contact column is declared as PII, so it is masked unless PII is visible.
        await _csvExportService.ExportAsync(table, rows, destination, IsPiiVisible, cancellationToken).ConfigureAwait(true);
        StatusMessage = $"Exported {rows.Count:N0} attachment report rows to CSV.";
    }

    [RelayCommand]
    private async Task ExportCurrentReportPdfAsync(CancellationToken cancellationToken)
    {
        if (!EnsureProtectedPermission(_protectedPackagePermissions.AllowDocumentExports, "Report PDF export"))
        {
            return;
        }

        // The command is rejected when the flag is off or when BuildCurrentReportPdfDocument
        // returns null. The same document model is reused by the XLSX export.
        if (!CanExportCurrentReportPdf || BuildCurrentReportPdfDocument() is not { } document)
        {
            StatusMessage = "Select a financial report before exporting PDF.";
            return;
        }

        if (PickDocumentDestinationAsync is null)
        {
            StatusMessage = "Report PDF export is unavailable until the desktop save picker is attached.";
            return;
        }

        var suggestedFileName = $"{SanitizeFileName(document.Title)}_{DateTimeOffset.UtcNow:yyyy-MM-dd}.pdf";
        await using var destination = await PickDocumentDestinationAsync(suggestedFileName, "pdf", "pdf", "application/pdf", cancellationToken).ConfigureAwait(true);
        if (destination is null)
        {
            StatusMessage = "Report PDF export cancelled.";
            return;
        }

        await _reportPdfExportService.ExportAsync(document, destination, cancellationToken).ConfigureAwait(true);
        StatusMessage = $"Exported {document.Title} PDF.";
    }

    [RelayCommand]
    private async Task ExportCurrentReportXlsxAsync(CancellationToken cancellationToken)
    {
        // The profit-and-loss view hands off to its own exporter, and the branch returns before
        // any check below runs.
        if (string.Equals(_selectedNavigationKey, "profit-and-loss", StringComparison.Ordinal))
        {
            await ExportProfitAndLossXlsxAsync(cancellationToken).ConfigureAwait(true);
            return;
        }

        if (!EnsureProtectedPermission(_protectedPackagePermissions.AllowDocumentExports, "Report XLSX export"))
        {
            return;
        }

        // XLSX export reuses the PDF document model, so both formats carry the same title,
        // sections and rows.
        if (!CanExportCurrentReportXlsx || BuildCurrentReportPdfDocument() is not { } document)
        {
            StatusMessage = "Select a financial report before exporting XLSX.";
            return;
        }

        if (PickDocumentDestinationAsync is null)
        {
            StatusMessage = "Report XLSX export is unavailable until the desktop save picker is attached.";
            return;
        }

        var suggestedFileName = $"{SanitizeFileName(document.Title)}_{DateTimeOffset.UtcNow:yyyy-MM-dd}.xlsx";
        await using var destination = await PickDocumentDestinationAsync(suggestedFileName, "xlsx", "xlsx", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", cancellationToken).ConfigureAwait(true);
        if (destination is null)
        {
            StatusMessage = "Report XLSX export cancelled.";
            return;
        }

        await _reportXlsxExportService.ExportAsync(document, destination, cancellationToken).ConfigureAwait(true);
        StatusMessage = $"Exported {document.Title} XLSX.";
    }

    /// <summary>
    /// The aggregate's type selects the title, the source table, the file name base, the records
    /// and the column set. An InvoiceType of "ACCPAY" is labelled Supplier or Payables, and every
    /// other value is labelled Customer or Receivables. An unmatched type yields the default tuple,
    /// with every element null.
    /// </summary>
    [RelayCommand]
    private void OpenReportDrillDown(object? aggregate)
    {
        var (title, subtitle, sourceSection, fileBase, records, columns) = aggregate switch
        {
            SalesReportCustomerViewModel customer => (
                "Customer - " + customer.ContactName,
                $"{customer.InvoiceCountLabel} invoices - {customer.TotalSalesLabel} total sales",
                "Invoices",
                "Sales_" + customer.ContactName,
                customer.ContributingRecords,
                InvoiceDrillDownColumns()),
            AgeingReportContactViewModel contact => (
                (contact.InvoiceType == "ACCPAY" ? "Supplier" : "Customer") + " - " + contact.ContactName,
                $"{contact.InvoiceCountLabel} open invoices - {contact.TotalLabel} due",
                "Invoices",
                (contact.InvoiceType == "ACCPAY" ? "Payables" : "Receivables") + "_" + contact.ContactName,
                contact.ContributingRecords,
                InvoiceDrillDownColumns()),
            BankSummaryAccountViewModel account => (
                "Bank account - " + account.AccountName,
                $"{account.TransactionCountLabel} transactions - {account.NetLabel} net movement",
                "BankTransactions",
                "Bank_Summary_" + account.AccountName,
                account.ContributingRecords,
                BankDrillDownColumns()),
            TrialBalanceAccountViewModel account => (
                "Account " + account.Code + " - " + account.Name,
                $"{account.LineCountLabel} journal lines - {account.NetLabel} net",
                "JournalLines",
                "Trial_Balance_" + account.Code,
                account.ContributingRecords,
                JournalLineDrillDownColumns()),
            ProfitAndLossAccountViewModel account => (
                "Account " + account.Code + " - " + account.Name,
                $"{account.LineCountLabel} journal lines - {account.AmountLabel}",
                "JournalLines",
                "Profit_And_Loss_" + account.Code,
                account.ContributingRecords,
                JournalLineDrillDownColumns()),
            BalanceSheetAccountViewModel account => (
                "Account " + account.Code + " - " + account.Name,
                $"{account.LineCountLabel} journal lines - {account.BalanceLabel} balance",
                "JournalLines",
                "Balance_Sheet_" + account.Code,
                account.ContributingRecords,
                JournalLineDrillDownColumns()),
            _ => default
        };

        // This catches unmatched aggregates as well as recognised ones whose ContributingRecords
        // is null.
        if (records is null || columns is null || string.IsNullOrWhiteSpace(sourceSection))
        {
            StatusMessage = "This report row does not expose contributing records.";
            return;
        }

        ReportDrillDownTitle = title;
        ReportDrillDownSubtitle = subtitle;
        // The null-forgiving operators are justified by the guard above.
        ReportDrillDownSourceSection = sourceSection!;
        ReportDrillDownFileBase = SanitizeFileName(fileBase!);
        ReportDrillDownColumns.Clear();
        foreach (var column in columns)
        {
            ReportDrillDownColumns.Add(column);
        }

        // The full unfiltered set is rebuilt on each open, and RefreshReportDrillDownRows derives
        // the visible rows from it.
        _allReportDrillDownRows.Clear();
        foreach (var record in records)
        {
            // Each record is resolved to a table row once, up front, so opening a record later
            // needs no further search.
            var (targetSection, sourceIndex) = ResolveDrillDownTarget(sourceSection!, record);

            _allReportDrillDownRows.Add(new ReportDrillDownRowViewModel(
                targetSection,
                sourceIndex,
                record,
                columns.Select(column => new ReportDrillDownCellViewModel(
                    DrillDownCellValue(sourceSection!, record, column.Key),
                    column.IsNumeric))));
        }

        // The search is cleared before refreshing so the popup always opens showing every record.
        ReportDrillDownSearchText = "";
        RefreshReportDrillDownRows();
        IsReportDrillDownPopupVisible = true;
        StatusMessage = $"Opened {records.Count:N0} contributing records.";
    }

    [RelayCommand]
    private void CloseReportDrillDownPopup()
    {
        IsReportDrillDownPopupVisible = false;
        StatusMessage = "Closed contributing records.";
    }

    [RelayCommand]
    private void OpenReportDrillDownRecord(ReportDrillDownRowViewModel row)
    {
        // A negative SourceIndex means ResolveDrillDownTarget found no row to open.
        if (row.SourceIndex < 0)
        {
            StatusMessage = "The contributing journal line is embedded in its parent journal and has no standalone row.";
            return;
        }

        OpenRecord(row.SourceSection, row.SourceIndex, "Report contributing record", null);
    }

    [RelayCommand]
    private async Task ExportReportDrillDownXlsxAsync(CancellationToken cancellationToken)
    {
        if (!EnsureProtectedPermission(_protectedPackagePermissions.AllowDocumentExports, "Report drill-down XLSX export"))
        {
            return;
        }

        if (PickDocumentDestinationAsync is null)
        {
            StatusMessage = "Report drill-down XLSX export is unavailable until the desktop save picker is attached.";
            return;
        }

        // The export uses ReportDrillDownRows, the currently filtered rows, and keys each cell by
        // its column label at the same index. ToDictionary throws on duplicate keys, so column
        // labels must be distinct.
        var rows = ReportDrillDownRows
            .Select(row => row.Cells
                .Select((cell, index) => new { Header = ReportDrillDownColumns[index].Label, cell.Value })
                .ToDictionary(item => item.Header, item => item.Value, StringComparer.Ordinal))
            .ToList<IReadOnlyDictionary<string, string>>();
        // The check comes after the search filter has been applied, so a search that matches
        // nothing blocks the export even when records exist.
        if (rows.Count == 0)
        {
            StatusMessage = "No contributing records match the current search.";
            return;
        }

        var document = new ReportPdfDocument(
            ReportDrillDownTitle,
            ReportDrillDownSubtitle,
            [$"{rows.Count:N0} contributing records"],
            [
                new ReportPdfSection(
                    "Records",
                    ReportDrillDownColumns.Select(column => column.Label).ToList(),
                    rows)
                {
                    // Numeric columns are identified by label, matching the keys used in the row
                    // dictionaries.
                    NumericColumns = ReportDrillDownColumns
                        .Where(column => column.IsNumeric)
                        .Select(column => column.Label)
                        .ToHashSet(StringComparer.Ordinal)
                }
            ]);

        var suggestedFileName = $"{ReportDrillDownFileBase}_{DateTimeOffset.UtcNow:yyyy-MM-dd}.xlsx";
        await using var destination = await PickDocumentDestinationAsync(suggestedFileName, "xlsx", "xlsx", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", cancellationToken).ConfigureAwait(true);
        if (destination is null)
        {
            StatusMessage = "Report drill-down XLSX export cancelled.";
            return;
        }

        await _reportXlsxExportService.ExportAsync(document, destination, cancellationToken).ConfigureAwait(true);
        StatusMessage = $"Exported {rows.Count:N0} contributing records to XLSX.";
    }

    private void RefreshReportDrillDownRows()
    {
        // An empty or whitespace-only query shows every row. Otherwise a row is kept when its
        // SearchText contains the trimmed query, ignoring case.
        var query = ReportDrillDownSearchText.Trim();
        var filteredRows = query.Length == 0
            ? _allReportDrillDownRows
            : _allReportDrillDownRows.Where(row => row.SearchText.Contains(query, StringComparison.OrdinalIgnoreCase)).ToList();
        ReportDrillDownRows.Clear();
        foreach (var row in filteredRows)
        {
            ReportDrillDownRows.Add(row);
        }

        // With 3 of 12 rows matching, the summary reads "3 of 12 records".
        ReportDrillDownSummary = $"{ReportDrillDownRows.Count:N0} of {_allReportDrillDownRows.Count:N0} records";
    }

    /// <summary>
    /// Returns the first row that is the same instance or that DrillDownRecordsMatch accepts, and
    /// -1 when the table is absent or no row matches. The scan is linear, so opening a drill-down
    /// costs about records × rows comparisons.
    /// </summary>
    private int FindDrillDownSourceIndex(string sectionName, IReadOnlyDictionary<string, string> record)
    {
        if (!CurrentReportData.Tables.TryGetValue(sectionName, out var table))
        {
            return -1;
        }

        for (var i = 0; i < table.Rows.Count; i++)
        {
            if (ReferenceEquals(table.Rows[i], record) || DrillDownRecordsMatch(table.Rows[i], record))
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// The fallback applies only to unmatched JournalLines records. It looks up the parent journal
    /// by JournalNumber, comparing ordinally, and returns the first matching row of the Journals
    /// table. For example, a line with JournalNumber "42" opens the Journals row whose
    /// JournalNumber is "42".
    /// </summary>
    private (string SectionName, int SourceIndex) ResolveDrillDownTarget(string sectionName, IReadOnlyDictionary<string, string> record)
    {
        var sourceIndex = FindDrillDownSourceIndex(sectionName, record);
        if (sourceIndex >= 0 || !string.Equals(sectionName, "JournalLines", StringComparison.Ordinal))
        {
            return (sectionName, sourceIndex);
        }

        var journalNumber = Value(record, "JournalNumber");
        // A blank journal number or a missing Journals table leaves the original section with -1,
        // which OpenReportDrillDownRecord reports instead of navigating.
        if (string.IsNullOrWhiteSpace(journalNumber) || !CurrentReportData.Tables.TryGetValue("Journals", out var journals))
        {
            return (sectionName, -1);
        }

        for (var i = 0; i < journals.Rows.Count; i++)
        {
            if (string.Equals(Value(journals.Rows[i], "JournalNumber"), journalNumber, StringComparison.Ordinal))
            {
                return ("Journals", i);
            }
        }

        return (sectionName, -1);
    }
}
