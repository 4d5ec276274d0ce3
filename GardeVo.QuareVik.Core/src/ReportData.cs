using System.Linq;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace GardeVo.QuareVik.Core;

/// <summary>
/// Section name → table. A section absent from the export is simply not a
/// key.
/// </summary>
public sealed record ReportData
{
    public required IReadOnlyDictionary<string, TableData> Tables { get; init; }

    /// <summary>
    /// One shared instance with no tables. Its TableCount and TotalRows are both zero.
    /// </summary>
    public static ReportData Empty { get; } = new()
    {
        Tables = new Dictionary<string, TableData>()
    };

    /// <summary>
    /// The counts are derived from Tables and are not serialized, so stored JSON holds only the
    /// table data.
    /// </summary>
    [JsonIgnore]
    public int TableCount => Tables.Count;
    /// <summary>
    /// The sum of RowCount across all tables. For example, tables of 3 and 5 rows give 8.
    /// </summary>
    [JsonIgnore]
    public int TotalRows => Tables.Values.Sum(table => table.RowCount);
}
