using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml;
using GardeVo.QuareVik.App.ViewModels;
using GardeVo.QuareVik.Core;

namespace GardeVo.QuareVik.Import;

/// <summary>
/// One backup of a batch. OpenContent returns a stream the caller owns; it is read, not disposed.
/// </summary>
public sealed record BatchXmlInput(string FileName, Func<Stream> OpenContent);

/// <summary>
/// Imports a series of Xero XML backups as snapshots of one workspace. Snapshots are taken in
/// ordinal file-name order, which BatchImportSourceResolver numbers chronologically. A later
/// backup may be incremental: a record missing from it is kept as it last stood.
/// </summary>
public sealed partial class BatchXmlImportService
{
    private static readonly string[] BookkeepingHeaders = ["_snapshot", "_firstSeen", "_changeType", "_versions"];

    /// <summary>
    /// A malformed backup stops the whole batch with an InvalidDataException naming the file.
    /// </summary>
    public Task<BatchImportResult> ImportAsync(IReadOnlyList<BatchXmlInput> inputs, CancellationToken cancellationToken = default)
    {
        return Task.Run(() => Import(inputs, cancellationToken), cancellationToken);
    }

    private static BatchImportResult Import(IReadOnlyList<BatchXmlInput> inputs, CancellationToken cancellationToken)
    {
        var observations = new List<SnapshotObservation>();
        // Section -> record key -> versions, in snapshot order.
        var timeline = new Dictionary<string, Dictionary<string, List<RecordVersion>>>(StringComparer.Ordinal);
        foreach (var input in inputs.OrderBy(input => input.FileName, StringComparer.Ordinal))
        {
            var label = Path.GetFileNameWithoutExtension(input.FileName);
            // The view model keys snapshots by label, so a repeated file name gets a suffix.
            for (var copy = 2; observations.Any(observation => observation.Label == label); copy++)
            {
                label = $"{Path.GetFileNameWithoutExtension(input.FileName)} ({copy})";
            }

            List<(string Name, List<Dictionary<string, string>> Rows)> sections;
            try
            {
                using var reader = XeroXmlParser.CreateReader(input.OpenContent());
                sections = XeroXmlParser.ReadBackup(reader, cancellationToken).Sections;
            }
            catch (XmlException exception)
            {
                throw new InvalidDataException($"{input.FileName} is not a readable XML backup: {exception.Message}", exception);
            }

            observations.Add(new SnapshotObservation(label, label, SnapshotDate(label), observations.Count));
            foreach (var (section, rows) in sections.Where(section => section.Rows.Count > 0))
            {
                if (!timeline.TryGetValue(section, out var records))
                {
                    records = new Dictionary<string, List<RecordVersion>>(StringComparer.Ordinal);
                    timeline[section] = records;
                }

                AddVersions(records, rows, label);
            }
        }

        var tables = timeline.ToDictionary(
            section => section.Key,
            section => XeroXmlParser.ToTable(section.Key, section.Value.Values.Select(LatestRow).ToList(), BookkeepingHeaders),
            StringComparer.Ordinal);
        return new BatchImportResult
        {
            Data = new ReportData { Tables = tables },
            Snapshots = observations.Select(observation => observation.Label).ToList(),
            Observations = observations,
            Timeline = timeline.ToDictionary(
                section => section.Key,
                section => (IReadOnlyDictionary<string, IReadOnlyList<RecordVersion>>)section.Value.ToDictionary(
                    record => record.Key,
                    record => (IReadOnlyList<RecordVersion>)record.Value,
                    StringComparer.Ordinal),
                StringComparer.Ordinal)
        };
    }

    /// <summary>
    /// A record seen for the first time gets a "new" version, and a changed one a "modified"
    /// version listing the changed fields; an unchanged record adds nothing.
    /// </summary>
    private static void AddVersions(Dictionary<string, List<RecordVersion>> records, List<Dictionary<string, string>> rows, string snapshot)
    {
        var keysInSnapshot = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var row in rows)
        {
            var key = MainWindowViewModel.BatchTimelineRecordKey(row);
            if (key is null)
            {
                continue;
            }

            // Rows sharing a key within one backup (lines of one journal) are kept apart by their
            // position among those rows.
            var occurrence = keysInSnapshot[key] = keysInSnapshot.GetValueOrDefault(key) + 1;
            if (occurrence > 1)
            {
                key += "#" + occurrence.ToString(CultureInfo.InvariantCulture);
            }

            if (!records.TryGetValue(key, out var versions))
            {
                records[key] = [new RecordVersion { Snapshot = snapshot, Data = row, ChangeType = "new" }];
                continue;
            }

            var previous = versions[^1].Data;
            var changedFields = previous.Keys.Union(row.Keys)
                .Where(field => previous.GetValueOrDefault(field, "") != row.GetValueOrDefault(field, ""))
                .ToList();
            if (changedFields.Count > 0)
            {
                versions.Add(new RecordVersion { Snapshot = snapshot, Data = row, ChangeType = "modified", ChangedFields = changedFields });
            }
        }
    }

    private static IReadOnlyDictionary<string, string> LatestRow(List<RecordVersion> versions)
    {
        var row = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["_snapshot"] = versions[^1].Snapshot,
            ["_firstSeen"] = versions[0].Snapshot,
            ["_changeType"] = versions[^1].ChangeType,
            ["_versions"] = versions.Count.ToString(CultureInfo.InvariantCulture)
        };
        foreach (var (field, value) in versions[^1].Data)
        {
            row[field] = value;
        }

        return row;
    }

    /// <summary>
    /// The date in a snapshot name, as BatchImportSourceResolver writes it
    /// ("0001-snapshot-2024-03-31T09-30-00-id"), or "" when there is none.
    /// </summary>
    private static string SnapshotDate(string label)
    {
        var match = SnapshotDatePattern().Match(label);
        if (!match.Success)
        {
            return "";
        }

        return match.Groups["time"].Success
            ? $"{match.Groups["date"].Value} {match.Groups["time"].Value.Replace('-', ':')}"
            : match.Groups["date"].Value;
    }

    [GeneratedRegex(@"(?<date>\d{4}-\d{2}-\d{2})(?:T(?<time>\d{2}-\d{2}-\d{2}))?")]
    private static partial Regex SnapshotDatePattern();
}
