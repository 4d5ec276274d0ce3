/*
 * Checks CsvTableExportService against one four-column table whose Name and Email columns are
 * marked as personal data. It covers cell quoting, masking when showPii is false, prefixing of
 * formula-like cells, and that the caller's stream stays open and starts without a byte order
 * mark. Rows are passed to ExportAsync separately, so the table's own Rows list stays empty, and
 * the output is read back with a small quote-aware parser.
 */
using System.Text;
using GardeVo.QuareVik.Core;
using GardeVo.QuareVik.Export;

namespace GardeVo.QuareVik.Tests.Export;

public sealed class CsvTableExportServiceTests
{
    private static readonly TableData Table = new()
    {
        Headers = ["Name", "Email", "Note", "Amount"],
        Rows = [],
        PiiColumns = ["Name", "Email"],
    };

    [Fact]
    public async Task Export_QuotesCellsAndMasksPii_WhenShowPiiIsFalse()
    {
        var rows = await ExportAsync(
            new Dictionary<string, string> { ["Name"] = "Ann Lee", ["Email"] = "", ["Note"] = "a, \"quoted\" note", ["Amount"] = "12.50", ["Extra"] = "x" },
            showPii: false);

        Assert.Equal(["Name", "Email", "Note", "Amount"], rows[0]);
        // Name is masked, but the empty Email stays empty even though it is a personal column; the
        // comma and doubled quotes in Note survive the round trip, and the Extra key, which is not
        // among the headers, is dropped.
        Assert.Equal(["••••••", "", "a, \"quoted\" note", "12.50"], rows[1]);
        Assert.Equal(2, rows.Count);
    }

    [Fact]
    public async Task Export_PrefixesFormulaCellsAndLeavesMissingCellsEmpty_WhenShowPiiIsTrue()
    {
        var rows = await ExportAsync(
            new Dictionary<string, string> { ["Name"] = "=HYPERLINK(\"x\")", ["Amount"] = "-5" },
            showPii: true);

        // With showPii true, Name is shown but its leading '=' gets an apostrophe, as does the
        // leading '-' of Amount; Email and Note are missing from the row and come out empty.
        Assert.Equal(["'=HYPERLINK(\"x\")", "", "", "'-5"], rows[1]);
    }

    private static async Task<List<List<string>>> ExportAsync(IReadOnlyDictionary<string, string> row, bool showPii)
    {
        using var destination = new MemoryStream();
        await new CsvTableExportService().ExportAsync(Table, [row], destination, showPii);

        Assert.True(destination.CanWrite, "the caller's stream must stay open");
        var bytes = destination.ToArray();
        Assert.Equal((byte)'"', bytes[0]); // no byte order mark
        // Splits on Environment.NewLine, so the service is expected to end rows with the platform
        // newline; no field in these tests holds a line break.
        return Encoding.UTF8.GetString(bytes)
            .Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries)
            .Select(ParseCsvLine)
            .ToList();
    }

    private static List<string> ParseCsvLine(string line)
    {
        var fields = new List<string>();
        var field = new StringBuilder();
        var quoted = false;
        for (var i = 0; i < line.Length; i++)
        {
            // Inside quotes, a doubled quote is one literal quote and skips its pair; any other
            // quote toggles quoting, and only commas outside quotes split fields, so a quoted
            // field a, ""x"" comes back as a, "x".
            if (quoted && line[i] == '"' && i + 1 < line.Length && line[i + 1] == '"')
            {
                field.Append('"');
                i++;
            }
            else if (line[i] == '"')
            {
                quoted = !quoted;
            }
            else if (line[i] == ',' && !quoted)
            {
                fields.Add(field.ToString());
                field.Clear();
            }
            else
            {
                field.Append(line[i]);
            }
        }

        // An unpaired quote left open at the end means the line was cut short or badly quoted.
        Assert.False(quoted, $"unterminated quote in {line}");
        fields.Add(field.ToString());
        return fields;
    }
}
