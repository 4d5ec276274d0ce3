/*
 * Checks the trial balance, balance sheet and profit and loss services, each fed ReportData built
 * with the Make helpers. A shared chart spans asset, revenue, other income, expense, liability and
 * equity classes. TrialBalanceService.Build takes optional date bounds and a type set, and
 * BalanceSheetService.Build an optional as-at date. ProfitAndLossService.Build takes date bounds
 * and source types, and BuildMonthly splits the same figures by calendar month. Each test builds
 * its own data, so no report shares state.
 */
using GardeVo.QuareVik.App.Services;
using GardeVo.QuareVik.Core;

namespace GardeVo.QuareVik.Tests.Reports;

public class LedgerReportTests
{
    private static readonly TableData Accounts = Make.Table("Code|Name|Type|Class",
        "090|Bank|BANK|ASSET",
        "200|Sales|REVENUE|REVENUE",
        "260|Other Income|OTHERINCOME|REVENUE",
        "400|Rent|OVERHEADS|EXPENSE",
        "800|Loan|TERMLIAB|LIABILITY",
        "970|Capital|EQUITY|EQUITY");

    [Fact]
    public void TrialBalance_TotalsEmbeddedAndTableLinesOnceEach()
    {
        // Journal 1's bank line is both embedded and flat row 0, and the test expects it once.
        var data = Make.Report(("Accounts", Accounts),
            ("Journals", Make.Table("JournalNumber|JournalDate|JournalLines",
                """1|2024-01-10|[{"AccountCode":"200","NetAmount":-110,"Description":"Sale"},{"AccountCode":"090","NetAmount":110,"Description":"Sale"}]""")),
            ("JournalLines", Make.Table("JournalNumber|JournalDate|AccountCode|NetAmount|Description",
                "1||090|110|Sale",
                "2|2024-02-01|400|$1,000.00|Rent",
                "2|2024-02-01|090|-1000|Rent")));

        var result = new TrialBalanceService().Build(data);

        Assert.Equal(["090", "200", "400"], result.Accounts.Select(a => a.Code));
        var bank = result.Accounts[0];
        // The bank account has a debit of 110 and a credit of 1000, so its net is -890 across 2
        // lines.
        Assert.Equal((110m, 1000m, -890m, 2), (bank.Debit, bank.Credit, bank.Net, bank.LineCount));
        Assert.Equal(110m, result.Accounts[1].Credit);
        Assert.Equal(1000m, result.Accounts[2].Debit);
        // Debits are 110 + 1000 and credits 110 + 1000, both 1110, so the difference is 0 and the
        // trial balance is balanced.
        Assert.Equal(new TrialBalanceTotals(3, 1110m, 1110m, 0m, true), result.Totals);
        Assert.Equal(["BANK", "REVENUE", "OVERHEADS"], TrialBalanceService.DiscoverAccountTypes(data));
    }

    [Fact]
    public void TrialBalance_DateRangeAndTypeFilterNarrowTheTotals()
    {
        // Journal 1 carries a time on the last day of January, and row 3 has no date.
        var data = Make.Report(("Accounts", Accounts),
            ("JournalLines", Make.Table("JournalNumber|JournalDate|AccountCode|NetAmount|Description",
                "1|2024-01-31T16:00:00|090|500|Cash sale",
                "1|2024-01-31T16:00:00|200|-500|Cash sale",
                "2|2024-02-01|400|80|Rent",
                "2|2024-02-01|090|-80|Rent",
                "3||400|7|Undated")));
        var service = new TrialBalanceService();

        // A to bound of 2024-01-31 keeps the 16:00 lines, so the bound covers the whole day.
        // February's journal 2 drops out.
        var january = service.Build(data, "2024-01-01", "2024-01-31");
        Assert.Equal(new TrialBalanceTotals(2, 500m, 500m, 0m, true), january.Totals);

        // Only a "to" bound keeps the undated line; the type filter then keeps only expenses.
        var expenses = service.Build(data, "", "2024-02-01", Make.Set("OVERHEADS"));
        // Lines dated up to 2024-02-01, plus the undated one, leave account 400 with 80 + 7 = 87
        // of debits and no credits. The difference is therefore 87 and the result is not balanced.
        Assert.Equal(new TrialBalanceTotals(1, 87m, 0m, 87m, false), expenses.Totals);
    }

