/*
 * Checks the attachment-compliance, tracking-usage and back-dated-adjustment services on small
 * fixtures. Each fixture method returns a fresh ReportData, so tests share no state; a test calls
 * Build with a mode or search text plus filter sets and compares totals, rows and groups with
 * hand-worked values. One tracking test parses an XML backup through ReportImportService to show
 * imported options reach their category, and the back-dated tests add snapshot version history to
 * catch dates moved back.
 */
using GardeVo.QuareVik.App.Services;
using GardeVo.QuareVik.Core;
using GardeVo.QuareVik.Import;

namespace GardeVo.QuareVik.Tests.Reports;

public class ReviewReportTests
{
    /// <summary>
    /// i1 is flagged false yet has an attachment row, i2 is flagged true with none, and b1 has no
    /// flag column but an attachment row; all three count as having attachments, while INV-3 and
    /// CN-1 lack both.
    /// </summary>
    private static ReportData AttachmentData() => Make.Report(
        ("Contacts", Make.Table("ContactID|Name", "c1|Acme")),
        ("Invoices", Make.Table("XeroId|InvoiceNumber|Status|ContactID|Date|Total|HasAttachments",
            "i1|INV-1|PAID|c1|2024-01-05|100|false",
            "i2|INV-2|AUTHORISED|c1|2024-01-06|50|true",
            "i3|INV-3|AUTHORISED||2024-01-07|75|false")),
        ("BankTransactions", Make.Table("XeroId|Reference|Status|Date|Total", "b1|Rent|AUTHORISED|2024-01-08|900")),
        ("CreditNotes", Make.Table("XeroId|CreditNoteNumber|Status|HasAttachments", "cn1|CN-1|PAID|false")),
        ("Attachments", Make.Table("AttachmentID|ParentSection|ParentId|FileName|MimeType|ContentLength",
            "a1|Invoices|i1|inv1.pdf|application/pdf|2048",
            "a2|BankTransactions|b1|rent.pdf|application/pdf|10")));

    [Fact]
    public void AttachmentCompliance_CountsCoverageAndFiltersTheRows()
    {
        var service = new AttachmentComplianceReportService();
        // Maps attachment ids to local file paths; a2 is absent, so its attachment is reported as
        // not linked.
        var linked = new Dictionary<string, string> { ["a1"] = "/files/inv1.pdf" };

        var all = service.Build(AttachmentData(), "All", Make.Set(), Make.Set(), "", linked);
        // Contacts has rows but no attachment column and no attachments, so it is not offered.
        Assert.Equal(["Invoices", "BankTransactions", "CreditNotes"], all.AvailableSections);
        // 5 records, 3 with attachments, 2 missing, and 3 of 5 gives 60 percent.
        Assert.Equal(new AttachmentComplianceTotals(5, 3, 2, 60), all.Totals);
        Assert.Equal([("INV-1", true), ("INV-2", true), ("INV-3", false), ("Rent", true), ("CN-1", false)], all.Rows.Select(r => (r.Name, r.HasAttachments)));
        // INV-1's contact name comes from Contacts through c1.
        Assert.Equal(("Acme", "/files/inv1.pdf", true), (all.Rows[0].ContactName, all.Rows[0].Attachments[0].LocalPath, all.Rows[0].Attachments[0].IsLinked));
        Assert.False(all.Rows[3].Attachments[0].IsLinked);
        // Statuses are gathered across all offered sections: PAID from invoices and credit notes,
        // AUTHORISED from invoices and the bank row.
        Assert.Equal(["AUTHORISED", "PAID"], all.AvailableStatuses);

        // Totals cover the chosen sections; mode, status and search narrow only the rows.
        var missing = service.Build(AttachmentData(), "Missing", Make.Set("Invoices"), Make.Set("AUTHORISED"), "", linked);
        // Only the three invoices count here, 2 of 3 with attachments giving 66.7 rounded to 67,
        // even though the rows narrow to the one AUTHORISED invoice that lacks an attachment.
        Assert.Equal(new AttachmentComplianceTotals(3, 2, 1, 67), missing.Totals);
        Assert.Equal("INV-3", Assert.Single(missing.Rows).Name);
        // The search is trimmed and matched case-insensitively against attachment file names;
        // RowIndex is the position within the row's own section.
        var byFile = Assert.Single(service.Build(AttachmentData(), "All", Make.Set(), Make.Set(), " rent.PDF ", linked).Rows);
        Assert.Equal(("BankTransactions", 0), (byFile.Section, byFile.RowIndex));

        var empty = service.Build(ReportData.Empty, "All", Make.Set(), Make.Set(), "", linked);
        Assert.Equal((new AttachmentComplianceTotals(0, 0, 0, 0), 0), (empty.Totals, empty.AvailableSections.Count));
    }

