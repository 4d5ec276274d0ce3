/*
 * Builds the text and row collections behind several attachment and narrative views of the main
 * window. These are a document-attachment export preview grouped by contact folder and month, a
 * collapsible attachment browser tree grouped by section, parent record and file, and sanitised
 * narrative timeline text for stories and AI prompts. Preview and browser rows are rebuilt from
 * scratch on each refresh. A folder gets child rows only when its key string is in an expanded-key
 * set, so those sets must hold exactly the keys built here. The shared _attachmentMatches map from
 * attachment id to local path decides which attachments count as local.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.Platform;
using CommunityToolkit.Mvvm.ComponentModel;
using GardeVo.QuareVik.App.Services;
using GardeVo.QuareVik.Core;
using GardeVo.QuareVik.Export;
using GardeVo.QuareVik.Import;
using GardeVo.QuareVik.Reports;
using GardeVo.QuareVik.Storage;
using System.Text.RegularExpressions;

namespace GardeVo.QuareVik.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase {
    /// <summary>
    /// Builds one preview and derives both summaries and the rows from it, so they always agree. A
    /// DocumentCount of 1 gives "1 document" and 3 gives "3 documents", with "transaction" used
    /// when Bank Transactions is selected. Zero attachments replace the main summary with a
    /// no-match message, but the local summary is still written, e.g. "0 local files, 0
    /// placeholders".
    /// </summary>
    private void RefreshDocumentAttachmentExportPreview() {
        var preview = BuildDocumentAttachmentExportPreview();
        var documentWord = string.Equals(SelectedDocumentAttachmentExportType, "Bank Transactions", StringComparison.Ordinal) ? "transaction" : "document";
        DocumentAttachmentExportSummary = preview.AttachmentCount == 0
            ? "No document attachments match the current export filters."
            : $"{SelectedDocumentAttachmentExportType}: {preview.DocumentCount:N0} {documentWord}{(preview.DocumentCount == 1 ? "" : "s")}, {preview.ContactCount:N0} contact folder{(preview.ContactCount == 1 ? "" : "s")}, {preview.AttachmentCount:N0} attachment{(preview.AttachmentCount == 1 ? "" : "s")}.";
        DocumentAttachmentExportLocalSummary = $"{preview.LocalFileCount:N0} local file{(preview.LocalFileCount == 1 ? "" : "s")}, {preview.PlaceholderCount:N0} placeholder{(preview.PlaceholderCount == 1 ? "" : "s")}";
        PopulateDocumentAttachmentExportPreviewRows(preview);
    }

    /// <summary>
    /// All counts and items come from the export service, fed with the current filters and the same
    /// local-match map that the row counts below use.
    /// </summary>
    private DocumentAttachmentExportPreview BuildDocumentAttachmentExportPreview()
        => _documentAttachmentExportService.BuildPreview(
            CurrentReportData,
            DocumentAttachmentExportDateFrom,
            DocumentAttachmentExportDateTo,
            SelectedDocumentAttachmentExportType,
            DocumentAttachmentExportContactSearch,
            _attachmentMatches);

    /// <summary>
    /// Produces a flat row list that reads as a two-level tree: a level-0 contact folder row per
    /// FolderKey, followed by its level-1 month rows only when that folder is expanded. The last
    /// two counts split items into local and not local, e.g. 5 items with 3 found on disk give 3
    /// and 2.
    /// </summary>
    private void PopulateDocumentAttachmentExportPreviewRows(DocumentAttachmentExportPreview preview) {
        // The collection is rebuilt in full on every call, so earlier rows must go first.
        DocumentAttachmentExportPreviewRows.Clear();
        // Grouping ignores case, so "Acme" and "acme" share one folder, labelled with the key of
        // that group.
        var folders = preview.Items
            .GroupBy(item => item.FolderKey, StringComparer.OrdinalIgnoreCase)
            .OrderBy(group => group.Key, StringComparer.OrdinalIgnoreCase);
        foreach (var folder in folders) {
            // This "contact:" key must match what is stored in
            // _expandedDocumentAttachmentPreviewFolders, or the folder never opens.
            var folderKey = $"contact:{folder.Key}";
            var folderExpanded = _expandedDocumentAttachmentPreviewFolders.Contains(folderKey);
            // Materialised once because the items are counted and then regrouped by month.
            var folderItems = folder.ToList();
            var folderLocalCount = CountLocalDocumentAttachmentItems(folderItems);
            DocumentAttachmentExportPreviewRows.Add(new DocumentAttachmentExportPreviewRowViewModel(
                folderKey,
                folder.Key,
                0,
                IsFolder: true,
                folderExpanded,
                folderItems.Count,
                folderLocalCount,
                folderItems.Count - folderLocalCount));
            if (!folderExpanded) {
                continue;
            }

            // Months are grouped and sorted by ordinal string order of MonthYear, so rows appear
            // in calendar order only if that text sorts that way.
            var monthFolders = folderItems
                .GroupBy(item => item.MonthYear, StringComparer.Ordinal)
                .OrderBy(group => group.Key, StringComparer.Ordinal);
            foreach (var month in monthFolders) {
                var monthItems = month.ToList();
                var monthLocalCount = CountLocalDocumentAttachmentItems(monthItems);
                // Month rows are leaves: IsExpanded is always false, and the id embeds both the
                // contact key and the month so months of different contacts stay distinct.
                DocumentAttachmentExportPreviewRows.Add(new DocumentAttachmentExportPreviewRowViewModel(
                    $"month:{folder.Key}:{month.Key}",
                    month.Key,
                    1,
                    IsFolder: false,
                    IsExpanded: false,
                    monthItems.Count,
                    monthLocalCount,
                    monthItems.Count - monthLocalCount));
            }
        }
    }

    /// <summary>
    /// An item is local only if its AttachmentId is non-blank, has an entry in _attachmentMatches,
    /// and that path exists on disk at call time. A matched file that has since been moved counts
    /// as not local.
    /// </summary>
    private int CountLocalDocumentAttachmentItems(IEnumerable<DocumentAttachmentExportItem> items)
        => items.Count(item => {
            if (string.IsNullOrWhiteSpace(item.AttachmentId)) {
                return false;
            }
            return _attachmentMatches.TryGetValue(item.AttachmentId, out var localPath)
                && File.Exists(localPath);
        });

    /// <summary>
    /// Rebuilds the browser as flat rows at four depths: root 0, section 1, parent record 2, file
    /// 3. Children are added only under expanded folders, and any non-blank search opens every
    /// level so all matches show.
    /// </summary>
    private void RefreshAttachmentFolderBrowser() {
        AttachmentFolderBrowserRows.Clear();
        // A missing or empty Attachments table leaves the collection empty, with no root row.
        if (!CurrentReportData.Tables.TryGetValue("Attachments", out var attachments)
            || attachments.Rows.Count == 0) {
            AttachmentFolderBrowserSummary = "No Attachments table is loaded.";
            AttachmentFolderBrowserResultCount = "0 files";
            return;
        }

        // The summary counts below use every file, while the tree is built only from the
        // search-filtered list.
        var allFiles = attachments.Rows
            .Select(BuildAttachmentBrowserFile)
            .ToList();
        // The trimmed text is matched as a case-insensitive substring by
        // AttachmentBrowserFileMatches.
        var search = AttachmentFolderBrowserSearchText.Trim();
        var files = string.IsNullOrWhiteSpace(search)
            ? allFiles
            : allFiles.Where(file => AttachmentBrowserFileMatches(file, search)).ToList();
        var sectionCount = allFiles.Select(file => file.Section).Distinct(StringComparer.OrdinalIgnoreCase).Count();
        // Records are counted as section:parent pairs, so one parent name under two sections
        // counts twice, e.g. "Invoices:Acme" and "Bills:Acme" give 2.
        var parentCount = allFiles.Select(file => $"{file.Section}:{file.ParentName}").Distinct(StringComparer.OrdinalIgnoreCase).Count();
        // Linked locally means a matched path was found; unlike CountLocalDocumentAttachmentItems,
        // file existence is not checked here.
        var localLinkedCount = allFiles.Count(file => !string.IsNullOrWhiteSpace(file.LocalPath));
        AttachmentFolderBrowserSummary = $"{allFiles.Count:N0} file{(allFiles.Count == 1 ? "" : "s")} across {sectionCount:N0} section{(sectionCount == 1 ? "" : "s")} and {parentCount:N0} record{(parentCount == 1 ? "" : "s")}. {localLinkedCount:N0} linked locally.";
        AttachmentFolderBrowserResultCount = string.IsNullOrWhiteSpace(search)
            ? $"{files.Count:N0} file{(files.Count == 1 ? "" : "s")}"
            : $"{files.Count:N0} matching file{(files.Count == 1 ? "" : "s")}";

        var forceExpand = !string.IsNullOrWhiteSpace(search);
        var rootExpanded = forceExpand || _expandedAttachmentBrowserFolders.Contains("root");
        // The root shows the filtered file count and carries empty metadata, since it stands for
        // no single file.
        AttachmentFolderBrowserRows.Add(new AttachmentFolderBrowserNodeViewModel(
            "root",
            "Attachments",
            0,
            IsFolder: true,
            rootExpanded,
            files.Count,
            Section: "",
            ParentName: "",
            FileName: "",
            MimeType: "",
            ContentLength: 0,
            XeroId: "",
            LocalPath: ""));
        if (!rootExpanded) {
            return;
        }

        // This grouping uses the default case-sensitive comparer while the ordering ignores case,
        // so "Bills" and "bills" become two adjacent section folders.
        var groups = files
            .GroupBy(file => file.Section)
            .OrderBy(group => group.Key, StringComparer.OrdinalIgnoreCase);
        foreach (var section in groups) {
            var sectionKey = $"section:{section.Key}";
            var sectionExpanded = forceExpand || _expandedAttachmentBrowserFolders.Contains(sectionKey);
            AttachmentFolderBrowserRows.Add(new AttachmentFolderBrowserNodeViewModel(
                sectionKey,
                section.Key,
                1,
                IsFolder: true,
                sectionExpanded,
                section.Count(),
                section.Key,
                "",
                "",
                "",
                0,
                "",
                ""));
            if (!sectionExpanded) {
                continue;
            }

            var parentFolders = section
                .GroupBy(file => file.ParentName)
                .OrderBy(group => group.Key, StringComparer.OrdinalIgnoreCase);
            foreach (var parent in parentFolders) {
                // Embedding the section in the key lets the same parent name expand separately
                // under each section.
                var parentKey = $"parent:{section.Key}:{parent.Key}";
                var parentExpanded = forceExpand || _expandedAttachmentBrowserFolders.Contains(parentKey);
                AttachmentFolderBrowserRows.Add(new AttachmentFolderBrowserNodeViewModel(
                    parentKey,
                    parent.Key,
                    2,
                    IsFolder: true,
                    parentExpanded,
                    parent.Count(),
                    section.Key,
                    parent.Key,
                    "",
                    "",
                    0,
                    "",
                    ""));
                if (!parentExpanded) {
                    continue;
                }

                // Files are sorted by name ignoring case; file rows are never expandable and
                // report a child count of 0.
                foreach (var file in parent.OrderBy(item => item.FileName, StringComparer.OrdinalIgnoreCase)) {
                    AttachmentFolderBrowserRows.Add(new AttachmentFolderBrowserNodeViewModel(
                        $"file:{file.XeroId}:{file.FileName}",
                        file.FileName,
                        3,
                        IsFolder: false,
                        false,
                        0,
                        file.Section,
                        file.ParentName,
                        file.FileName,
                        file.MimeType,
                        file.ContentLength,
                        file.XeroId,
                        file.LocalPath));
                }
            }
        }
    }

    /// <summary>
    /// Each field is read through fallback columns. The file name tries FileName or Name, then the
    /// id, then "attachment". The section falls back to "Unknown". The parent name tries
    /// ParentName, then ParentId or ParentID, then "Unnamed". For example, a row with only
    /// AttachmentID "A1" shows as file "A1" under section "Unknown".
    /// </summary>
    private AttachmentBrowserFile BuildAttachmentBrowserFile(IReadOnlyDictionary<string, string> row) {
        var xeroId = FirstAttachmentValue(row, "XeroId", "AttachmentID", "AttachmentId", "Id");
        var fileName = FirstNonEmpty(FirstAttachmentValue(row, "FileName", "Name"), xeroId, "attachment");
        var section = FirstNonEmpty(FirstAttachmentValue(row, "ParentSection"), "Unknown");
        var parentName = FirstNonEmpty(FirstAttachmentValue(row, "ParentName"), FirstAttachmentValue(row, "ParentId", "ParentID"), "Unnamed");
        var mimeType = FirstAttachmentValue(row, "MimeType", "ContentType");
        // Missing or unparseable sizes become 0.
        var contentLength = ParseLong(FirstAttachmentValue(row, "ContentLength", "Size"));
        // The local path comes only from the match map and is not checked on disk here.
        var localPath = !string.IsNullOrWhiteSpace(xeroId) && _attachmentMatches.TryGetValue(xeroId, out var matchedPath)
            ? matchedPath
            : "";
        return new AttachmentBrowserFile(section, parentName, fileName, mimeType, contentLength, xeroId, localPath);
    }

    /// <summary>
    /// A file matches when any of its six text fields contains the search text, ignoring case.
    /// </summary>
    private static bool AttachmentBrowserFileMatches(AttachmentBrowserFile file, string search)
        => file.Section.Contains(search, StringComparison.OrdinalIgnoreCase)
            || file.ParentName.Contains(search, StringComparison.OrdinalIgnoreCase)
            || file.FileName.Contains(search, StringComparison.OrdinalIgnoreCase)
            || file.MimeType.Contains(search, StringComparison.OrdinalIgnoreCase)
            || file.XeroId.Contains(search, StringComparison.OrdinalIgnoreCase)
            || file.LocalPath.Contains(search, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns the first listed column that exists and is not blank, in the order given.
    /// Whitespace-only values are skipped, hits are returned untrimmed, and no hit gives "".
    /// </summary>
    private static string FirstAttachmentValue(IReadOnlyDictionary<string, string> row, params string[] fields) {
        foreach (var field in fields) {
            if (row.TryGetValue(field, out var value) && !string.IsNullOrWhiteSpace(value)) {
                return value;
            }
        }
        return "";
    }

    /// <summary>
    /// NumberStyles.Any with invariant culture accepts "1,024" as 1024 and "12.0" as 12. "12.5"
    /// fails because a long cannot hold the fraction, and failure or overflow both give 0.
    /// </summary>
    private static long ParseLong(string value)
        => long.TryParse(value, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : 0;

    /// <summary>
    /// Builds the text body written in place of a file that is not available locally. The xeroId is
    /// shown as passed, even when blank, while other blank fields read "Unknown" and a missing Url
    /// reads "N/A".
    /// </summary>
    private static string BuildAttachmentStructurePlaceholder(
        IReadOnlyDictionary<string, string> row,
        string xeroId,
        string mimeType,
        string contentLength)
    {
        // A fixed LF keeps the text identical whichever OS builds it.
        const string newline = "\n";

        string[] lines =
        [
            $"Original Filename: {FirstNonEmpty(FirstAttachmentValue(row, "FileName", "Name"), "Unknown")}",
            $"XeroId: {xeroId}",
            $"MimeType: {FirstNonEmpty(mimeType, "Unknown")}",
            $"ContentLength: {FirstNonEmpty(contentLength, "Unknown")} bytes",
            $"Parent Section: {FirstNonEmpty(FirstAttachmentValue(row, "ParentSection"), "Unknown")}",
            $"Parent Id: {FirstNonEmpty(FirstAttachmentValue(row, "ParentId", "ParentID"), "Unknown")}",
            $"Parent Name: {FirstNonEmpty(FirstAttachmentValue(row, "ParentName"), "Unknown")}",
            $"Xero API URL: {FirstNonEmpty(FirstAttachmentValue(row, "Url"), "N/A")}",
            "",
            "Note: This file is a placeholder. The actual attachment must be",
            "downloaded from the Xero API using authenticated access."
        ];

        return string.Join(newline, lines);
    }

    /// <summary>
    /// Emits one manifest CSV line with columns in this fixed order: section, id, original name,
    /// archive path, local path, placeholder flag, MIME type, size, parent id, parent name, Url.
    /// Every cell goes through CsvCell. A missing MIME type becomes application/octet-stream, and
    /// other missing fields become empty quoted cells.
    /// </summary>
    private static string AttachmentStructureManifestRow(
        IReadOnlyDictionary<string, string> row,
        string section,
        string xeroId,
        string originalFileName,
        string archivePath,
        string localPath,
        bool placeholder) => string.Join(",",
        CsvCell(section),
        CsvCell(xeroId),
        CsvCell(originalFileName),
        CsvCell(archivePath),
        CsvCell(localPath),
        CsvCell(placeholder ? "true" : "false"),
        CsvCell(FirstNonEmpty(FirstAttachmentValue(row, "MimeType", "ContentType"), "application/octet-stream")),
        CsvCell(FirstAttachmentValue(row, "ContentLength", "Size")),
        CsvCell(FirstAttachmentValue(row, "ParentId", "ParentID")),
        CsvCell(FirstAttachmentValue(row, "ParentName")),
        CsvCell(FirstAttachmentValue(row, "Url")));

    /// <summary>
    /// Checks exact types on the trimmed, lowercased value first, then substring fallbacks in
    /// order. "application/x-pdf" gives "pdf", "image/svg+xml" gives the raw subtype "svg+xml", and
    /// "application/zip" gives "bin". The result has no leading dot.
    /// </summary>
    private static string MimeToExtension(string mimeType) {
        var normalized = mimeType.Trim().ToLowerInvariant();
        return normalized switch {
            "application/pdf" => "pdf",
            "text/csv" => "csv",
            "text/plain" => "txt",
            "application/json" => "json",
            "image/jpeg" or "image/jpg" => "jpg",
            "image/png" => "png",
            "image/gif" => "gif",
            "image/webp" => "webp",
            "application/vnd.ms-excel" => "xls",
            "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet" => "xlsx",
            "application/msword" => "doc",
            "application/vnd.openxmlformats-officedocument.wordprocessingml.document" => "docx",
            _ when normalized.Contains("pdf", StringComparison.Ordinal) => "pdf",
            _ when normalized.Contains("spreadsheet", StringComparison.Ordinal) || normalized.Contains("excel", StringComparison.Ordinal) => "xlsx",
            _ when normalized.StartsWith("image/", StringComparison.Ordinal) => normalized["image/".Length..],
            _ => "bin"
        };
    }

    /// <summary>
    /// Only checked sections and statuses are passed, compared ordinally, so names must match the
    /// report data exactly including case.
    /// </summary>
    private AttachmentComplianceReport BuildAttachmentComplianceReport() {
        var selectedSections = AttachmentReportSections
            .Where(section => section.IsSelected)
            .Select(section => section.Name)
            .ToHashSet(StringComparer.Ordinal);
        var selectedStatuses = AttachmentReportStatuses
            .Where(status => status.IsSelected)
            .Select(status => status.Name)
            .ToHashSet(StringComparer.Ordinal);
        return _attachmentComplianceReportService.Build(
            CurrentReportData,
            SelectedAttachmentReportMode,
            selectedSections,
            selectedStatuses,
            AttachmentReportSearchText,
            _attachmentMatches);
    }

    /// <summary>
    /// Parseable values become yyyy-MM-dd, blank gives "", and unparseable text is returned
    /// unchanged. AssumeLocal treats a value without an offset as local, but a value with an offset
    /// is converted to local time first, which can move the printed day.
    /// </summary>
    private static string FormatReportDate(string value) {
        if (string.IsNullOrWhiteSpace(value)) {
            return "";
        }
        return DateTime.TryParse(
            value,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeLocal,
            out var parsed)
            ? parsed.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)
            : value;
    }

    /// <summary>
    /// Blank becomes "-". Invalid file-name characters for the current OS and both slash kinds
    /// become "_", so a value can never add folder levels to an entry path, e.g. "A/B Ltd" gives
    /// "A_B Ltd". The explicit slash replaces matter where the OS list lacks a backslash.
    /// </summary>
    private static string SafeZipSegment(string value) {
        var safe = string.IsNullOrWhiteSpace(value) ? "-" : value.Trim();
        foreach (var invalid in Path.GetInvalidFileNameChars()) {
            safe = safe.Replace(invalid, '_');
        }
        return safe.Replace('/', '_').Replace('\\', '_');
    }

    /// <summary>
    /// Claims a name in usedEntries, so callers need not add it again. On a clash it inserts -2,
    /// -3, … before the extension. With "docs/a.pdf" already used, it returns "docs/a-2.pdf", and
    /// the next call returns "docs/a-3.pdf". Clashes follow the set's own comparer.
    /// </summary>
    private static string UniqueZipEntry(string entryName, ISet<string> usedEntries) {
        var candidate = entryName;
        // GetDirectoryName may return backslashes, so they are turned back into forward slashes
        // for the rebuilt entry name.
        var folder = Path.GetDirectoryName(entryName)?.Replace('\\', '/') ?? "";
        var baseName = Path.GetFileNameWithoutExtension(entryName);
        var extension = Path.GetExtension(entryName);
        var counter = 2;
        while (!usedEntries.Add(candidate)) {
            candidate = string.IsNullOrWhiteSpace(folder)
                ? $"{baseName}-{counter}{extension}"
                : $"{folder}/{baseName}-{counter}{extension}";
            counter++;
        }

        return candidate;
    }

    /// <summary>
    /// Returns the checked rows if any are checked; otherwise it returns the live
    /// AttachmentReportRows collection itself, not a copy.
    /// </summary>
    private IEnumerable<AttachmentReportRowViewModel> SelectedOrVisibleAttachmentReportRows() {
        var selected = AttachmentReportRows.Where(row => row.IsSelected).ToList();
        return selected.Count > 0 ? selected : AttachmentReportRows;
    }

    /// <summary>
    /// Streams the file rather than loading it whole and returns 64 lowercase hex characters.
    /// </summary>
    private static async Task<string> Sha256FileAsync(string path, CancellationToken cancellationToken) {
        await using var stream = File.OpenRead(path);
        var digest = await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false);
        return Convert.ToHexString(digest).ToLowerInvariant();
    }

    /// <summary>
    /// Wraps every cell in quotes and doubles inner quotes, so `say "hi"` becomes `"say ""hi"""`. A
    /// leading =, +, -, @, tab or CR gets an apostrophe so spreadsheet programs read the cell as
    /// text, e.g. "-5" is written as "'-5". Null becomes an empty quoted cell.
    /// </summary>
    private static string CsvCell(string value) {
        var safe = value ?? "";
        if (safe.Length > 0 && "=+-@\t\r".Contains(safe[0], StringComparison.Ordinal)) {
            safe = "'" + safe;
        }
        return "\"" + safe.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
    }

    /// <summary>
    /// Has no quoting, so tabs and line breaks become spaces to keep one record per line, e.g.
    /// "a\r\nb" gives "a  b".
    /// </summary>
    private static string TsvCell(string value)
        => (value ?? "").Replace('\t', ' ').Replace("\r", " ", StringComparison.Ordinal).Replace("\n", " ", StringComparison.Ordinal);

    /// <summary>
    /// The match is case-sensitive, so "Sales" or any unknown type yields "Other".
    /// </summary>
    private static string TransactionTrailTypeLabel(string type)
        => type switch {
            "sales" => "Sales",
            "purchases" => "Purchases",
            "bank" => "Bank",
            "manual" => "Manual",
            _ => "Other"
        };

    /// <summary>
    /// Masking is delegated to the service with the event's contact name and merged tokens, and
    /// ShowNarrativePii decides whether values are revealed.
    /// </summary>
    private string RenderNarrativeSentence(NarrativeTimelineEvent timelineEvent)
        => NarrativeTimelineService.MaskSentence(
            timelineEvent.Sentence,
            timelineEvent.ContactName,
            MergeNarrativeTokens(timelineEvent.Tokens),
            ShowNarrativePii);

    /// <summary>
    /// Rebuilds the timeline report on every call to gather tokens from all events. When PII is
    /// hidden, any [C:…] or [U:…] token left after masking becomes six bullets.
    /// </summary>
    private string RenderNarrativeStoryText(string text) {
        var report = BuildNarrativeTimelineReport();
        var masked = NarrativeTimelineService.MaskSentence(
            text,
            "",
            MergeNarrativeTokens(report.Events),
            ShowNarrativePii);
        if (ShowNarrativePii) {
            return masked;
        }

        return Regex.Replace(masked, @"\[(?:C|U):[^\]]+\]", "••••••");
    }

    /// <summary>
    /// Returns "" when there are no events; otherwise it returns one System/User text block.
    /// </summary>
    private string BuildNarrativeStoryPrompt() {
        var parts = BuildNarrativeStoryPromptParts();
        return parts is null
            ? ""
            : $"System:\n{parts.Value.SystemPrompt}\n\nUser:\n{parts.Value.UserPrompt}";
    }

    /// <summary>
    /// Returns null when there are no events. Events are numbered from 1, each passed through
    /// SanitiseSentenceForAi, and the trailing newline is trimmed, e.g. "Events:\n1. …\n2. …".
    /// </summary>
    private (string Audience, string SystemPrompt, string UserPrompt)? BuildNarrativeStoryPromptParts() {
        var report = BuildNarrativeTimelineReport();
        if (report.Events.Count == 0) {
            return null;
        }

        // Checking the key first lets the later indexer lookup use the selected audience only when
        // it has a prompt, and "business-owner" otherwise.
        var audience = NarrativeAiSystemPrompts.ContainsKey(SelectedNarrativeStoryAudience)
            ? SelectedNarrativeStoryAudience
            : "business-owner";
        var recordLabel = string.IsNullOrWhiteSpace(NarrativeTimelineFocusedRecordId)
            ? "Narrative Timeline - Dataset"
            : NarrativeTimelineFocusLabel;
        var builder = new StringBuilder();
        builder.AppendLine($"Record: {recordLabel}");
        builder.AppendLine("Events:");
        for (var i = 0; i < report.Events.Count; i++) {
            builder.Append(System.Globalization.CultureInfo.InvariantCulture, $"{i + 1}. ");
            builder.AppendLine(SanitiseSentenceForAi(report.Events[i].Sentence, IncludeNarrativeHistoryNotesInStory));
        }
        return (audience, NarrativeAiSystemPrompts[audience], builder.ToString().TrimEnd());
    }

    /// <summary>
    /// The preview is capped at 900 characters plus "...", so at most 903 are shown; the full
    /// prompt is rebuilt wherever it is needed.
    /// </summary>
    private void UpdateNarrativeStoryPromptPreview() {
        var prompt = BuildNarrativeStoryPrompt();
        NarrativeStoryPromptPreview = string.IsNullOrWhiteSpace(prompt)
            ? "Generate a local prompt from the current Narrative Timeline events."
            : prompt.Length <= 900
                ? prompt
                : prompt[..900] + "...";
    }

    /// <summary>
    /// Every sentence has [U:…] tokens replaced by "a user". Only sentences starting with "History
    /// note on " get further treatment.
    /// </summary>
    private static string SanitiseSentenceForAi(string sentence, bool includeHistoryNotes) {
        var value = Regex.Replace(sentence, @"\[U:[^\]]+\]", "a user");
        if (!value.StartsWith("History note on ", StringComparison.OrdinalIgnoreCase)) {
            return value;
        }

        // IndexOf splits at the first ": ", so a ": " inside the note itself stays in the note.
        // A ": " inside the prefix moves the split into the prefix, and the later part of the
        // prefix then counts as note.
        var colonIndex = value.IndexOf(": ", StringComparison.Ordinal);
        if (colonIndex < 0) {
            return value;
        }
        // Without notes, everything after the first ": " is replaced by a fixed marker, so no note
        // text remains.
        if (!includeHistoryNotes) {
            return value[..colonIndex] + ": (history note present)";
        }

        var prefix = value[..colonIndex];
        var note = value[(colonIndex + 2)..];
        // Contact tokens, emails and phone-like numbers are redacted only inside the note, not in
        // the prefix.
        note = Regex.Replace(note, @"\[C:[^\]]+\]", "a contact");
        note = Regex.Replace(note, @"[a-zA-Z0-9._%+\-]+@[a-zA-Z0-9.\-]+\.[a-zA-Z]{2,}", "[email]");
        // Any run of 7 to 12 digits also matches, so an invoice number such as 1234567 becomes
        // [phone].
        note = Regex.Replace(note, @"\b(?:\+\d{1,3}[\s.\-]?)?\(?\d{1,4}\)?[\s.\-]?\d{3,4}[\s.\-]?\d{3,4}\b", "[phone]");
        // The 500-character cap applies after redaction, so the note can end up to 503 characters
        // long.
        if (note.Length > 500) {
            note = note[..500] + "...";
        }
        return prefix + ": " + note;
    }
}
