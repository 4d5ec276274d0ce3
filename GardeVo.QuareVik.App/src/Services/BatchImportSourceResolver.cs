/*
 * Turns a batch-import folder or manifest into an ordered list of XML files, each paired with a
 * generated display name. ResolveFolder tries three sources in turn: manifest.json in the folder,
 * then backupset.xml files under a snapshots subfolder, then every .xml file in the tree. It moves
 * to the next source only when the earlier one yields no files. Manifests with the NZ format
 * version take a strict path that throws on any undeclared or absent snapshot, while other
 * manifests silently skip entries whose XML is missing. Display names combine a one-based
 * position, an id and an optional timestamp, reduced to file-name-safe characters.
 */
using System.Globalization;
using System.Text.Json;

namespace GardeVo.QuareVik.App.Services;

public sealed class BatchImportSourceResolver
{
    /// <summary>
    /// Matched ordinally against formatVersion, so a value differing only in case falls through to
    /// the generic snapshots handling.
    /// </summary>
    private const string NzManifestFormatVersion = "nz-v3.0-core-xml-1.0";

    /// <summary>
    /// Tried in order by FirstString, and the first non-blank string or number wins, so
    /// backupXmlPath beats path when both are present.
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

    /// <summary>
    /// Order sets preference: a start time is used over a completion time when a snapshot has both.
    /// </summary>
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

    /// <summary>
    /// A manifest that parses but resolves to zero files falls through to the snapshots scan. A
    /// malformed manifest.json throws JsonException, and an NZ manifest problem throws
    /// InvalidDataException; neither is caught here, so no fallback happens in those cases.
    /// </summary>
    public IReadOnlyList<BatchImportSourceFile> ResolveFolder(string folderPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folderPath);

        if (!Directory.Exists(folderPath))
        {
            throw new DirectoryNotFoundException($"Batch import folder does not exist: {folderPath}");
        }

        var manifestPath = Path.Combine(folderPath, "manifest.json");
        if (File.Exists(manifestPath))
        {
            var manifestFiles = ResolveManifest(manifestPath);
            if (manifestFiles.Count > 0)
            {
                return manifestFiles;
            }
        }

        var snapshotFolderFiles = ResolveSnapshotFolderBackupsets(folderPath);
        if (snapshotFolderFiles.Count > 0)
        {
            return snapshotFolderFiles;
        }