    /// <summary>
    /// The catalog puts o1 in Region, o3 in Dept and o2 in both; INV-3's LineItems is broken JSON
    /// and yields no lines, and the bank line carries only an option name.
    /// </summary>
    private static ReportData TrackingData() => Make.Report(
        ("Accounts", Make.Table("Code|Name", "200|Sales")),
        ("TrackingCategories", Make.Table("XeroId|Name|Status|TrackingOptions",
            """tc1|Region|ACTIVE|[{"XeroId":"o1","Name":"North"},{"XeroId":"o2","Name":"South"}]""",
            """tc2|Dept|ACTIVE|[{"XeroId":"o2","Name":"South"},{"XeroId":"o3","Name":"Sales"}]""")),
        ("Invoices", Make.Table("XeroId|InvoiceNumber|Date|LineItems",
            """i1|INV-1|2024-01-05|[{"Description":"A","AccountCode":"200","LineAmount":"100","TrackingOption1Id":"o1","TrackingOption1Name":"North","TrackingOption2Id":"o3","TrackingOption2Name":"Sales"},{"Description":"B","LineAmount":"50","TrackingOption1Id":"0"}]""",
            """i2|INV-2|2024-01-06|[{"Description":"C","LineAmount":"abc","TrackingOption1Id":"o1","TrackingOption1Name":"Nth"},{"Description":"D","LineAmount":"20","TrackingOption1Id":"o2","TrackingOption1Name":"South"},{"Description":"E","LineAmount":"5","TrackingOption1Id":"o9","TrackingOption1Name":"Ghost"}]""",
            "i3|INV-3|2024-01-07|[{broken")),
        ("BankTransactions", Make.Table("XeroId|Reference|Date|BankTransactionLineItems",
            """b1|Fuel|2024-01-07|[{"Description":"F","LineAmount":"30","TrackingOption1Name":"Loose"}]""")));

    [Fact]
    public void TrackingUsage_GroupsOptionsAndNamesTheOnesToReview()
    {
        var service = new TrackingUsageService();

        var report = service.Build(TrackingData(), "", Make.Set());
        // o1 is named two ways, o2 sits in two categories, o9 and the id-less "Loose" are not in
        // the catalog; an option id of "0" is no option, and a bad amount counts as zero.
        Assert.Equal(
            [("o1", "North", "Inconsistent", 2, 100m), ("o9", "Ghost", "Unmapped", 1, 5m), (null, "Loose", "Unmapped", 1, 30m),
             ("o3", "Sales", "Dept", 1, 100m), ("o2", "South", "Ambiguous", 1, 20m)],
            report.Groups.Select(g => (g.OptionId, g.OptionName, g.CategoryName, g.Items.Count, g.Amount)));
        // o1 gathers line A's 100 and line C's unreadable amount as 0, keeping both names it was
        // seen under.
        Assert.Equal(["North", "Nth"], report.Groups[0].ObservedNames);
        // Slots count each option reference, so line A's two options make 6 slots across 5 tracked
        // lines; TotalAmount adds each tracked line once: 100 + 0 + 20 + 5 + 30 = 155.
        Assert.Equal((5, 6, 5, 155m), (report.TotalGroups, report.TotalSlots, report.TrackedLineItems, report.TotalAmount));
        // Groups are tallied by their CategoryName, which holds either a catalog category or a
        // label such as Unmapped.
        Assert.Equal(new Dictionary<string, int> { ["Inconsistent"] = 1, ["Unmapped"] = 2, ["Dept"] = 1, ["Ambiguous"] = 1 }, report.CategoryCounts);
        // The first item of the o1 group is invoice line A; its AccountName comes from code 200 in
        // Accounts, and it also reports its second option, o3.
        var line = report.Groups[0].Items[0];
        Assert.Equal(("Invoices", 0, "INV-1", "Sales", "o3"), (line.Section, line.RowIndex, line.ParentLabel, line.AccountName, line.Option2Id));

        var unmapped = service.Build(TrackingData(), "", Make.Set("Unmapped"));
        // The set keeps only groups whose CategoryName it contains.
        Assert.Equal(["Ghost", "Loose"], unmapped.Groups.Select(g => g.OptionName));
        var fuel = service.Build(TrackingData(), " fuel ", Make.Set());
        // The search matches the bank transaction's Fuel reference and keeps just the Loose group,
        // while TotalGroups still counts all 5.
        Assert.Equal(("Loose", 5), (Assert.Single(fuel.Groups).OptionName, fuel.TotalGroups));
        var none = service.Build(ReportData.Empty, "", Make.Set());
        Assert.Equal((0, 0, 0m), (none.TotalGroups, none.TotalSlots, none.TotalAmount));
    }

