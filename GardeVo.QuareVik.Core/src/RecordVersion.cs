using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace GardeVo.QuareVik.Core;

/// <summary>
/// A record's state in one snapshot. ChangedFields defaults to empty, so a version that sets
/// nothing still yields an empty list rather than null.
/// </summary>
public sealed record RecordVersion
{
    /// <summary>The snapshot this version belongs to.</summary>
    public required string Snapshot { get; init; }

    /// <summary>The record's fields as they stand at that point.</summary>
    public required IReadOnlyDictionary<string, string> Data { get; init; }

    /// <summary>How this version came to be.</summary>
    public required string ChangeType { get; init; }

    /// <summary>
    /// Fields that differ from the prior snapshot's version of this record.
    /// Defaults to empty, so readers never need a null check.
    /// </summary>
    public IReadOnlyList<string> ChangedFields { get; init; } = Array.Empty<string>();
}
