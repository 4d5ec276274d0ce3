/*
 * Partial view-model methods that rebuild the main window's search panels, its report summaries
 * and the PDF documents for those reports from CurrentReportData. Each Refresh method clears its
 * bound collections first, asks a report or search service for results, copies a capped number of
 * rows into view-model objects, and formats the totals as invariant-culture strings.
 * BuildCurrentReportPdfDocument then reads those same formatted strings and collections back, so a
 * PDF reflects the most recent refresh rather than recomputing anything. Contact names pass
 * through MaskedContactName whenever they reach a PDF, following the IsPiiVisible setting.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Duende.IdentityModel;
using Duende.IdentityModel.OidcClient;
using Duende.IdentityModel.OidcClient.Browser;
using GardeVo.QuareVik.App.Services;
using GardeVo.QuareVik.Core;
using GardeVo.QuareVik.Export;
using GardeVo.QuareVik.Import;
using GardeVo.QuareVik.Reports;
using GardeVo.QuareVik.Storage;

namespace GardeVo.QuareVik.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Returns desiredName when it is free, otherwise the first free "name (n)" for n from 2 to
    /// 999. For example, "Q1" with "Q1" and "Q1 (2)" taken gives "Q1 (3)". The UTC timestamp
    /// fallback is not checked against existingNames.
    /// </summary>
    private static string UniqueSavedSearchName(string desiredName, ISet<string> existingNames)
    {
        if (!existingNames.Contains(desiredName))
        {
            return desiredName;
        }

        for (var copyNumber = 2; copyNumber < 1000; copyNumber++)
        {
            var candidate = $"{desiredName} ({copyNumber})";
            if (!existingNames.Contains(candidate))
            {
                return candidate;
            }
        }

        return $"{desiredName} {DateTimeOffset.UtcNow:yyyyMMddHHmmss}";
    }

    private static string NormalizeMatchMode(string? matchMode)
    {
        // Matching ignores case, and null or any unknown text falls through to "all". So "ANY"
        // gives "any" while "both" gives "all".
        return matchMode?.ToLowerInvariant() switch
        {
            "any" => "any",
            "none" => "none",
            _ => "all"
        };
    }

    private static string MatchModeDisplayName(string? matchMode)
    {
        // Normalizing first means every spelling that maps to a mode gets the same label, and
        // unknown input shows "All".
        return NormalizeMatchMode(matchMode) switch
        {
            "any" => "Any",
            "none" => "None",
            _ => "All"
        };
    }

    private void RefreshGlobalSearch()
    {
        // Both collections are cleared before the early returns, so results from a previous query
        // never stay on screen next to a prompt message.
        GlobalSearchResults.Clear();
        GlobalSearchGroups.Clear();

        // The length test runs on the trimmed text. A query of " a " counts as one character and
        // only updates the summary.
        var query = GlobalSearchText.Trim();
        if (query.Length < 2)
        {
            GlobalSearchSummary = "Enter at least two characters to search all loaded sections.";
            return;
        }

        if (!HasReportData)
        {
            GlobalSearchSummary = "Import or open a workspace before searching.";
            return;
        }

        var matches = _globalSearchService.Search(CurrentReportData, query, IsPiiVisible);
        // The results are materialized once with ToList, so both the flat list and the grouping
        // below use the same view-model instances.
        var results = matches
            .Select(result => new GlobalSearchResultViewModel(result))
            .ToList();

        foreach (var result in results)
        {
            GlobalSearchResults.Add(result);
        }

        // GroupBy keeps sections in the order their first match appears in the results, and
        // ordinal comparison treats section names differing only in case as separate groups.
        foreach (var group in results.GroupBy(result => result.Section, StringComparer.Ordinal))
        {
            // The row count is taken from the rows the section's view currently has, via
            // CurrentViewRows. A section key with no matching table gets 0.
            var loadedRows = CurrentReportData.Tables.TryGetValue(group.Key, out var table)
                ? CurrentViewRows(group.Key, table).Count
                : 0;

            GlobalSearchGroups.Add(new GlobalSearchSectionGroupViewModel(group.Key, SectionDisplayName(group.Key), loadedRows, group.ToList()));
        }

        var sectionCount = matches.Select(result => result.Section).Distinct(StringComparer.Ordinal).Count();
        // A "+" is appended once the count reaches 50. For example, 50 matches in one section read
        // "50+ results across 1 section."
        GlobalSearchSummary = matches.Count == 0
            ? $"No matches for \"{query}\"."
            : $"{matches.Count:N0}{(matches.Count >= 50 ? "+" : "")} results across {sectionCount:N0} section{(sectionCount == 1 ? "" : "s")}.";
    }

    private void RefreshAdvancedSearchOptions()
    {
        // Field names are rebuilt from whatever the current data contains, so fields from a
        // previously loaded workspace disappear.
        AdvancedSearchFields.Clear();
        foreach (var field in AdvancedSearchService.DiscoverFields(CurrentReportData))
        {
            AdvancedSearchFields.Add(AdvancedFieldDisplayName(field));
        }

        AdvancedSearchSections.Clear();
        // Sections are listed in ordinal name order, and tables with no rows are left out so they
        // cannot be picked as a filter.
        foreach (var (sectionName, table) in CurrentReportData.Tables.OrderBy(pair => pair.Key, StringComparer.Ordinal))
        {
            if (table.RowCount <= 0)
            {
                continue;
            }

            // The callback lets each section row report checkbox changes back here, so the filter
            // label stays current without the view polling.
            AdvancedSearchSections.Add(new AdvancedSearchSectionViewModel(
                sectionName,
                table.RowCount,
                OnAdvancedSearchSectionSelectionChanged));
        }

        // Old results are cleared because their conditions may refer to fields or sections that no
        // longer exist.
        AdvancedSearchResults.Clear();
        AdvancedSearchSummary = HasReportData
            ? "Build conditions and run a field-level search."
            : "Import or open a workspace before using advanced search.";
        // Raised explicitly because replacing the section list changes the label without any
        // single section toggling.
        OnPropertyChanged(nameof(AdvancedSearchSectionFilterLabel));
    }

    private void OnAdvancedSearchSectionSelectionChanged()
    {
        OnPropertyChanged(nameof(AdvancedSearchSectionFilterLabel));
    }

    private ReportPdfDocument? BuildCurrentReportPdfDocument()
    {
        // Picks the PDF layout from the selected navigation key. Any key without a report, such as
        // a search or data view, yields null.
        return _selectedNavigationKey switch
        {
            "sales" => new ReportPdfDocument(
                Title: "Sales Report",
                Subtitle: SalesReportSummary,
                SummaryLines:
                [
                    "Customers: " + SalesReportCustomerCount,
                    "Invoices: " + SalesReportInvoiceCount,
                    "Total sales: " + SalesReportTotal
                ],
                Sections:
                [
                    ReportPdfSectionFromRows(
                        "Top Customers",
                        ["Customer", "Invoices", "Total Sales"],
                        SalesReportCustomers.Select(customer => PdfRow(
                            ("Customer", MaskedContactName(customer.ContactName)),
                            ("Invoices", customer.InvoiceCountLabel),
                            ("Total Sales", customer.TotalSalesLabel))))
                ]),
            "aged-receivables" => BuildAgeingReportPdf(
                "Aged Receivables Report",
                AgedReceivablesSummary,
                AgedReceivablesContactCount,
                AgedReceivablesCurrent,
                AgedReceivables30,
                AgedReceivablesTotal,
                AgedReceivablesContacts),
            "aged-payables" => BuildAgeingReportPdf(
                "Aged Payables Report",
                AgedPayablesSummary,
                AgedPayablesContactCount,
                AgedPayablesCurrent,
                AgedPayables30,
                AgedPayablesTotal,
                AgedPayablesContacts),
            "bank-summary" => new ReportPdfDocument(
                Title: "Bank Summary Report",
                Subtitle: BankSummaryFeature.Summary,
                SummaryLines:
                [
                    "Accounts: " + BankSummaryFeature.AccountCount,
                    "Transactions: " + BankSummaryFeature.TransactionCount,
                    "Received: " + BankSummaryFeature.Received,
                    "Spent: " + BankSummaryFeature.Spent,
                    "Net: " + BankSummaryFeature.Net
                ],
                Sections:
                [
                    ReportPdfSectionFromRows(
                        "Bank Accounts",
                        ["Account", "Code", "Transactions", "Received", "Spent", "Net"],
                        BankSummaryFeature.Accounts.Select(account => PdfRow(
                            ("Account", account.AccountName),
                            ("Code", account.AccountCode),
                            ("Transactions", account.TransactionCountLabel),
                            ("Received", account.ReceivedLabel),
                            ("Spent", account.SpentLabel),
                            ("Net", account.NetLabel))))
                ]),
            "trial-balance" => new ReportPdfDocument(
                Title: "Trial Balance Report",
                Subtitle: TrialBalanceFeature.Summary,
                SummaryLines:
                [
                    "Accounts: " + TrialBalanceFeature.AccountCount,
                    "Debits: " + TrialBalanceFeature.Debits,
                    "Credits: " + TrialBalanceFeature.Credits,
                    "Difference: " + TrialBalanceFeature.Difference,
                    "State: " + TrialBalanceFeature.State
                ],
                Sections:
                [
                    ReportPdfSectionFromRows(
                        "Accounts",
                        ["Code", "Name", "Type", "Class", "Debit", "Credit", "Net", "Lines"],
                        TrialBalanceFeature.Accounts.Select(account => PdfRow(
                            ("Code", account.Code),
                            ("Name", account.Name),
                            ("Type", account.Type),
                            ("Class", account.AccountClass),
                            ("Debit", account.DebitLabel),
                            ("Credit", account.CreditLabel),
                            ("Net", account.NetLabel),
                            ("Lines", account.LineCountLabel))))
                ]),
            "profit-and-loss" => BuildProfitAndLossReportPdf(),
            "balance-sheet" => BuildBalanceSheetReportPdf(),
            _ => null
        };
    }

    private ReportPdfDocument BuildAgeingReportPdf(
        string title,
        string summary,
        string contactCount,
        string current,
        string days30,
        string total,
        IEnumerable<AgeingReportContactViewModel> contacts)
    {
        // The summary lines give only the Current, 1-30 and Total buckets, while the table carries
        // every bucket.
        return new ReportPdfDocument(
            Title: title,
            Subtitle: summary,
            SummaryLines:
            [
                "Contacts: " + contactCount,
                "Current: " + current,
                "1-30 days: " + days30,
                "Total: " + total,
                "As of: " + AgedReportsAsOfDate
            ],
            Sections:
            [
                ReportPdfSectionFromRows(
                    "Contacts",
                    ["Contact", "Invoices", "Current", "1-30", "31-60", "61-90", "90+", "Total"],
                    contacts.Select(contact => PdfRow(
                        ("Contact", MaskedContactName(contact.ContactName)),
                        ("Invoices", contact.InvoiceCountLabel),
                        ("Current", contact.CurrentLabel),
                        ("1-30", contact.Days30Label),
                        ("31-60", contact.Days60Label),
                        ("61-90", contact.Days90Label),
                        ("90+", contact.Over90Label),
                        ("Total", contact.TotalLabel))))
            ]);
    }

    private ReportPdfDocument BuildProfitAndLossReportPdf()
    {
        // The revenue and expense sections are always included, even when empty. Their rows come
        // from the collections that RefreshProfitAndLoss fills with at most 15 accounts each.
        var sections = new List<ReportPdfSection>
        {
            ReportPdfSectionFromRows(
                "Revenue Accounts",
                ["Code", "Name", "Type", "Class", "Amount", "Lines"],
                ProfitAndLossRevenueAccounts.Select(account => PdfRow(
                    ("Code", account.Code),
                    ("Name", account.Name),
                    ("Type", account.Type),
                    ("Class", account.AccountClass),
                    ("Amount", account.AmountLabel),
                    ("Lines", account.LineCountLabel)))),
            ReportPdfSectionFromRows(
                "Expense Accounts",
                ["Code", "Name", "Type", "Class", "Amount", "Lines"],
                ProfitAndLossExpenseAccounts.Select(account => PdfRow(
                    ("Code", account.Code),
                    ("Name", account.Name),
                    ("Type", account.Type),
                    ("Class", account.AccountClass),
                    ("Amount", account.AmountLabel),
                    ("Lines", account.LineCountLabel))))
        };

        // The monthly section needs both the toggle and at least one computed row, so an enabled
        // but empty breakdown adds nothing.
        if (ShowProfitAndLossMonthlyBreakdown && ProfitAndLossMonthlyRows.Count > 0)
        {
            sections.Add(ReportPdfSectionFromRows(
                "Monthly Breakdown",
                ["Period", "Revenue", "Expenses", "Net Profit"],
                ProfitAndLossMonthlyRows.Select(row => PdfRow(
                    ("Period", row.PeriodLabel),
                    ("Revenue", row.RevenueLabel),
                    ("Expenses", row.ExpensesLabel),
                    ("Net Profit", row.NetProfitLabel)))));
        }

        if (CompareProfitAndLossPeriods)
        {
            // Comparison rows reuse the already formatted period and variance strings rather than
            // recomputing them from decimals.
            sections.Add(new ReportPdfSection(
                title: "Comparison",
                headers: ["Metric", "Period A", "Period B", "Variance"],
                rows:
                [
                    PdfRow(("Metric", "Revenue"), ("Period A", ProfitAndLossRevenue), ("Period B", ProfitAndLossCompareRevenue), ("Variance", ProfitAndLossRevenueVariance)),
                    PdfRow(("Metric", "Expenses"), ("Period A", ProfitAndLossExpenses), ("Period B", ProfitAndLossCompareExpenses), ("Variance", ProfitAndLossExpensesVariance)),
                    PdfRow(("Metric", "Net Profit"), ("Period A", ProfitAndLossNetProfit), ("Period B", ProfitAndLossCompareNetProfit), ("Variance", ProfitAndLossNetProfitVariance))
                ]));
        }

        return new ReportPdfDocument(
            Title: "Profit and Loss Report",
            Subtitle: ProfitAndLossSummary,
            SummaryLines:
            [
                "Revenue: " + ProfitAndLossRevenue,
                "Expenses: " + ProfitAndLossExpenses,
                "Net profit: " + ProfitAndLossNetProfit,
                "Source type: " + SelectedProfitAndLossSourceType,
                "Period: " + FirstNonEmpty(ProfitAndLossDateFrom, "start") + " to " + FirstNonEmpty(ProfitAndLossDateTo, "end")
            ],
            Sections: sections);
    }

    private ReportPdfDocument BuildBalanceSheetReportPdf()
    {
        // The totals and difference lines are copied from properties set elsewhere. This method
        // only arranges them with one section per account group.
        return new ReportPdfDocument(
            Title: "Balance Sheet",
            Subtitle: BalanceSheetSummary,
            SummaryLines:
            [
                "Assets: " + BalanceSheetAssetsTotal,
                "Liabilities: " + BalanceSheetLiabilitiesTotal,
                "Equity: " + BalanceSheetEquityTotal,
                "Liabilities + Equity: " + BalanceSheetLiabilitiesAndEquityTotal,
                "Difference: " + BalanceSheetDifference,
                "State: " + BalanceSheetState,
                "As at: " + FirstNonEmpty(BalanceSheetAsAtDate, "latest")
            ],
            Sections:
            [
                BalanceSheetSection("Assets", BalanceSheetAssets),
                BalanceSheetSection("Liabilities", BalanceSheetLiabilities),
                BalanceSheetSection("Equity", BalanceSheetEquity)
            ]);
    }

    private static ReportPdfSection BalanceSheetSection(string title, IEnumerable<BalanceSheetAccountViewModel> accounts)
    {
        // Shared by all three balance sheet groups so their columns and keys stay identical.
        return ReportPdfSectionFromRows(
            title,
            ["Code", "Name", "Type", "Class", "Balance", "Lines"],
            accounts.Select(account => PdfRow(
                ("Code", account.Code),
                ("Name", account.Name),
                ("Type", account.Type),
                ("Class", account.AccountClass),
                ("Balance", account.BalanceLabel),
                ("Lines", account.LineCountLabel))));
    }

    private static ReportPdfSection ReportPdfSectionFromRows(
        string title,
        IReadOnlyList<string> headers,
        IEnumerable<IReadOnlyDictionary<string, string>> rows)
    {
        // ToList runs the lazy Select at once, so the section holds the rows as they were when the
        // PDF was built.
        return new ReportPdfSection(title, headers, rows.ToList());
    }

    private static IReadOnlyDictionary<string, string> PdfRow(params (string Key, string Value)[] values)
    {
        // Keys are compared ordinally and must match the section headers exactly. A repeated key
        // makes ToDictionary throw.
        return values.ToDictionary(value => value.Key, value => value.Value, StringComparer.Ordinal);
    }

    private string MaskedContactName(string? value)
    {
        // Null or whitespace names are returned unchanged, so a blank contact is never shown as
        // the mask text.
        return !IsPiiVisible && !string.IsNullOrWhiteSpace(value) ? MaskedValue : value;
    }

    private void RefreshSalesReport()
    {
        SalesReportCustomers.Clear();
        var report = _salesReportService.Build(CurrentReportData);

        // Only the first AuditPageSize customers become rows, but the counts and totals below
        // cover the whole report.
        foreach (var customer in report.Customers.Take(AuditPageSize))
        {
            SalesReportCustomers.Add(new SalesReportCustomerViewModel(
                customer.ContactId,
                customer.ContactName,
                customer.InvoiceCount,
                customer.TotalSales,
                customer.ContributingRecords));
        }

        // Invariant "N0" and "N2" give culture-independent text. For example, 1234.5 becomes
        // "1,234.50" with N2.
        SalesReportCustomerCount = report.Totals.Customers.ToString("N0", CultureInfo.InvariantCulture);
        SalesReportInvoiceCount = report.Totals.InvoiceCount.ToString("N0", CultureInfo.InvariantCulture);
        SalesReportTotal = report.Totals.TotalSales.ToString("N2", CultureInfo.InvariantCulture);
        SalesReportSummary = report.Totals.InvoiceCount == 0
            ? "No active ACCREC sales invoices found."
            : $"{report.Totals.InvoiceCount:N0} active sales invoices across {report.Totals.Customers:N0} customers.";
    }

    private void RefreshAgeingReports()
    {
        // A blank or unreadable as-of date ages balances from today. Both ledgers use the same
        // date, so they stay comparable.
        var asOf = ParseIsoDate(AgedReportsAsOfDate) ?? DateTime.Today;
        var receivables = _ageingReportService.BuildReceivables(CurrentReportData, asOf);
        var payables = _ageingReportService.BuildPayables(CurrentReportData, asOf);

        // The invoice type tag travels with each contact row, marking it as receivable or payable.
        RefreshAgeingReportRows(AgedReceivablesContacts, receivables, "ACCREC");
        RefreshAgeingReportRows(AgedPayablesContacts, payables, "ACCPAY");

        AgedReceivablesContactCount = receivables.Totals.Contacts.ToString("N0", CultureInfo.InvariantCulture);
        AgedReceivablesCurrent = receivables.Totals.Current.ToString("N2", CultureInfo.InvariantCulture);
        AgedReceivables30 = receivables.Totals.Days30.ToString("N2", CultureInfo.InvariantCulture);
        AgedReceivablesTotal = receivables.Totals.Total.ToString("N2", CultureInfo.InvariantCulture);
        AgedReceivablesSummary = receivables.Totals.Contacts == 0
            ? "No open authorised ACCREC receivables found."
            : $"{receivables.Totals.Contacts:N0} customers with {receivables.Totals.Total:N2} due as of {asOf:yyyy-MM-dd}.";

        AgedPayablesContactCount = payables.Totals.Contacts.ToString("N0", CultureInfo.InvariantCulture);
        AgedPayablesCurrent = payables.Totals.Current.ToString("N2", CultureInfo.InvariantCulture);
        AgedPayables30 = payables.Totals.Days30.ToString("N2", CultureInfo.InvariantCulture);
        AgedPayablesTotal = payables.Totals.Total.ToString("N2", CultureInfo.InvariantCulture);
        AgedPayablesSummary = payables.Totals.Contacts == 0
            ? "No open authorised ACCPAY payables found."
            : $"{payables.Totals.Contacts:N0} suppliers with {payables.Totals.Total:N2} due as of {asOf:yyyy-MM-dd}.";
    }

    private static void RefreshAgeingReportRows(
        ObservableCollection<AgeingReportContactViewModel> rows,
        AgeingReportResult report,
        string invoiceType)
    {
        // The rows are cleared and refilled in the report's own order, capped at AuditPageSize
        // like the sales list.
        rows.Clear();
        foreach (var contact in report.Contacts.Take(AuditPageSize))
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

    private static DateTime? ParseIsoDate(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // Any format the invariant culture can parse is accepted, not only ISO. Taking Date drops
        // the time, so a value with a time of day comes back at midnight.
        return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var parsed)
            ? parsed.Date
            : null;
    }

    private static string FormatVariance(decimal periodA, decimal periodB)
    {
        // A zero base would make decimal division throw. Two zeros show "0.0%", and a change from
        // zero has no defined percentage, so it shows "N/A".
        if (periodA == 0)
        {
            return periodB == 0 ? "0.0%" : "N/A";
        }

        // For example, A = 200 and B = 250 gives +25.0%, and B = 150 gives -25.0%. The minus comes
        // from ToString, so only non-negative values get the explicit "+".
        var variance = (periodB - periodA) / periodA * 100;
        return (variance >= 0 ? "+" : "") + variance.ToString("N1", CultureInfo.InvariantCulture) + "%";
    }

    private void RefreshProfitAndLoss()
    {
        // The monthly rows are cleared here even though RefreshProfitAndLossMonthlyRows rebuilds
        // them, so stale months are gone if the build below throws.
        ProfitAndLossRevenueAccounts.Clear();
        ProfitAndLossExpenseAccounts.Clear();
        ProfitAndLossMonthlyRows.Clear();

        // The filter is computed once and handed to the main build, the comparison and the monthly
        // breakdown, so all three use the same source types.
        var sourceTypes = ProfitAndLossSourceTypeFilter();
        var report = _profitAndLossService.Build(CurrentReportData, ProfitAndLossDateFrom, ProfitAndLossDateTo, sourceTypes);

        // Only the first 15 accounts of each kind are listed. The account counts below still cover
        // every account in the report.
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
        ProfitAndLossSummary = report.Totals.RevenueAccounts == 0 && report.Totals.ExpenseAccounts == 0
            ? "No revenue or expense journal lines found."
            : $"{report.Totals.RevenueAccounts:N0} revenue accounts and {report.Totals.ExpenseAccounts:N0} expense accounts.";
        // Each flag is set with its negation so the view can bind a list and an empty-state
        // message without a converter.
        HasProfitAndLossIncomeAccounts = ProfitAndLossRevenueAccounts.Count > 0;
        HasNoProfitAndLossIncomeAccounts = !HasProfitAndLossIncomeAccounts;
        HasProfitAndLossExpenseAccounts = ProfitAndLossExpenseAccounts.Count > 0;
        HasNoProfitAndLossExpenseAccounts = !HasProfitAndLossExpenseAccounts;
        // The state follows the decimal total's sign, so only an exact zero reads "Break-even".
        ProfitAndLossState = report.Totals.NetProfit > 0 ? "Profit" : report.Totals.NetProfit < 0 ? "Loss" : "Break-even";
        // Built from the formatted strings just assigned, so the check label always matches the
        // displayed figures.
        ProfitAndLossCheckLabel = $"Net Operating Profit {ProfitAndLossNetProfit} = Sales {ProfitAndLossRevenue} - Expenses {ProfitAndLossExpenses}";
        // A blank From or To date is shown as the first or last journal date the report covers.
        var lineDates = report.RevenueAccounts.Concat(report.ExpenseAccounts)
            .SelectMany(account => account.ContributingLines)
            .Select(line => ParseIsoDate(Value(line, "JournalDate")))
            .OfType<DateTime>()
            .ToList();
        // Each side falls back in order: the entered filter, then the earliest or latest parsed
        // journal date, then "start" or "end". Lines without a readable JournalDate do not count.
        ProfitAndLossPeriodCoverage = "Period: " +
            FirstNonEmpty(ProfitAndLossDateFrom, lineDates.Count > 0 ? DateKey(lineDates.Min()) : "", "start") + " to " +
            FirstNonEmpty(ProfitAndLossDateTo, lineDates.Count > 0 ? DateKey(lineDates.Max()) : "", "end");

        // Comparison
        RefreshProfitAndLossCompare(report, sourceTypes);

        // Monthly breakdown
        RefreshProfitAndLossMonthlyRows(sourceTypes);
    }
}
