/*
 * Covers three audit reports built from small ReportData tables, each written as a pipe-separated
 * header followed by pipe-separated rows. ChainFractureService finds payments, documents and
 * credits that fail to link up. TransactionTrailService groups related documents into chains and
 * rates each chain. SnapshotAuditService lists per-snapshot changes from a version timeline and
 * from history notes. The filter tests check that type, status and search narrow only the listed
 * items while the totals still cover all data, and the audit tests check that private values stay
 * masked unless reveal is true.
 */
using GardeVo.QuareVik.App.Services;
using GardeVo.QuareVik.Core;

namespace GardeVo.QuareVik.Tests.Reports;

public class AuditTrailTests
{
    /// <summary>
    /// i1 is paid by p1 and allocated to cn1, p2 points at an invoice id that does not exist, p3 is
    /// DELETED, p4 has neither an invoice nor a reference, and cn2 has 40 of credit left with no
    /// allocations.
    /// </summary>
    private static ReportData FractureData() => Make.Report(
        ("Contacts", Make.Table("XeroId|Name|LastName", "c1|Acme|")),
        ("Invoices", Make.Table("XeroId|Type|Status|InvoiceNumber|ContactID|Date|Total",
            "i1|ACCREC|AUTHORISED|INV-1|c1|2024-03-01|100",
            "i2|ACCREC|PAID|INV-2|c1|2024-03-10T08:00:00|-250",
            "i3|ACCPAY|AUTHORISED|BILL-3|c1|2024-03-12|80",
            "i4|ACCREC|DRAFT|INV-4|c1|2024-03-12|5")),
        ("Journals", Make.Table("JournalID|SourceID|JournalDate|SourceType|JournalNumber|NetAmount",
            "j1|I1|2024-03-05T00:00:00|ACCREC|11|100")),
        ("Payments", Make.Table("XeroId|InvoiceID|Status|Reference|Date|Amount|ContactID",
            "p1|i1|AUTHORISED|Pay INV-1|2024-03-02|100|c1",
            "p2|deadbeef-1234|AUTHORISED|Stray|2024-03-20|40|c1",
            "p3||DELETED|Gone|2024-03-21|10|c1",
            "p4||AUTHORISED||2024-01-01|15|")),
        ("CreditNotes", Make.Table("XeroId|Status|CreditNoteNumber|Allocations|RemainingCredit|Total|Date",
            """cn1|AUTHORISED|CN-1|[{"InvoiceID":"i1"}]|0|10|2024-03-03""",
            "cn2|AUTHORISED|CN-2||40|40|2024-03-04")));

    [Fact]
    public void ChainFracture_FindsUnlinkedPaymentsUnpostedDocumentsAndUnappliedCredits()
    {
        // An empty type set and an empty search apply no filtering.
        var report = new ChainFractureService().Build(FractureData(), Make.Set(), "");

        // INV-2 is reported at 250 even though its Total is -250, p4 has no Reference and is named
        // "Pay p4", and neither the DELETED p3 nor the DRAFT INV-4 appears.
        Assert.Equal(
            [("payment-without-invoice", "Stray", 40m), ("payment-without-invoice", "Pay p4", 15m),
             ("invoice-without-recognition", "INV-2", 250m), ("bill-without-recognition", "BILL-3", 80m),
             ("credit-without-linkage", "CN-2", 40m)],
            report.Fractures.Select(f => (f.Type, f.DocumentNumber, f.Amount)));
        Assert.Equal(5, report.Total);
        Assert.Equal(2, report.Counts["payment-without-invoice"]);
        // The unknown InvoiceID deadbeef-1234 is shortened to its first eight characters plus
        // "...".
        Assert.Contains("deadbeef...", report.Fractures[0].Description);
        Assert.Contains("40.00 remaining", report.Fractures[4].Description);
        // The contact comes from ContactID c1, and the invoice's timestamp is cut down to its
        // date.
        Assert.Equal(("Acme", "2024-03-10"), (report.Fractures[2].ContactName, report.Fractures[2].Date));
        // The journal of the 5th is within a week of the 10th and the 12th, not of the 20th.
        Assert.Equal([0, 0, 1, 1, 0], report.Fractures.Select(f => f.NearbyJournals.Count));
        // DayGap 5 is the invoice date, the 10th, minus the journal date, the 5th; NetAmount is
        // the journal's 100.
        Assert.Equal(("j1", 5, 100m), (report.Fractures[2].NearbyJournals[0].Id, report.Fractures[2].NearbyJournals[0].DayGap, report.Fractures[2].NearbyJournals[0].NetAmount));
    }

