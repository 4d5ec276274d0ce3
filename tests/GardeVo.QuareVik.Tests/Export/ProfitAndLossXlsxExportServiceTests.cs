/*
 * Exports profit-and-loss results to a workbook through ProfitAndLossXlsxExportService and reopens
 * it with ClosedXML. Both tests pass PeriodA as the main result and PeriodB as the comparison. The
 * options record decides whether the Monthly and Comparison sheets are written. ExportAsync loads
 * the workbook from a copy of the written bytes.
 */
using System.Globalization;
using ClosedXML.Excel;
using GardeVo.QuareVik.App.Services;

namespace GardeVo.QuareVik.Tests.Export;

public sealed class ProfitAndLossXlsxExportServiceTests
{
    /// <summary>
    /// The totals agree with the accounts: revenue 1000, expenses 300 + 100 = 400, net 600.
    /// </summary>
    private static readonly ProfitAndLossResult PeriodA = new(
        [Account("200", "Sales", ProfitAndLossCategory.Revenue, 1000m, 3)],
        [Account("400", "Rent", ProfitAndLossCategory.Expense, 300m, 1), Account("404", "Power", ProfitAndLossCategory.Expense, 100m, 2)],
        new ProfitAndLossTotals(1, 2, 1000m, 400m, 600m),
        ["ACCREC"]);

    /// <summary>
    /// PeriodB has no accounts; the comparison assertions use only its totals: revenue 1250,
    /// expenses 0, net 900.
    /// </summary>
    private static readonly ProfitAndLossResult PeriodB = new(
        [],
        [],
        new ProfitAndLossTotals(1, 1, 1250m, 0m, 900m),
        ["ACCREC"]);

    [Fact]
    public async Task Export_WritesAccountsTotalsMonthlyAndComparisonSheets()
    {
        // The two true flags turn on the Monthly and Comparison sheets. The empty comparison start
        // is printed as "start" on the comparison sheet.
        var options = new ProfitAndLossXlsxExportOptions("2026-01-01", "2026-02-28", "Invoices", true, true, "", "2025-12-31");
        using var workbook = await ExportAsync(
            options,
            [new ProfitAndLossMonthlyResult("January 2026", "2026-01-01", "2026-01-31", 700m, 100m, 600m)],
            PeriodB);

        Assert.Equal(["Profit and Loss", "Monthly", "Comparison"], workbook.Worksheets.Select(sheet => sheet.Name));
        var sheet = workbook.Worksheet("Profit and Loss");
        Assert.Equal("2026-01-01 to 2026-02-28", sheet.Cell(2, 2).GetText());
        Assert.Equal("Invoices", sheet.Cell(3, 2).GetText());
        // Rows 4 to 6 of column 2 hold PeriodA's revenue, expense and net totals as numbers.
        Assert.Equal([1000, 400, 600], Enumerable.Range(4, 3).Select(row => sheet.Cell(row, 2).GetDouble()));

        // Skip(6) passes the used header rows. GetFormattedString applies each cell's number
        // format, so grouped two-decimal amounts show that formats were set.
        var rows = sheet.RowsUsed().Skip(6).Select(row => Enumerable.Range(1, 6).Select(column => row.Cell(column).GetFormattedString(CultureInfo.InvariantCulture)).ToList()).ToList();
        Assert.Equal(
            [
                ["Revenue Accounts", "", "", "", "", ""],
                ["Code", "Name", "Type", "Class", "Amount", "Lines"],
                ["200", "Sales", "REVENUE", "REVENUE", "1,000.00", "3"],
                ["Total Revenue Accounts", "", "", "", "1,000.00", ""],
                ["Expense Accounts", "", "", "", "", ""],
                ["Code", "Name", "Type", "Class", "Amount", "Lines"],
                ["400", "Rent", "EXPENSE", "EXPENSE", "300.00", "1"],
                ["404", "Power", "EXPENSE", "EXPENSE", "100.00", "2"],
                ["Total Expense Accounts", "", "", "", "400.00", ""]
            ],
            rows);
        // Row 10 is the Sales row, as the second test also checks. Its amount must be stored as a
        // number, with "1,000.00" coming only from the format.
        Assert.Equal(XLDataType.Number, sheet.Cell(10, 5).DataType);

        var monthly = workbook.Worksheet("Monthly");
        // Row 2 holds the single monthly result under a header row, with its amounts formatted to
        // two decimals.
        Assert.Equal(["January 2026", "2026-01-01", "2026-01-31", "700.00", "100.00", "600.00"], Enumerable.Range(1, 6).Select(column => monthly.Cell(2, column).GetFormattedString(CultureInfo.InvariantCulture)));

        // Variance is the change from A to B as a fraction of A.
        var comparison = workbook.Worksheet("Comparison");
        Assert.Equal("start to 2025-12-31", comparison.Cell(2, 3).GetText());
        Assert.Equal(["Revenue", "1,000.00", "1,250.00", "25.0%"], Enumerable.Range(1, 4).Select(column => comparison.Cell(3, column).GetFormattedString(CultureInfo.InvariantCulture)));
        // Rows 3 to 5 are revenue, expenses and net: (1250 − 1000) / 1000 = 0.25, (0 − 400) / 400
        // = −1 and (900 − 600) / 600 = 0.5.
        Assert.Equal([0.25, -1, 0.5], Enumerable.Range(3, 3).Select(row => comparison.Cell(row, 4).GetDouble()));
    }

    [Fact]
    public async Task Export_LeavesOutMonthlyAndComparisonSheets_WhenOptionsAreOff()
    {
        // With both flags off, only the main sheet is written even though monthly and comparison
        // data are passed. Empty period dates print as "start to end".
        var options = new ProfitAndLossXlsxExportOptions("", "", "All", false, false, "", "");
        using var workbook = await ExportAsync(
            options,
            [new ProfitAndLossMonthlyResult("January 2026", "2026-01-01", "2026-01-31", 700m, 100m, 600m)],
            PeriodB);

        var sheet = Assert.Single(workbook.Worksheets);
        Assert.Equal("start to end", sheet.Cell(2, 2).GetText());
        Assert.Equal("Sales", sheet.Cell(10, 2).GetText());
    }

    private static async Task<XLWorkbook> ExportAsync(
        ProfitAndLossXlsxExportOptions options,
        IReadOnlyList<ProfitAndLossMonthlyResult> monthly,
        ProfitAndLossResult? comparison)
    {
        using var destination = new MemoryStream();
        await new ProfitAndLossXlsxExportService().ExportAsync(PeriodA, monthly, comparison, options, destination);
        // The copy is needed because destination is disposed when this method returns, while the
        // caller still uses the workbook.
        return new XLWorkbook(new MemoryStream(destination.ToArray()));
    }

    private static ProfitAndLossAccount Account(string code, string name, ProfitAndLossCategory category, decimal amount, int lines)
    {
        // Type and class both get REVENUE or EXPENSE, matching the expected Type and Class
        // columns.
        var type = category == ProfitAndLossCategory.Revenue ? "REVENUE" : "EXPENSE";
        return new ProfitAndLossAccount(code, name, type, type, category, amount, lines, []);
    }
}
