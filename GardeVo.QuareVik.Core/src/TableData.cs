using System.Collections.Generic;

namespace GardeVo.QuareVik.Core;

/// <summary>
/// One exported spreadsheet sheet as generic table data.
/// </summary>
public sealed record TableData
{
    /// <summary>
    /// Column order as exported. Row dictionaries are keyed by these names.
    /// </summary>
    public required IReadOnlyList<string> Headers { get; init; }

    /// <summary>
    /// Each row maps a header to its cell text.
    /// </summary>
    public required IReadOnlyList<IReadOnlyDictionary<string, string>> Rows { get; init; }

    /// <summary>Headers that hold personal information.</summary>
    public required IReadOnlyList<string> PiiColumns { get; init; }

    /// <summary>
    /// Computed from Rows, so it always matches the row list.
    /// </summary>
    public int RowCount => Rows.Count;
}
