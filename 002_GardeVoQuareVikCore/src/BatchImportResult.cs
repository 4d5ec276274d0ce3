namespace GardeVo.QuareVik.Core;

public sealed record BatchImportResult
{
    /// <summary>
    /// Unlike the required members, this may be omitted and is then empty.
    /// </summary>
    public IReadOnlyList<SnapshotObservation> Observations { get; init; } = Array.Empty<SnapshotObservation>();

    public required ReportData Data { get; init; }

    public required IReadOnlyList<string> Snapshots { get; init; }

    public required IReadOnlyDictionary<string, IReadOnlyDictionary<string, IReadOnlyList<RecordVersion>>> Timeline { get; init; }
}
