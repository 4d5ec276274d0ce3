/*
 * Writes a ReportPdfDocument to a single-sheet workbook with ReportXlsxExportService and reads the
 * cells back with ClosedXML. The sheet runs top down: title, subtitle, summary lines, an empty
 * row, then each section's title, header row and data rows.
 */
using ClosedXML.Excel;
using GardeVo.QuareVik.App.Services;
using GardeVo.QuareVik.Export;

namespace GardeVo.QuareVik.Tests.Export;

public sealed class ReportXlsxExportServiceTests
{
    [Fact]
    public async Task Export_WritesReportRowsWithNumbersOnlyInNumericColumns()
    {
        var document = new ReportPdfDocument(
            "Sales Report",
            "2 customers",
            ["Customers: 2"],
            [
                new ReportPdfSection(
                    "Top Customers",
                    ["Customer", "Code", "Total"],
                    [
                        new Dictionary<string, string> { ["Customer"] = "=HYPERLINK(\"x\")", ["Code"] = "007", ["Total"] = "1,234.50" },
                        new Dictionary<string, string> { ["Customer"] = "Ann Lee", ["Total"] = "••••••" }
                    ])
                {
                    // Only Total is declared numeric, so only its cells may become numbers; Code's
                    // zero-padded value has to stay text.
                    NumericColumns = new HashSet<string> { "Total" }
                }
            ]);

        using var destination = new MemoryStream();
        await new ReportXlsxExportService().ExportAsync(document, destination);

        // The service must leave the caller's stream open, since the test rewinds and reads it
        // afterwards.
        Assert.True(destination.CanWrite, "the caller's stream must stay open");
        // Writing leaves the position at the end, so the stream is rewound before loading.
        destination.Position = 0;
        using var workbook = new XLWorkbook(destination);
        var sheet = Assert.Single(workbook.Worksheets);
        // Column 1 of rows 1 to 6 holds the title, subtitle, summary, blank separator, section
        // title and first header cell.
        Assert.Equal(
            ["Sales Report", "2 customers", "Customers: 2", "", "Top Customers", "Customer"],
            Enumerable.Range(1, 6).Select(row => sheet.Cell(row, 1).GetString()));
        Assert.Equal(["Customer", "Code", "Total"], Enumerable.Range(1, 3).Select(column => sheet.Cell(6, column).GetText()));

        // The formula-looking name and the zero-padded code stay text; the total is a number.
        var name = sheet.Cell(7, 1);
        Assert.False(name.HasFormula);
        Assert.Equal("=HYPERLINK(\"x\")", name.GetText());
        Assert.Equal("007", sheet.Cell(7, 2).GetText());
        Assert.Equal(XLDataType.Number, sheet.Cell(7, 3).DataType);
        // The grouped text "1,234.50" is stored as 1234.5, so thousands separators are accepted.
        Assert.Equal(1234.5, sheet.Cell(7, 3).GetDouble());

        // A masked value in a numeric column is kept as text, and a missing cell is empty.
        Assert.Equal("Ann Lee", sheet.Cell(8, 1).GetText());
        Assert.Equal("", sheet.Cell(8, 2).GetString());
        Assert.Equal("••••••", sheet.Cell(8, 3).GetText());
        // Row 9 being empty shows nothing is written after the last data row.
        Assert.True(sheet.Cell(9, 1).IsEmpty());
    }
}
