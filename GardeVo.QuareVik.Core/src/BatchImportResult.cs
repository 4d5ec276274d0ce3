using System.Collections.Generic;

namespace GardeVo.QuareVik.Core;

/// <summary>
/// The outcome of a batch import: the multi-snapshot report, the snapshot
/// labels, and — per snapshot — the version history of each entity.
/// </summary>
public sealed record BatchImportResult
{
    /// <summary>
    /// Unlike the required members, this may be omitted and is then empty.
    /// </summary>
    public IReadOnlyList<SnapshotObservation> Observations { get; init; } = Array.Empty<SnapshotObservation>();

    /// <summary>
    /// A single report that spans every snapshot, kept alongside the per-snapshot timeline.
    /// </summary>
    public required ReportData Data { get; init; }

    /// <summary>
    /// Labels for the snapshots, which are also the keys the timeline is looked up by.
    /// </summary>
    public required IReadOnlyList<string> Snapshots { get; init; }

    /// <summary>
    /// Snapshot → (entity type → entity key → versions).
    /// </summary>
    public required IReadOnlyDictionary<string,
        IReadOnlyDictionary<string, IReadOnlyList<RecordVersion>>> Timeline { get; init; }
}