    [Fact]
    public void TrackingUsage_MapsTheOptionsOfAnImportedBackupToTheirCategory()
    {
        // The option id appears as TrackingOptionID in the category and as TrackingOption1Id on
        // the line; the group resolves to Region only if the import links the two.
        const string backup = """
            <Backup>
              <TrackingCategories>
                <TrackingCategory><TrackingCategoryID>tc1</TrackingCategoryID><Name>Region</Name><Status>ACTIVE</Status>
                  <Options><Option><TrackingOptionID>o1</TrackingOptionID><Name>North</Name></Option></Options></TrackingCategory>
              </TrackingCategories>
              <Invoices><Invoice><InvoiceID>i1</InvoiceID><InvoiceNumber>INV-1</InvoiceNumber>
                <LineItems><LineItem><LineAmount>100</LineAmount><TrackingOption1Id>o1</TrackingOption1Id><TrackingOption1Name>North</TrackingOption1Name></LineItem></LineItems>
              </Invoice></Invoices>
            </Backup>
            """;
        // The 1 MiB byte limit is far above this backup's size.
        var data = new ReportImportService(maxBytes: 1024 * 1024).ParseXmlToReportData(backup);

        var group = Assert.Single(new TrackingUsageService().Build(data, "", Make.Set()).Groups);

        Assert.Equal(("o1", "North", "Region"), (group.OptionId, group.OptionName, group.CategoryName));
    }

    /// <summary>
    /// INV-1, dated 2024-03-10, was updated 102 days later (21 + 30 + 31 + 20) on 2024-06-20;
    /// INV-2's update falls on its 2024-04-30 close day; INV-3 is a draft and INV-4 has no readable
    /// date. The payment dated 2023-01-15 was updated 370 days later.
    /// </summary>
    private static ReportData BackDatedData() => Make.Report(
        ("Contacts", Make.Table("ContactID|Name", "c1|Acme")),
        ("Invoices", Make.Table("XeroId|InvoiceNumber|Status|ContactID|Date|UpdatedDateUTC|Total",
            "i1|INV-1|AUTHORISED|c1|2024-03-10|2024-06-20T09:00:00Z|12,000.00",
            "i2|INV-2|AUTHORISED|c1|2024-03-10|2024-04-30T23:00:00Z|100",
            "i3|INV-3|DRAFT|c1|2024-01-01|2024-12-01|100",
            "i4|INV-4|PAID|c1|someday|2024-12-01|100")),
        ("Payments", Make.Table("PaymentID|Status|Reference|Date|UpdatedDateUTC|Amount",
            "p1|AUTHORISED|Pay 1|2023-01-15|2024-01-20|40")));

    /// <summary>
    /// Snapshot history for i2: S1 holds Date 2024-05-02 and S2 changes it to 2024-03-10, an
    /// earlier date.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, IReadOnlyDictionary<string, IReadOnlyList<RecordVersion>>> MovedBack =
        new Dictionary<string, IReadOnlyDictionary<string, IReadOnlyList<RecordVersion>>>
        {
            ["Invoices"] = new Dictionary<string, IReadOnlyList<RecordVersion>>
            {
                ["i2"] =
                [
                    new RecordVersion { Snapshot = "S1", ChangeType = "new", Data = Make.Row(("XeroId", "i2"), ("Date", "2024-05-02"), ("Total", "100")) },
                    new RecordVersion { Snapshot = "S2", ChangeType = "modified", ChangedFields = ["Date"], Data = Make.Row(("XeroId", "i2"), ("Date", "2024-03-10"), ("Total", "100")) }
                ]
            }
        };

