/*
 * Checks NarrativeTimelineService.Build, which turns invoices, payments, history notes and
 * optional snapshot versions into dated events with sentences. It also checks MaskSentence, which
 * renders a stored sentence. Stored sentences hold tokens such as [C:c1] in place of contact and
 * user names. MaskSentence either restores those names from the event's token map or replaces them
 * with bullets. The local Build helper always uses NarrativeData and passes its named options
 * through, with event types as the trailing params.
 */
using GardeVo.QuareVik.App.Services;
using GardeVo.QuareVik.Core;

namespace GardeVo.QuareVik.Tests.Reports;

public class NarrativeTimelineTests
{
    /// <summary>
    /// Invoice i3 has dates that do not parse. Bill i2 has no contact and is voided. One history
    /// note points at the id "gone", which no invoice has.
    /// </summary>
    private static ReportData NarrativeData() => Make.Report(
        ("Contacts", Make.Table("ContactID|Name", "c1|Acme Pty")),
        ("Invoices", Make.Table("XeroId|InvoiceNumber|Type|Status|ContactID|Date|UpdatedDateUTC|Total",
            "i1|INV-1|ACCREC|AUTHORISED|c1|2026-06-01|2026-06-03T10:00:00Z|1200.00",
            "i2|BILL-9|ACCPAY|VOIDED||2026-05-01|2026-06-05T00:00:00Z|50",
            "i3|INV-3|ACCREC|AUTHORISED|c1|bad-date|bad|10")),
        ("Payments", Make.Table("PaymentID|InvoiceID|Status|Date|Amount|Reference", "p1|i1|AUTHORISED|2026-06-10|1200.00|Bank receipt")),
        ("HistoryAndNotes", Make.Table("ParentSection|ParentId|DateUTC|Changes|Details|User",
            "Invoices|i1|2026-06-03T10:00:00Z|Updated|Approved for Acme Pty by phone.|demo.user@example.com",
            "Invoices|gone|2026-06-04|Deleted||admin")));

    /// <summary>
    /// Null or empty arguments mean no snapshot timeline, no observations and no filters.
    /// </summary>
    private static NarrativeTimelineReport Build(
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, IReadOnlyList<RecordVersion>>>? timeline = null,
        string search = "", string focusSection = "", string focusId = "", string contact = "",
        DateTimeOffset? from = null, DateTimeOffset? to = null, IReadOnlyList<SnapshotObservation>? observations = null, params string[] types) =>
        new NarrativeTimelineService().Build(NarrativeData(), timeline, search, Make.Set(types), focusSection, focusId, null, contact, from, to, observations);

    [Fact]
    public void Narrative_TellsRecordsPaymentsAndNotesInDateOrder()
    {
        var report = Build();

        // INV-3's dates do not parse, so it tells nothing.
        Assert.Equal(
            [("created", "Bill BILL-9 was created for 50.00."),
             ("created", "Invoice INV-1 for Acme Pty was created for 1,200.00."),
             ("modified", "Invoice INV-1 was last modified."),
             ("history-note", "History note on Invoice INV-1 by demo.user@example.com: Approved for Acme Pty by phone."),
             ("history-note", "History note on Invoice gone by admin: Deleted"),
             ("voided", "Bill BILL-9 was voided."),
             ("payment-applied", "Payment of 1,200.00 applied to Invoice INV-1 for Acme Pty (Bank receipt).")],
            report.Events.Select(e => (e.EventType, NarrativeTimelineService.MaskSentence(e.Sentence, "", e.Tokens, true))));
        // The stored sentence keeps the contact token, and the amount is formatted as 1,200.00.
        Assert.Equal("Invoice INV-1 for [C:c1] was created for 1,200.00.", report.Events[1].Sentence);
        // Without a timeline there are 7 events and HasSnapshots is false.
        Assert.Equal((7, false), (report.TotalUnfiltered, report.HasSnapshots));
        // The counts per event type add up to the 7 events.
        Assert.Equal([2, 1, 0, 1, 1, 2], NarrativeTimelineService.EventTypes.Select(type => report.ByType[type.Type]));
        var payment = report.Events[6];
        // The payment event is attributed to invoice i1 at Invoices row 0, with source "record".
        Assert.Equal(("Invoices", "i1", 0, "INV-1", "Acme Pty", "record"), (payment.Section, payment.RecordId, payment.RowIndex, payment.Identifier, payment.ContactName, payment.Source));
        // A note whose parent is not found has row index -1 and source "history".
        Assert.Equal(("history", -1), (report.Events[4].Source, report.Events[4].RowIndex));
        // Event ids are numbered from evt-1 in date order.
        Assert.Equal(["evt-1", "evt-7"], new[] { report.Events[0].Id, report.Events[6].Id });
    }

