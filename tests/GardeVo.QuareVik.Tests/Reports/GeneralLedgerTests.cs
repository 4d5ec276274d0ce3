/*
 * Checks the general ledger and GL exception services against small fixtures built with the Make
 * helpers. The ledger fixture has a three-account chart, lines embedded as JSON in a Journals
 * table, and flat rows in a JournalLines table. GeneralLedgerService.Build takes the data, a from
 * date, a to date, search text and a set of account types, and returns accounts with entries and
 * totals. GlExceptionService.Build also takes an amount threshold string, a set of exception
 * types, a sort key and a flag. Each test rebuilds its data from the factory methods, so no result
 * depends on an earlier build.
 */
using GardeVo.QuareVik.App.Services;
using GardeVo.QuareVik.Core;

namespace GardeVo.QuareVik.Tests.Reports;

public class GeneralLedgerTests
{
    /// <summary>
    /// Both fixtures share this chart. Account 999, used below, is not in it, so the tests cover
    /// lines that post to an account outside the chart.
    /// </summary>
    private static readonly TableData Accounts = Make.Table("Code|Name|Type|Class",
        "090|Bank|BANK|ASSET",
        "200|Sales|REVENUE|REVENUE",
        "400|Rent|OVERHEADS|EXPENSE");

    /// <summary>
    /// Journal 1's bank line appears both embedded and as JournalLines row 0, and the test expects
    /// it once. Journal 2 has an empty JournalLines cell, so its flat rows supply the entries.
    /// JournalLines row 3 has the amount "abc", and row 4 has no date.
    /// </summary>
    private static ReportData LedgerData() => Make.Report(("Accounts", Accounts),
        ("Journals", Make.Table("JournalNumber|JournalDate|SourceType|Reference|JournalLines",
            """1|2024-01-10|ACCREC|INV-1|[{"AccountCode":"200","NetAmount":-110,"Description":"Sale","TaxAmount":-10,"TaxType":"OUTPUT"},{"AccountCode":"090","NetAmount":110,"Description":"Sale"}]""",
            "2|2024-02-01|ACCPAY|BILL-7|")),
        ("JournalLines", Make.Table("JournalNumber|JournalDate|AccountCode|AccountName|NetAmount|Description",
            "1||090||110|Sale",
            "2||400||$1,000.00|Rent",
            "2||090||-1000|Rent",
            "3|2024-03-05|999|Suspense|abc|Mystery",
            "4||400||7|Undated")));

    [Fact]
    public void GeneralLedger_ListsEachAccountsLinesOnceWithTotals()
    {
        // Empty strings mean no date bounds and no search, and an empty set means no type filter.
        var report = new GeneralLedgerService().Build(LedgerData(), "", "", "", Make.Set());

        // Accounts come out in code order, and 999 is kept even though the chart lacks it.
        Assert.Equal(["090", "200", "400", "999"], report.Accounts.Select(a => a.Code));
        var bank = report.Accounts[0];
        // Bank debits are 110 from journal 1, counted once. Credits are 1000 from the -1000 flat
        // row. The closing balance is 110 - 1000 = -890.
        Assert.Equal((110m, 1000m, -890m), (bank.TotalDebits, bank.TotalCredits, bank.ClosingBalance));
        // Each entry records the section and the row index it came from: journal 1 is Journals row
        // 0, and journal 2's bank line is JournalLines row 2.
        Assert.Equal([("1", "Journals", 0, 110m), ("2", "JournalLines", 2, -1000m)],
            bank.Entries.Select(e => (e.JournalNumber, e.SourceSection, e.RowIndex, e.NetAmount)));
        var sale = Assert.Single(report.Accounts[1].Entries);
        // The net amount of -110 becomes a credit of 110 with a debit of 0. The tax fields come
        // from the embedded line, and the source type and reference come from its journal.
        Assert.Equal((0m, 110m, -10m, "OUTPUT", "ACCREC", "INV-1"), (sale.Debit, sale.Credit, sale.TaxAmount, sale.TaxType, sale.SourceType, sale.Reference));
        // A table line takes its journal's date, source and reference; the undated line sorts first.
        Assert.Equal([("", "", ""), ("2024-02-01", "ACCPAY", "BILL-7")],
            report.Accounts[2].Entries.Select(e => (e.JournalDate, e.SourceType, e.Reference)));
        // An account outside the chart keeps its line's name; an amount that does not parse is zero.
        var suspense = report.Accounts[3];
        // The name comes from the line itself and the type is empty. Both totals are zero because
        // "abc" counts as 0.
        Assert.Equal(("Suspense", "", 0m, 0m), (suspense.Name, suspense.Type, suspense.TotalDebits, suspense.TotalCredits));
        // There are 4 accounts. Debits are 110 + 1000 + 7 = 1117 and credits are 110 + 1000 =
        // 1110. The 6 entries split as 2 on 090, 1 on 200, 2 on 400 and 1 on 999.
        Assert.Equal(new GeneralLedgerTotals(4, 1117m, 1110m, 6), report.Totals);
        // Only chart types are counted, so 999, which has no type, adds nothing.
        Assert.Equal(new Dictionary<string, int> { ["BANK"] = 1, ["REVENUE"] = 1, ["OVERHEADS"] = 1 }, report.TypeCounts);
        // The types come back in chart order rather than alphabetical order.
        Assert.Equal(["BANK", "REVENUE", "OVERHEADS"], GeneralLedgerService.DiscoverAccountTypes(LedgerData()));
    }

