/*
 * Turns a batch-import folder or a JSON manifest into an ordered list of XML files to import, each
 * paired with a generated display name. ResolveFolder tries three sources in turn: a manifest.json
 * in the folder, then backupset.xml files under a snapshots subfolder, then every .xml file
 * beneath the folder, and the first source that yields any file wins. Manifest and snapshot
 * entries are named from a four-digit position, an optional timestamp and an id, while loose files
 * are named from their relative path. Every JSON read goes through FirstString, which takes the
 * first non-blank value from an ordered list of candidate property names.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace GardeVo.QuareVik.App.Services;

public sealed record BatchImportSourceFile(string DisplayName, string Path);

public sealed class BatchImportSourceResolver
{
    /// <summary>
    /// Candidates are tried in this order and the first non-blank value wins, so "backupXmlPath"
    /// beats "path" when an entry has both.
    /// </summary>
    private static readonly string[] ManifestXmlPathProperties =
    [
        "backupXmlPath",
        "backupsetXmlPath",
        "backupsetPath",
        "xmlPath",
        "filePath",
        "path"
    ];
    private static readonly string[] SnapshotIdProperties =
    [
        "backupLibraryId",
        "snapshotId",
        "backupId",
        "id"
    ];
    private static readonly string[] SnapshotTimestampProperties =
    [
        "backupStartedUtc",
        "backupCompletedUtc",
        "capturedDateUtc",
        "capturedAt",
        "snapshotDate",
        "generatedTimestamp",
        "createdAt"
    ];

    public IReadOnlyList<BatchImportSourceFile> ResolveFolder(string folderPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folderPath);

        if (!Directory.Exists(folderPath))
        {
            throw new DirectoryNotFoundException($"Batch import folder does not exist: {folderPath}");
        }

        // A manifest that resolves to no existing files does not end the search; control falls
        // through to the snapshot folder and then to loose XML files.
        var manifestPath = Path.Combine(folderPath, "manifest.json");
        if (File.Exists(manifestPath))
        {
            var manifestFiles = ResolveManifest(manifestPath);
            if (manifestFiles.Count > 0)
            {
                return manifestFiles;
            }
        }

        var snapshotFiles = ResolveSnapshotFolderBackupsets(folderPath);
        if (snapshotFiles.Count > 0)
        {
            return snapshotFiles;
        }

        // Sorting by relative path, ignoring case, keeps the order stable across runs; the index
        // is the position after sorting and only shows in a name when the sanitized path is blank.
        return Directory.EnumerateFiles(folderPath, "*.xml", SearchOption.AllDirectories)
            .OrderBy(path => Path.GetRelativePath(folderPath, path), StringComparer.OrdinalIgnoreCase)
            .Select((path, index) => new BatchImportSourceFile(BuildLooseXmlDisplayName(folderPath, path, index), path))
            .ToList();
    }

    /// <summary>
    /// Entries with no usable path, or whose file does not exist, are skipped without error, and a
    /// malformed manifest lets the JsonException from JsonDocument.Parse reach the caller.
    /// </summary>
    public IReadOnlyList<BatchImportSourceFile> ResolveManifest(string manifestPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(manifestPath);

        if (!File.Exists(manifestPath))
        {
            throw new FileNotFoundException("Batch import manifest does not exist.", manifestPath);
        }

        using var stream = File.OpenRead(manifestPath);
        using var document = JsonDocument.Parse(stream);
        var root = document.RootElement;
        if (!root.TryGetProperty("snapshots", out var snapshots) ||
            snapshots.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<BatchImportSourceFile>();
        }

        // When GetDirectoryName gives null, relative paths resolve against the current directory
        // instead.
        var manifestDirectory = Path.GetDirectoryName(manifestPath) ?? Directory.GetCurrentDirectory();
        var snapshotIndex = 0;
        var resolvedFiles = new List<BatchImportSourceFile>();
        foreach (var snapshot in snapshots.EnumerateArray())
        {
            // The counter advances before any skip, so names keep their manifest positions: if the
            // second of three entries is missing, the results are numbered 0001 and 0003.
            snapshotIndex++;
            var id = FirstString(snapshot, SnapshotIdProperties);
            var resolvedPath = ResolveManifestXmlPath(manifestDirectory, snapshot, id);
            if (resolvedPath is null || !File.Exists(resolvedPath))
            {
                continue;
            }

            var timestamp = FirstString(snapshot, SnapshotTimestampProperties);
            resolvedFiles.Add(new BatchImportSourceFile(
                BuildManifestDisplayName(snapshotIndex, id, timestamp),
                resolvedPath));
        }

        return resolvedFiles;
    }

    private static IReadOnlyList<BatchImportSourceFile> ResolveSnapshotFolderBackupsets(string folderPath)
    {
        var snapshotsPath = Path.Combine(folderPath, "snapshots");
        if (!Directory.Exists(snapshotsPath))
        {
            return Array.Empty<BatchImportSourceFile>();
        }

        // Files are ordered by their parent folder name through SnapshotSortKey, with the full
        // path breaking ties; index + 1 counts only the files found, so numbering has no gaps.
        return Directory.EnumerateFiles(snapshotsPath, "backupset.xml", SearchOption.AllDirectories)
            .OrderBy(path => SnapshotSortKey(Path.GetFileName(Path.GetDirectoryName(path)) ?? ""), StringComparer.Ordinal)
            .ThenBy(path => path, StringComparer.OrdinalIgnoreCase)
            .Select((path, index) =>
            {
                var id = Path.GetFileName(Path.GetDirectoryName(path));
                var timestamp = TryReadSnapshotMetadataTimestamp(path);
                return new BatchImportSourceFile(
                    BuildManifestDisplayName(index + 1, id, timestamp),
                    path);
            })
            .ToList();
    }

    /// <summary>
    /// A declared path wins: a rooted one is returned as given, and a relative one is combined with
    /// the manifest directory and normalised. Otherwise the id points at
    /// snapshots/&lt;id&gt;/backupset.xml, and with neither the entry cannot be resolved.
    /// </summary>
    private static string? ResolveManifestXmlPath(string root, JsonElement snapshot, string? id)
    {
        var declaredPath = FirstString(snapshot, ManifestXmlPathProperties);
        if (!string.IsNullOrWhiteSpace(declaredPath))
        {
            return Path.IsPathRooted(declaredPath)
                ? declaredPath
                : Path.GetFullPath(Path.Combine(root, declaredPath));
        }

        if (!string.IsNullOrWhiteSpace(id))
        {
            return Path.Combine(root, "snapshots", id, "backupset.xml");
        }

        return null;
    }

    private static string BuildManifestDisplayName(int index, string? id, string? timestamp)
    {
        // With no id the position stands in, so index 7 with no id and no timestamp gives
        // "0007-snapshot-7.xml".
        var safeId = SanitizeFileName(string.IsNullOrWhiteSpace(id) ? index.ToString(CultureInfo.InvariantCulture) : id);
        var safeTimestamp = FormatTimestampForFileName(timestamp);
        return safeTimestamp is null
            ? $"{index:D4}-snapshot-{safeId}.xml"
            : $"{index:D4}-snapshot-{safeTimestamp}-{safeId}.xml";
    }

    private static string BuildLooseXmlDisplayName(string root, string path, int index)
    {
        // Both separator kinds become '-', so "a/b.xml" under the root gives "a-b.xml".
        var safeName = SanitizeFileName(Path.GetRelativePath(root, path).Replace(Path.DirectorySeparatorChar, '-').Replace(Path.AltDirectorySeparatorChar, '-'));
        return string.IsNullOrWhiteSpace(safeName)
            ? $"{index + 1:D4}-backup.xml"
            : safeName;
    }

    private static string SnapshotSortKey(string value)
    {
        // Zero-padding numeric names to 12 digits makes the ordinal sort numeric: "2" becomes
        // "000000000002" and sorts before "10" as "000000000010". Names that are not integers are
        // compared as they are.
        return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var numeric)
            ? numeric.ToString("D12", CultureInfo.InvariantCulture)
            : value;
    }

    /// <summary>
    /// A missing, malformed or unreadable metadata.json yields null, so the display name simply
    /// leaves out the timestamp instead of failing the import.
    /// </summary>
    private static string? TryReadSnapshotMetadataTimestamp(string backupsetPath)
    {
        var metadataPath = Path.Combine(Path.GetDirectoryName(backupsetPath) ?? "", "metadata.json");
        if (!File.Exists(metadataPath))
        {
            return null;
        }

        try
        {
            using var stream = File.OpenRead(metadataPath);
            using var document = JsonDocument.Parse(stream);
            return FirstString(document.RootElement, SnapshotTimestampProperties);
        }
        catch (JsonException)
        {
            return null;
        }
        catch (IOException)
        {
            return null;
        }
    }

    private static string? FirstString(JsonElement element, IReadOnlyList<string> propertyNames)
    {
        // Anything other than an object yields null, and a present property whose value is blank
        // or of another kind is passed over in favour of the next candidate.
        if (element.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        foreach (var propertyName in propertyNames)
        {
            if (!element.TryGetProperty(propertyName, out var property))
            {
                continue;
            }

            var value = ValueAsString(property);
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
        }

        return null;
    }

    private static string? ValueAsString(JsonElement element)
    {
        // Integers that fit a long are formatted invariantly, other numbers keep their raw JSON
        // text (1.5 stays "1.5"), and booleans, nulls, arrays and objects give null.
        return element.ValueKind switch
        {
            JsonValueKind.String => element.GetString(),
            JsonValueKind.Number when element.TryGetInt64(out var number) => number.ToString(CultureInfo.InvariantCulture),
            JsonValueKind.Number => element.GetRawText(),
            _ => null
        };
    }

    private static string? FormatTimestampForFileName(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // AssumeUniversal reads a zone-less string as UTC; a parsed value is converted to UTC and
        // formatted with hyphens in place of colons so it fits in a file name. Text that does not
        // parse is sanitized and used as it is.
        if (DateTimeOffset.TryParse(
                value,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AllowWhiteSpaces,
                out var parsed))
        {
            return parsed.ToUniversalTime().ToString("yyyy-MM-ddTHH-mm-ss", CultureInfo.InvariantCulture);
        }

        return SanitizeFileName(value);
    }

    private static string SanitizeFileName(string value)
    {
        var invalidChars = Path.GetInvalidFileNameChars();
        var builder = new StringBuilder(value.Length);
        foreach (var character in value)
        {
            builder.Append(invalidChars.Contains(character) ? '-' : character);
        }

        // Colons are replaced explicitly because GetInvalidFileNameChars does not include ':' on
        // every platform, and a colon would otherwise survive into the name.
        return builder.ToString().Replace(':', '-');
    }
}