    [Fact]
    public void Narrative_MaskSentenceShowsNamesOnlyWithPii()
    {
        var note = Build().Events[3];
        // The note's own mention of the contact became its token too.
        Assert.Matches(@"^History note on Invoice INV-1 by \[U:[0-9A-F]{8}\]: Approved for \[C:c1\] by phone\.$", note.Sentence);

        // With the flag false, every token is replaced by bullets.
        Assert.Equal("History note on Invoice INV-1 by ••••••: Approved for •••••• by phone.",
            NarrativeTimelineService.MaskSentence(note.Sentence, note.ContactName, note.Tokens, false));
        // Without PII the bare names of the contact and of the tokens are hidden too, while an
        // unknown token stays as it is.
        Assert.Equal("•••••• rang •••••• about [C:zz]",
            NarrativeTimelineService.MaskSentence("ACME PTY rang demo.user@example.com about [C:zz]", "Acme Pty", new Dictionary<string, string> { ["[U:ab]"] = "demo.user@example.com" }, false));
    }

    [Fact]
    public void Narrative_SnapshotStepsAndFiltersNarrowTheEvents()
    {
        // The timeline is keyed by section and then record id, with i1's versions listed in
        // snapshot order S1 to S3.
        var timeline = new Dictionary<string, IReadOnlyDictionary<string, IReadOnlyList<RecordVersion>>>
        {
            ["Invoices"] = new Dictionary<string, IReadOnlyList<RecordVersion>>
            {
                ["i1"] =
                [
                    new RecordVersion { Snapshot = "S1", ChangeType = "new", Data = Make.Row(("XeroId", "i1"), ("Status", "DRAFT")) },
                    new RecordVersion { Snapshot = "S2", ChangeType = "modified", ChangedFields = ["Status"], Data = Make.Row(("XeroId", "i1"), ("Status", "AUTHORISED"), ("UpdatedDateUTC", "2026-06-02T08:00:00Z")) },
                    new RecordVersion { Snapshot = "S3", ChangeType = "modified", ChangedFields = ["Reference"], Data = Make.Row(("XeroId", "i1"), ("Status", "AUTHORISED"), ("Reference", "PO-7")) }
                ]
            }
        };
        // S2 has no observation, so its step takes the date from its UpdatedDateUTC of 2026-06-02.
        // S3's step takes 2026-06-04 from its observation.
        SnapshotObservation[] observations = [new("s1", "S1", "2026-06-01", 0), new("s3", "S3", "2026-06-04", 2)];

        var report = Build(timeline, observations: observations);
        // The snapshot steps replace the record's own "last modified" event; the second is dated by
        // its snapshot.
        Assert.Equal((8, true), (report.TotalUnfiltered, report.HasSnapshots));
        // The total is 7 events, minus the replaced modified event, plus the 2 snapshot steps,
        // which makes 8. The first step reports the Status change from S1 to S2, and the second
        // lists S3's changed fields.
        Assert.Equal(
            [("status-changed", "2026-06-02", "Invoice INV-1 status changed from DRAFT to AUTHORISED."), ("modified", "2026-06-04", "Invoice INV-1 was modified: Reference.")],
            report.Events.Where(e => e.Source == "snapshot").Select(e => (e.EventType, e.Date.ToString("yyyy-MM-dd"), e.Sentence)));

        // Focusing on i1 leaves its created event, the two snapshot steps, its history note and
        // its payment, which is 5 events.
        Assert.Equal(5, Build(timeline, focusSection: "Invoices", focusId: "i1", observations: observations).Events.Count);
        // Filtering by the contact leaves the same 5 events for i1.
        Assert.Equal(5, Build(timeline, contact: "Acme Pty", observations: observations).Events.Count);
        // The from bound, 2026-06-03 00:00 at +10:00, equals 2026-06-02 14:00 UTC. That excludes
        // the 08:00Z status change. The void at exactly 2026-06-05T00:00Z falls on the to bound
        // and is kept.
        var window = Build(timeline, from: new DateTimeOffset(2026, 6, 3, 0, 0, 0, TimeSpan.FromHours(10)), to: new DateTimeOffset(2026, 6, 5, 0, 0, 0, TimeSpan.Zero), observations: observations);
        Assert.Equal(["history-note", "modified", "history-note", "voided"], window.Events.Select(e => e.EventType));
        Assert.Equal(2, window.ByType["history-note"]);
        // The search is matched regardless of case against the payment's reference.
        Assert.Equal("payment-applied", Assert.Single(Build(timeline, search: "BANK RECEIPT").Events).EventType);
        Assert.Equal(2, Build(types: "history-note").Events.Count);
        // Empty data yields no events at all.
        Assert.Equal(0, new NarrativeTimelineService().Build(ReportData.Empty, null, "", Make.Set(), "", "", null, "", null, null).TotalUnfiltered);
    }
}
