/*
 * Builds the in-memory TableData and ReportData fixtures used by the report and search tests,
 * keying every dictionary and set with ordinal, case-sensitive comparison.
 */
using GardeVo.QuareVik.Core;

namespace GardeVo.QuareVik.Tests.Reports;

/// <summary>
/// Small builders for report tables: a header line and row lines whose cells are split on '|'.
/// </summary>
internal static class Make
{
    /// <summary>
    /// Because cells are split on '|', a cell can never contain that character; empty segments
    /// become empty strings.
    /// </summary>
    public static TableData Table(string headers, params string[] rows)
    {
        var names = headers.Split('|');
        return new TableData
        {
            Headers = names,
            Rows = rows.Select(line =>
            {
                var cells = line.Split('|');
                // A mismatched cell count throws here, since Zip alone would silently drop the
                // extra cells or headers.
                if (cells.Length != names.Length)
                {
                    throw new ArgumentException($"Row has {cells.Length} cells, headers {names.Length}: {line}");
                }

                return (IReadOnlyDictionary<string, string>)names.Zip(cells)
                    .ToDictionary(pair => pair.First, pair => pair.Second, StringComparer.Ordinal);
            }).ToList(),
            PiiColumns = []
        };
    }

    /// <summary>
    /// Section names must be distinct; ToDictionary throws on a duplicate.
    /// </summary>
    public static ReportData Report(params (string Section, TableData Table)[] tables) => new()
    {
        Tables = tables.ToDictionary(item => item.Section, item => item.Table, StringComparer.Ordinal)
    };

    /// <summary>
    /// Ordinal, so lookups on the returned set itself are case-sensitive.
    /// </summary>
    public static IReadOnlySet<string> Set(params string[] values) => values.ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// Builds one row for helpers that take a single record; a repeated key throws.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Row(params (string Key, string Value)[] cells) =>
        cells.ToDictionary(cell => cell.Key, cell => cell.Value, StringComparer.Ordinal);
}
