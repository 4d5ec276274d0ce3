/*
 * Writes a table to a stream as comma-separated text: one header line, then one line per row, with
 * cells taken in header order. Cells in PII columns are replaced by a fixed mask unless showPii is
 * set. Any cell whose first character could start a spreadsheet formula gets a leading apostrophe.
 * Every header and cell is then quoted.
 */
using System.Text;
using GardeVo.QuareVik.Core;

namespace GardeVo.QuareVik.Export;

public sealed class CsvTableExportService
{
    private const string MaskedValue = "••••••";

    public async Task ExportAsync(
        TableData table,
        IEnumerable<IReadOnlyDictionary<string, string>> rows,
        Stream destination,
        bool showPii,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(table);
        ArgumentNullException.ThrowIfNull(rows);
        ArgumentNullException.ThrowIfNull(destination);

        // Ordinal set, so PII column names must match header names exactly, including case.
        var piiColumns = table.PiiColumns.ToHashSet(StringComparer.Ordinal);
        // Writes UTF-8 without a byte order mark, and leaveOpen keeps the caller's stream usable
        // after the writer is disposed.
        await using var writer = new StreamWriter(destination, new UTF8Encoding(false), leaveOpen: true);
        await writer.WriteLineAsync(string.Join(",", table.Headers.Select(EscapeCsvHeader))).ConfigureAwait(false);

        foreach (var row in rows)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var line = string.Join(",", table.Headers.Select(header => EscapeCsvCell(row, header, piiColumns, showPii)));
            await writer.WriteLineAsync(line).ConfigureAwait(false);
        }

        await writer.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    private static string EscapeCsvHeader(string header) => Quote(header);

    private static string EscapeCsvCell(
        IReadOnlyDictionary<string, string> row,
        string header,
        IReadOnlySet<string> piiColumns,
        bool showPii)
    {
        // A header the row lacks gives an empty cell rather than an exception.
        row.TryGetValue(header, out var value);
        value ??= "";
        // Empty PII cells stay empty, so a blank value is not shown as masked.
        if (!showPii && piiColumns.Contains(header) && value.Length > 0)
        {
            value = MaskedValue;
        }

        // The mask starts with a bullet, so masked cells never get the apostrophe.
        if (value.Length > 0 && IsSpreadsheetFormulaRisk(value[0]))
        {
            value = "'" + value;
        }

        return Quote(value);
    }

    private static bool IsSpreadsheetFormulaRisk(char firstCharacter) =>
        firstCharacter is '=' or '+' or '-' or '@' or '\t' or '\r';

    /// <summary>
    /// Doubles embedded quotes, so a"b is written as "a""b".
    /// </summary>
    private static string Quote(string value) => $"\"{value.Replace("\"", "\"\"", StringComparison.Ordinal)}\"";
}