    [Fact]
    public void BackDated_FlagsChangesAfterThePeriodClosedAndScoresThem()
    {
        // Empty search text and empty sets apply no filtering.
        var report = new BackDatedAdjustmentService().Build(BackDatedData(), "", Make.Set(), Make.Set(), Make.Set());

        // INV-2 changed on its close day, the draft and the undated invoice are skipped.
        Assert.Equal([("p1", 370, 60, "high"), ("i1", 102, 50, "medium")], report.Flags.Select(f => (f.RecordId, f.GapDays, f.RiskScore, f.RiskBand)));
        // Flags come in the order p1 then i1, so index 1 is the invoice.
        var invoice = report.Flags[1];
        Assert.Equal(("INV-1", "Acme", 12000m, "2024-03-10", "2024-06-20"), (invoice.Identifier, invoice.ContactName, invoice.Amount, invoice.TransactionDate, invoice.UpdatedDate));
        // For the 2024-03-10 invoice the period closed on 2024-04-30.
        Assert.Equal(("Period closed", "2024-04-30", "period-close", "updated-after-close"), (invoice.DeadlineLabel, invoice.DeadlineDate, invoice.DeadlineKind, invoice.Reason));
        Assert.Equal("Updated 2024-06-20, 102 days after its 2024-03-10 date and after its period closed on 2024-04-30.", invoice.Detail);
        // Without snapshot history there is no field diff.
        Assert.Empty(invoice.Diff);
        // Both flags share the updated-after-close reason, and the one payment flag counts under
        // Payments.
        Assert.Equal((2, 1, 1, 2, 1), (report.TotalFlags, report.CountsByRiskBand["high"], report.CountsByRiskBand["medium"], report.CountsByReason["updated-after-close"], report.CountsBySection["Payments"]));
        Assert.Equal(0, new BackDatedAdjustmentService().Build(ReportData.Empty, "", Make.Set(), Make.Set(), Make.Set()).TotalFlags);
    }

    [Fact]
    public void BackDated_SnapshotDateMovedBackAndFiltersNarrowTheCounts()
    {
        var service = new BackDatedAdjustmentService();

        // MovedBack adds i2's 65-point flag; the high band filter keeps i2 and p1 and drops the
        // medium i1.
        var high = service.Build(BackDatedData(), "", Make.Set("high"), Make.Set(), Make.Set(), MovedBack);
        Assert.Equal([("i2", 65), ("p1", 60)], high.Flags.Select(f => (f.RecordId, f.RiskScore)));
        var moved = high.Flags[0];
        // A moved-back date is reported as within its period, with no deadline date or kind.
        Assert.Equal(("date-moved-back", "Within period", null, null), (moved.Reason, moved.DeadlineLabel, moved.DeadlineDate, moved.DeadlineKind));
        Assert.Equal("Date moved back from 2024-05-02 to 2024-03-10.", moved.Detail);
        Assert.Equal([new BackDatedFieldDiff("Date", "2024-05-02", "2024-03-10")], moved.Diff);
        // TotalFlags still counts all three flags including i1, while CountsBySection counts only
        // i2 under Invoices.
        Assert.Equal((3, 2, 1), (high.TotalFlags, high.CountsByRiskBand["high"], high.CountsBySection["Invoices"]));

        Assert.Equal(["i2"], service.Build(BackDatedData(), "", Make.Set(), Make.Set("date-moved-back"), Make.Set(), MovedBack).Flags.Select(f => f.RecordId));
        Assert.Equal(["p1"], service.Build(BackDatedData(), "", Make.Set(), Make.Set(), Make.Set("Payments"), MovedBack).Flags.Select(f => f.RecordId));
        // Searching for c1's name keeps both invoices linked to c1 and drops p1, which has no
        // contact.
        Assert.Equal(["i2", "i1"], service.Build(BackDatedData(), "acme", Make.Set(), Make.Set(), Make.Set(), MovedBack).Flags.Select(f => f.RecordId));
    }
}
