/*
 * Supports drill-down record matching and cell display, and runs the commands that export Profit &
 * Loss workbooks and attachment ZIP packs, copy attachment evidence to the clipboard and export
 * narrative timelines. The export and copy commands mostly follow the same order: check a
 * protected-package permission, confirm the host has attached its save-picker or clipboard
 * delegate, build the data and stop early if it is empty, and only then ask for a destination and
 * write to it. Outcomes are reported through StatusMessage. Attachment exports resolve local files
 * through the shared _attachmentMatches lookup. The two ZIP writers give entry names to
 * UniqueZipEntry with one case-insensitive set per archive and write the manifest only after every
 * file entry.
 */
using GardeVo.QuareVik.App.Services;
using GardeVo.QuareVik.Core;
using GardeVo.QuareVik.Export;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace GardeVo.QuareVik.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Decides whether a candidate record is the same as a drill-down record. Identifier fields are
    /// tried in the listed order, and the first one that is non-blank on the record and equal
    /// ordinally on the candidate gives a match. A blank identifier is skipped, so two records that
    /// both lack an Id never match through it.
    /// </summary>
    private static bool DrillDownRecordsMatch(
        IReadOnlyDictionary<string, string> candidate,
        IReadOnlyDictionary<string, string> record)
    {
        foreach (var field in new[] { "XeroId", "Id", "InvoiceNumber", "BankTransactionID", "JournalLineID" })
        {
            var value = Value(record, field);
            if (!string.IsNullOrWhiteSpace(value) &&
                string.Equals(Value(candidate, field), value, StringComparison.Ordinal))
            {
                return true;
            }
        }

        // Fallback for rows with no usable identifier, such as journal lines. At least one of the
        // four fields must be non-blank on the record, and all four must be equal, with blank
        // matching blank. Example: JournalNumber "12" and AccountCode "200" on both, with
        // NetAmount and Description blank on both, is a match.
        var fields = new[] { "JournalNumber", "AccountCode", "NetAmount", "Description" };
        return fields.Any(field => !string.IsNullOrWhiteSpace(Value(record, field)))
               && fields.All(field => string.Equals(Value(candidate, field), Value(record, field), StringComparison.Ordinal));
    }

    /// <summary>
    /// Works out the text shown in one drill-down cell.
    /// </summary>
    private string DrillDownCellValue(string sectionName, IReadOnlyDictionary<string, string> record, string key)
    {
        // Masking comes first, so PII columns are hidden before any formatting. It applies only
        // when the section's table is loaded and lists the key among its PII columns.
        if (!IsPiiVisible
            && CurrentReportData.Tables.TryGetValue(sectionName, out var tableData)
            && tableData.PiiColumns.Contains(key, StringComparer.Ordinal))
        {
            return MaskedValue;
        }

        if (sectionName == "JournalLines")
        {
            if (key == "JournalDate")
            {
                return JournalCalendarDate.Display(Value(record, key));
            }

            // Debit and Credit are not stored columns; they are derived from the sign of
            // NetAmount. Example: NetAmount "-125.5" gives Debit "" and Credit "125.50". A zero or
            // unparsable amount leaves both blank, because comparisons with a null number are
            // false.
            if (key is "Debit" or "Credit")
            {
                var net = ExploreSectionFilters.Number(Value(record, "NetAmount"));
                if ((key == "Debit" && net > 0) || (key == "Credit" && net < 0))
                {
                    // The format keeps at least two decimals and any further significant digits,
                    // so an amount is never rounded away.
                    return Math.Abs(net!.Value)
                        .ToString("0.00##########################", CultureInfo.InvariantCulture);
                }

                return "";
            }
        }

        return Value(record, key);
    }

    /// <summary>
    /// Invoice drill-down columns; the third argument is true only for the amount columns.
    /// </summary>
    private static IReadOnlyList<ReportDrillDownColumnViewModel> InvoiceDrillDownColumns()
    {
        return new[]
        {
            new ReportDrillDownColumnViewModel("InvoiceNumber", "Invoice #", false),
            new ReportDrillDownColumnViewModel("Date", "Date", false),
            new ReportDrillDownColumnViewModel("DueDate", "Due Date", false),
            new ReportDrillDownColumnViewModel("ContactName", "Contact", false),
            new ReportDrillDownColumnViewModel("Status", "Status", false),
            new ReportDrillDownColumnViewModel("Total", "Total", true),
            new ReportDrillDownColumnViewModel("AmountDue", "Amount Due", true)
        };

    }

    private static IReadOnlyList<ReportDrillDownColumnViewModel> BankDrillDownColumns()
    {
        return new[]
        {
            new ReportDrillDownColumnViewModel("Date", "Date", false),
            new ReportDrillDownColumnViewModel("Reference", "Reference", false),
            new ReportDrillDownColumnViewModel("Type", "Type", false),
            new ReportDrillDownColumnViewModel("Status", "Status", false),
            new ReportDrillDownColumnViewModel("Total", "Total", true)
        };
    }

    /// <summary>
    /// Debit and Credit here have no stored values; DrillDownCellValue fills them from NetAmount.
    /// </summary>
    private static IReadOnlyList<ReportDrillDownColumnViewModel> JournalLineDrillDownColumns()
    {
        return new[]
        {
            new ReportDrillDownColumnViewModel("JournalDate", "Date", false),
            new ReportDrillDownColumnViewModel("JournalNumber", "Journal #", false),
            new ReportDrillDownColumnViewModel("AccountCode", "Account", false),
            new ReportDrillDownColumnViewModel("Description", "Description", false),
            new ReportDrillDownColumnViewModel("SourceType", "Source", false),
            new ReportDrillDownColumnViewModel("Debit", "Debit", true),
            new ReportDrillDownColumnViewModel("Credit", "Credit", true),
            new ReportDrillDownColumnViewModel("NetAmount", "Net Amount", true)
        };
    }


    /// <summary>
    /// Builds the Profit &amp; Loss result before asking for a file, so an empty report never opens
    /// the save picker.
    /// </summary>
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

        var selectedSourceTypes = ProfitAndLossSourceTypeFilter();
        var result = _profitAndLossService.Build(
            CurrentReportData,
            ProfitAndLossDateFrom,
            ProfitAndLossDateTo,
            selectedSourceTypes);
        // An export is treated as empty only when there are no revenue accounts and no expense
        // accounts.
        if (result.Totals.RevenueAccounts == 0 && result.Totals.ExpenseAccounts == 0)
        {
            StatusMessage = "There are no Profit & Loss rows to export.";
            return;
        }

        // The comparison period uses the same source-type filter, so both periods cover the same
        // transaction types; it is null when comparison is off.
        var comparison = CompareProfitAndLossPeriods
            ? _profitAndLossService.Build(
                CurrentReportData,
                ProfitAndLossCompareDateFrom,
                ProfitAndLossCompareDateTo,
                selectedSourceTypes)
            : null;
        // An empty array rather than null is passed when the monthly breakdown is off.
        var monthlyRows = ShowProfitAndLossMonthlyBreakdown
            ? _profitAndLossService.BuildMonthly(
                CurrentReportData,
                ProfitAndLossDateFrom,
                ProfitAndLossDateTo,
                selectedSourceTypes)
            : Array.Empty<ProfitAndLossMonthlyResult>();
        // The date in the suggested file name is the UTC date, so near midnight it can differ from
        // the local date.
        var fileName = $"Profit_And_Loss_{DateTimeOffset.UtcNow:yyyy-MM-dd}.xlsx";
        // A null stream means the user dismissed the picker. The stream is disposed when the
        // method exits, after the export has finished writing.
        await using var destination = await PickDocumentDestinationAsync(
            fileName,
            "Export Profit & Loss XLSX",
            "xlsx",
            "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
            cancellationToken).ConfigureAwait(true);
        if (destination is null)
        {
            StatusMessage = "Profit & Loss XLSX export cancelled.";
            return;
        }

        var options = new ProfitAndLossXlsxExportOptions(
            ProfitAndLossDateFrom,
            ProfitAndLossDateTo,
            SelectedProfitAndLossSourceType,
            ShowProfitAndLossMonthlyBreakdown,
            CompareProfitAndLossPeriods,
            ProfitAndLossCompareDateFrom,
            ProfitAndLossCompareDateTo);
        await _profitAndLossXlsxExportService.ExportAsync(
            result,
            monthlyRows,
            comparison,
            options,
            destination,
            cancellationToken).ConfigureAwait(true);
        StatusMessage = "Exported Profit & Loss XLSX.";
    }

    /// <summary>
    /// Packs the linked attachment files for the report rows into a ZIP, with a CSV manifest that
    /// records a SHA-256 hash for each file.
    /// </summary>
    [RelayCommand]
    private async Task ExportAttachmentReportZipAsync(CancellationToken cancellationToken)
    {
        if (!EnsureProtectedPermission(_protectedPackagePermissions.AllowAttachmentEvidenceExport, "Attachment evidence ZIP export"))
        {
            return;
        }

        if (PickZipDestinationAsync is null)
        {
            StatusMessage = "Attachment ZIP export is unavailable until the desktop save picker is attached.";
            return;
        }

        var report = BuildAttachmentComplianceReport();
        // Selection keys combine section and row index, because row indexes alone repeat across
        // sections.
        var selectedRows = AttachmentReportRows
            .Where(row => row.IsSelected)
            .Select(row => $"{row.Section}|{row.RowIndex}")
            .ToHashSet(StringComparer.Ordinal);
        // With nothing selected, every report row is included. Each linked attachment whose local
        // file exists now becomes its own item, so a row with three linked files adds three.
        var rows = report.Rows
            .Where(row => selectedRows.Count == 0 || selectedRows.Contains($"{row.Section}|{row.RowIndex}"))
            .SelectMany(row => row.Attachments
                .Where(attachment => attachment.IsLinked && File.Exists(attachment.LocalPath))
                .Select(attachment => (Row: row, Attachment: attachment)))
            .ToList();
        if (rows.Count == 0)
        {
            StatusMessage = "There are no linked attachment files in the current report filters to export.";
            return;
        }

        var fileName = $"Attachment_Evidence_Pack_{DateTimeOffset.UtcNow:yyyy-MM-dd}.zip";
        await using var destination = await PickZipDestinationAsync(fileName, cancellationToken).ConfigureAwait(true);
        if (destination is null)
        {
            StatusMessage = "Attachment ZIP export cancelled.";
            return;
        }

        // The archive is declared after the destination, so it is disposed first and finishes
        // writing its directory before the stream closes. leaveOpen stops the archive from closing
        // the stream itself.
        using var archive = new ZipArchive(destination, ZipArchiveMode.Create, leaveOpen: true);
        // Entry names that differ only by letter case count as collisions, so UniqueZipEntry gives
        // each a distinct name.
        var usedEntries = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var manifest = new StringBuilder();
        manifest.AppendLine("\"Section\",\"Record Ref\",\"Date\",\"Attachment Id\",\"Attachment File\",\"Archive Path\",\"Source Path\",\"Content Length\",\"SHA256\"");
        foreach (var item in rows)
        {
            // Cancellation is checked before each file. A cancel leaves the entries already added
            // in a partial archive.
            cancellationToken.ThrowIfCancellationRequested();
            // The entry path is section, then record name, then file name. The name falls back to
            // the local file's name when the attachment has no stored FileName.
            var entryName = UniqueZipEntry(
                $"{SafeZipSegment(item.Row.Section)}/{SafeZipSegment(item.Row.Name)}/{SafeZipSegment(string.IsNullOrWhiteSpace(item.Attachment.FileName) ? Path.GetFileName(item.Attachment.LocalPath) : item.Attachment.FileName)}",
                usedEntries);
            var sourceFile = new FileInfo(item.Attachment.LocalPath);
            // The hash is read from the source file separately from the copy into the archive, so
            // each file is read twice.
            var hash = await Sha256FileAsync(item.Attachment.LocalPath, cancellationToken).ConfigureAwait(true);
            archive.CreateEntryFromFile(item.Attachment.LocalPath, entryName, CompressionLevel.Optimal);
            // The manifest records the final deduplicated entry name, which ties each archive file
            // back to its record and source path.
            manifest.AppendLine(string.Join(",",
                CsvCell(item.Row.Section),
                CsvCell(item.Row.Name),
                CsvCell(FormatReportDate(item.Row.Date)),
                CsvCell(item.Attachment.XeroId),
                CsvCell(item.Attachment.FileName),
                CsvCell(entryName),
                CsvCell(item.Attachment.LocalPath),
                CsvCell(sourceFile.Length.ToString(CultureInfo.InvariantCulture)),
                CsvCell(hash)));
        }

        // The manifest goes at the archive root and is written after all entries, so it covers
        // exactly the files added.
        var manifestEntry = archive.CreateEntry("manifest.csv", CompressionLevel.Optimal);
        await using (var manifestStream = manifestEntry.Open())
        await using (var writer = new StreamWriter(manifestStream, Encoding.UTF8))
        {
            await writer.WriteAsync(manifest.ToString().AsMemory(), cancellationToken).ConfigureAwait(true);
        }
        StatusMessage = selectedRows.Count == 0
            ? $"Exported {rows.Count:N0} linked attachment files to ZIP."
            : $"Exported {rows.Count:N0} linked attachment files from {selectedRows.Count:N0} selected rows to ZIP.";
    }

    /// <summary>
    /// Mirrors the whole Attachments table into a ZIP. A row with an existing local file is copied
    /// in; any other row gets a text placeholder. Every row is listed in the manifest.
    /// </summary>
    [RelayCommand]
    private async Task ExportAttachmentStructureZipAsync(CancellationToken cancellationToken)
    {
        if (!EnsureProtectedPermission(_protectedPackagePermissions.AllowAttachmentEvidenceExport, "Attachment structure ZIP export"))
        {
            return;
        }

        // The table is checked before the picker, so the user is not asked for a file when there
        // is nothing to export.
        if (CurrentReportData is null ||
            !CurrentReportData.Tables.TryGetValue("Attachments", out var attachments) ||
            attachments.Rows.Count == 0)
        {
            StatusMessage = "No Attachments table is loaded. Import a backup with attachments first.";
            return;
        }

        if (PickZipDestinationAsync is null)
        {
            StatusMessage = "Attachment structure ZIP export is unavailable until the desktop save picker is attached.";
            return;
        }

        var fileName = $"Attachments_{DateTimeOffset.UtcNow:yyyy-MM-dd}.zip";
        await using var destination = await PickZipDestinationAsync(fileName, cancellationToken).ConfigureAwait(true);
        if (destination is null)
        {
            StatusMessage = "Attachment structure ZIP export cancelled.";
            return;
        }

        using var archive = new ZipArchive(destination, ZipArchiveMode.Create, leaveOpen: true);
        var usedEntries = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var manifest = new StringBuilder();
        manifest.AppendLine("\"Section\",\"Attachment Id\",\"Original Filename\",\"Archive Path\",\"Local Path\",\"Placeholder\",\"MimeType\",\"ContentLength\",\"Parent Id\",\"Parent Name\",\"Url\"");

        var linkedCount = 0;
        var placeholderCount = 0;
        foreach (var row in attachments.Rows)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Each value is read from the first of several candidate column names that has one,
            // with defaults when none do.
            var section = FirstNonEmpty(FirstAttachmentValue(row, "ParentSection"), "Unknown");
            var xeroId = FirstNonEmpty(FirstAttachmentValue(row, "XeroId", "AttachmentID", "AttachmentId", "Id"), "unknown");
            var originalFileName = FirstAttachmentValue(row, "FileName", "Name");
            var mimeType = FirstNonEmpty(FirstAttachmentValue(row, "MimeType", "ContentType"), "application/octet-stream");
            var contentLength = FirstAttachmentValue(row, "ContentLength", "Size");
            // The file extension comes from the MIME type, not from the original file name.
            var extension = MimeToExtension(mimeType);
            var entryName = UniqueZipEntry($"Attachments/{SafeZipSegment(section)}/{SafeZipSegment(xeroId)}.{extension}", usedEntries);

            // A row counts as linked only when its id is in the attachment match map and the
            // mapped file still exists.
            if (!string.IsNullOrWhiteSpace(xeroId) &&
                _attachmentMatches.TryGetValue(xeroId, out var localPath) &&
                File.Exists(localPath))
            {
                archive.CreateEntryFromFile(localPath, entryName, CompressionLevel.Optimal);
                linkedCount++;
                manifest.AppendLine(AttachmentStructureManifestRow(
                    row,
                    section,
                    xeroId,
                    originalFileName,
                    entryName,
                    localPath,
                    false));
                continue;
            }

            // The placeholder sits beside the name the file would have had, with .info.txt added.
            // The base name stays reserved in usedEntries even though no entry uses it.
            var placeholderEntryName = UniqueZipEntry($"{entryName}.info.txt", usedEntries);
            var placeholderEntry = archive.CreateEntry(placeholderEntryName, CompressionLevel.Optimal);
            await using (var placeholderStream = placeholderEntry.Open())
            await using (var writer = new StreamWriter(placeholderStream, Encoding.UTF8))
            {
                await writer.WriteAsync(BuildAttachmentStructurePlaceholder(row, xeroId, mimeType, contentLength).AsMemory(), cancellationToken)
                    .ConfigureAwait(true);
            }

            placeholderCount++;
            // Placeholder rows carry an empty local path and the placeholder flag, so the manifest
            // tells them apart from copied files.
            manifest.AppendLine(AttachmentStructureManifestRow(
                row,
                section,
                xeroId,
                originalFileName,
                placeholderEntryName,
                "",
                true));
        }

        // This manifest lives inside the Attachments folder, unlike the evidence pack's manifest
        // at the root.
        var manifestEntry = archive.CreateEntry("Attachments/manifest.csv", CompressionLevel.Optimal);
        await using (var manifestStream = manifestEntry.Open())
        await using (var writer = new StreamWriter(manifestStream, Encoding.UTF8))
        {
            await writer.WriteAsync(manifest.ToString().AsMemory(), cancellationToken).ConfigureAwait(true);
        }

        StatusMessage =
            $"Exported attachment structure ZIP with {linkedCount:N0} local file{(linkedCount == 1 ? "" : "s")} and {placeholderCount:N0} placeholder{(placeholderCount == 1 ? "" : "s")}.";
    }
    /// <summary>
    /// The preview is built before the picker and then handed unchanged to the export service,
    /// which resolves files through _attachmentMatches. The ZIP therefore holds what the preview
    /// counted.
    /// </summary>
    [RelayCommand]
    private async Task ExportDocumentAttachmentsZipAsync(CancellationToken cancellationToken)
    {
        if (!EnsureProtectedPermission(_protectedPackagePermissions.AllowAttachmentEvidenceExport, "Document attachment ZIP export"))
        {
            return;
        }

        if (PickZipDestinationAsync is null)
        {
            StatusMessage = "Document attachment ZIP export is unavailable until the desktop save picker is attached.";
            return;
        }

        var preview = BuildDocumentAttachmentExportPreview();
        if (preview.AttachmentCount == 0)
        {
            StatusMessage = "No document attachments match the current export filters.";
            return;
        }

        // The selected document type is sanitised before it becomes part of the suggested file
        // name.
        var fileName =
            $"{SanitizeFileName(SelectedDocumentAttachmentExportType)}_Attachments_{DateTimeOffset.UtcNow:yyyy-MM-dd}.zip";
        await using var destination = await PickZipDestinationAsync(fileName, cancellationToken).ConfigureAwait(true);
        if (destination is null)
        {
            StatusMessage = "Document attachment ZIP export cancelled.";
            return;
        }

        var result = await _documentAttachmentExportService
            .ExportZipAsync(preview, _attachmentMatches, destination, cancellationToken)
            .ConfigureAwait(true);
        StatusMessage =
            $"Exported {result.FileCount:N0} local file{(result.FileCount == 1 ? "" : "s")} and {result.PlaceholderCount:N0} placeholder{(result.PlaceholderCount == 1 ? "" : "s")} across {result.DocumentCount:N0} document{(result.DocumentCount == 1 ? "" : "s")}.";
    }

    /// <summary>
    /// Toggles one preview folder open or closed. HashSet.Add returns false when the id is already
    /// present, and then it is removed instead. Non-folder rows are ignored.
    /// </summary>
    [RelayCommand]
    private void ToggleDocumentAttachmentPreviewFolder(DocumentAttachmentExportPreviewRowViewModel row)
    {
        if (!row.IsFolder)
        {
            return;
        }

        if (!_expandedDocumentAttachmentPreviewFolders.Add(row.Id))
        {
            _expandedDocumentAttachmentPreviewFolders.Remove(row.Id);
        }

        // The preview is rebuilt so the visible rows reflect the new expanded set.
        RefreshDocumentAttachmentExportPreview();
    }

    /// <summary>
    /// Copies one tab-separated line per selected or visible evidence row, with a header line, for
    /// pasting into a spreadsheet.
    /// </summary>
    [RelayCommand]
    private async Task CopyAttachmentEvidenceSummaryAsync()
    {
        if (CopyTextAsync is null)
        {
            StatusMessage = "Attachment evidence copy is unavailable until the desktop clipboard is attached.";
            return;
        }

        var rows = SelectedOrVisibleAttachmentReportRows().ToList();
        if (rows.Count == 0)
        {
            StatusMessage = "There are no attachment evidence rows to copy.";
            return;
        }

        // Linked local paths are only included with the attachment download permission, which
        // copying paths requires.
        var includePaths = _protectedPackagePermissions.AllowAttachmentDownloads;
        var builder = new StringBuilder();
        // Count columns are invariant-formatted numbers and bypass TsvCell; text columns go
        // through it.
        builder.AppendLine("Section\tRecord Ref\tDate\tStatus\tAttachment Count\tLinked Attachments\tAttachment Files\tLinked Local Paths");
        foreach (var row in rows)
        {
            builder.AppendLine(string.Join("\t",
                TsvCell(row.Section),
                TsvCell(row.Name),
                TsvCell(row.Date),
                TsvCell(row.Status),
                row.AttachmentCount.ToString(CultureInfo.InvariantCulture),
                row.LinkedAttachmentCount.ToString(CultureInfo.InvariantCulture),
                TsvCell(row.AttachmentFiles),
                TsvCell(includePaths ? string.Join("; ", row.LinkedAttachmentPaths) : "")));
        }

        // TrimEnd drops the newline left by the last AppendLine.
        await CopyTextAsync(builder.ToString().TrimEnd()).ConfigureAwait(true);
        StatusMessage = $"Copied {rows.Count:N0} attachment evidence rows.";
    }

    /// <summary>
    /// Copies each linked local path once, one per line, for the selected or visible rows.
    /// </summary>
    [RelayCommand]
    private async Task CopyAttachmentEvidencePathsAsync()
    {
        if (!EnsureProtectedPermission(_protectedPackagePermissions.AllowAttachmentDownloads, "Attachment path copy"))
        {
            return;
        }

        if (CopyTextAsync is null)
        {
            StatusMessage = "Attachment evidence copy is unavailable until the desktop clipboard is attached.";
            return;
        }

        // Paths are deduplicated ordinally, so a file linked from several rows is listed once.
        // Paths that differ only by case are both kept.
        var paths = SelectedOrVisibleAttachmentReportRows()
            .SelectMany(row => row.LinkedAttachmentPaths)
            .Distinct(StringComparer.Ordinal)
            .ToList();
        if (paths.Count == 0)
        {
            StatusMessage = "There are no linked local attachment paths to copy.";
            return;
        }

        await CopyTextAsync(string.Join(Environment.NewLine, paths)).ConfigureAwait(true);
        StatusMessage = $"Copied {paths.Count:N0} linked attachment paths.";
    }

    /// <summary>
    /// Both narrative exports call one shared routine and differ only in format label, extension,
    /// MIME type and renderer.
    /// </summary>
    [RelayCommand]
    private async Task ExportNarrativeTimelineMarkdownAsync(CancellationToken cancellationToken)
    {
        await ExportNarrativeTimelineDocumentAsync(
            "Markdown",
            "md",
            "text/markdown",
            EventsToNarrativeMarkdown,
            cancellationToken).ConfigureAwait(true);
    }

    [RelayCommand]
    private async Task ExportNarrativeTimelineTextAsync(CancellationToken cancellationToken)
    {
        await ExportNarrativeTimelineDocumentAsync(
            "Text",
            "txt",
            "text/plain",
            EventsToNarrativeText,
            cancellationToken).ConfigureAwait(true);
    }
}
