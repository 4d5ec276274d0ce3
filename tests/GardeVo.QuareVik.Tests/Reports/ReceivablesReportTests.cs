/*
 * Exercises the ageing, sales, payment-performance, payment-audit and bank-summary services
 * against small in-memory tables built with Make. Each test builds a ReportData, calls one service
 * (BuildReceivables and BuildPayables for ageing, Build for the others) and compares tuples of
 * result fields with hand-worked values. Ageing runs against a fixed as-of date, so its day counts
 * do not depend on the clock. Several tests also check that an empty ReportData returns the
 * service's shared Empty instance.
 */
using GardeVo.QuareVik.App.Services;
using GardeVo.QuareVik.Core;

namespace GardeVo.QuareVik.Tests.Reports;

public class ReceivablesReportTests
{
    /// <summary>
    /// Maps c1, c2 and c3 to names; invoices whose ContactID is found here take their name from
    /// this table instead of their own ContactName cell.
    /// </summary>
    private static readonly TableData Contacts = Make.Table("ContactID|Name", "c1|Acme Ltd", "c2|Bolt Co", "c3|Cato");

    [Fact]
    public void Ageing_BucketsOpenAmountsByDaysPastDue()
    {
        // With asOf 2024-03-31 the c1 rows fall 0, 30 and 60 days past due (2024 is a leap year,
        // so Jan 31 to Mar 31 is 60 days) and land in Current, Days30 and Days60; the c9 rows are
        // 90 and 91 days past due, splitting Days90 from Over90. "$1,000.00" reads as 1000, the
        // blank AmountDue falls back to Total 91, and the PAID row and the zero-AmountDue row are
        // left out, so c1 counts 3 invoices.
        var data = Make.Report(("Contacts", Contacts),
            ("Invoices", Make.Table("Type|Status|ContactID|ContactName|DueDate|AmountDue|Total",
                "ACCREC|AUTHORISED|c1||2024-03-31|100|100",
                "ACCREC|OVERDUE|c1||2024-03-01|$1,000.00|1000",
                "ACCREC|AUTHORISED|c1||2024-01-31|60|60",
                "ACCREC|AUTHORISED|c9|Walk-in|2024-01-01|90|90",
                "ACCREC|AUTHORISED|c9|Walk-in|2023-12-31||91",
                "ACCREC|PAID|c1||2020-01-01|500|500",
                "ACCREC|AUTHORISED|c1||2024-01-01|0.00|50",
                "ACCPAY|AUTHORISED|c2||2024-03-31|40|40")));
        var asOf = new DateTime(2024, 3, 31);
        var service = new AgeingReportService();

        var receivables = service.BuildReceivables(data, asOf);

        // c9 is not in Contacts, so its rows group under their own ContactName; c1's larger total,
        // 1160, comes first.
        Assert.Equal(
            [("Acme Ltd", 3, 100m, 1000m, 60m, 0m, 0m, 1160m), ("Walk-in", 2, 0m, 0m, 0m, 90m, 91m, 181m)],
            receivables.Contacts.Select(c => (c.ContactName, c.InvoiceCount, c.Current, c.Days30, c.Days60, c.Days90, c.Over90, c.Total)));
        // Totals start with the contact count, 2, and sum each bucket across contacts: 1160 + 181
        // = 1341.
        Assert.Equal(new AgeingReportTotals(2, 100m, 1000m, 60m, 90m, 91m, 1341m), receivables.Totals);
        // Payables read only the ACCPAY row, which is due on the as-of date and so sits in
        // Current.
        var payables = service.BuildPayables(data, asOf);
        Assert.Equal(("Bolt Co", 40m), (payables.Contacts.Single().ContactName, payables.Totals.Current));

        // Invoices without a contact id stay apart when their names differ.
        var unlinked = Make.Report(("Invoices", Make.Table("Type|Status|ContactID|ContactName|DueDate|AmountDue",
            "ACCREC|AUTHORISED||Kea Ltd|2024-03-31|10",
            "ACCREC|AUTHORISED||Tui Ltd|2024-03-31|20")));
        // With no ContactID the differing names form two groups, and the 20 row is listed before
        // the 10 row, matching the larger-total-first order above.
        Assert.Equal([("Tui Ltd", 20m), ("Kea Ltd", 10m)],
            service.BuildReceivables(unlinked, asOf).Contacts.Select(c => (c.ContactName, c.Total)));
    }

