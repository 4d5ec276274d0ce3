namespace GardeVo.QuareVik.Core;

public sealed record RecordVersion
{
    public required string Snapshot { get; init; }

    public required IReadOnlyDictionary<string, string> Data { get; init; }

    public required string ChangeType { get; init; }

    /// <summary>
    /// Defaults to empty, so readers never need a null check.
    /// </summary>
    public IReadOnlyList<string> ChangedFields { get; init; } = Array.Empty<string>();
}