    [Fact]
    public void ChainFracture_TypeAndSearchFiltersKeepTheUnfilteredTotal()
    {
        var service = new ChainFractureService();

        // The type set leaves only BILL-3 in the list, yet Total still counts all five fractures.
        var bills = service.Build(FractureData(), Make.Set("bill-without-recognition"), "");
        // The search is trimmed and matched without regard to case.
        var search = service.Build(FractureData(), Make.Set(), " cn-2 ");

        Assert.Equal((5, "BILL-3"), (bills.Total, bills.Fractures.Single().DocumentNumber));
        Assert.Equal("CN-2", search.Fractures.Single().DocumentNumber);
        var empty = service.Build(ReportData.Empty, Make.Set(), "");
        // Empty data gives no fractures and HasInvoices false.
        Assert.Equal((0, false), (empty.Total, empty.HasInvoices));
    }

    /// <summary>
    /// i1 is fully paid and has a journal, i2 is a -250 invoice with nothing linked, i3 is paid 100
    /// of 150, p9 is a purchase payment with no invoice, and b1 is a bank spend.
    /// </summary>
    private static ReportData TrailData() => Make.Report(
        ("Contacts", Make.Table("XeroId|Name", "c1|Acme")),
        ("Accounts", Make.Table("XeroId|Name|Code", "a1|Cheque|090")),
        ("Invoices", Make.Table("XeroId|Type|Status|InvoiceNumber|ContactID|Date|Total|AmountDue",
            "i1|ACCREC|PAID|INV-1|c1|2024-01-10|100|0",
            "i2|ACCREC|AUTHORISED|INV-2|c1|2024-01-20|-250|250",
            "i3|ACCREC|AUTHORISED|INV-3|c1|2024-01-22|150|50")),
        ("Payments", Make.Table("XeroId|InvoiceID|AccountID|Reference|Date|Amount|PaymentType",
            "p1|i1|a1|Pay 1|2024-01-15|100|ACCRECPAYMENT",
            "p3|i3|a1|Pay 3|2024-01-25|100|ACCRECPAYMENT",
            "p9||a1|Stray|2024-02-01|30|ACCPAYPAYMENT")),
        ("Journals", Make.Table("XeroId|SourceID|JournalNumber|JournalDate|NetAmount", "j1|i1|7|2024-01-10|100")),
        ("BankTransactions", Make.Table("XeroId|Type|Reference|ContactID|Date|Total|BankAccountID",
            "b1|SPEND|Fuel|c1|2024-01-05|-60|a1")));

    [Fact]
    public void TransactionTrail_LinksDocumentsIntoChainsAndRatesThem()
    {
        var service = new TransactionTrailService();

        var report = service.Build(TrailData(), "", Make.Set(), Make.Set());

        // i3 is partial because its 100 payment leaves AmountDue at 50.
        Assert.Equal([("bt-b1", "orphaned"), ("inv-i1", "complete"), ("inv-i2", "orphaned"), ("inv-i3", "partial"), ("pay-p9", "orphaned")],
            report.Chains.Select(c => (c.Id, c.Status)));
        // 590 is 60 + 100 + 250 + 150 + 30, the amounts of the bank spend, the three invoices and
        // p9 taken without sign.
        Assert.Equal((5, 1, 1, 3, 590m), (report.TotalChains, report.CompleteChains, report.PartialChains, report.OrphanedChains, report.TotalValue));
        // The three invoices count as sales, p9's ACCPAYPAYMENT as purchases and b1 as bank; other
        // is still listed, at zero.
        Assert.Equal([("sales", 3), ("purchases", 1), ("bank", 1), ("other", 0)], report.TypeCounts.Select(p => (p.Key, p.Value)));
        Assert.Equal(["Invoices", "Payments"], report.Chains[1].Nodes.Select(n => n.Section));
        // INV-2 lists both missing payments and missing credit-note allocations as gaps.
        Assert.Equal(["No linked payments", "No allocated credit notes"], report.Chains[2].Missing.Select(m => m.Description));
        // The bank spend's contact is found through ContactID c1.
        Assert.Equal("Acme", report.Chains[0].ContactName);

        // The accounting view adds the Accounts row for the payment's AccountID a1 and journal j1,
        // whose SourceID is i1.
        var accounting = service.Build(TrailData(), "INV-1", Make.Set(), Make.Set(), "accounting");
        Assert.Equal(["Invoices", "Payments", "Accounts", "Journals"], accounting.Chains.Single().Nodes.Select(n => n.Section));
    }