    [Fact]
    public void Ageing_SkipsUnreadableAmountsAndDatesAndMissingInvoices()
    {
        // No ContactID or ContactName column exists, so the one surviving row is grouped as
        // "Unknown"; the "abc" amount and the "soon" due date each drop their row instead of
        // counting as zero.
        var data = Make.Report(("Invoices", Make.Table("Type|Status|ContactID|DueDate|AmountDue",
            "ACCREC|AUTHORISED||2024-03-01|abc",
            "ACCREC|AUTHORISED||soon|10",
            "ACCREC|AUTHORISED||2024-03-01|5")));
        var service = new AgeingReportService();

        var result = service.BuildReceivables(data, new DateTime(2024, 3, 31));

        Assert.Equal(("Unknown", 1, 5m), (result.Contacts.Single().ContactName, result.Contacts.Single().InvoiceCount, result.Totals.Total));
        // An empty ReportData returns the same AgeingReportResult.Empty instance, checked by
        // reference.
        Assert.Same(AgeingReportResult.Empty, service.BuildReceivables(ReportData.Empty, DateTime.Today));
    }

    [Fact]
    public void Sales_TotalsSalesInvoicesPerCustomer()
    {
        // The blank-status row with a blank Total still counts as one invoice worth 0, drafts in
        // either letter case are included, and the VOIDED and ACCPAY rows are excluded.
        var data = Make.Report(("Contacts", Contacts),
            ("Invoices", Make.Table("Type|Status|ContactID|ContactName|Total",
                "ACCREC|AUTHORISED|c1||100",
                "ACCREC|PAID|c1||$1,200.50",
                "ACCREC|||| ",
                "ACCREC|DRAFT||Walk-in|30",
                "ACCREC|draft||Walk-in|20",
                "ACCREC|VOIDED|c1||999",
                "ACCPAY|AUTHORISED|c2||70")));

        var result = new SalesReportService().Build(data);

        // "$1,200.50" reads as 1200.50, so c1 totals 100 + 1200.50 = 1300.50; customers without a
        // linked id carry an empty ContactId.
        Assert.Equal([("c1", "Acme Ltd", 2, 1300.50m), ("", "Walk-in", 2, 50m), ("", "Unknown", 1, 0m)],
            result.Customers.Select(c => (c.ContactId, c.ContactName, c.InvoiceCount, c.TotalSales)));
        // 3 customers, 5 invoices (2 + 2 + 1), and 1300.50 + 50 + 0 = 1350.50.
        Assert.Equal(new SalesReportTotals(3, 5, 1350.50m), result.Totals);
        // Each customer keeps the source rows that fed it, here c1's two invoices.
        Assert.Equal(2, result.Customers[0].ContributingRecords.Count);
    }

    [Fact]
    public void Sales_DropsUnparseableTotalsAndReturnsEmptyWithoutInvoices()
    {
        var data = Make.Report(("Invoices", Make.Table("Type|Status|ContactName|Total",
            "ACCREC|PAID|Acme|12 EUR",
            "ACCREC|PAID|Acme|8")));

        // Unlike a blank Total, "12 EUR" cannot be parsed and removes its invoice entirely,
        // leaving one customer with one invoice of 8.
        Assert.Equal(new SalesReportTotals(1, 1, 8m), new SalesReportService().Build(data).Totals);
        Assert.Same(SalesReportResult.Empty, new SalesReportService().Build(ReportData.Empty));
    }

    /// <summary>
    /// Days to pay run from Date to FullyPaidOnDate and lateness from DueDate: INV-1 pays in 20
    /// days, 10 early; INV-2 in 24 days, 10 late; INV-4 in 30 days, on its due date. INV-3 is
    /// unpaid and long overdue, and the ACCPAY bill is not counted for c1.
    /// </summary>
    private static ReportData PaymentPerformanceData() => Make.Report(("Contacts", Contacts),
        ("Invoices", Make.Table("Type|Status|ContactID|InvoiceNumber|Date|DueDate|FullyPaidOnDate|Total|AmountDue",
            "ACCREC|PAID|c1|INV-1|2024-01-01|2024-01-31|2024-01-21|100|0",
            "ACCREC|PAID|c1|INV-2|2024-02-01|2024-02-15|2024-02-25|200|0",
            "ACCREC|AUTHORISED|c2|INV-3|2019-12-01|2020-01-01||300|300",
            "ACCREC|PAID|c3|INV-4|2024-01-05|2024-02-04|2024-02-04|50|0",
            "ACCPAY|PAID|c1|BILL-1|2024-01-01|2024-01-02|2024-03-01|999|0")));

