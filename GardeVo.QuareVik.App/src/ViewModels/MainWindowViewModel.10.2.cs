/*
 * Runs the main window's attachment-evidence exports, narrative-timeline exports, clipboard copies
 * and data-table navigation and sorting commands. Each export or copy command follows the same
 * order: check any package permission, confirm the host has supplied its save-picker or clipboard
 * delegate, build the data, ask for a destination, write, then report the outcome through
 * StatusMessage. The structure export and the document attachment service both take local files
 * from _attachmentMatches, which maps attachment ids to local paths. Section selection and sorting
 * reset paging and sort state, then call RefreshSelectedTable to redraw the grid.
 */
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CommunityToolkit.Mvvm.Input;
using GardeVo.QuareVik.App.Services;
using GardeVo.QuareVik.Core;
using GardeVo.QuareVik.Storage;

namespace GardeVo.QuareVik.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Combined attachment evidence ZIP export — manifest + actual files.
    /// </summary>
    [RelayCommand]
    private async Task ExportAttachmentReportZipAsync(CancellationToken cancellationToken)
    {
        // Stops before any work when the package does not allow attachment evidence export.
        if (!EnsureProtectedPermission(
            _protectedPackagePermissions.AllowAttachmentEvidenceExport,
            "Attachment evidence ZIP export"))
        {
            return;
        }

        // The save picker is a host-supplied delegate; without it there is nowhere to write the
        // archive.
        if (PickZipDestinationAsync is null)
        {
            StatusMessage = "Attachment ZIP export is unavailable until the desktop save picker is attached.";
            return;
        }

        var report = BuildAttachmentComplianceReport();
        // Selected grid rows become keys of the form "Section|RowIndex", so a selected row 3 in
        // section Invoices becomes "Invoices|3". The same key is built from the freshly built
        // report rows below to find the matching rows.
        var selectedRows = AttachmentReportRows
            .Where(row => row.IsSelected)
            .Select(row => $"{row.Section}|{row.RowIndex}")
            .ToHashSet(StringComparer.Ordinal);

        // Build flat list of (record, attachment) pairs to ZIP. Honor selection
        // if any rows are selected, otherwise export everything in the report.
        var rows = report.Rows
            .Where(row => selectedRows.Count == 0 || selectedRows.Contains($"{row.Section}|{row.RowIndex}"))
            .SelectMany(row => row.Attachments
                .Where(attachment => attachment.IsLinked && File.Exists(attachment.LocalPath))
                .Select(attachment => (Record: row, Attachment: attachment)))
            .ToList();

        // The count is of attachment files that are linked and still exist on disk, not of report
        // rows, so a row whose files were all deleted contributes nothing.
        if (rows.Count == 0)
        {
            StatusMessage = "There are no linked attachment files in the current report filters to export.";
            return;
        }

        // The suggested name uses the UTC date, so near midnight it can differ from the local
        // calendar date.
        var fileName = $"Attachment_Evidence_Pack_{DateTimeOffset.UtcNow:yyyy-MM-dd}.zip";
        // ConfigureAwait(true) resumes on the captured context, so StatusMessage and the later
        // bound properties are set from the UI context.
        await using var destination = await PickZipDestinationAsync(fileName, cancellationToken).ConfigureAwait(true);
        if (destination is null)
        {
            StatusMessage = "Attachment ZIP export cancelled.";
            return;
        }

        // leaveOpen keeps the picked stream alive when the archive is disposed. Because the
        // archive is declared after the destination, it is disposed first, which writes the ZIP
        // central directory before the stream is closed.
        using var archive = new ZipArchive(destination, ZipArchiveMode.Create, leaveOpen: true);
        // Entry names already handed out, compared ignoring case. This lets UniqueZipEntry give a
        // distinct name when two attachments map to the same path.
        var usedEntries = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var manifest = new StringBuilder();
        // Header for the nine manifest columns; each data row below appends its cells in this same
        // order.
        manifest.AppendLine("\"Section\",\"Record Ref\",\"Date\",\"Attachment Id\",\"Attachment File\",\"Archive Path\",\"Source Path\",\"Content Length\",\"SHA256\"");

        foreach (var row in rows)
        {
            // Cancellation is checked between files, so the exception escapes the command once the
            // current file has been added.
            cancellationToken.ThrowIfCancellationRequested();
            var section = SafeZipSegment(row.Record.Section);
            var recordName = SafeZipSegment(row.Record.Name);
            // A blank attachment FileName falls back to the file name taken from the local path.
            var attachmentName = SafeZipSegment(string.IsNullOrWhiteSpace(row.Attachment.FileName)
                ? Path.GetFileName(row.Attachment.LocalPath)
                : row.Attachment.FileName);
            var entryName = UniqueZipEntry($"{section}/{recordName}/{attachmentName}", usedEntries);
            var sourceFile = new FileInfo(row.Attachment.LocalPath);
            // The hash is computed from the source file on disk, the same file that is then
            // compressed into the archive.
            var sha256 = await Sha256FileAsync(row.Attachment.LocalPath, cancellationToken).ConfigureAwait(true);
            archive.CreateEntryFromFile(row.Attachment.LocalPath, entryName, CompressionLevel.Optimal);
            // Content Length comes from FileInfo and is formatted with the invariant culture, so
            // the digits carry no grouping separators.
            manifest.AppendLine(string.Join(",",
                CsvCell(row.Record.Section),
                CsvCell(row.Record.Name),
                CsvCell(FormatReportDate(row.Record.Date)),
                CsvCell(row.Attachment.XeroId),
                CsvCell(row.Attachment.FileName),
                CsvCell(entryName),
                CsvCell(row.Attachment.LocalPath),
                CsvCell(sourceFile.Length.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                CsvCell(sha256)));
        }

        // The manifest is added last, at the archive root, because it needs the final entry names
        // chosen in the loop.
        var manifestEntry = archive.CreateEntry("manifest.csv", CompressionLevel.Optimal);
        // The nested usings dispose the writer before the entry stream, so the buffered text is
        // flushed into the entry before it closes.
        await using (var manifestStream = manifestEntry.Open())
        await using (var writer = new StreamWriter(manifestStream, Encoding.UTF8))
        {
            await writer.WriteAsync(manifest.ToString().AsMemory(), cancellationToken).ConfigureAwait(true);
        }

        // The wording depends on whether a selection narrowed the export. rows.Count counts files,
        // so two selected rows with three files each report 6 files from 2 rows.
        StatusMessage = selectedRows.Count == 0
            ? $"Exported {rows.Count:N0} linked attachment files to ZIP."
            : $"Exported {rows.Count:N0} linked attachment files from {selectedRows.Count:N0} selected rows to ZIP.";
    }

    /// <summary>
    /// Export Xero attachments organised by source section. Attachments without
    /// a local file get a placeholder entry describing their metadata.
    /// </summary>
    [RelayCommand]
    private async Task ExportAttachmentStructureZipAsync(CancellationToken cancellationToken)
    {
        // Uses the same attachment evidence permission as the evidence pack export.
        if (!EnsureProtectedPermission(
            _protectedPackagePermissions.AllowAttachmentEvidenceExport,
            "Attachment structure ZIP export"))
        {
            return;
        }

        // Works directly on the raw Attachments table instead of the compliance report, and needs
        // at least one row.
        if (!CurrentReportData.Tables.TryGetValue("Attachments", out var attachments) || attachments.Rows.Count == 0)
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
            // Each field takes the first non-empty value among several possible column names, with
            // defaults for section, id and MIME type.
            var section = FirstNonEmpty(FirstAttachmentValue(row, "ParentSection"), "Unknown");
            var xeroId = FirstNonEmpty(FirstAttachmentValue(row, "XeroId", "AttachmentID", "AttachmentId", "Id"), "unknown");
            var originalFileName = FirstAttachmentValue(row, "FileName", "Name");
            var mimeType = FirstNonEmpty(FirstAttachmentValue(row, "MimeType", "ContentType"), "application/octet-stream");
            var contentLength = FirstAttachmentValue(row, "ContentLength", "Size");
            var extension = MimeToExtension(mimeType);
            // Entries are grouped by section and named by id with an extension derived from the
            // MIME type, e.g. "Attachments/Invoices/abc.<ext>".
            var entryName = UniqueZipEntry($"Attachments/{SafeZipSegment(section)}/{SafeZipSegment(xeroId)}.{extension}", usedEntries);

            // A row counts as linked only when its id has a matched local path and that file still
            // exists; otherwise it becomes a placeholder.
            if (!string.IsNullOrWhiteSpace(xeroId)
                && _attachmentMatches.TryGetValue(xeroId, out var localPath)
                && File.Exists(localPath))
            {
                archive.CreateEntryFromFile(localPath, entryName, CompressionLevel.Optimal);
                linkedCount++;
                manifest.AppendLine(AttachmentStructureManifestRow(row, section, xeroId, originalFileName, entryName, localPath, placeholder: false));
                continue;
            }

            // The placeholder name appends ".info.txt" to the name reserved above, so
            // "Attachments/Invoices/abc.<ext>" becomes "Attachments/Invoices/abc.<ext>.info.txt".
            // The unsuffixed name stays reserved in usedEntries.
            var placeholderEntryName = UniqueZipEntry(entryName + ".info.txt", usedEntries);
            var placeholderEntry = archive.CreateEntry(placeholderEntryName, CompressionLevel.Optimal);
            await using (var placeholderStream = placeholderEntry.Open())
            await using (var writer = new StreamWriter(placeholderStream, Encoding.UTF8))
            {
                await writer.WriteAsync(BuildAttachmentStructurePlaceholder(row, xeroId, mimeType, contentLength).AsMemory(), cancellationToken).ConfigureAwait(true);
            }

            placeholderCount++;
            // Placeholder manifest rows carry an empty local path and the .info.txt entry name.
            manifest.AppendLine(AttachmentStructureManifestRow(row, section, xeroId, originalFileName, placeholderEntryName, "", placeholder: true));
        }

        // This manifest sits inside the Attachments folder, next to the section folders.
        var manifestEntry = archive.CreateEntry("Attachments/manifest.csv", CompressionLevel.Optimal);
        await using (var manifestStream = manifestEntry.Open())
        await using (var writer = new StreamWriter(manifestStream, Encoding.UTF8))
        {
            await writer.WriteAsync(manifest.ToString().AsMemory(), cancellationToken).ConfigureAwait(true);
        }

        // Singular and plural wording is picked per count, e.g. "1 local file and 3 placeholders".
        StatusMessage = $"Exported attachment structure ZIP with {linkedCount:N0} local file{(linkedCount == 1 ? "" : "s")} and {placeholderCount:N0} placeholder{(placeholderCount == 1 ? "" : "s")}.";
    }

    [RelayCommand]
    private async Task ExportDocumentAttachmentsZipAsync(CancellationToken cancellationToken)
    {
        if (!EnsureProtectedPermission(
            _protectedPackagePermissions.AllowAttachmentEvidenceExport,
            "Document attachment ZIP export"))
        {
            return;
        }

        if (PickZipDestinationAsync is null)
        {
            StatusMessage = "Document attachment ZIP export is unavailable until the desktop save picker is attached.";
            return;
        }

        // The preview reflects the current document export filters; the same preview object is
        // passed to the export service, so the ZIP holds what the preview shows.
        var preview = BuildDocumentAttachmentExportPreview();
        if (preview.AttachmentCount == 0)
        {
            StatusMessage = "No document attachments match the current export filters.";
            return;
        }

        // The selected export type is sanitized before it prefixes the file name.
        var fileName = $"{SanitizeFileName(SelectedDocumentAttachmentExportType)}_Attachments_{DateTimeOffset.UtcNow:yyyy-MM-dd}.zip";
        await using var destination = await PickZipDestinationAsync(fileName, cancellationToken).ConfigureAwait(true);
        if (destination is null)
        {
            StatusMessage = "Document attachment ZIP export cancelled.";
            return;
        }

        // The service writes the whole archive, using _attachmentMatches to resolve local files,
        // and returns the file, placeholder and document counts shown below.
        var result = await _documentAttachmentExportService
            .ExportZipAsync(preview, _attachmentMatches, destination, cancellationToken)
            .ConfigureAwait(true);

        StatusMessage = $"Exported {result.FileCount:N0} local file{(result.FileCount == 1 ? "" : "s")} and {result.PlaceholderCount:N0} placeholder{(result.PlaceholderCount == 1 ? "" : "s")} across {result.DocumentCount:N0} document{(result.DocumentCount == 1 ? "" : "s")}.";
    }

    /// <summary>
    /// Toggle the expansion state of a document-attachment preview folder.
    /// Folder expansion is stored on the view model so it survives preview
    /// refreshes.
    /// </summary>
    [RelayCommand]
    private void ToggleDocumentAttachmentPreviewFolder(DocumentAttachmentExportPreviewRowViewModel row)
    {
        // Only folder rows can expand; clicks on file rows are ignored.
        if (!row.IsFolder)
        {
            return;
        }

        // HashSet.Add returns false when the id is already present, so one call either adds or
        // removes it, toggling the folder.
        if (!_expandedDocumentAttachmentPreviewFolders.Add(row.Id))
        {
            _expandedDocumentAttachmentPreviewFolders.Remove(row.Id);
        }

        // Rebuilding the preview applies the new expansion set to the visible rows.
        RefreshDocumentAttachmentExportPreview();
    }

    [RelayCommand]
    private async Task CopyAttachmentEvidenceSummaryAsync()
    {
        // Copying the summary has no permission check, but linked local paths are only included
        // with the attachment download permission, which copying paths requires.
        if (CopyTextAsync is null)
        {
            StatusMessage = "Attachment evidence copy is unavailable until the desktop clipboard is attached.";
            return;
        }

        // The rows are materialized once, so the count check, loop and status message all use the
        // same set.
        var rows = SelectedOrVisibleAttachmentReportRows().ToList();
        if (rows.Count == 0)
        {
            StatusMessage = "There are no attachment evidence rows to copy.";
            return;
        }

        // Without the download permission the paths column is still written, but left empty, so
        // every line keeps eight columns.
        var includePaths = _protectedPackagePermissions.AllowAttachmentDownloads;
        var builder = new StringBuilder();
        // The output is tab-separated so it pastes into spreadsheet columns.
        builder.AppendLine("Section\tRecord Ref\tDate\tStatus\tAttachment Count\tLinked Attachments\tAttachment Files\tLinked Local Paths");
        foreach (var row in rows)
        {
            builder.AppendLine(string.Join("\t",
                TsvCell(row.Section),
                TsvCell(row.Name),
                TsvCell(row.Date),
                TsvCell(row.Status),
                row.AttachmentCount.ToString(System.Globalization.CultureInfo.InvariantCulture),
                row.LinkedAttachmentCount.ToString(System.Globalization.CultureInfo.InvariantCulture),
                TsvCell(row.AttachmentFiles),
                TsvCell(includePaths ? string.Join("; ", row.LinkedAttachmentPaths) : "")));
        }

        // TrimEnd drops the trailing newline that AppendLine leaves after the last row.
        await CopyTextAsync(builder.ToString().TrimEnd()).ConfigureAwait(true);
        StatusMessage = $"Copied {rows.Count:N0} attachment evidence rows.";
    }

    [RelayCommand]
    private async Task CopyAttachmentEvidencePathsAsync()
    {
        // Copying raw local paths requires the download permission, unlike the summary copy.
        if (!EnsureProtectedPermission(
            _protectedPackagePermissions.AllowAttachmentDownloads,
            "Attachment path copy"))
        {
            return;
        }

        if (CopyTextAsync is null)
        {
            StatusMessage = "Attachment evidence copy is unavailable until the desktop clipboard is attached.";
            return;
        }

        // Paths shared by several rows are copied once; the ordinal comparison keeps paths that
        // differ only in case as separate entries.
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

    [RelayCommand]
    private async Task ExportNarrativeTimelineMarkdownAsync(CancellationToken cancellationToken)
    {
        // Supplies the Markdown label, extension, MIME type and renderer to the shared export
        // routine.
        await ExportNarrativeTimelineDocumentAsync(
            "Markdown", "md", "text/markdown",
            (events, title) => EventsToNarrativeMarkdown(events, title),
            cancellationToken).ConfigureAwait(true);
    }

    [RelayCommand]
    private async Task ExportNarrativeTimelineTextAsync(CancellationToken cancellationToken)
    {
        // Supplies the plain-text label, extension, MIME type and renderer to the same routine.
        await ExportNarrativeTimelineDocumentAsync(
            "Text", "txt", "text/plain",
            (events, title) => EventsToNarrativeText(events, title),
            cancellationToken).ConfigureAwait(true);
    }

    /// <summary>
    /// Shared by both narrative exports. render receives the report events and the title and
    /// returns the full document text.
    /// </summary>
    private async Task ExportNarrativeTimelineDocumentAsync(
        string formatLabel,
        string extension,
        string mimeType,
        Func<IReadOnlyList<NarrativeTimelineEvent>, string, string> render,
        CancellationToken cancellationToken)
    {
        if (!EnsureProtectedPermission(
            _protectedPackagePermissions.AllowNarrativeTimelineExports,
            $"Narrative Timeline {formatLabel} export"))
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

        // In single-record mode with a focus, the focus label loses its "Focused on " prefix, so
        // "Focused on INV-001" gives "Narrative Timeline - INV-001".
        var title = IsNarrativeSingleRecordMode && HasNarrativeRecordFocus
            ? $"Narrative Timeline - {NarrativeTimelineFocusLabel.Replace("Focused on ", "", StringComparison.Ordinal)}"
            : "Narrative Timeline - Dataset";

        var fileName = $"Narrative_Timeline_{DateTimeOffset.UtcNow:yyyy-MM-dd}.{extension}";
        await using var destination = await PickDocumentDestinationAsync(
            fileName,
            $"Export Narrative Timeline {formatLabel}",
            extension,
            mimeType,
            cancellationToken).ConfigureAwait(true);
        if (destination is null)
        {
            StatusMessage = $"Narrative Timeline {formatLabel} export cancelled.";
            return;
        }

        var content = render(report.Events, title);
        // Writes UTF-8 without a byte-order mark. leaveOpen lets the destination's own await using
        // close the stream after the writer is done.
        await using var writer = new StreamWriter(destination, new UTF8Encoding(false), leaveOpen: true);
        await writer.WriteAsync(content.AsMemory(), cancellationToken).ConfigureAwait(true);
        // Flushes with the cancellation token before the writer and stream are disposed at method
        // exit.
        await writer.FlushAsync(cancellationToken).ConfigureAwait(true);

        StatusMessage = $"Exported {report.Events.Count:N0} narrative timeline events to {formatLabel}.";
    }

    [RelayCommand]
    private void SelectSection(SectionSummaryViewModel section)
    {
        // A section with no imported rows is refused, and the current table selection stays
        // unchanged.
        if (section.IsMissing)
        {
            StatusMessage = $"{section.DisplayName} has no imported rows in this workspace.";
            return;
        }

        // Switching sections starts on the first page with no sort and no filters, because the
        // previous header and page may not exist in the new table.
        _selectedSection = section;
        _currentPageIndex = 0;
        SortHeader = "";
        IsSortDescending = false;
        SortSummary = "Unsorted";
        ResetTableSectionFilters();

        // Exactly one section, the one passed in and matched by reference, ends up marked as
        // selected.
        foreach (var item in Sections)
        {
            item.IsSelected = ReferenceEquals(item, section);
        }

        RefreshSelectedTable(false, false);
    }

    [RelayCommand]
    private void SelectSectionFromNavigation(SectionSummaryViewModel section)
    {
        // Looks up the data-tables navigation item so a section chosen elsewhere also switches the
        // main surface to the table view.
        var dataTablesItem = NavigationGroups
            .SelectMany(group => group.Items)
            .FirstOrDefault(item => string.Equals(item.Key, "data-tables", StringComparison.Ordinal));

        if (dataTablesItem is not null)
        {
            // Clears every other navigation selection so only the data-tables item is highlighted.
            foreach (var item in NavigationGroups.SelectMany(group => group.Items))
            {
                item.IsSelected = ReferenceEquals(item, dataTablesItem);
            }

            var group = NavigationGroups.FirstOrDefault(group => group.Items.Contains(dataTablesItem));
            if (group is not null)
            {
                // Opens the group that holds the item, then reapplies menu visibility so it shows.
                group.IsOpen = true;
                ApplyNavigationMenuVisibility();
            }

            SelectedTitle = dataTablesItem.Title;
            SelectedDescription = dataTablesItem.Description;
            _selectedNavigationKey = dataTablesItem.Key;
            // The table surface turns off current-report PDF and XLSX export.
            CanExportCurrentReportPdf = false;
            CanExportCurrentReportXlsx = false;
            UpdateSelectedSurface(dataTablesItem.Key);
        }

        // The section is selected even when no data-tables item exists, so the grid still updates.
        SelectSection(section);
        StatusMessage = $"Data Tables opened {section.DisplayName}.";
    }

    [RelayCommand]
    private void SortByHeader(string header)
    {
        // A blank header is ignored and leaves the sort unchanged.
        if (string.IsNullOrWhiteSpace(header))
        {
            return;
        }

        // Click cycles through three states per header: asc → desc → unsorted.
        // This gives the user an explicit way to clear the sort without
        // resorting to a different header.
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
            SortHeader = "";
            IsSortDescending = false;
        }

        // The summary mirrors the new state, e.g. "Sorted by Amount desc", or "Unsorted" once the
        // cycle clears it.
        SortSummary = string.IsNullOrWhiteSpace(SortHeader)
            ? "Unsorted"
            : $"Sorted by {SortHeader} {(IsSortDescending ? "desc" : "asc")}";
        // A new sort order starts again from the first page.
        _currentPageIndex = 0;
        RefreshSelectedTable(false, false);
    }
}
