/*
 * Refreshes the report panels (sales, aged receivables and payables, profit and loss, balance
 * sheet, attachment compliance) from CurrentReportData and turns the profit-and-loss and
 * balance-sheet panels into PDF document models. Each Refresh method clears its observable
 * collections, asks a report service for a result, adds a capped number of rows and writes totals
 * as invariant-culture strings into bound properties. The PDF builders read those strings and
 * collections rather than recomputing, so their output matches whatever the last refresh produced.
 * Profit and loss computes its source-type filter once and passes it to the comparison and monthly
 * refreshes, so all three figures use the same filter.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading.RateLimiting;
using System.Text.Json;
using Avalonia;
using Avalonia.Platform.Storage;
using GardeVo.QuareVik.App.Services;
using GardeVo.QuareVik.Export;
using GardeVo.QuareVik.Import;
using GardeVo.QuareVik.Storage;

namespace GardeVo.QuareVik.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Revenue and expense sections come from the displayed collections, so they hold at most the
    /// 15 accounts per side that RefreshProfitAndLoss kept, not every account in the report; the
    /// optional sections are appended after them.
    /// </summary>
    private ReportPdfDocument BuildProfitAndLossReportPdf()
    {
        var sections = new List<ReportPdfSection>
        {
            ReportPdfSectionFromRows(
                "Revenue Accounts",
                new[] { "Code", "Name", "Type", "Class", "Amount", "Lines" },
                ProfitAndLossRevenueAccounts.Select(account => PdfRow(
                    ("Code", account.Code),
                    ("Name", account.Name),
                    ("Type", account.Type),
                    ("Class", account.AccountClass),
                    ("Amount", account.AmountLabel),
                    ("Lines", account.LineCountLabel)))),
            ReportPdfSectionFromRows(
                "Expense Accounts",
                new[] { "Code", "Name", "Type", "Class", "Amount", "Lines" },
                ProfitAndLossExpenseAccounts.Select(account => PdfRow(
                    ("Code", account.Code),
                    ("Name", account.Name),
                    ("Type", account.Type),
                    ("Class", account.AccountClass),
                    ("Amount", account.AmountLabel),
                    ("Lines", account.LineCountLabel))))
        };

        // The row-count check leaves out an empty table when the toggle is on but no monthly
        // periods were produced, for example when no From and To dates were chosen.
        if (ShowProfitAndLossMonthlyBreakdown && ProfitAndLossMonthlyRows.Count > 0)
        {
            sections.Add(ReportPdfSectionFromRows(
                "Monthly Breakdown",
                new[] { "Period", "Revenue", "Expenses", "Net Profit" },
                ProfitAndLossMonthlyRows.Select(row => PdfRow(
                    ("Period", row.PeriodLabel),
                    ("Revenue", row.RevenueLabel),
                    ("Expenses", row.ExpensesLabel),
                    ("Net Profit", row.NetProfitLabel)))));
        }

        // When compare mode is off, the comparison properties hold the "0.00" and "0.0%"
        // placeholders set by RefreshProfitAndLossCompare, so the section is left out instead of
        // printing them.
        if (CompareProfitAndLossPeriods)
        {
            // The three metric rows are fixed, so the section is built directly instead of going
            // through ReportPdfSectionFromRows.
            sections.Add(new ReportPdfSection(
                "Comparison",
                new[] { "Metric", "Period A", "Period B", "Variance" },
                new[]
                {
                    PdfRow(
                        ("Metric", "Revenue"),
                        ("Period A", ProfitAndLossRevenue),
                        ("Period B", ProfitAndLossCompareRevenue),
                        ("Variance", ProfitAndLossRevenueVariance)),
                    PdfRow(
                        ("Metric", "Expenses"),
                        ("Period A", ProfitAndLossExpenses),
                        ("Period B", ProfitAndLossCompareExpenses),
                        ("Variance", ProfitAndLossExpensesVariance)),
                    PdfRow(
                        ("Metric", "Net Profit"),
                        ("Period A", ProfitAndLossNetProfit),
                        ("Period B", ProfitAndLossCompareNetProfit),
                        ("Variance", ProfitAndLossNetProfitVariance))
                }));
        }

        // Blank period bounds are passed with the fallbacks "start" and "end", the same wording
        // RefreshProfitAndLossCompare uses for a blank Period B.
        return new ReportPdfDocument(
            "Profit and Loss Report",
            ProfitAndLossSummary,
            [
                $"Revenue: {ProfitAndLossRevenue}",
                $"Expenses: {ProfitAndLossExpenses}",
                $"Net profit: {ProfitAndLossNetProfit}",
                $"Source type: {SelectedProfitAndLossSourceType}",
                $"Period: {FirstNonEmpty(ProfitAndLossDateFrom, "start")} to {FirstNonEmpty(ProfitAndLossDateTo, "end")}"
            ],
            sections);
    }

    /// <summary>
    /// Unlike the profit-and-loss report, these sections are not capped, because
    /// RefreshBalanceSheetRows adds every account; the three sections always appear in the order
    /// Assets, Liabilities, Equity.
    /// </summary>
    private ReportPdfDocument BuildBalanceSheetReportPdf()
    {
        return new ReportPdfDocument(
            "Balance Sheet",
            BalanceSheetSummary,
            [
                $"Assets: {BalanceSheetAssetsTotal}",
                $"Liabilities: {BalanceSheetLiabilitiesTotal}",
                $"Equity: {BalanceSheetEquityTotal}",
                $"Liabilities + Equity: {BalanceSheetLiabilitiesAndEquityTotal}",
                $"Difference: {BalanceSheetDifference}",
                $"State: {BalanceSheetState}",
                $"As at: {FirstNonEmpty(BalanceSheetAsAtDate, "latest")}"
            ],
            [
                BalanceSheetSection("Assets", BalanceSheetAssets),
                BalanceSheetSection("Liabilities", BalanceSheetLiabilities),
                BalanceSheetSection("Equity", BalanceSheetEquity)
            ]);
    }

    /// <summary>
    /// All three balance sheet sections share this column layout, which differs from profit and
    /// loss only in the "Balance" column that replaces "Amount".
    /// </summary>
    private static ReportPdfSection BalanceSheetSection(
        string title,
        IEnumerable<BalanceSheetAccountViewModel> accounts)
    {
        return ReportPdfSectionFromRows(
            title,
            new[] { "Code", "Name", "Type", "Class", "Balance", "Lines" },
            accounts.Select(account => PdfRow(
                ("Code", account.Code),
                ("Name", account.Name),
                ("Type", account.Type),
                ("Class", account.AccountClass),
                ("Balance", account.BalanceLabel),
                ("Lines", account.LineCountLabel))));
    }

    /// <summary>
    /// ToList evaluates the deferred Select right away, so the section holds a snapshot of the
    /// rows; later changes to the source collection do not change a document that has already been
    /// built.
    /// </summary>
    private static ReportPdfSection ReportPdfSectionFromRows(
        string title,
        IReadOnlyList<string> headers,
        IEnumerable<IReadOnlyDictionary<string, string>> rows)
    {
        return new ReportPdfSection(
            title,
            headers,
            rows.ToList());
    }

    /// <summary>
    /// Keys are compared ordinally, so "Net Profit" and "net profit" are separate keys. A header
    /// passed twice makes ToDictionary throw, because each header may appear only once per row.
    /// </summary>
    private static IReadOnlyDictionary<string, string> PdfRow(
        params (string Header, string Value)[] values)
    {
        return values.ToDictionary(value => value.Header, value => value.Value, StringComparer.Ordinal);
    }

    /// <summary>
    /// Returns the value unchanged when PII is visible or when it is null, empty or whitespace, and
    /// MaskedValue otherwise. With IsPiiVisible false, a non-blank name becomes MaskedValue while
    /// "" stays "". The null-forgiving operator lets a null input come back as null.
    /// </summary>
    private string MaskedContactName(string? value)
    {
        return IsPiiVisible || string.IsNullOrWhiteSpace(value) ? value! : MaskedValue;
    }

    /// <summary>
    /// Only the first 25 customers, in the order the service returns them, become rows; the count
    /// and total properties below still cover every customer in report.Totals.
    /// </summary>
    private void RefreshSalesReport()
    {
        SalesReportCustomers.Clear();
        var report = _salesReportService.Build(CurrentReportData);
        foreach (var customer in report.Customers.Take(25))
        {
            SalesReportCustomers.Add(new SalesReportCustomerViewModel(
                customer.ContactId,
                customer.ContactName,
                customer.InvoiceCount,
                customer.TotalSales,
                customer.ContributingRecords));
        }

        // Invariant formatting keeps the output independent of the UI culture: 1234.5 formatted
        // with N2 always gives "1,234.50", and 1234 with N0 gives "1,234".
        SalesReportCustomerCount = report.Totals.Customers.ToString("N0", CultureInfo.InvariantCulture);
        SalesReportInvoiceCount = report.Totals.InvoiceCount.ToString("N0", CultureInfo.InvariantCulture);
        SalesReportTotal = report.Totals.TotalSales.ToString("N2", CultureInfo.InvariantCulture);
        SalesReportSummary = report.Totals.InvoiceCount == 0
            ? "No active ACCREC sales invoices found."
            : $"{report.Totals.InvoiceCount:N0} active sales invoices across {report.Totals.Customers:N0} customers.";
    }

    private void RefreshAgeingReports()
    {
        // A blank or unparsable as-of date falls back to today, so both ageing reports always use
        // a concrete date, and the summaries print that same date.
        var asAt = ParseIsoDate(AgedReportsAsOfDate) ?? DateTime.Today;
        var receivables = _ageingReportService.BuildReceivables(CurrentReportData, asAt);
        var payables = _ageingReportService.BuildPayables(CurrentReportData, asAt);
        // Receivables and payables fill separate collections, and each row is tagged with its
        // invoice type so the two kinds of row stay apart.
        RefreshAgeingReportRows(AgedReceivablesContacts, receivables, "ACCREC");
        RefreshAgeingReportRows(AgedPayablesContacts, payables, "ACCPAY");

        // Only the Current, Days30 and Total buckets are exposed as totals; the 60, 90 and over-90
        // buckets appear only on the per-contact rows.
        AgedReceivablesContactCount = receivables.Totals.Contacts.ToString("N0", CultureInfo.InvariantCulture);
        AgedReceivablesCurrent = receivables.Totals.Current.ToString("N2", CultureInfo.InvariantCulture);
        AgedReceivables30 = receivables.Totals.Days30.ToString("N2", CultureInfo.InvariantCulture);
        AgedReceivablesTotal = receivables.Totals.Total.ToString("N2", CultureInfo.InvariantCulture);
        AgedReceivablesSummary = receivables.Totals.Contacts == 0
            ? "No open authorised ACCREC receivables found."
            : $"{receivables.Totals.Contacts:N0} customers with {receivables.Totals.Total:N2} due as of {asAt:yyyy-MM-dd}.";

        AgedPayablesContactCount = payables.Totals.Contacts.ToString("N0", CultureInfo.InvariantCulture);
        AgedPayablesCurrent = payables.Totals.Current.ToString("N2", CultureInfo.InvariantCulture);
        AgedPayables30 = payables.Totals.Days30.ToString("N2", CultureInfo.InvariantCulture);
        AgedPayablesTotal = payables.Totals.Total.ToString("N2", CultureInfo.InvariantCulture);
        AgedPayablesSummary = payables.Totals.Contacts == 0
            ? "No open authorised ACCPAY payables found."
            : $"{payables.Totals.Contacts:N0} suppliers with {payables.Totals.Total:N2} due as of {asAt:yyyy-MM-dd}.";
    }

    /// <summary>
    /// Clears the target collection before adding, so repeated refreshes replace the rows instead
    /// of appending. At most 25 contacts are kept, in the order the report lists them.
    /// </summary>
    private static void RefreshAgeingReportRows(
        ObservableCollection<AgeingReportContactViewModel> rows,
        AgeingReportResult report,
        string invoiceType)
    {
        rows.Clear();
        foreach (var contact in report.Contacts.Take(25))
        {
            rows.Add(new AgeingReportContactViewModel(
                contact.ContactId,
                contact.ContactName,
                contact.InvoiceCount,
                contact.Current,
                contact.Days30,
                contact.Days60,
                contact.Days90,
                contact.Over90,
                contact.Total,
                invoiceType,
                contact.ContributingRecords));
        }
    }

    /// <summary>
    /// Despite the name, any format that DateTime.TryParse accepts under the invariant culture gets
    /// through, not only ISO dates. The time part is dropped with .Date, and a blank or unparsable
    /// input gives null so the caller can pick its own default.
    /// </summary>
    private static DateTime? ParseIsoDate(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        return DateTime.TryParse(
            value,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeLocal,
            out var parsed)
            ? parsed.Date
            : null;
    }

    /// <summary>
    /// Gives the change from period A to period B as a percentage of A. For A=200 and B=250, delta
    /// is 50 and 50/200*100 gives "+25.0%"; for A=200 and B=150 the result is "-25.0%". When A is
    /// zero no percentage can be computed, so the result is "0.0%" if B is also zero and "N/A"
    /// otherwise.
    /// </summary>
    private static string FormatVariance(decimal periodA, decimal periodB)
    {
        if (periodA == 0m)
        {
            return periodB == 0m ? "0.0%" : "N/A";
        }

        var delta = periodB - periodA;
        var percent = delta / periodA * 100m;
        // A zero change counts as non-negative, so A=100 and B=100 gives "+0.0%", while both zero
        // gives the unsigned "0.0%" above. A negative value carries its own minus sign from
        // formatting.
        var sign = percent >= 0m ? "+" : "";
        return $"{sign}{percent.ToString("N1", CultureInfo.InvariantCulture)}%";
    }

    /// <summary>
    /// All three collections are cleared here, including the monthly rows, because
    /// RefreshProfitAndLossMonthlyRows only adds rows and returns early when hidden, which leaves
    /// the list empty.
    /// </summary>
    private void RefreshProfitAndLoss()
    {
        ProfitAndLossRevenueAccounts.Clear();
        ProfitAndLossExpenseAccounts.Clear();
        ProfitAndLossMonthlyRows.Clear();
        // The filter is built once and shared, so Period A, Period B and the monthly rows are all
        // filtered by the same source type.
        var sourceTypeFilter = ProfitAndLossSourceTypeFilter();
        var report = _profitAndLossService.Build(
            CurrentReportData,
            ProfitAndLossDateFrom,
            ProfitAndLossDateTo,
            sourceTypeFilter);
        // Each side is capped at 15 displayed accounts; the account counts in Totals still reflect
        // every account the service found.
        foreach (var account in report.RevenueAccounts.Take(15))
        {
            ProfitAndLossRevenueAccounts.Add(new ProfitAndLossAccountViewModel(
                account.Code,
                account.Name,
                account.Type,
                account.AccountClass,
                account.Amount,
                account.LineCount,
                account.ContributingLines));
        }

        foreach (var account in report.ExpenseAccounts.Take(15))
        {
            ProfitAndLossExpenseAccounts.Add(new ProfitAndLossAccountViewModel(
                account.Code,
                account.Name,
                account.Type,
                account.AccountClass,
                account.Amount,
                account.LineCount,
                account.ContributingLines));
        }

        ProfitAndLossRevenue = report.Totals.Revenue.ToString("N2", CultureInfo.InvariantCulture);
        ProfitAndLossExpenses = report.Totals.Expenses.ToString("N2", CultureInfo.InvariantCulture);
        ProfitAndLossNetProfit = report.Totals.NetProfit.ToString("N2", CultureInfo.InvariantCulture);
        ProfitAndLossRevenueAccountCount = report.Totals.RevenueAccounts.ToString("N0", CultureInfo.InvariantCulture);
        ProfitAndLossExpenseAccountCount = report.Totals.ExpenseAccounts.ToString("N0", CultureInfo.InvariantCulture);
        // The empty-state message appears only when both sides have no accounts; a report with
        // only revenue or only expenses still gets the counts sentence.
        ProfitAndLossSummary = report.Totals.RevenueAccounts == 0 && report.Totals.ExpenseAccounts == 0
            ? "No revenue or expense journal lines found."
            : $"{report.Totals.RevenueAccounts:N0} revenue accounts and {report.Totals.ExpenseAccounts:N0} expense accounts.";
        // The comparison needs the Period A report just built to compute variances, so it runs
        // after the totals have been taken from that report.
        RefreshProfitAndLossCompare(report, sourceTypeFilter);
        RefreshProfitAndLossMonthlyRows(sourceTypeFilter);
    }

    /// <summary>
    /// The "" and "All" choices map to an empty set, and any other choice maps to a one-element set
    /// with that source type, compared ordinally.
    /// </summary>
    private HashSet<string> ProfitAndLossSourceTypeFilter()
    {
        return SelectedProfitAndLossSourceType is "" or "All"
            ? new HashSet<string>(StringComparer.Ordinal)
            : new HashSet<string>([SelectedProfitAndLossSourceType], StringComparer.Ordinal);
    }

    /// <summary>
    /// When compare mode is off, every comparison property is reset to a placeholder, so Period B
    /// values from an earlier run are never left on screen.
    /// </summary>
    private void RefreshProfitAndLossCompare(ProfitAndLossResult periodA, IReadOnlySet<string> sourceTypeFilter)
    {
        if (!CompareProfitAndLossPeriods)
        {
            ProfitAndLossCompareRevenue = "0.00";
            ProfitAndLossCompareExpenses = "0.00";
            ProfitAndLossCompareNetProfit = "0.00";
            ProfitAndLossRevenueVariance = "0.0%";
            ProfitAndLossExpensesVariance = "0.0%";
            ProfitAndLossNetProfitVariance = "0.0%";
            ProfitAndLossCompareSummary = "Compare mode is off.";
            return;
        }

        // Period B uses the compare dates but the same source-type filter as Period A, so the
        // variances compare like with like.
        var report = _profitAndLossService.Build(
            CurrentReportData,
            ProfitAndLossCompareDateFrom,
            ProfitAndLossCompareDateTo,
            sourceTypeFilter);
        ProfitAndLossCompareRevenue = report.Totals.Revenue.ToString("N2", CultureInfo.InvariantCulture);
        ProfitAndLossCompareExpenses = report.Totals.Expenses.ToString("N2", CultureInfo.InvariantCulture);
        ProfitAndLossCompareNetProfit = report.Totals.NetProfit.ToString("N2", CultureInfo.InvariantCulture);
        // Variances are relative to Period A, for example Period A revenue of 200 and Period B
        // revenue of 250 give "+25.0%".
        ProfitAndLossRevenueVariance = FormatVariance(periodA.Totals.Revenue, report.Totals.Revenue);
        ProfitAndLossExpensesVariance = FormatVariance(periodA.Totals.Expenses, report.Totals.Expenses);
        ProfitAndLossNetProfitVariance = FormatVariance(periodA.Totals.NetProfit, report.Totals.NetProfit);
        // Blank compare dates are shown as "start" and "end" instead of empty text in the summary.
        var from = string.IsNullOrWhiteSpace(ProfitAndLossCompareDateFrom) ? "start" : ProfitAndLossCompareDateFrom;
        var to = string.IsNullOrWhiteSpace(ProfitAndLossCompareDateTo) ? "end" : ProfitAndLossCompareDateTo;
        ProfitAndLossCompareSummary = $"Period B: {from} to {to}.";
    }

    /// <summary>
    /// When hidden, only the summary changes; the rows were already cleared by
    /// RefreshProfitAndLoss, so nothing stale stays behind.
    /// </summary>
    private void RefreshProfitAndLossMonthlyRows(IReadOnlySet<string> sourceTypeFilter)
    {
        if (!ShowProfitAndLossMonthlyBreakdown)
        {
            ProfitAndLossMonthlySummary = "Monthly breakdown is hidden.";
            return;
        }

        // Monthly periods use the Period A dates, never the compare dates.
        var periods = _profitAndLossService.BuildMonthly(
            CurrentReportData,
            ProfitAndLossDateFrom,
            ProfitAndLossDateTo,
            sourceTypeFilter);
        foreach (var period in periods)
        {
            ProfitAndLossMonthlyRows.Add(new ProfitAndLossMonthlyViewModel(
                period.Label,
                period.From,
                period.To,
                period.Revenue,
                period.Expenses,
                period.NetProfit));
        }

        // periods[0] and periods[^1] are read only in the non-empty branch, so indexing cannot
        // fail; the empty message points the user toward choosing both dates.
        ProfitAndLossMonthlySummary = periods.Count == 0
            ? "Choose a From and To date to show monthly breakdown."
            : $"{periods.Count:N0} monthly periods from {periods[0].From} to {periods[^1].To}.";
    }

    /// <summary>
    /// The current choice is saved before Clear so it can be restored if the rebuilt list still
    /// contains it; otherwise the selection falls back to "All", which is always the first entry.
    /// </summary>
    private void RefreshProfitAndLossSourceTypes()
    {
        var selected = SelectedProfitAndLossSourceType;
        ProfitAndLossSourceTypes.Clear();
        ProfitAndLossSourceTypes.Add("All");
        foreach (var sourceType in ProfitAndLossService.DiscoverSourceTypes(CurrentReportData))
        {
            ProfitAndLossSourceTypes.Add(sourceType);
        }

        SelectedProfitAndLossSourceType = ProfitAndLossSourceTypes.Contains(selected)
            ? selected
            : "All";
    }

    /// <summary>
    /// The collections are cleared here and again inside RefreshBalanceSheetRows; every account the
    /// service returns is added, with no cap.
    /// </summary>
    private void RefreshBalanceSheet()
    {
        BalanceSheetAssets.Clear();
        BalanceSheetLiabilities.Clear();
        BalanceSheetEquity.Clear();
        var report = _balanceSheetService.Build(CurrentReportData, BalanceSheetAsAtDate);
        RefreshBalanceSheetRows(BalanceSheetAssets, report.Assets);
        RefreshBalanceSheetRows(BalanceSheetLiabilities, report.Liabilities);
        RefreshBalanceSheetRows(BalanceSheetEquity, report.Equity);

        // The paired Has and HasNo flags are set from the collection counts after the rows are
        // filled, so each pair is always opposite and matches what is displayed.
        HasBalanceSheetAssets = BalanceSheetAssets.Count > 0;
        HasNoBalanceSheetAssets = !HasBalanceSheetAssets;
        HasBalanceSheetLiabilities = BalanceSheetLiabilities.Count > 0;
        HasNoBalanceSheetLiabilities = !HasBalanceSheetLiabilities;
        HasBalanceSheetEquity = BalanceSheetEquity.Count > 0;
        HasNoBalanceSheetEquity = !HasBalanceSheetEquity;
        BalanceSheetAssetsTotal = report.Totals.Assets.ToString("N2", CultureInfo.InvariantCulture);
        BalanceSheetLiabilitiesTotal = report.Totals.Liabilities.ToString("N2", CultureInfo.InvariantCulture);
        BalanceSheetEquityTotal = report.Totals.Equity.ToString("N2", CultureInfo.InvariantCulture);
        BalanceSheetLiabilitiesAndEquityTotal = report.Totals.LiabilitiesAndEquity.ToString("N2", CultureInfo.InvariantCulture);
        BalanceSheetDifference = report.Totals.Difference.ToString("N2", CultureInfo.InvariantCulture);
        // One Balanced flag drives both the state text and the check label, so the two always
        // agree.
        BalanceSheetState = report.Totals.Balanced ? "Balanced" : "Difference";
        BalanceSheetCheckLabel = report.Totals.Balanced ? "Balance Sheet Balances" : "Difference";
        // "No balance sheet accounts found." appears only when all three account counts are zero.
        BalanceSheetSummary = report.Totals.AssetAccounts == 0 &&
            report.Totals.LiabilityAccounts == 0 &&
            report.Totals.EquityAccounts == 0
            ? "No balance sheet accounts found."
            : $"{report.Totals.AssetAccounts:N0} asset, {report.Totals.LiabilityAccounts:N0} liability, and {report.Totals.EquityAccounts:N0} equity accounts.";
    }

    private static void RefreshBalanceSheetRows(
        ObservableCollection<BalanceSheetAccountViewModel> rows,
        IReadOnlyList<BalanceSheetAccount> accounts)
    {
        rows.Clear();
        foreach (var account in accounts)
        {
            rows.Add(new BalanceSheetAccountViewModel(
                account.Code,
                account.Name,
                account.Type,
                account.AccountClass,
                account.Balance,
                account.LineCount,
                account.ContributingLines));
        }
    }

    /// <summary>
    /// Rebuilds the section and status filter lists while keeping the user's earlier ticks. The
    /// current selections are read before the lists are cleared. When no section was ticked before,
    /// as on the first run, every section starts ticked, while statuses keep only earlier ticks and
    /// so start unticked.
    /// </summary>
    private void RefreshAttachmentComplianceReportOptions()
    {
        var selectedSections = AttachmentReportSections
            .Where(section => section.IsSelected)
            .Select(section => section.Name)
            .ToHashSet(StringComparer.Ordinal);
        var selectedStatuses = AttachmentReportStatuses
            .Where(status => status.IsSelected)
            .Select(status => status.Name)
            .ToHashSet(StringComparer.Ordinal);
        var linkedSections = GardeVo.QuareVik.App.Services.AttachmentComplianceReportService.SectionsWithAttachments
            .ToHashSet(StringComparer.Ordinal);
        // This build is used only for its AvailableSections and AvailableStatuses lists; its rows
        // and totals are not read here.
        var report = _attachmentComplianceReportService.Build(
            CurrentReportData,
            "All",
            linkedSections,
            new HashSet<string>(StringComparer.Ordinal),
            string.Empty,
            _attachmentMatches);

        AttachmentReportSections.Clear();
        foreach (var name in report.AvailableSections)
        {
            var selected = selectedSections.Count == 0 || selectedSections.Contains(name);
            // A section's count is the row count of the table with the same name, or 0 when
            // CurrentReportData has no such table; statuses always show 0.
            var total = CurrentReportData.Tables.TryGetValue(name, out var table) ? table.RowCount : 0;
            // Each filter item gets RefreshAttachmentComplianceReport as its callback, so changing
            // a tick can rebuild the report rows.
            AttachmentReportSections.Add(new AttachmentReportFilterViewModel(name, total, selected, RefreshAttachmentComplianceReport));
        }

        AttachmentReportStatuses.Clear();
        foreach (var name in report.AvailableStatuses)
        {
            AttachmentReportStatuses.Add(new AttachmentReportFilterViewModel(
                name,
                0,
                selectedStatuses.Contains(name),
                RefreshAttachmentComplianceReport));
        }
    }

    /// <summary>
    /// At most 100 rows are displayed, while the totals and result count cover every row the report
    /// built. Each row gets UpdateAttachmentReportSelectionState as its callback, so the counts
    /// follow selection changes.
    /// </summary>
    private void RefreshAttachmentComplianceReport()
    {
        AttachmentReportRows.Clear();
        var report = BuildAttachmentComplianceReport();
        foreach (var row in report.Rows.Take(100))
        {
            AttachmentReportRows.Add(new AttachmentReportRowViewModel(row, UpdateAttachmentReportSelectionState));
        }

        AttachmentReportTotalRecords = report.Totals.TotalRecords.ToString("N0", CultureInfo.InvariantCulture);
        AttachmentReportWithAttachments = report.Totals.WithAttachments.ToString("N0", CultureInfo.InvariantCulture);
        AttachmentReportMissingAttachments = report.Totals.MissingAttachments.ToString("N0", CultureInfo.InvariantCulture);
        AttachmentReportCoverage = $"{report.Totals.CoveragePercent:N0}%";
        // The singular form is used only for exactly one record; zero gives "0 records".
        AttachmentReportResultCount = report.Rows.Count == 1 ? "1 record" : $"{report.Rows.Count:N0} records";
        AttachmentReportSummary = report.Totals.TotalRecords == 0
            ? "No attachment-aware records found."
            : $"{report.Totals.WithAttachments:N0} of {report.Totals.TotalRecords:N0} records have attachment evidence.";
        // The rows were just replaced, so the selection counts are recalculated; without this they
        // would still describe the previous rows.
        UpdateAttachmentReportSelectionState();
    }

    /// <summary>
    /// Both counts cover only the displayed rows, at most 100, so a report with more rows never
    /// counts the rows that are not shown. A row counts as selectable when it has linked
    /// attachments.
    /// </summary>
    private void UpdateAttachmentReportSelectionState()
    {
        SelectableAttachmentReportRowCount = AttachmentReportRows.Count(row => row.HasLinkedAttachments);
        SelectedAttachmentReportRowCount = AttachmentReportRows.Count(row => row.IsSelected);
    }
}