    [Fact]
    public void PaymentPerformance_RatesCustomersByPaymentTimeliness()
    {
        var report = new PaymentPerformanceService().Build(PaymentPerformanceData(), null, null, null, Make.Set());

        // c1 averages (20 + 24) / 2 = 22 days and (-10 + 10) / 2 = 0 lateness with one of two on
        // time, giving 50 percent and Fair; c3's single payment on its due date counts as on time,
        // giving 100 percent and Excellent; c2 has only an overdue invoice and rates Poor.
        Assert.Equal(
            [("Cato", "Excellent", 1, 0, 30d, 0d, 100d, 0m), ("Acme Ltd", "Fair", 2, 0, 22d, 0d, 50d, 0m), ("Bolt Co", "Poor", 0, 1, 0d, 0d, 0d, 300m)],
            report.Customers.Select(c => (c.ContactName, c.Rating, c.PaidCount, c.OverdueCount, c.AvgDaysToPay, c.AvgDaysLateEarly, c.OnTimePercent, c.TotalOutstanding)));
        // The report averages skip c2, which has no payments: (30 + 22) / 2 = 26 days and (100 +
        // 50) / 2 = 75 percent.
        Assert.Equal((3, 26m, 75m, 300m), (report.CustomerCount, report.AverageDaysToPay, report.AverageOnTimePercent, report.TotalOutstanding));
        var invoice = report.Customers[1].Invoices[1];
        // A positive DaysLateEarly means paid after the due date.
        Assert.Equal(("INV-2", 24, 10, 200m), (invoice.InvoiceNumber, invoice.DaysToPay, invoice.DaysLateEarly, invoice.Amount));
    }

    [Fact]
    public void PaymentPerformance_FiltersByDateSearchAndRating()
    {
        var service = new PaymentPerformanceService();

        // The from date drops INV-1, dated 2024-01-01, and the trimmed, case-insensitive search
        // keeps only c1, so c3's INV-4 is removed by name, not by date.
        var fromJanuary2 = service.Build(PaymentPerformanceData(), "2024-01-02", null, " acme ", Make.Set());
        Assert.Equal([("Acme Ltd", 1)], fromJanuary2.Customers.Select(c => (c.ContactName, c.TotalInvoices)));

        var poor = service.Build(PaymentPerformanceData(), null, null, null, Make.Set("Poor"));
        // Averages are taken over the filtered customers, so a list holding only c2 gives 0 for
        // both.
        Assert.Equal(("Bolt Co", 0m, 0m), (poor.Customers.Single().ContactName, poor.AverageDaysToPay, poor.AverageOnTimePercent));
        Assert.Same(PaymentPerformanceReport.Empty, service.Build(ReportData.Empty, null, null, null, Make.Set()));
    }

