/*
 * Renders ReportPdfDocument values with ReportPdfExportService and reads the pages and line
 * positions back with PdfText.ReadPages. The tests cover the order of title, subtitle, generated
 * stamp, summary and sections, page breaks in long sections, and wrapping of long summary lines.
 */
using GardeVo.QuareVik.Export;

namespace GardeVo.QuareVik.Tests.Export;

public sealed class ReportPdfExportServiceTests
{
    [Fact]
    public async Task Export_WritesTitleSummaryAndSectionRowsInHeaderOrder()
    {
        var document = new ReportPdfDocument(
            "R&D (FY24) \\ Costs €",
            "All accounts",
            ["Revenue: 1,000.00"],
            [
                new ReportPdfSection(
                    "Revenue Accounts",
                    ["Code", "Name", "Amount"],
                    [new Dictionary<string, string> { ["Amount"] = "1,000.00", ["Code"] = "200", ["Name"] = "Sales" }, new Dictionary<string, string> { ["Code"] = "260" }]),
                new ReportPdfSection("Equity", ["Code"], []),
            ]);

        var pages = await ExportAsync(document);
        var text = pages.SelectMany(page => page.Select(line => line.Text)).ToList();

        Assert.Single(pages);
        Assert.Equal(["R&D (FY24) \\ Costs €", "All accounts"], text.Take(2));
        // The third line carries a generation stamp that varies, so only its prefix is checked.
        Assert.StartsWith("Generated: ", text[2]);
        Assert.Equal(
            ["Revenue: 1,000.00", "Revenue Accounts", "Code | Name | Amount", "200 | Sales | 1,000.00", "260 |  | ", "Equity", "Code", "No rows."],
            text.Skip(3).Take(8));
    }

    [Fact]
    public async Task Export_StartsNewPages_WhenRowsOverflowThePage()
    {
        // 150 one-column rows are more than one page holds.
        var rows = Enumerable.Range(1, 150).Select(i => (IReadOnlyDictionary<string, string>)new Dictionary<string, string> { ["Row"] = $"row {i}" }).ToList();

        var pages = await ExportAsync(new ReportPdfDocument("Ledger", "", [], [new ReportPdfSection("Lines", ["Row"], rows)]));

        Assert.True(pages.Count >= 3, $"expected at least 3 pages, got {pages.Count}");
        // Every text line's Y must lie between 50 and 842 (the height of an A4 page in points), so
        // nothing is drawn off the page or too low.
        Assert.All(pages.SelectMany(page => page), line => Assert.InRange(line.Y, 50, 842));
        // Rows keep their order across page breaks, with none lost or repeated.
        Assert.Equal(rows.Select(row => row["Row"]), pages.SelectMany(page => page.Select(line => line.Text)).Where(text => text.StartsWith("row ", StringComparison.Ordinal)));
    }

    [Fact]
    public async Task Export_WrapsLongSummaryLinesAtWordsAndCutsOverlongWords()
    {
        // word1 to word9 have 5 characters and word10 to word40 have 6; with 39 spaces the text is
        // 270 characters long.
        var words = string.Join(" ", Enumerable.Range(1, 40).Select(i => $"word{i}"));
        // 230 = 105 + 105 + 20, the split expected below for a word with no spaces.
        var token = new string('x', 230);

        var text = (await ExportAsync(new ReportPdfDocument("T", "", [words, token], []))).SelectMany(page => page.Select(line => line.Text)).ToList();
        var summary = text.Skip(2).TakeWhile(line => !line.StartsWith("Generated from", StringComparison.Ordinal)).ToList();

        // No wrapped line may be empty or longer than 105 characters.
        Assert.All(summary, line => Assert.InRange(line.Length, 1, 105));
        // Joining the word lines with spaces must give back the original text, so breaks fall only
        // at spaces and no word is lost.
        Assert.Equal(words, string.Join(" ", summary.TakeWhile(line => line.StartsWith("word", StringComparison.Ordinal))));
        Assert.Equal([new string('x', 105), new string('x', 105), new string('x', 20)], summary.SkipWhile(line => line.StartsWith("word", StringComparison.Ordinal)));
    }

    private static async Task<List<List<PdfLine>>> ExportAsync(ReportPdfDocument document)
    {
        using var destination = new MemoryStream();
        await new ReportPdfExportService().ExportAsync(document, destination);
        return PdfText.ReadPages(destination.ToArray());
    }
}