    [Fact]
    public void TrialBalance_BadCellsCountAsZeroAndUnknownAccountsKeepTheirCode()
    {
        // There is no chart here. Journal 1's cell is broken JSON and adds no account, and one
        // line of journal 2 has a non-numeric amount.
        var data = Make.Report(
            ("Journals", Make.Table("JournalNumber|JournalDate|JournalLines",
                "1|2024-01-10|[{not json",
                """2|2024-01-11|[{"AccountCode":"999","NetAmount":"abc"},{"AccountCode":"999","NetAmount":25}]""")));

        var result = new TrialBalanceService().Build(data);

        var account = Assert.Single(result.Accounts);
        // With no chart, the name falls back to the code and the type is empty. The "abc" line
        // still counts as a line, with amount 0.
        Assert.Equal(("999", "", 25m, 0m, 2), (account.Name, account.Type, account.Debit, account.Credit, account.LineCount));
        // Empty data returns the shared Empty instance itself, checked by reference.
        Assert.Same(TrialBalanceResult.Empty, new TrialBalanceService().Build(ReportData.Empty));
    }

    [Fact]
    public void BalanceSheet_GroupsAccountsAndChecksTheEquationAsAtADate()
    {
        // Journal 1 puts 1000 into the bank against a 600 loan and 400 of capital. Journal 2, in
        // June, books revenue.
        var data = Make.Report(("Accounts", Accounts),
            ("Journals", Make.Table("JournalNumber|JournalDate|JournalLines",
                """1|2024-01-01|[{"AccountCode":"090","NetAmount":1000},{"AccountCode":"800","NetAmount":-600},{"AccountCode":"970","NetAmount":-400}]""",
                """2|2024-06-01|[{"AccountCode":"090","NetAmount":50},{"AccountCode":"200","NetAmount":-50}]""")));
        var service = new BalanceSheetService();

        // As at 2024-03-31, only journal 1 counts.
        var march = service.Build(data, "2024-03-31");
        Assert.Equal(("090", 1000m), (march.Assets.Single().Code, march.Assets.Single().Balance));
        // The credit balances of the liability and equity accounts are shown as positive amounts.
        Assert.Equal(("800", 600m), (march.Liabilities.Single().Code, march.Liabilities.Single().Balance));
        Assert.Equal(("970", 400m), (march.Equity.Single().Code, march.Equity.Single().Balance));
        // The totals are one account in each group, assets of 1000, and 600 + 400 = 1000 of
        // liabilities and equity. That leaves a difference of 0.
        Assert.Equal(new BalanceSheetTotals(1, 1, 1, 1000m, 600m, 400m, 1000m, 0m, true), march.Totals);

        // Later revenue raises the bank balance but belongs to no balance sheet group.
        var all = service.Build(data);
        // The bank reaches 1000 + 50 = 1050 against 1000, leaving a difference of 50.
        Assert.Equal((1050m, 1000m, 50m, false),
            (all.Totals.Assets, all.Totals.LiabilitiesAndEquity, all.Totals.Difference, all.Totals.Balanced));
    }

    /// <summary>
    /// Journal 4's date "someday" does not parse.
    /// </summary>
    private static ReportData ProfitAndLossData() => Make.Report(("Accounts", Accounts),
        ("Journals", Make.Table("JournalNumber|JournalDate|SourceType|JournalLines",
            """1|2024-01-15|ACCREC|[{"AccountCode":"200","NetAmount":-500},{"AccountCode":"090","NetAmount":500}]""",
            """2|2024-02-10|ACCPAY|[{"AccountCode":"400","NetAmount":120},{"AccountCode":"090","NetAmount":-120}]""",
            """3|2024-02-20|ACCREC|[{"AccountCode":"200","NetAmount":-100},{"AccountCode":"260","NetAmount":-25},{"AccountCode":"090","NetAmount":125}]""",
            """4|someday|ACCREC|[{"AccountCode":"260","NetAmount":-1}]""")));