    [Fact]
    public void TransactionTrail_APaymentIsTracedByItsOwnIdNotTheInvoiceItPays()
    {
        // These tables use PaymentID and InvoiceID rather than XeroId as id columns, and j2's
        // SourceID is the payment's id p3, not the invoice's.
        var data = Make.Report(
            ("Invoices", Make.Table("InvoiceID|Type|Status|InvoiceNumber|Date|Total|AmountDue", "i3|ACCREC|PAID|INV-3|2024-01-22|150|0")),
            ("Payments", Make.Table("PaymentID|InvoiceID|Reference|Date|Amount|PaymentType",
                "p3|i3|Pay 3|2024-01-25|150|ACCRECPAYMENT",
                "p4||Stray|2024-02-01|30|ACCRECPAYMENT")),
            ("Journals", Make.Table("XeroId|SourceID|JournalNumber|JournalDate|NetAmount",
                "j1|i3|1|2024-01-22|150",
                "j2|p3|2|2024-01-25|150")));

        var report = new TransactionTrailService().Build(data, "", Make.Set(), Make.Set(), "accounting");

        Assert.Equal([("inv-i3", "complete"), ("pay-p4", "orphaned")], report.Chains.Select(c => (c.Id, c.Status)));
        // Both journals join INV-3's chain: j1 through the invoice id and j2 through the id of its
        // payment p3.
        Assert.Equal([0, 1], report.Chains[0].Nodes.Where(n => n.Section == "Journals").Select(n => n.RowIndex).Order());
        // p4 has no InvoiceID and no journal, so its chain is the payment alone.
        Assert.Equal(["Payments"], report.Chains[1].Nodes.Select(n => n.Section));
    }

    [Fact]
    public void TransactionTrail_StatusTypeAndSearchFiltersNarrowOnlyTheList()
    {
        // pay-p9 is orphaned but is a purchase and has no contact, so it drops out, while bt-b1
        // and inv-i2 pass all three filters through the contact Acme.
        var report = new TransactionTrailService().Build(TrailData(), "acme", Make.Set("orphaned"), Make.Set("sales", "bank"));

        Assert.Equal(["bt-b1", "inv-i2"], report.Chains.Select(c => c.Id));
        // TotalChains still counts all five chains.
        Assert.Equal(5, report.TotalChains);
    }

    /// <summary>
    /// Jan sits at position 0 and Feb at position 1; the versions and _firstSeen values below refer
    /// to these labels.
    /// </summary>
    private static readonly SnapshotObservation[] Observations = [new("o1", "Jan", "2024-01-31", 0), new("o2", "Feb", "2024-02-29", 1)];

    /// <summary>
    /// Builds a version whose Data row holds the given column and value pairs.
    /// </summary>
    private static RecordVersion Version(string snapshot, string changeType, params (string Key, string Value)[] data) =>
        new() { Snapshot = snapshot, ChangeType = changeType, Data = Make.Row(data) };

    /// <summary>
    /// The invoice's Feb version sets no ChangedFields, and Total and Reference are the two values
    /// that differ from Jan; the contact's Feb version names BankAccountDetails, which goes from
    /// empty to a value.
    /// </summary>
    private static IReadOnlyDictionary<string, IReadOnlyDictionary<string, IReadOnlyList<RecordVersion>>> Timeline() =>
        new Dictionary<string, IReadOnlyDictionary<string, IReadOnlyList<RecordVersion>>>
        {
            ["Invoices"] = new Dictionary<string, IReadOnlyList<RecordVersion>>
            {
                ["inv-key"] =
                [
                    Version("Jan", "new", ("XeroId", "i1"), ("InvoiceNumber", "INV-1"), ("Total", "100"), ("Reference", "Ref A")),
                    Version("Feb", "modified", ("XeroId", "i1"), ("InvoiceNumber", "INV-1"), ("Total", "120"), ("Reference", "Ref B")),
                ]
            },
            ["Contacts"] = new Dictionary<string, IReadOnlyList<RecordVersion>>
            {
                ["c-key"] =
                [
                    Version("Jan", "new", ("XeroId", "c1"), ("Name", "Supplier"), ("IsSupplier", "true"), ("BankAccountDetails", "")),
                    Version("Feb", "modified", ("XeroId", "c1"), ("Name", "Supplier"), ("IsSupplier", "true"), ("BankAccountDetails", "12-3456")) with { ChangedFields = ["BankAccountDetails"] },
                ]
            }
        };

