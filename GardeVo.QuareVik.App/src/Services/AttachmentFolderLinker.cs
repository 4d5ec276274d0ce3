/*
 * Matches the rows of a report's Attachments table to files anywhere under a folder, by comparing
 * each row's identifier with file names (without extension) regardless of case. LinkFolder indexes
 * the folder's files once, then scans the rows and uses FirstValue to pick each row's identifier.
 */
using GardeVo.QuareVik.Core;

namespace GardeVo.QuareVik.App.Services;

public sealed record AttachmentLinkResult(
    string FolderPath,
    int AttachmentRows,
    int MatchedFiles,
    IReadOnlyDictionary<string, string> Matches);

public sealed class AttachmentFolderLinker
{
    /// <summary>
    /// Checked in this order, and the first field with a non-blank value supplies the row's
    /// identifier.
    /// </summary>
    private static readonly string[] AttachmentIdFields = ["XeroId", "Id", "AttachmentID", "AttachmentId"];

    public AttachmentLinkResult LinkFolder(ReportData reportData, string folderPath)
    {
        ArgumentNullException.ThrowIfNull(reportData);
        ArgumentException.ThrowIfNullOrWhiteSpace(folderPath);

        if (!Directory.Exists(folderPath))
        {
            throw new DirectoryNotFoundException("Attachment folder was not found: " + folderPath);
        }

        if (!reportData.Tables.TryGetValue("Attachments", out var attachments))
        {
            // A report with no Attachments table is not an error: it gives zero rows and an empty
            // map.
            return new AttachmentLinkResult(folderPath, 0, 0, new Dictionary<string, string>());
        }

        // Subfolders are searched too; files that share a base name, such as A1.pdf and a1.png,
        // fall under one key and only the first path enumerated is kept.
        var files = Directory.EnumerateFiles(folderPath, "*", SearchOption.AllDirectories)
            .GroupBy(path => Path.GetFileNameWithoutExtension(path), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        // Keys are ordinal, so identifiers that differ only in case stay separate, though both can
        // map to the same file.
        var matches = new Dictionary<string, string>(StringComparer.Ordinal);

        foreach (var row in attachments.Rows)
        {
            var id = FirstValue(row, AttachmentIdFields);
            if (!string.IsNullOrWhiteSpace(id) && files.TryGetValue(id, out var match))
            {
                matches[id] = match;
            }
        }

        // MatchedFiles counts distinct identifiers, so several rows with one identifier count
        // once.
        return new AttachmentLinkResult(folderPath, attachments.RowCount, matches.Count, matches);
    }

    private static string FirstValue(IReadOnlyDictionary<string, string> row, IReadOnlyList<string> fields)
    {
        foreach (var field in fields)
        {
            if (row.TryGetValue(field, out var value) && !string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
        }

        return "";
    }
}