    [Fact]
    public void ProfitAndLoss_SplitsRevenueAndExpensesIntoNetProfit()
    {
        var result = new ProfitAndLossService().Build(ProfitAndLossData());

        // Revenue is shown with its sign flipped. Account 200 gets 500 + 100 = 600, and 260 gets
        // 25 + 1 = 26, because with no bounds the undated journal 4 is included.
        Assert.Equal([("200", 600m), ("260", 26m)], result.RevenueAccounts.Select(a => (a.Code, a.Amount)));
        Assert.Equal([("400", 120m)], result.ExpenseAccounts.Select(a => (a.Code, a.Amount)));
        // There are 2 revenue accounts and 1 expense account, and net profit is 626 - 120 = 506.
        Assert.Equal(new ProfitAndLossTotals(2, 1, 626m, 120m, 506m), result.Totals);
        // Source types come back distinct and sorted.
        Assert.Equal(["ACCPAY", "ACCREC"], result.SourceTypes);

        // A refund larger than the sales, and a rebate on rent, reduce their totals.
        var contra = Make.Report(("Accounts", Accounts), ("Journals", Make.Table("JournalNumber|JournalDate|SourceType|JournalLines",
            """1|2024-03-01|ACCRECCREDIT|[{"AccountCode":"200","NetAmount":80},{"AccountCode":"400","NetAmount":-30},{"AccountCode":"090","NetAmount":-50}]""")));
        // The 80 debit on sales gives revenue of -80, and the 30 credit on rent gives expenses of
        // -30. Net profit is -80 - (-30) = -50.
        Assert.Equal(new ProfitAndLossTotals(1, 1, -80m, -30m, -50m), new ProfitAndLossService().Build(contra).Totals);
    }

    [Fact]
    public void ProfitAndLoss_FiltersBySourceTypeAndMonthDroppingUndatedJournals()
    {
        var service = new ProfitAndLossService();

        var bills = service.Build(ProfitAndLossData(), "", "", Make.Set("ACCPAY"));
        // With only ACCPAY kept, expenses are 120 with no revenue, so net profit is -120.
        Assert.Equal((0m, 120m, -120m), (bills.Totals.Revenue, bills.Totals.Expenses, bills.Totals.NetProfit));

        // The first month starts at the from date and the last ends at the to date. February has
        // revenue of 100 + 25 = 125 against expenses of 120, a net of 5. Journal 4, with its
        // unreadable date, appears in neither month.
        var months = service.BuildMonthly(ProfitAndLossData(), "2024-01-10", "2024-02-29", Make.Set());
        Assert.Equal(
            [("Jan 24", "2024-01-10", "2024-01-31", 500m, 0m, 500m), ("Feb 24", "2024-02-01", "2024-02-29", 125m, 120m, 5m)],
            months.Select(m => (m.Label, m.From, m.To, m.Revenue, m.Expenses, m.NetProfit)));
    }

    [Fact]
    public void ProfitAndLoss_WithoutAccountsIsEmptyButStillListsSourceTypes()
    {
        var data = ProfitAndLossData();
        // Only the Journals table is carried over, with no chart.
        var noAccounts = Make.Report(("Journals", data.Tables["Journals"]));

        var result = new ProfitAndLossService().Build(noAccounts);

        Assert.Empty(result.RevenueAccounts);
        Assert.Equal(0m, result.Totals.NetProfit);
        // Source types still come from the journals even when there is no chart.
        Assert.Equal(["ACCPAY", "ACCREC"], result.SourceTypes);
    }
}