        // Sorting by relative path, ignoring case, gives a stable order regardless of enumeration
        // order; the index is only used for the fallback name.
        return Directory.EnumerateFiles(folderPath, "*.xml", SearchOption.AllDirectories)
            .OrderBy(path => Path.GetRelativePath(folderPath, path), StringComparer.OrdinalIgnoreCase)
            .Select((path, index) => new BatchImportSourceFile(
                BuildLooseXmlDisplayName(folderPath, path, index),
                path))
            .ToList();
    }

    public IReadOnlyList<BatchImportSourceFile> ResolveManifest(string manifestPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(manifestPath);

        if (!File.Exists(manifestPath))
        {
            throw new FileNotFoundException("Batch import manifest does not exist.", manifestPath);
        }

        using var manifestStream = File.OpenRead(manifestPath);
        using var manifest = JsonDocument.Parse(manifestStream);
        // Relative paths in the manifest resolve against the manifest's own directory, or the
        // current directory when it has none.
        var root = Path.GetDirectoryName(manifestPath) ?? Directory.GetCurrentDirectory();

        if (manifest.RootElement.TryGetProperty("formatVersion", out var formatVersionElement) &&
            string.Equals(
                formatVersionElement.GetString(),
                NzManifestFormatVersion,
                StringComparison.Ordinal))
        {
            return ResolveNzManifest(root, manifest.RootElement);
        }

        // Returning an empty list rather than throwing lets ResolveFolder fall back to scanning
        // the folder.
        if (!manifest.RootElement.TryGetProperty("snapshots", out var snapshotsElement) ||
            snapshotsElement.ValueKind != JsonValueKind.Array)
        {
            return [];
        }

        var resolved = new List<BatchImportSourceFile>();
        var index = 0;
        foreach (var snapshot in snapshotsElement.EnumerateArray())
        {
            // The counter advances before the skip check, so skipped entries still consume a
            // number: if entry 2 is missing, the names run 0001 then 0003.
            index++;
            var id = FirstString(snapshot, SnapshotIdProperties);
            var xmlPath = ResolveManifestXmlPath(root, snapshot, id);
            if (xmlPath is null || !File.Exists(xmlPath))
            {
                continue;
            }

            var timestamp = FirstString(snapshot, SnapshotTimestampProperties);
            resolved.Add(new BatchImportSourceFile(
                BuildManifestDisplayName(index, id, timestamp),
                xmlPath));
        }

        return resolved;
    }

    private static IReadOnlyList<BatchImportSourceFile> ResolveNzManifest(
        string root,
        JsonElement manifest)
    {
        if (!manifest.TryGetProperty("backupLibraries", out var snapshotsElement) ||
            snapshotsElement.ValueKind != JsonValueKind.Array ||
            !manifest.TryGetProperty("files", out var filesElement) ||
            filesElement.ValueKind != JsonValueKind.Array)
        {
            throw new InvalidDataException(
                "The NZ evidence manifest is missing its backupLibraries or files collection.");
        }

        // Declared paths are compared ordinally, so a file entry must read exactly
        // snapshots/{id}/backup.xml, with forward slashes and matching case.
        var declaredPaths = filesElement.EnumerateArray()
            .Select(file => FirstString(file, ["path"]))
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .ToHashSet(StringComparer.Ordinal);
        var resolved = new List<BatchImportSourceFile>();
        var index = 0;
        foreach (var snapshot in snapshotsElement.EnumerateArray())
        {
            index++;
            var id = FirstString(snapshot, ["backupLibraryId"]) ??
                     throw new InvalidDataException("An NZ evidence manifest backup library has no id.");
            // The NZ layout uses backup.xml, unlike the backupset.xml name used by the generic
            // manifest and folder scan.
            var declaredPath = $"snapshots/{id}/backup.xml";
            if (!declaredPaths.Contains(declaredPath))
            {
                throw new InvalidDataException(
                    $"The NZ evidence manifest does not declare snapshot {id}.");
            }

            // An id containing .. segments that would lead outside the manifest's directory is
            // rejected here, even if it was declared in files.
            var xmlPath = ResolvePathWithinRoot(root, declaredPath);
            if (!File.Exists(xmlPath))
            {
                throw new InvalidDataException(
                    $"The NZ evidence artifact is missing declared snapshot {id}.");
            }

            var timestamp = FirstString(snapshot, ["completedOnUtc"]);
            resolved.Add(new BatchImportSourceFile(
                BuildManifestDisplayName(index, id, timestamp),
                xmlPath));
        }

        return resolved;
    }

    /// <summary>
    /// Both paths are made absolute, and the prefix gets a trailing separator so that a sibling
    /// such as root2 is not taken as lying inside root. The comparison is ordinal and
    /// case-sensitive.
    /// </summary>
    private static string ResolvePathWithinRoot(string root, string relativePath)
    {
        var fullRoot = Path.GetFullPath(root);
        var fullPath = Path.GetFullPath(Path.Combine(
            fullRoot,
            relativePath.Replace('/', Path.DirectorySeparatorChar)));
        var rootPrefix = fullRoot.EndsWith(Path.DirectorySeparatorChar)
            ? fullRoot
            : fullRoot + Path.DirectorySeparatorChar;
        if (!fullPath.StartsWith(rootPrefix, StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                "The NZ evidence manifest contains a path outside the artifact root.");
        }

        return fullPath;
    }

    /// <summary>
    /// Finds backupset.xml at any depth under snapshots and takes each file's immediate parent
    /// folder name as its snapshot id.
    /// </summary>
    private static IReadOnlyList<BatchImportSourceFile> ResolveSnapshotFolderBackupsets(string folderPath)
    {
        var snapshotsPath = Path.Combine(folderPath, "snapshots");
        if (!Directory.Exists(snapshotsPath))
        {
            return [];
        }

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
    /// An explicit path wins. A rooted path is used as given, and a relative one is combined with
    /// root and normalized. Without a path, the id gives the conventional
    /// snapshots/{id}/backupset.xml location. With neither, null makes the caller skip the entry.
    /// </summary>
    private static string? ResolveManifestXmlPath(string root, JsonElement snapshot, string? id)
    {
        var xmlPathValue = FirstString(snapshot, ManifestXmlPathProperties);
        if (!string.IsNullOrWhiteSpace(xmlPathValue))
        {
            return Path.IsPathRooted(xmlPathValue)
                ? xmlPathValue
                : Path.GetFullPath(Path.Combine(root, xmlPathValue));
        }

        if (!string.IsNullOrWhiteSpace(id))
        {
            return Path.Combine(root, "snapshots", id, "backupset.xml");
        }

        return null;
    }

    /// <summary>
    /// The id falls back to the index. For example, index 7 with no id and no timestamp gives
    /// 0007-snapshot-7.xml; adding an id abc and a parseable timestamp gives 0007-snapshot-{UTC
    /// time}-abc.xml.
    /// </summary>
    private static string BuildManifestDisplayName(int index, string? id, string? timestamp)
    {
        var safeId = SanitizeFileName(string.IsNullOrWhiteSpace(id) ? index.ToString(CultureInfo.InvariantCulture) : id);
        var formattedTimestamp = FormatTimestampForFileName(timestamp);
        return formattedTimestamp is null
            ? $"{index:D4}-snapshot-{safeId}.xml"
            : $"{index:D4}-snapshot-{formattedTimestamp}-{safeId}.xml";
    }

    /// <summary>
    /// Flattens the relative path into one name, so sub/a.xml becomes sub-a.xml. The numbered
    /// backup name is used only when nothing remains.
    /// </summary>
    private static string BuildLooseXmlDisplayName(string root, string path, int index)
    {
        var relativePath = Path.GetRelativePath(root, path)
            .Replace(Path.DirectorySeparatorChar, '-')
            .Replace(Path.AltDirectorySeparatorChar, '-');
        var safeName = SanitizeFileName(relativePath);
        return string.IsNullOrWhiteSpace(safeName) ? $"{index + 1:D4}-backup.xml" : safeName;
    }

    /// <summary>
    /// Values that parse as int become twelve-digit zero-padded strings, so 42 becomes
    /// 000000000042. Anything else is compared as it stands.
    /// </summary>
    private static string SnapshotSortKey(string value)
    {
        return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number)
            ? number.ToString("D12", CultureInfo.InvariantCulture)
            : value;
    }

    /// <summary>
    /// Reads metadata.json beside the backupset file. A JSON or IO error only loses the timestamp
    /// instead of failing the whole scan.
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

    /// <summary>
    /// Non-object elements yield null. Blank values are skipped so the next candidate name is
    /// tried.
    /// </summary>
    private static string? FirstString(JsonElement element, IReadOnlyList<string> propertyNames)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        foreach (var propertyName in propertyNames)
        {
            if (element.TryGetProperty(propertyName, out var value) &&
                ValueAsString(value) is { } stringValue &&
                !string.IsNullOrWhiteSpace(stringValue))
            {
                return stringValue;
            }
        }

        return null;
    }

    /// <summary>
    /// Integral numbers are formatted invariantly, and other numbers keep their raw JSON text, so
    /// 1.50 stays 1.50. Booleans, nulls, arrays and objects count as absent.
    /// </summary>
    private static string? ValueAsString(JsonElement element)
    {
        return element.ValueKind switch
        {
            JsonValueKind.String => element.GetString(),
            JsonValueKind.Number when element.TryGetInt64(out var number) => number.ToString(CultureInfo.InvariantCulture),
            JsonValueKind.Number => element.GetRawText(),
            _ => null
        };
    }

    /// <summary>
    /// AssumeUniversal treats offset-less values as UTC. The result is converted to UTC and written
    /// with hyphens instead of colons. Unparseable text is kept but sanitized.
    /// </summary>
    private static string? FormatTimestampForFileName(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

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

    /// <summary>
    /// Every invalid file-name character becomes a hyphen. The colon is replaced separately because
    /// the invalid set depends on the platform and may not include it.
    /// </summary>
    private static string SanitizeFileName(string value)
    {
        var invalidChars = Path.GetInvalidFileNameChars();
        var sanitized = new string(value
            .Select(character => invalidChars.Contains(character) ? '-' : character)
            .ToArray());

        return sanitized.Replace(':', '-');
    }
}

/// <summary>
/// Pairs the generated display name with the path of the XML file to import.
/// </summary>
public sealed record BatchImportSourceFile(
    string DisplayName,
    string Path);