    [Fact]
    public void GeneralLedger_DateSearchAndTypeFiltersNarrowTheTotals()
    {
        var service = new GeneralLedgerService();

        // An undated line passes an upper bound alone but never a lower bound.
        Assert.Equal(new GeneralLedgerTotals(3, 1000m, 1000m, 3), service.Build(LedgerData(), "2024-02-01", "", "", Make.Set()).Totals);
        // A to bound of 2024-01-31 keeps journal 1 and the undated 7 on 400. That gives debits 110
        // + 7 = 117 and credits 110, over three accounts. Row 3, dated in March, drops out.
        Assert.Equal(new GeneralLedgerTotals(3, 117m, 110m, 3), service.Build(LedgerData(), "", "2024-01-31", "", Make.Set()).Totals);

        // Matching an account's name keeps all its lines; otherwise only matching lines stay.
        var rent = service.Build(LedgerData(), "", "", " RENT ", Make.Set());
        // The search " RENT " is trimmed and matched regardless of case. Account 400, named Rent,
        // keeps both its lines, while 090 keeps only its line described as Rent.
        Assert.Equal([("090", 1), ("400", 2)], rent.Accounts.Select(a => (a.Code, a.Entries.Count)));

        // Filtering on OVERHEADS leaves only account 400, and TypeCounts shrinks with it.
        var overheads = service.Build(LedgerData(), "", "", "", Make.Set("OVERHEADS"));
        Assert.Equal("400", Assert.Single(overheads.Accounts).Code);
        Assert.Equal(new Dictionary<string, int> { ["OVERHEADS"] = 1 }, overheads.TypeCounts);

        // Empty data gives zero totals and an empty TypeCounts instead of an error.
        var empty = service.Build(ReportData.Empty, "", "", "", Make.Set());
        Assert.Equal((new GeneralLedgerTotals(0, 0m, 0m, 0), 0), (empty.Totals, empty.TypeCounts.Count));
    }

    /// <summary>
    /// This fixture has flat rows only, grouped by journal number. Journal 1 balances at ±6000.
    /// Journal 2 nets 250 - 200 = 50 and posts to 999. Journal 3 is a lone 12.5 line with a date
    /// that does not parse. Journal 4 balances at ±100.
    /// </summary>
    private static ReportData ExceptionData() => Make.Report(("Accounts", Accounts),
        ("JournalLines", Make.Table("JournalNumber|JournalDate|AccountCode|AccountName|NetAmount|Description|Reference|SourceType",
            "1|2024-03-01|090|Bank|6000|Deposit|D-1|CASHREC",
            "1|2024-03-01|200|Sales|-6000|Deposit|D-1|CASHREC",
            "2|2024-03-02|400|Rent|250|Rent|R-1|MANJOURNAL",
            "2|2024-03-02|999||-200|Rent|R-1|MANJOURNAL",
            "3|not a date|400|Rent|12.5|Odd||MANJOURNAL",
            "4|2024-03-04|400|Rent|100|Clean||MANJOURNAL",
            "4|2024-03-04|090|Bank|-100|Clean||MANJOURNAL")));