    /// <summary>
    /// A history note for invoice i1, dated 10 February and first seen in the Feb snapshot.
    /// </summary>
    private static readonly ReportData HistoryData = Make.Report(("HistoryAndNotes",
        Make.Table("ParentSection|ParentId|DateUTC|Changes|Details|User|_firstSeen",
            "Invoices|i1|2024-02-10T09:00:00|Edited|Total changed|Jo|Feb")));

    [Fact]
    public void SnapshotAudit_ListsChangesAndMasksPrivateValuesUnlessRevealed()
    {
        var hidden = SnapshotAuditService.Build(HistoryData, Timeline(), Observations, reveal: false);

        // With reveal false, records and observations get generic names; Total is shown, but
        // Reference, the bank details and the note's text are masked.
        Assert.Equal(
            [("Invoices record", "Snapshot 1", "New", "", "", ""), ("Contacts record", "Snapshot 1", "New", "", "", ""),
             ("Invoices record", "Snapshot 2", "Modified", "Total", "100", "120"), ("Invoices record", "Snapshot 2", "Modified", "Reference", "••••", "••••"),
             ("Contacts record", "Snapshot 2", "Modified", "BankAccountDetails", "••••", "••••"), ("Invoices record", "Snapshot 2", "Source history", "History & Notes", "", "••••")],
            hidden.Changes.Select(c => (c.Record, c.Observation, c.Kind, c.Field, c.Before, c.After)));
        var note = hidden.Changes[^1];
        // The note's ParentId i1 matches the invoice versions' XeroId, so it is tied to inv-key,
        // and its DateUTC becomes EventDate.
        Assert.Equal(("inv-key", true, "2024-02-10T09:00:00"), (note.RecordKey, note.SourceReportedEdit, note.EventDate));
        // The bank details going from empty to a value count as Added, with None as the before
        // value.
        Assert.Equal([("Added", "None", "••••")], hidden.BankUpdates.Select(b => (b.Kind, b.Before, b.After)));

        var shown = SnapshotAuditService.Build(HistoryData, Timeline(), Observations, reveal: true);
        Assert.Equal(("INV-1", "Feb", "Ref A", "Ref B"), (shown.Changes[3].Record, shown.Changes[3].Observation, shown.Changes[3].Before, shown.Changes[3].After));
        // Once revealed, the note joins Changes, Details and User with " · ".
        Assert.Equal("Edited · Total changed · Jo", shown.Changes[^1].After);
        Assert.Equal("12-3456", shown.BankUpdates.Single().After);
    }

    [Fact]
    public void SnapshotAudit_UnpacksRenderedHistoryOnceAtItsEarliestKnownSnapshot()
    {
        // Here each history row is a single rendered XML fragment rather than separate columns,
        // and &amp; decodes to &.
        const string rendered = "<ParentSection>Invoices</ParentSection><ParentId>i9</ParentId><DateUTC>2024-03-01T10:00:00</DateUTC><Details>Emailed to &amp; customer</Details><User>Jo</User>";
        // The same note appears twice, first seen in Mar and in Feb, and Mar is not an observation
        // label.
        var data = Make.Report(("HistoryAndNotes", Make.Table("HistoryRecord|_firstSeen", rendered + "|Mar", rendered + "|Feb")));

        var report = SnapshotAuditService.Build(data, null, Observations, reveal: true);

        var note = Assert.Single(report.Changes);
        // Only the Feb copy is kept, at observation index 1; with no Changes element the text is
        // Details then User, and SourceReportedEdit is false.
        Assert.Equal(("Invoices", "Feb", 1, "Emailed to & customer · Jo", "2024-03-01T10:00:00", false),
            (note.Section, note.Observation, note.ObservationIndex, note.After, note.EventDate, note.SourceReportedEdit));
        Assert.Empty(report.BankUpdates);
    }
}
