/*
 * Runs the export commands for tables, the attachment report and financial reports, and drives the
 * report drill-down popup that lists the records behind an aggregate report row. Each export
 * command first checks the protected-package permission, then checks that a save-picker delegate
 * is attached, and only then prompts for a destination. A null destination stream ends the command
 * with a cancelled message. The drill-down keeps every built row in _allReportDrillDownRows and
 * copies the search-filtered subset into ReportDrillDownRows. OpenReportDrillDown must fill both,
 * along with the column list, before the refresh, record-open or drill-down export commands have
 * anything to work on.
 */
using System.Threading;
using CommunityToolkit.Mvvm.Input;
using GardeVo.QuareVik.App.Services;
using GardeVo.QuareVik.Core;
using GardeVo.QuareVik.Export;
using GardeVo.QuareVik.Import;
using GardeVo.QuareVik.Reports;
using GardeVo.QuareVik.Storage;

namespace GardeVo.QuareVik.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Writes only the rows that GetFilteredRows keeps for the selected section's table, masked
    /// according to IsPiiVisible. The permission check comes first, so a denied package never
    /// reaches the save picker.
    /// </summary>
    [RelayCommand]
    private async Task ExportSelectedTableCsvAsync(CancellationToken cancellationToken)
    {
        if (!EnsureProtectedPermission(_protectedPackagePermissions.AllowCsvExports, "CSV export"))
        {
            return;
        }

        // Needs both a selected section and a table of that exact name in CurrentReportData; if
        // either is missing, the else branch asks the user to select a table.
        if (SelectedSection is not null && CurrentReportData.Tables.TryGetValue(SelectedSection.Name, out var table))
        {
            if (PickCsvDestinationAsync is null)
            {
                StatusMessage = "CSV export is unavailable until the desktop save picker is attached.";
                return;
            }

            // The date part comes from UtcNow, so close to midnight it can differ from the user's
            // local calendar day.
            var defaultFileName = $"{SanitizeFileName(SelectedSection.Name)}_Export_{DateTimeOffset.UtcNow:yyyy-MM-dd}.csv";
            // await using disposes the destination stream once the export finishes, throws or is
            // cancelled.
            await using var destination = await PickCsvDestinationAsync(defaultFileName, cancellationToken);
            if (destination is null)
            {
                StatusMessage = "CSV export cancelled.";
                return;
            }

            // Materialising the rows once makes the count in the status message equal the number
            // of rows handed to the exporter.
            var rows = GetFilteredRows(table).ToList();
            await _csvExportService.ExportAsync(table, rows, destination, IsPiiVisible, cancellationToken);
            StatusMessage = $"Exported {rows.Count:N0} rows from {SelectedSection.Name} to CSV.";
        }
        else
        {
            StatusMessage = "Select a table before exporting CSV.";
        }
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

        // The report is built before the picker opens, so an empty report returns without ever
        // prompting for a file.
        var report = BuildAttachmentComplianceReport();
        if (report.Rows.Count == 0)
        {
            StatusMessage = "There are no attachment report rows to export.";
            return;
        }

        var defaultFileName = $"Attachment_Compliance_Export_{DateTimeOffset.UtcNow:yyyy-MM-dd}.csv";
        await using var destination = await PickCsvDestinationAsync(defaultFileName, cancellationToken);
        if (destination is null)
        {
            StatusMessage = "Attachment report CSV export cancelled.";
            return;
        }

        // The Headers set the CSV column order and name the dictionary keys built below. Rows
        // stays empty because the rows are passed to ExportAsync separately. Declaring Contact in
        // PiiColumns lets the exporter mask it.
        var table = new TableData
        {
            Headers = ["Section", "Record Ref", "Date", "Amount", "Contact", "Status", "Attachment Count", "Linked Attachments", "Attachment Files"],
            Rows = Array.Empty<IReadOnlyDictionary<string, string>>(),
            PiiColumns = new[] { "Contact" }
        };

        // Each report row becomes one dictionary keyed by the header names. For example, three
        // attachments with two linked give "3" and "2", and the file names are joined as "a.pdf;
        // b.png". The counts use the invariant culture so their digits do not change with the
        // user's locale.
        var rows = report.Rows.Select(row => (IReadOnlyDictionary<string, string>)new Dictionary<string, string>
        {
            ["Section"] = row.Section,
            ["Record Ref"] = row.Name,
            ["Date"] = FormatReportDate(row.Date),
            ["Amount"] = row.Total,
            ["Contact"] = row.ContactName,
            ["Status"] = row.Status,
            ["Attachment Count"] = row.Attachments.Count.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["Linked Attachments"] = row.Attachments.Count(attachment => attachment.IsLinked).ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["Attachment Files"] = string.Join("; ", row.Attachments.Select(attachment => attachment.FileName))
        }).ToList();

        // Masking follows the user's PII visibility setting; the Contact column is declared as PII.
        await _csvExportService.ExportAsync(table, rows, destination, IsPiiVisible, cancellationToken);
        StatusMessage = $"Exported {rows.Count:N0} attachment report rows to CSV.";
    }

    [RelayCommand]
    private async Task ExportCurrentReportPdfAsync(CancellationToken cancellationToken)
    {
        if (!EnsureProtectedPermission(_protectedPackagePermissions.AllowDocumentExports, "Report PDF export"))
        {
            return;
        }

        // The property pattern binds document only when the build returns non-null. The export is
        // refused unless CanExportCurrentReportPdf is also true.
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

        var defaultFileName = $"{SanitizeFileName(document.Title)}_{DateTimeOffset.UtcNow:yyyy-MM-dd}.pdf";
        await using var destination = await PickDocumentDestinationAsync(
            defaultFileName,
            "pdf",
            "pdf",
            "application/pdf",
            cancellationToken);
        if (destination is null)
        {
            StatusMessage = "Report PDF export cancelled.";
            return;
        }

        // The picker stream stays open until this export completes; it is disposed at the end of
        // the method scope.
        await _reportPdfExportService.ExportAsync(document, destination, cancellationToken);
        StatusMessage = $"Exported {document.Title} PDF.";
    }

    [RelayCommand]
    private async Task ExportCurrentReportXlsxAsync(CancellationToken cancellationToken)
    {
        // Profit & Loss goes to its own exporter, which carries the comparison period and the
        // monthly breakdown. That method runs its own permission check, so returning before the
        // check below skips nothing.
        if (string.Equals(_selectedNavigationKey, "profit-and-loss", StringComparison.Ordinal))
        {
            await ExportProfitAndLossXlsxAsync(cancellationToken);
            return;
        }

        if (!EnsureProtectedPermission(_protectedPackagePermissions.AllowDocumentExports, "Report XLSX export"))
        {
            return;
        }

        // Reuses the same document model as the PDF export, so the XLSX output has the same title
        // and sections as the PDF.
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

        var defaultFileName = $"{SanitizeFileName(document.Title)}_{DateTimeOffset.UtcNow:yyyy-MM-dd}.xlsx";
        await using var destination = await PickDocumentDestinationAsync(
            defaultFileName,
            "xlsx",
            "xlsx",
            "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
            cancellationToken);
        if (destination is null)
        {
            StatusMessage = "Report XLSX export cancelled.";
            return;
        }

        await _reportXlsxExportService.ExportAsync(document, destination, cancellationToken);
        StatusMessage = $"Exported {document.Title} XLSX.";
    }

    /// <summary>
    /// The type of the aggregate row decides six things: the title, the subtitle, the source table
    /// name, the file-name base, the contributing records and the column set. For example, an
    /// ageing contact with InvoiceType "ACCPAY" becomes "Supplier - name" with the file base
    /// "Payables_name"; any other type reads Customer and Receivables. A null or unrecognised
    /// argument falls to the all-null arm.
    /// </summary>
    [RelayCommand]
    private void OpenReportDrillDown(object? aggregate)
    {
        var (title, subtitle, sourceSection, fileBase, records, columns) = aggregate switch
        {
            SalesReportCustomerViewModel customer => (
                "Customer - " + customer.ContactName,
                customer.InvoiceCountLabel + " invoices - " + customer.TotalSalesLabel + " total sales",
                "Invoices",
                "Sales_" + customer.ContactName,
                customer.ContributingRecords,
                (IReadOnlyList<ReportDrillDownColumnViewModel>?)InvoiceDrillDownColumns()),
            AgeingReportContactViewModel contact => (
                (contact.InvoiceType == "ACCPAY" ? "Supplier" : "Customer") + " - " + contact.ContactName,
                contact.InvoiceCountLabel + " open invoices - " + contact.TotalLabel + " due",
                "Invoices",
                (contact.InvoiceType == "ACCPAY" ? "Payables" : "Receivables") + "_" + contact.ContactName,
                contact.ContributingRecords,
                (IReadOnlyList<ReportDrillDownColumnViewModel>?)InvoiceDrillDownColumns()),
            BankSummaryAccountViewModel account => (
                "Bank account - " + account.AccountName,
                account.TransactionCountLabel + " transactions - " + account.NetLabel + " net movement",
                "BankTransactions",
                "Bank_Summary_" + account.AccountName,
                account.ContributingRecords,
                (IReadOnlyList<ReportDrillDownColumnViewModel>?)BankDrillDownColumns()),
            TrialBalanceAccountViewModel account => (
                "Account " + account.Code + " - " + account.Name,
                account.LineCountLabel + " journal lines - " + account.NetLabel + " net",
                "JournalLines",
                "Trial_Balance_" + account.Code,
                account.ContributingRecords,
                (IReadOnlyList<ReportDrillDownColumnViewModel>?)JournalLineDrillDownColumns()),
            ProfitAndLossAccountViewModel account => (
                "Account " + account.Code + " - " + account.Name,
                account.LineCountLabel + " journal lines - " + account.AmountLabel,
                "JournalLines",
                "Profit_And_Loss_" + account.Code,
                account.ContributingRecords,
                (IReadOnlyList<ReportDrillDownColumnViewModel>?)JournalLineDrillDownColumns()),
            BalanceSheetAccountViewModel account => (
                "Account " + account.Code + " - " + account.Name,
                account.LineCountLabel + " journal lines - " + account.BalanceLabel + " balance",
                "JournalLines",
                "Balance_Sheet_" + account.Code,
                account.ContributingRecords,
                (IReadOnlyList<ReportDrillDownColumnViewModel>?)JournalLineDrillDownColumns()),
            _ => (null, null, null, null, null, null)
        };

        // Rejects the all-null arm, and also any known row whose ContributingRecords is null,
        // before any popup state changes.
        if (records is null || columns is null || string.IsNullOrWhiteSpace(sourceSection))
        {
            StatusMessage = "This report row does not expose contributing records.";
            return;
        }

        // The null-forgiving operators hold because the only arm that yields null strings has
        // already been rejected above.
        ReportDrillDownTitle = title!;
        ReportDrillDownSubtitle = subtitle!;
        ReportDrillDownSourceSection = sourceSection;
        ReportDrillDownFileBase = SanitizeFileName(fileBase!);
        ReportDrillDownColumns.Clear();
        foreach (var column in columns)
        {
            ReportDrillDownColumns.Add(column);
        }

        // The full row set is rebuilt on every open. Each record is resolved once here to a
        // section and an index, so opening a row later needs no further search. Cell values are
        // masked with the PII setting in force at this moment; changing the setting afterwards
        // does not alter the cells until the popup is reopened.
        _allReportDrillDownRows.Clear();
        foreach (var record in records)
        {
            var target = ResolveDrillDownTarget(sourceSection, record);
            _allReportDrillDownRows.Add(new ReportDrillDownRowViewModel(
                target.Section,
                target.SourceIndex,
                record,
                columns.Select(column => new ReportDrillDownCellViewModel(
                    DrillDownCellValue(sourceSection, record, column.Key),
                    column.IsNumeric))));
        }

        // Clearing the search before the refresh makes a newly opened popup show every
        // contributing record rather than a filter left over from the previous open.
        ReportDrillDownSearchText = string.Empty;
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
        // A negative index means ResolveDrillDownTarget found no row in the source table or in its
        // parent journal. Opening a record with that index would have no row to show.
        if (row.SourceIndex < 0)
        {
            StatusMessage = "The contributing journal line is embedded in its parent journal and has no standalone row.";
            return;
        }

        OpenRecord(row.SourceSection, row.SourceIndex, "Report contributing record", null);
    }

    /// <summary>
    /// Exports only the rows visible under the current search, not the full contributing set.
    /// </summary>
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

        // Cells are paired with columns by position. Each cell's order must therefore match
        // ReportDrillDownColumns exactly as OpenReportDrillDown set it. The column labels become
        // the dictionary keys.
        var rows = ReportDrillDownRows
            .Select(row => (IReadOnlyDictionary<string, string>)row.Cells
                .Select((cell, index) => (Label: ReportDrillDownColumns[index].Label, Value: cell.Value))
                .ToDictionary(item => item.Label, item => item.Value, StringComparer.Ordinal))
            .ToList();
        if (rows.Count == 0)
        {
            StatusMessage = "No contributing records match the current search.";
            return;
        }

        // Wraps the rows in a one-section document so the standard report XLSX exporter can write
        // them. The record count becomes a summary line.
        var document = new ReportPdfDocument(
            ReportDrillDownTitle,
            ReportDrillDownSubtitle,
            [$"{rows.Count:N0} contributing records"],
            [new ReportPdfSection("Records", ReportDrillDownColumns.Select(column => column.Label).ToList(), rows)]);
        var defaultFileName = $"{ReportDrillDownFileBase}_{DateTimeOffset.UtcNow:yyyy-MM-dd}.xlsx";
        await using var destination = await PickDocumentDestinationAsync(
            defaultFileName,
            "xlsx",
            "xlsx",
            "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
            cancellationToken);
        if (destination is null)
        {
            StatusMessage = "Report drill-down XLSX export cancelled.";
            return;
        }

        await _reportXlsxExportService.ExportAsync(document, destination, cancellationToken);
        StatusMessage = $"Exported {rows.Count:N0} contributing records to XLSX.";
    }

    private void RefreshReportDrillDownRows()
    {
        // Leading and trailing spaces are ignored. An empty query shows every row; otherwise a
        // case-insensitive substring test runs on each row's SearchText. For example, "  inv-12 "
        // matches "INV-120", and the summary reads "1 of 10 records".
        var query = ReportDrillDownSearchText.Trim();
        var rows = query.Length == 0
            ? _allReportDrillDownRows
            : _allReportDrillDownRows.Where(row => row.SearchText.Contains(query, StringComparison.OrdinalIgnoreCase)).ToList();
        ReportDrillDownRows.Clear();
        foreach (var row in rows)
        {
            ReportDrillDownRows.Add(row);
        }

        ReportDrillDownSummary = $"{ReportDrillDownRows.Count:N0} of {_allReportDrillDownRows.Count:N0} records";
    }

    /// <summary>
    /// A linear scan that returns the first row either identical to the record or matching it by
    /// DrillDownRecordsMatch. It returns -1 when the section has no table or no row matches.
    /// </summary>
    private int FindDrillDownSourceIndex(string sectionName, IReadOnlyDictionary<string, string> record)
    {
        if (!CurrentReportData.Tables.TryGetValue(sectionName, out var table))
        {
            return -1;
        }

        for (var index = 0; index < table.Rows.Count; index++)
        {
            if (ReferenceEquals(table.Rows[index], record) || DrillDownRecordsMatch(table.Rows[index], record))
            {
                return index;
            }
        }

        return -1;
    }

    private (string Section, int SourceIndex) ResolveDrillDownTarget(
        string sectionName,
        IReadOnlyDictionary<string, string> record)
    {
        var sourceIndex = FindDrillDownSourceIndex(sectionName, record);
        // Outside JournalLines, the direct lookup result is returned even when it is -1. Only
        // journal lines go on to look for their parent journal.
        if (sourceIndex >= 0 || !string.Equals(sectionName, "JournalLines", StringComparison.Ordinal))
        {
            return (sectionName, sourceIndex);
        }

        // A journal line with no standalone row falls back to the first Journals row with the same
        // JournalNumber, compared ordinally. A blank number or a missing Journals table leaves the
        // index at -1.
        var journalNumber = Value(record, "JournalNumber");
        if (string.IsNullOrWhiteSpace(journalNumber) ||
            !CurrentReportData.Tables.TryGetValue("Journals", out var journals))
        {
            return (sectionName, -1);
        }

        for (var index = 0; index < journals.Rows.Count; index++)
        {
            if (string.Equals(Value(journals.Rows[index], "JournalNumber"), journalNumber, StringComparison.Ordinal))
            {
                return ("Journals", index);
            }
        }

        return (sectionName, -1);
    }

    private static bool DrillDownRecordsMatch(
        IReadOnlyDictionary<string, string> candidate,
        IReadOnlyDictionary<string, string> record)
    {
        // Identifier keys are tried in this order. The first key that is non-blank on the record
        // and equal on the candidate gives a match. A mismatch on one key does not rule out a
        // match on a later key.
        foreach (var key in new[] { "XeroId", "Id", "InvoiceNumber", "BankTransactionID", "JournalLineID" })
        {
            var expected = Value(record, key);
            if (!string.IsNullOrWhiteSpace(expected) && string.Equals(Value(candidate, key), expected, StringComparison.Ordinal))
            {
                return true;
            }
        }

        // The fallback needs at least one of the four fields to be non-blank on the record. All
        // four must then compare equal, ordinally, to the candidate's values as returned by Value.
        string[] fallbackFields = ["JournalNumber", "AccountCode", "NetAmount", "Description"];
        return fallbackFields.Any(field => !string.IsNullOrWhiteSpace(Value(record, field))) &&
               fallbackFields.All(field => string.Equals(Value(candidate, field), Value(record, field), StringComparison.Ordinal));
    }

    private string DrillDownCellValue(
        string sectionName,
        IReadOnlyDictionary<string, string> record,
        string key)
    {
        // Masks a cell only when PII is hidden and the section's table lists this key among its
        // PII columns. A section that has no table in CurrentReportData is never masked.
        if (!IsPiiVisible &&
            CurrentReportData.Tables.TryGetValue(sectionName, out var table) &&
            table.PiiColumns.Contains(key, StringComparer.Ordinal))
        {
            return MaskedValue;
        }

        return Value(record, key);
    }

    /// <summary>
    /// Each column is given as key, label and numeric flag. The flag is copied into every cell
    /// built for that column in OpenReportDrillDown.
    /// </summary>
    private static IReadOnlyList<ReportDrillDownColumnViewModel> InvoiceDrillDownColumns()
    {
        return
        [
            new ReportDrillDownColumnViewModel("InvoiceNumber", "Invoice #", false),
            new ReportDrillDownColumnViewModel("Date", "Date", false),
            new ReportDrillDownColumnViewModel("DueDate", "Due Date", false),
            new ReportDrillDownColumnViewModel("ContactName", "Contact", false),
            new ReportDrillDownColumnViewModel("Status", "Status", false),
            new ReportDrillDownColumnViewModel("Total", "Total", true),
            new ReportDrillDownColumnViewModel("AmountDue", "Amount Due", true)
        ];
    }

    private static IReadOnlyList<ReportDrillDownColumnViewModel> BankDrillDownColumns()
    {
        return
        [
            new ReportDrillDownColumnViewModel("Date", "Date", false),
            new ReportDrillDownColumnViewModel("Reference", "Reference", false),
            new ReportDrillDownColumnViewModel("Type", "Type", false),
            new ReportDrillDownColumnViewModel("Status", "Status", false),
            new ReportDrillDownColumnViewModel("Total", "Total", true)
        ];
    }

    private static IReadOnlyList<ReportDrillDownColumnViewModel> JournalLineDrillDownColumns()
    {
        return
        [
            new ReportDrillDownColumnViewModel("JournalDate", "Date", false),
            new ReportDrillDownColumnViewModel("JournalNumber", "Journal #", false),
            new ReportDrillDownColumnViewModel("AccountCode", "Account", false),
            new ReportDrillDownColumnViewModel("Description", "Description", false),
            new ReportDrillDownColumnViewModel("SourceType", "Source", false),
            new ReportDrillDownColumnViewModel("NetAmount", "Net Amount", true)
        ];
    }

    [RelayCommand]
    private async Task ExportProfitAndLossXlsxAsync(CancellationToken cancellationToken)
    {
        if (!EnsureProtectedPermission(_protectedPackagePermissions.AllowDocumentExports, "Profit & Loss XLSX export"))
        {
            return;
        }

        if (PickDocumentDestinationAsync is null)
        {
            StatusMessage = "Profit & Loss XLSX export is unavailable until the desktop save picker is attached.";
            return;
        }

        // The same source-type filter feeds period A, the comparison period and the monthly
        // breakdown, so all three are built from the same journal sources.
        var sourceTypeFilter = ProfitAndLossSourceTypeFilter();
        var periodA = _profitAndLossService.Build(
            CurrentReportData,
            ProfitAndLossDateFrom,
            ProfitAndLossDateTo,
            sourceTypeFilter);
        // Only period A decides whether there is anything to export. A comparison period with no
        // accounts is still exported alongside it.
        if (periodA.Totals.RevenueAccounts == 0 && periodA.Totals.ExpenseAccounts == 0)
        {
            StatusMessage = "There are no Profit & Loss rows to export.";
            return;
        }

        // periodB is null when comparison is off, and monthlyRows is an empty array when the
        // breakdown is hidden. The exporter receives both either way.
        var periodB = CompareProfitAndLossPeriods
            ? _profitAndLossService.Build(
                CurrentReportData,
                ProfitAndLossCompareDateFrom,
                ProfitAndLossCompareDateTo,
                sourceTypeFilter)
            : null;
        IReadOnlyList<ProfitAndLossMonthlyResult> monthlyRows = ShowProfitAndLossMonthlyBreakdown
            ? _profitAndLossService.BuildMonthly(
                CurrentReportData,
                ProfitAndLossDateFrom,
                ProfitAndLossDateTo,
                sourceTypeFilter)
            : Array.Empty<ProfitAndLossMonthlyResult>();
        var defaultFileName = $"Profit_And_Loss_{DateTimeOffset.UtcNow:yyyy-MM-dd}.xlsx";
        await using var destination = await PickDocumentDestinationAsync(
            defaultFileName,
            "Export Profit & Loss XLSX",
            "xlsx",
            "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
            cancellationToken);
        if (destination is null)
        {
            StatusMessage = "Profit & Loss XLSX export cancelled.";
            return;
        }

        // The options repeat the dates and toggles that produced the results above, so the
        // workbook describes the same settings it was built from.
        await _profitAndLossXlsxExportService.ExportAsync(
            periodA,
            monthlyRows,
            periodB,
            new ProfitAndLossXlsxExportOptions(
                ProfitAndLossDateFrom,
                ProfitAndLossDateTo,
                SelectedProfitAndLossSourceType,
                ShowProfitAndLossMonthlyBreakdown,
                CompareProfitAndLossPeriods,
                ProfitAndLossCompareDateFrom,
                ProfitAndLossCompareDateTo),
            destination,
            cancellationToken);
        StatusMessage = "Exported Profit & Loss XLSX.";
    }
}