    [Fact]
    public void GlExceptions_FlagLinesAndCountThemBySeverity()
    {
        // The threshold "5,000" is read with its comma as 5000, which makes both 6000 lines large
        // amounts.
        var report = new GlExceptionService().Build(ExceptionData(), "", "", "", "5,000", Make.Set(), "severity", false);

        // Highest severity first, then ledger order; the balanced weekday journal 4 is clean.
        Assert.Equal(
            [("2", "400", "high", "unbalanced-journal,weekend-posting"),
             ("2", "999", "high", "unbalanced-journal,unknown-account,weekend-posting"),
             ("3", "400", "high", "unbalanced-journal,invalid-date"),
             ("1", "090", "medium", "large-amount,round-amount"),
             ("1", "200", "medium", "large-amount,round-amount")],
            report.Rows.Select(r => (r.JournalNumber, r.AccountCode, r.Severity, string.Join(",", r.ExceptionTypes))));
        // Five of the seven rows are flagged: three high, two medium and no info.
        Assert.Equal((5, 3, 2, 0), (report.TotalDetected, report.HighCount, report.MediumCount, report.InfoCount));
        // These counts are per exception type across the flagged rows. They total 11 flags over 5
        // rows, because one row can carry several types.
        Assert.Equal([3, 1, 2, 1, 2, 2], GlExceptionService.TypeInfos.Select(info => report.CountsByType[info.Type]));
        // The 999 row keeps its JournalLines row index 3, its signed amount and its description.
        Assert.Equal(("JournalLines", 3, -200m, "Rent"), (report.Rows[1].SourceSection, report.Rows[1].RowIndex, report.Rows[1].Amount, report.Rows[1].Description));

        // A blank threshold means 10,000, so the 6,000 lines are only round amounts.
        var defaults = new GlExceptionService().Build(ExceptionData(), "", "", "", "", Make.Set(), "severity", false);
        // At a 10,000 threshold the two 6000 lines move from medium to info.
        Assert.Equal((3, 0, 2), (defaults.HighCount, defaults.MediumCount, defaults.InfoCount));
    }

    [Fact]
    public void GlExceptions_FiltersKeepTheDetectedTotalAndSortFlips()
    {
        var service = new GlExceptionService();

        // A from bound of 2024-03-02 keeps only journal 2's two rows. Journal 3's bad date fails
        // the bound, and journal 4 was clean anyway.
        var dated = service.Build(ExceptionData(), "2024-03-02", "", "", "5,000", Make.Set(), "severity", false);
        // TotalDetected still reports all 5 flagged rows, while Rows holds only the 2 that pass
        // the filters.
        Assert.Equal((5, 2), (dated.TotalDetected, dated.Rows.Count));
        // CountsByType follows the filtered rows, so large-amount and invalid-date drop to 0.
        Assert.Equal((2, 0, 0), (dated.CountsByType["unbalanced-journal"], dated.CountsByType["large-amount"], dated.CountsByType["invalid-date"]));

        // The type filter keeps only rows that carry unknown-account.
        var unknown = service.Build(ExceptionData(), "", "", "", "5,000", Make.Set("unknown-account"), "severity", false);
        Assert.Equal("999", Assert.Single(unknown.Rows).AccountCode);
        // Only journal 1's rows have the description Deposit.
        Assert.Equal(["090", "200"], service.Build(ExceptionData(), "", "", "deposit", "5,000", Make.Set(), "severity", false).Rows.Select(r => r.AccountCode));

        // With "amount" and true, rows run from the largest absolute amount down. The tied ±6000
        // rows keep ledger order.
        var byAmount = service.Build(ExceptionData(), "", "", "", "5,000", Make.Set(), "amount", true);
        Assert.Equal([6000m, -6000m, 250m, -200m, 12.5m], byAmount.Rows.Select(r => r.Amount));
        var byAccount = service.Build(ExceptionData(), "", "", "", "5,000", Make.Set(), "account", false);
        // Sorting by account puts journal 2's and journal 3's 400 rows side by side.
        Assert.Equal(["090", "200", "400", "400", "999"], byAccount.Rows.Select(r => r.AccountCode));
    }
}