    [Fact]
    public void PaymentAudit_FiltersPaymentsAndTotalsTheRowsShown()
    {
        // "1,250.00" parses to 1250, while "n/a" adds nothing to any filtered amount.
        var data = Make.Report(("Payments", Make.Table("PaymentType|Status|Date|Amount|Reference|UpdatedDateUTC",
            "ACCRECPAYMENT|AUTHORISED|2024-01-05|1,250.00|INV-1 deposit|2024-01-05T10:00:00",
            "ACCPAYPAYMENT|AUTHORISED|2024-01-06|300|BILL-7|",
            "ACCRECPAYMENT|DELETED|2024-01-07|75.5|INV-2|",
            "ACCRECPAYMENT|AUTHORISED|2024-02-01|n/a|inv-3|")));
        var service = new PaymentAuditService();

        // Type "accrec" matches ACCRECPAYMENT regardless of case, the status set keeps AUTHORISED,
        // and the trimmed " INV " matches both "INV-1 deposit" and "inv-3", leaving rows 0 and 3.
        var receipts = service.Build(data, "accrec", Make.Set("AUTHORISED"), "", "", " INV ");
        // TotalPayments counts all four rows before filtering, and the amount is 1250 + 0 for the
        // unreadable row.
        Assert.Equal((4, 2, 1250m), (receipts.TotalPayments, receipts.FilteredPayments, receipts.FilteredAmount));
        Assert.Equal([0, 3], receipts.Rows.Select(r => r.RowIndex));
        // Available statuses come from every row, so DELETED appears although its row was filtered
        // out.
        Assert.Equal(["AUTHORISED", "DELETED"], receipts.AvailableStatuses);

        // An empty status set applies no status filter, so the DELETED row is kept; "2024-01"
        // keeps the three January rows, 1250 + 300 + 75.5 = 1625.5, and drops the February one.
        var january = service.Build(data, "ALL", Make.Set(), "2024-01", "", "");
        Assert.Equal((3, 1625.5m), (january.FilteredPayments, january.FilteredAmount));
        Assert.Equal(0, service.Build(ReportData.Empty, "", Make.Set(), "", "", "").TotalPayments);
    }

    [Fact]
    public void BankSummary_SplitsReceiptsAndSpendingPerAccount()
    {
        // Receipts and spending are both kept positive: the -30 SPEND adds 30 to Spent, the -75
        // RECEIVE-OVERPAYMENT adds 75 to Received, and the TRANSFER counts as spending.
        var data = Make.Report(("BankTransactions", Make.Table("Type|Date|BankAccountName|BankAccountCode|BankAccountID|Total",
            "RECEIVE|2024-01-05|Cheque|090|a1|500",
            "SPEND|2024-01-06|Cheque|090|a1|$1,200.00",
            "SPEND|2024-01-07|Cheque|090|a1|-30",
            "RECEIVE-OVERPAYMENT|2024-02-01|Savings|091|a2|-75",
            "TRANSFER|2024-02-02|Savings|091|a2|-25")));
        var service = new BankSummaryService();

        var result = service.Build(data);
        // Cheque nets 500 - (1200 + 30) = -730 and Savings 75 - 25 = 50.
        Assert.Equal([("Cheque", 500m, 1230m, -730m, 3), ("Savings", 75m, 25m, 50m, 2)],
            result.Accounts.Select(a => (a.AccountName, a.Received, a.Spent, a.Net, a.TransactionCount)));
        // 2 accounts, 5 transactions, 575 received, 1255 spent, net -680.
        Assert.Equal(new BankSummaryTotals(2, 5, 575m, 1255m, -680m), result.Totals);

        // The fourth argument, "091", matches the Savings account code, so only its two rows
        // remain.
        Assert.Equal(new BankSummaryTotals(1, 2, 75m, 25m, 50m), service.Build(data, "", "", "091").Totals);
    }

    [Fact]
    public void BankSummary_DateFilterDropsUndatedRowsAndBadAmountsAddNothing()
    {
        // The Feb 1 row carries a time yet stays inside a range starting that day, and the Feb 29
        // row is kept by the inclusive end date; its "€5" is unreadable, so it counts as a
        // transaction but adds 0 to Received.
        var data = Make.Report(("BankTransactions", Make.Table("Type|Date|BankAccountName|Total",
            "RECEIVE|2024-02-01T13:00:00|Cheque|10",
            "RECEIVE|2024-02-29|Cheque|€5",
            "RECEIVE||Cheque|99",
            "RECEIVE|2024-03-01||7")));
        var service = new BankSummaryService();

        var february = service.Build(data, "2024-02-01", "2024-02-29", "");

        // The undated Cheque row is dropped once a date filter is set, and the Mar 1 row is past
        // the end.
        Assert.Equal([("Cheque", 10m, 2)], february.Accounts.Select(a => (a.AccountName, a.Received, a.TransactionCount)));
        // A blank account name is reported as "Unknown Bank Account".
        Assert.Equal("Unknown Bank Account", service.Build(data, "2024-03-01", "", "").Accounts.Single().AccountName);
        Assert.Same(BankSummaryResult.Empty, service.Build(ReportData.Empty));
    }
}
