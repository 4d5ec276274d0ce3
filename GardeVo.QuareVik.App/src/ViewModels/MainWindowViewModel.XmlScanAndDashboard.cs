/*
 * Scans XML before import and builds the financial dashboard and workspace metric cards from
 * imported report tables. The scan reads at most a 32 KiB slice from a seekable stream, puts the
 * stream back where it was, passes the decoded text to the import service and turns the result
 * into summary and detail strings. The dashboard refresh first clears every collection and card.
 * It then takes the latest date found in journals, invoices or bank transactions as the reference
 * month and uses the profit-and-loss and bank-summary services over month ranges keyed as
 * yyyy-MM-dd strings. The results feed the KPI cards, a twelve-month cash-flow chart, a
 * top-expenses donut, receivables and payables cards and a bank account list. Chart shapes are
 * produced as path-data strings formatted with the invariant culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GardeVo.QuareVik.App.Services;
using GardeVo.QuareVik.Core;
using GardeVo.QuareVik.Export;
using GardeVo.QuareVik.Import;
using GardeVo.QuareVik.Reports;
using GardeVo.QuareVik.Storage;

namespace GardeVo.QuareVik.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    private bool HasGlExceptionSourceData()
    {
        // True when either the Journals or the JournalLines table exists and has at least one row;
        // a missing table counts the same as an empty one.
        return (CurrentReportData.Tables.TryGetValue("Journals", out TableData journals) && journals.Rows.Count > 0) ||
               (CurrentReportData.Tables.TryGetValue("JournalLines", out TableData journalLines) && journalLines.Rows.Count > 0);
    }

    private void SetNavigationBadge(string key, string badge)
    {
        // Flattens every group and takes the first item whose key matches; an unknown key leaves
        // every badge unchanged.
        NavigationItemViewModel? item = NavigationGroups.SelectMany(group => group.Items).FirstOrDefault(item => item.Key == key);
        if (item is not null)
        {
            item.Badge = badge;
        }
    }

    private static string GlExceptionSortLabel(string field)
    {
        // Any field other than the four listed, including null, falls back to "severity".
        return field switch
        {
            "date" => "date",
            "journal" => "journal",
            "account" => "account",
            "amount" => "amount",
            _ => "severity"
        };
    }

    private static string CountLabel(IReadOnlyDictionary<string, int> counts, string key)
    {
        // A missing key shows "0"; a present count gets group separators, so 12345 becomes
        // "12,345".
        return counts.TryGetValue(key, out int count) ? count.ToString("N0", CultureInfo.InvariantCulture) : "0";
    }

    private static bool IsStreamingXmlImport(Stream stream)
    {
        // Streaming applies only to seekable streams with at least 10 MiB (10,485,760 bytes) left
        // after the current position; a non-seekable stream never counts as streaming here.
        return stream.CanSeek && stream.Length - stream.Position >= 10L * 1024 * 1024;
    }

    private async Task<XmlScanResult> ScanXmlSliceAsync(Stream stream, CancellationToken cancellationToken)
    {
        // Without seeking, the position could not be restored after peeking, so an empty slice is
        // scanned instead.
        if (!stream.CanSeek)
        {
            return _importService.ScanXmlSlice("");
        }

        long originalPosition = stream.Position;
        long remaining = Math.Max(0, stream.Length - stream.Position);
        // Caps the slice at 32 KiB; a 5,000-byte remainder gives a 5,000-byte buffer, and the
        // inner Min keeps the int cast in range.
        int sliceBytes = (int)Math.Min(32 * 1024, Math.Min(remaining, int.MaxValue));
        byte[] buffer = new byte[sliceBytes];
        // One ReadAsync may return fewer bytes than requested, so only the first read bytes are
        // decoded below.
        int read = await stream.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken).ConfigureAwait(true);
        // Restoring the position lets the real import start from the same offset the scan looked
        // at.
        stream.Position = originalPosition;

        // A multi-byte character cut off at the 32 KiB boundary decodes as a replacement character
        // at the end of the slice.
        string sliceContent = Encoding.UTF8.GetString(buffer.AsSpan(0, read));
        // Decoding keeps a UTF-8 byte-order mark as U+FEFF, so it is dropped to let the text begin
        // at the XML itself.
        if (sliceContent.StartsWith('\uFEFF'))
        {
            sliceContent = sliceContent[1..];
        }

        return _importService.ScanXmlSlice(sliceContent);
    }

    private void ApplyXmlImportScan(XmlScanResult scan, string fileName)
    {
        if (!scan.IsValidXml)
        {
            XmlImportScanSummary = $"{fileName}: invalid XML.";
            // Newlines in the diagnostic become spaces so the details stay on one line; without a
            // diagnostic, the error message or a fallback sentence is shown.
            XmlImportScanDetails = string.IsNullOrWhiteSpace(scan.Diagnostic)
                ? scan.ErrorMessage ?? "The selected file could not be scanned."
                : scan.ErrorMessage + " " + scan.Diagnostic.Replace('\n', ' ');
            return;
        }

        // A partial scan examined only the slice, so section and record counts are not yet known.
        if (scan.Partial)
        {
            XmlImportScanSummary = $"{fileName}: XML slice scan passed. Root: <{scan.RootTag}>.";
            XmlImportScanDetails = "Large-file import will populate section and row counts during streaming parse.";
            return;
        }

        XmlImportScanSummary = $"{fileName}: {scan.Sections.Count:N0} sections, {scan.TotalRecords:N0} records. Root: <{scan.RootTag}>.";
        // Lists at most six sections; with nine sections, six names are shown followed by ", ...".
        List<string> visibleSections = scan.Sections.Take(6).Select(section => $"{section.Name} ({section.Count:N0})").ToList();
        XmlImportScanDetails = visibleSections.Count == 0
            ? "No recognisable sections found."
            : $"Found {string.Join(", ", visibleSections)}{(scan.Sections.Count > visibleSections.Count ? ", ..." : "")}. Attachments: {(scan.HasAttachments ? "yes" : "no")}.";
    }

    private void SetSourceXml(string sourceXml)
    {
        // Null becomes empty so the Length read below always has a string.
        SourceXmlContent = sourceXml ?? "";
        SourceXmlSummary = string.IsNullOrWhiteSpace(SourceXmlContent)
            ? "No source XML is stored for this workspace."
            : $"Stored source XML: {SourceXmlContent.Length:N0} characters.";
    }

    private void RefreshFinancialDashboard(ReportData reportData)
    {
        // Everything is reset first, so the early return when there is no data leaves a blank
        // dashboard rather than stale figures.
        DashboardKpis.Clear();
        DashboardCashFlowPoints.Clear();
        DashboardTopExpenses.Clear();
        DashboardBankAccounts.Clear();
        DashboardCashInLineGeometry = "";
        DashboardCashInAreaGeometry = "";
        DashboardCashOutLineGeometry = "";
        DashboardCashOutAreaGeometry = "";
        DashboardReceivables = new DashboardOwingViewModel("Invoices Owing", 0m, 0, 0m, "#3B82F6");
        DashboardPayables = new DashboardOwingViewModel("Accounts Payable", 0m, 0, 0m, "#F59E0B");
        DashboardBankNetLabel = "$0";
        DashboardBankNetBrush = "#10B981";

        // The reference month comes from the newest imported date, not from the clock, so older
        // data still fills the dashboard.
        DateTime? referenceDate = DiscoverDashboardReferenceDate(reportData);
        HasFinancialDashboardData = referenceDate.HasValue;
        IsFinancialDashboardEmptyVisible = !HasFinancialDashboardData;

        if (referenceDate is null)
        {
            DashboardPerformanceSubtitle = "Import Xero XML containing journals, invoices, or bank transactions to populate the dashboard.";
            DashboardCashFlowScaleTop = "$0";
            DashboardCashFlowScaleMid = "$0";
            return;
        }

        // For a reference date in March, the current month runs from 1 to 31 March and the
        // previous month covers February. The trailing range starts on 1 April of the prior year,
        // which gives twelve months including March.
        DateTime currentMonthStart = new(referenceDate.Value.Year, referenceDate.Value.Month, 1);
        DateTime currentMonthEnd = currentMonthStart.AddMonths(1).AddDays(-1);
        DateTime previousMonthStart = currentMonthStart.AddMonths(-1);
        DateTime previousMonthEnd = currentMonthStart.AddDays(-1);
        DateTime trailingStart = currentMonthStart.AddMonths(-11);

        DashboardPerformanceSubtitle = $"Figures for {currentMonthStart.ToString("MMMM yyyy", CultureInfo.InvariantCulture)} - derived from imported Xero data";

        // The same empty set is passed to both monthly P&L builds and to the trailing top-expenses
        // build.
        HashSet<string> sourceTypeFilter = new(StringComparer.Ordinal);
        ProfitAndLossResult currentPl = _profitAndLossService.Build(reportData, DateKey(currentMonthStart), DateKey(currentMonthEnd), sourceTypeFilter);
        ProfitAndLossResult previousPl = _profitAndLossService.Build(reportData, DateKey(previousMonthStart), DateKey(previousMonthEnd), sourceTypeFilter);
        BankSummaryResult currentBank = _bankSummaryService.Build(reportData, DateKey(currentMonthStart), DateKey(currentMonthEnd), "");
        BankSummaryResult previousBank = _bankSummaryService.Build(reportData, DateKey(previousMonthStart), DateKey(previousMonthEnd), "");

        // Each KPI compares the current month with the previous one; PercentChange returns null
        // when the previous value is zero.
        DashboardKpis.Add(new DashboardKpiViewModel("Total Income", currentPl.Totals.Revenue, PercentChange(currentPl.Totals.Revenue, previousPl.Totals.Revenue), "#D1FAE5"));
        DashboardKpis.Add(new DashboardKpiViewModel("Total Expenses", currentPl.Totals.Expenses, PercentChange(currentPl.Totals.Expenses, previousPl.Totals.Expenses), "#FFE4E6"));
        DashboardKpis.Add(new DashboardKpiViewModel("Net Profit", currentPl.Totals.NetProfit, PercentChange(currentPl.Totals.NetProfit, previousPl.Totals.NetProfit), "#E0E7FF"));
        DashboardKpis.Add(new DashboardKpiViewModel("Operating Cash Flow", currentBank.Totals.Net, PercentChange(currentBank.Totals.Net, previousBank.Totals.Net), "#CCFBF1"));
        // The loop runs twelve times, from trailingStart through currentMonthStart inclusive, and
        // builds one bank summary per month.
        for (DateTime monthStart = trailingStart; monthStart <= currentMonthStart; monthStart = monthStart.AddMonths(1))
        {
            DateTime monthEnd = monthStart.AddMonths(1).AddDays(-1);
            BankSummaryResult bankForMonth = _bankSummaryService.Build(reportData, DateKey(monthStart), DateKey(monthEnd), "");
            DashboardCashFlowPoints.Add(new DashboardCashFlowPointViewModel(monthStart.ToString("MMM yy", CultureInfo.InvariantCulture), bankForMonth.Totals.Received, bankForMonth.Totals.Spent));
        }

        // This must follow the loop, because the chart scale and coordinates come from the points
        // filled above.
        BuildCashFlowGeometries(DashboardCashFlowPoints);
        RefreshDashboardTopExpenses(reportData, trailingStart, currentMonthEnd, sourceTypeFilter);
        RefreshDashboardOwingCards(reportData, referenceDate.Value);
        RefreshDashboardBankAccounts(reportData, trailingStart, currentMonthEnd);
    }

    private void RefreshDashboardTopExpenses(ReportData reportData, DateTime trailingStart, DateTime currentEnd, IReadOnlySet<string> sourceTypeFilter)
    {
        ProfitAndLossResult trailingPl = _profitAndLossService.Build(
            reportData,
            DateKey(trailingStart),
            DateKey(currentEnd),
            sourceTypeFilter);
        // Accounts at or below 0.0005 are dropped, which also excludes negative expense balances,
        // and the rest are sorted largest first.
        List<ProfitAndLossAccount> expenseAccounts = trailingPl.ExpenseAccounts
            .Where(account => account.Amount > 0.0005m)
            .OrderByDescending(account => account.Amount)
            .ToList();

        if (expenseAccounts.Count == 0)
        {
            return;
        }

        // The six largest accounts become slices and the rest are pooled; with eight accounts, the
        // seventh and eighth are summed into "Other".
        List<ProfitAndLossAccount> topAccounts = expenseAccounts.Take(6).ToList();
        decimal remaining = expenseAccounts.Skip(6).Sum(account => account.Amount);
        List<(string Name, decimal Amount)> slices = topAccounts.Select(account => (account.Name, account.Amount)).ToList();
        if (remaining > 0.0005m)
        {
            slices.Add(("Other", remaining));
        }
        decimal totalAmount = slices.Sum(slice => slice.Amount);
        // An angle of -90 degrees points straight up on screen, so the first slice starts at
        // twelve o'clock and slices advance clockwise.
        double startAngle = -90;
        for (int index = 0; index < slices.Count; index++)
        {
            (string name, decimal amount) = slices[index];
            // A 250 share of a 1,000 total sweeps 90 degrees and is reported as 25 percent.
            double sweepAngle = totalAmount <= 0 ? 0 : (double)(amount / totalAmount) * 360.0;
            string sliceGeometry = BuildDonutSlicePath(90, 90, 76, 47, startAngle, sweepAngle);
            // Colours cycle through DashboardExpenseColors by index modulo its length, so more
            // slices than colours reuse them.
            DashboardTopExpenses.Add(new DashboardExpenseSliceViewModel(
                name,
                amount,
                totalAmount <= 0 ? 0 : amount / totalAmount * 100,
                DashboardExpenseColors[index % DashboardExpenseColors.Length],
                sliceGeometry));
            // Each slice begins where the previous one ended, so the sweeps add up to a full
            // circle.
            startAngle += sweepAngle;
        }
    }

    private void RefreshDashboardOwingCards(ReportData reportData, DateTime referenceDate)
    {
        // Receivables use invoices of type ACCREC and payables use type ACCPAY from the same
        // Invoices table.
        DashboardReceivables = BuildDashboardOwing(reportData, "ACCREC", "Invoices Owing", "#3B82F6", referenceDate);
        DashboardPayables = BuildDashboardOwing(reportData, "ACCPAY", "Accounts Payable", "#F59E0B", referenceDate);
    }

    private void RefreshDashboardBankAccounts(ReportData reportData, DateTime trailingStart, DateTime currentEnd)
    {
        BankSummaryResult bankResult = _bankSummaryService.Build(
            reportData,
            DateKey(trailingStart),
            DateKey(currentEnd),
            "");
        // The net covers the whole trailing twelve months; a negative net uses the red brush.
        DashboardBankNetLabel = FormatDashboardCurrency(bankResult.Totals.Net);
        DashboardBankNetBrush = bankResult.Totals.Net < 0m ? "#EF4444" : "#10B981";

        // Shows up to six accounts with the largest absolute net first; ties are ordered by
        // account name using ordinal comparison.
        foreach (BankSummaryAccount account in bankResult.Accounts
                     .OrderByDescending(account => Math.Abs(account.Net))
                     .ThenBy(account => account.AccountName, StringComparer.Ordinal)
                     .Take(6))
        {
            DashboardBankAccounts.Add(new DashboardBankAccountViewModel(account.AccountName, account.Net));
        }
    }

    private void BuildCashFlowGeometries(IReadOnlyList<DashboardCashFlowPointViewModel> points)
    {
        // Takes the maximum across both series; DefaultIfEmpty avoids an exception when there are
        // no points. A maximum of zero or less becomes 1 so ScaleChartY never divides by zero.
        decimal maxAmount = points.SelectMany(point => new[] { point.MoneyIn, point.MoneyOut }).DefaultIfEmpty(0m).Max();
        if (maxAmount <= 0m)
        {
            maxAmount = 1m;
        }

        DashboardCashFlowScaleTop = FormatDashboardCurrency(maxAmount);
        DashboardCashFlowScaleMid = FormatDashboardCurrency(maxAmount / 2);

        List<(double X, double Y)> moneyInPoints = [];
        List<(double X, double Y)> moneyOutPoints = [];
        for (int index = 0; index < points.Count; index++)
        {
            // X spans 42 to 724 (42 + 682). A single point is centred at 383, and twelve points
            // are spaced 682/11, about 62 units apart.
            double x = points.Count == 1
                ? 42 + 341
                : 42 + (682.0 * index / (points.Count - 1));
            // Y maps the maximum to 18 and zero to 218, so larger amounts sit higher on the chart.
            moneyInPoints.Add((x, ScaleChartY(points[index].MoneyIn, maxAmount, 18, 200)));
            moneyOutPoints.Add((x, ScaleChartY(points[index].MoneyOut, maxAmount, 18, 200)));
        }

        DashboardCashInLineGeometry = BuildLinePath(moneyInPoints);
        DashboardCashOutLineGeometry = BuildLinePath(moneyOutPoints);
        // 218 is 18 + 200, the zero line, so each area fills down to the chart floor.
        DashboardCashInAreaGeometry = BuildAreaPath(moneyInPoints, 218);
        DashboardCashOutAreaGeometry = BuildAreaPath(moneyOutPoints, 218);
    }

    private static DateTime? DiscoverDashboardReferenceDate(ReportData reportData)
    {
        List<DateTime> dates = [];
        AddReportDates(reportData, dates, "Journals", "JournalDate");
        AddReportDates(reportData, dates, "Invoices", "Date");
        AddReportDates(reportData, dates, "BankTransactions", "Date");
        // Null when no table yields a parsable date; otherwise the single latest date across all
        // three tables.
        return dates.Count == 0 ? null : dates.Max();
    }

    private static void AddReportDates(ReportData reportData, List<DateTime> dates, string tableName, string fieldName)
    {
        if (!reportData.Tables.TryGetValue(tableName, out TableData? table))
        {
            return;
        }

        foreach (IReadOnlyDictionary<string, string> row in table.Rows)
        {
            // Splitting on 'T' keeps only the date part of a timestamp, and values that do not
            // parse are skipped.
            DateTime? parsed = ParseIsoDate((Value(row, fieldName)).Split('T')[0]);
            if (parsed is not null)
            {
                dates.Add(parsed.Value);
            }
        }
    }

    private static DashboardOwingViewModel BuildDashboardOwing(ReportData reportData, string invoiceType, string title, string accentBrush, DateTime referenceDate)
    {
        if (!reportData.Tables.TryGetValue("Invoices", out TableData? table))
        {
            return new DashboardOwingViewModel(title, 0m, 0, 0m, accentBrush);
        }

        decimal outstanding = 0m;
        decimal overdue = 0m;
        int invoiceCount = 0;

        foreach (IReadOnlyDictionary<string, string> row in table.Rows)
        {
            // The type is compared ordinally and case-sensitively.
            if (!string.Equals(Value(row, "Type"), invoiceType, StringComparison.Ordinal))
            {
                continue;
            }

            // Status is upper-cased before matching, and both spellings of authorised are
            // accepted.
            string status = Value(row, "Status").ToUpperInvariant();
            if (status is not ("AUTHORISED" or "AUTHORIZED" or "OVERDUE"))
            {
                continue;
            }

            // Rows whose amount is 0.0005 or less, including unparsable or negative ones, are
            // neither counted nor summed.
            decimal amountDue = ParseDashboardAmount(FirstNonEmpty(Value(row, "AmountDue"), Value(row, "Total")));
            if (amountDue <= 0.0005m)
            {
                continue;
            }

            outstanding += amountDue;
            invoiceCount++;

            DateTime? dueDate = ParseIsoDate(Value(row, "DueDate").Split('T')[0]);
            // An OVERDUE status counts as overdue regardless of dates. Otherwise an invoice is
            // overdue only when its due date falls strictly before the reference date, and a
            // missing due date never counts.
            bool isOverdue = status == "OVERDUE";
            if (!isOverdue)
            {
                if (dueDate is null || dueDate.Value.Date >= referenceDate.Date)
                {
                    continue;
                }
            }

            overdue += amountDue;
        }

        return new DashboardOwingViewModel(title, outstanding, invoiceCount, overdue, accentBrush);
    }

    private static decimal? PercentChange(decimal current, decimal previous)
    {
        if (previous == 0m)
        {
            return null;
        }

        // Dividing by the absolute previous value keeps the sign meaning "better": going from -100
        // to 120 gives (220 / 100) * 100 = 220 percent.
        return (current - previous) / Math.Abs(previous) * 100m;
    }

    private static decimal ParseDashboardAmount(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return 0m;
        }

        // Strips dollar signs, commas and whitespace, so "$1,234.50 " parses as 1234.50; anything
        // still unparsable yields 0.
        string filtered = new(value.Where(ch => ch != '$' && ch != ',' && !char.IsWhiteSpace(ch)).ToArray());
        return decimal.TryParse(filtered, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal parsed) ? parsed : 0m;
    }

    private static double ScaleChartY(decimal value, decimal maxAmount, double top, double height)
    {
        // With a maximum of 1,000, a value of 500 lands at 18 + 200 - 100 = 118, halfway down the
        // plot.
        return top + height - (double)(value / maxAmount) * height;
    }

    private static string BuildLinePath(IReadOnlyList<(double X, double Y)> points)
    {
        if (points.Count == 0)
        {
            // An empty series produces a bare move command so the bound path data is never empty.
            return "M 0 0";
        }

        StringBuilder builder = new();
        // Coordinates get two decimals and the invariant culture, so the decimal separator is
        // always a period.
        builder.Append(CultureInfo.InvariantCulture, $"M {points[0].X:N2} {points[0].Y:N2}");
        foreach ((double X, double Y) in points.Skip(1))
        {
            builder.Append(CultureInfo.InvariantCulture, $" L {X:N2} {Y:N2}");
        }

        return builder.ToString();
    }

    private static string BuildAreaPath(IReadOnlyList<(double X, double Y)> points, double baseline)
    {
        if (points.Count == 0)
        {
            return "M 0 0";
        }

        StringBuilder builder = new();
        // The outline starts on the baseline under the first point, traces the series, drops to
        // the baseline under the last point and closes with Z.
        builder.Append(CultureInfo.InvariantCulture, $"M {points[0].X:N2} {baseline:N2}");
        foreach ((double X, double Y) in points)
        {
            builder.Append(CultureInfo.InvariantCulture, $" L {X:N2} {Y:N2}");
        }

        builder.Append(CultureInfo.InvariantCulture, $" L {points[^1].X:N2} {baseline:N2} Z");
        return builder.ToString();
    }

    private static string BuildDonutSlicePath(double centerX, double centerY, double outerRadius, double innerRadius, double startAngle, double sweepAngle)
    {
        // A full 360-degree arc would have identical start and end points and draw nothing, so a
        // single slice covering everything is clamped to 359.9 degrees.
        if (sweepAngle >= 359.9)
        {
            sweepAngle = 359.9;
        }

        double endAngle = startAngle + sweepAngle;
        (double X, double Y) outerStart = PolarPoint(centerX, centerY, outerRadius, startAngle);
        (double X, double Y) outerEnd = PolarPoint(centerX, centerY, outerRadius, endAngle);
        (double X, double Y) innerStart = PolarPoint(centerX, centerY, innerRadius, startAngle);
        (double X, double Y) innerEnd = PolarPoint(centerX, centerY, innerRadius, endAngle);

        // The large-arc flag is set past 180 degrees. The outer arc runs clockwise (sweep 1) and
        // the inner arc returns counter-clockwise (sweep 0), which closes a ring segment.
        int largeArcFlag = sweepAngle > 180.0 ? 1 : 0;
        return string.Create(
            CultureInfo.InvariantCulture,
            $"M {outerStart.X:N2} {outerStart.Y:N2} A {outerRadius:N2} {outerRadius:N2} 0 {largeArcFlag} 1 {outerEnd.X:N2} {outerEnd.Y:N2} L {innerEnd.X:N2} {innerEnd.Y:N2} A {innerRadius:N2} {innerRadius:N2} 0 {largeArcFlag} 0 {innerStart.X:N2} {innerStart.Y:N2} Z");
    }

    private static (double X, double Y) PolarPoint(double centerX, double centerY, double radius, double angleDegrees)
    {
        double radians = angleDegrees * Math.PI / 180.0;
        // With screen y growing downward, 0 degrees points right and 90 degrees points down.
        return (centerX + radius * Math.Cos(radians), centerY + radius * Math.Sin(radians));
    }

    private static string DateKey(DateTime date)
    {
        // These keys are the date-range arguments passed to the report services.
        return date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    private static string FormatDashboardCurrency(decimal value)
    {
        // Rounds to whole units with group separators, so -1234.6 becomes "-$1,235".
        return value < 0m ? "-$" + Math.Abs(value).ToString("N0", CultureInfo.InvariantCulture) : "$" + value.ToString("N0", CultureInfo.InvariantCulture);
    }


    private void UpdateWorkspaceMetrics(ReportData reportData)
    {
        // Writes to fixed indices 0 to 3, so WorkspaceMetrics must already hold at least four
        // entries.
        WorkspaceMetrics[0].Value = reportData.TableCount.ToString("N0");
        WorkspaceMetrics[0].Note = "Imported sections available";

        WorkspaceMetrics[1].Value = CurrentViewTotalRowCount(reportData).ToString("N0");
        WorkspaceMetrics[1].Note = "Non-duplicated records in current view";

        if (reportData.Tables.TryGetValue("Attachments", out TableData? attachments))
        {
            // The count comes from CurrentViewRows, not the raw table row count.
            WorkspaceMetrics[2].Value = CurrentViewRows("Attachments", attachments).Count.ToString("N0");
            WorkspaceMetrics[2].Note = "Attachment rows found; folder not linked";
        }
        else
        {
            WorkspaceMetrics[2].Value = "0";
            WorkspaceMetrics[2].Note = "No attachment rows found";
        }

        // This card shows fixed text that does not depend on the report data.
        WorkspaceMetrics[3].Value = "Encrypted";
        WorkspaceMetrics[3].Note = "SQLCipher workspace saved locally";
    }
}
