using ClosedXML.Excel;

namespace GardeVo.QuareVik.App.Services;

/// <summary>
/// Writes a Profit and Loss result to a workbook: a "Profit and Loss" sheet with the period,
/// source type, totals and the revenue and expense accounts, a "Monthly" sheet when the options ask
/// for it, and a "Comparison" sheet when they ask for it and a comparison result is given.
/// </summary>
public sealed class ProfitAndLossXlsxExportService
{
    private const string NumberFormat = "#,##0.00";

    public async Task ExportAsync(
        ProfitAndLossResult result,
        IReadOnlyList<ProfitAndLossMonthlyResult> monthlyRows,
        ProfitAndLossResult? comparison,
        ProfitAndLossXlsxExportOptions options,
        Stream destination,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(result);
        ArgumentNullException.ThrowIfNull(monthlyRows);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(destination);

        using var workbook = new XLWorkbook();
        var sheet = workbook.AddWorksheet("Profit and Loss");
        sheet.Cell(1, 1).SetValue("Profit and Loss Report").Style.Font.SetBold().Font.SetFontSize(14);
        sheet.Cell(2, 1).SetValue("Period");
        sheet.Cell(2, 2).SetValue(Period(options.PeriodAFrom, options.PeriodATo));
        sheet.Cell(3, 1).SetValue("Source type");
        sheet.Cell(3, 2).SetValue(options.SourceType);
        var row = 4;
        row = WriteTotal(sheet, row, "Revenue", result.Totals.Revenue);
        row = WriteTotal(sheet, row, "Expenses", result.Totals.Expenses);
        row = WriteTotal(sheet, row, "Net Profit", result.Totals.NetProfit);
        row = WriteAccounts(sheet, row + 1, "Revenue Accounts", result.RevenueAccounts, result.Totals.Revenue);
        WriteAccounts(sheet, row + 1, "Expense Accounts", result.ExpenseAccounts, result.Totals.Expenses);

        cancellationToken.ThrowIfCancellationRequested();
        if (options.IncludeMonthly && monthlyRows.Count > 0)
        {
            var monthly = workbook.AddWorksheet("Monthly");
            WriteHeaders(monthly, 1, "Period", "From", "To", "Revenue", "Expenses", "Net Profit");
            for (var index = 0; index < monthlyRows.Count; index++)
            {
                var month = monthlyRows[index];
                monthly.Cell(index + 2, 1).SetValue(month.Label);
                monthly.Cell(index + 2, 2).SetValue(month.From);
                monthly.Cell(index + 2, 3).SetValue(month.To);
                SetAmount(monthly.Cell(index + 2, 4), month.Revenue);
                SetAmount(monthly.Cell(index + 2, 5), month.Expenses);
                SetAmount(monthly.Cell(index + 2, 6), month.NetProfit);
            }
        }

        if (options.IncludeCompare && comparison is not null)
        {
            var compare = workbook.AddWorksheet("Comparison");
            WriteHeaders(compare, 1, "Metric", "Period A", "Period B", "Variance");
            compare.Cell(2, 1).SetValue("Dates");
            compare.Cell(2, 2).SetValue(Period(options.PeriodAFrom, options.PeriodATo));
            compare.Cell(2, 3).SetValue(Period(options.PeriodBFrom, options.PeriodBTo));
            WriteComparison(compare, 3, "Revenue", result.Totals.Revenue, comparison.Totals.Revenue);
            WriteComparison(compare, 4, "Expenses", result.Totals.Expenses, comparison.Totals.Expenses);
            WriteComparison(compare, 5, "Net Profit", result.Totals.NetProfit, comparison.Totals.NetProfit);
        }

        // ClosedXML writes synchronously, so the workbook is built in memory and then copied to
        // the caller's stream, which is left open.
        using var buffer = new MemoryStream();
        workbook.SaveAs(buffer);
        buffer.Position = 0;
        await buffer.CopyToAsync(destination, cancellationToken).ConfigureAwait(false);
        await destination.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// An empty bound reads as open-ended, as in the PDF export: "start to 2026-03-31".
    /// </summary>
    private static string Period(string from, string to) =>
        $"{(string.IsNullOrWhiteSpace(from) ? "start" : from)} to {(string.IsNullOrWhiteSpace(to) ? "end" : to)}";

    private static int WriteTotal(IXLWorksheet sheet, int row, string label, decimal amount)
    {
        sheet.Cell(row, 1).SetValue(label);
        SetAmount(sheet.Cell(row, 2), amount);
        return row + 1;
    }

    /// <summary>
    /// Writes a titled account table followed by a bold total row and returns the next free row.
    /// </summary>
    private static int WriteAccounts(IXLWorksheet sheet, int row, string title, IReadOnlyList<ProfitAndLossAccount> accounts, decimal total)
    {
        sheet.Cell(row++, 1).SetValue(title).Style.Font.SetBold();
        WriteHeaders(sheet, row++, "Code", "Name", "Type", "Class", "Amount", "Lines");
        foreach (var account in accounts)
        {
            sheet.Cell(row, 1).SetValue(account.Code);
            sheet.Cell(row, 2).SetValue(account.Name);
            sheet.Cell(row, 3).SetValue(account.Type);
            sheet.Cell(row, 4).SetValue(account.AccountClass);
            SetAmount(sheet.Cell(row, 5), account.Amount);
            sheet.Cell(row, 6).SetValue(account.LineCount);
            row++;
        }

        sheet.Cell(row, 1).SetValue("Total " + title).Style.Font.SetBold();
        SetAmount(sheet.Cell(row, 5), total).Style.Font.SetBold();
        return row + 1;
    }

    /// <summary>
    /// Variance is the change from A to B as a fraction of A, shown as a percentage; a zero base
    /// gives "N/A" unless both are zero.
    /// </summary>
    private static void WriteComparison(IXLWorksheet sheet, int row, string metric, decimal periodA, decimal periodB)
    {
        sheet.Cell(row, 1).SetValue(metric);
        SetAmount(sheet.Cell(row, 2), periodA);
        SetAmount(sheet.Cell(row, 3), periodB);
        var variance = sheet.Cell(row, 4);
        if (periodA == 0)
        {
            variance.SetValue(periodB == 0 ? 0 : "N/A");
        }
        else
        {
            variance.SetValue((periodB - periodA) / periodA);
        }

        variance.Style.NumberFormat.SetFormat("0.0%");
    }

    private static void WriteHeaders(IXLWorksheet sheet, int row, params string[] headers)
    {
        for (var column = 0; column < headers.Length; column++)
        {
            sheet.Cell(row, column + 1).SetValue(headers[column]).Style.Font.SetBold();
        }
    }

    private static IXLCell SetAmount(IXLCell cell, decimal amount)
    {
        cell.SetValue(amount).Style.NumberFormat.SetFormat(NumberFormat);
        return cell;
    }
}
