/*
 * Checks JournalReversalService.Analyze and ReversalInvestigation.Build. Analyze pairs journals
 * whose lines mirror each other and gives each finding a category and a turnover. Build turns one
 * finding, a side choice and an activity scope into a summary and an activity list. Data makes a
 * Journals table from five base rows plus any extra rows, and adds an Invoices table of records
 * created after the pairs. The last two tests feed Analyze data imported from XML and a
 * ManualJournals table.
 */
using GardeVo.QuareVik.Core;
using GardeVo.QuareVik.Import;
using GardeVo.QuareVik.Reports;

namespace GardeVo.QuareVik.Tests.Reports;

public class JournalReversalTests
{
    /// <summary>
    /// ReversalJournalID carries an explicit link. j4 names "J3" while the row id is "j3", and the
    /// test still expects an Explicit pairing.
    /// </summary>
    private const string Headers = "JournalID|JournalNumber|JournalDate|SourceType|Reference|CreatedDateUTC|CreatedBy|ReversalJournalID|JournalLines";
    /// <summary>
    /// Accrual and Reversal negate each other line for line on accounts 200 and 090.
    /// </summary>
    private const string Accrual = """[{"AccountCode":"200","NetAmount":100},{"AccountCode":"090","NetAmount":-100}]""";
    private const string Reversal = """[{"AccountCode":"200","NetAmount":-100},{"AccountCode":"090","NetAmount":100}]""";

    /// <summary>
    /// j1 and j2 mirror exactly. j3 and j4 differ in amount (50 against 70) but are linked by
    /// metadata. j5 is a single line with no partner.
    /// </summary>
    private static readonly string[] Journals =
    [
        $"j1|1|2024-01-10|MANJOURNAL|Accrual|2024-01-10T09:00:00Z|Jo||{Accrual}",
        $"j2|2|2024-01-12|MANJOURNAL|Undo|2024-01-12T09:00:00Z|Jo||{Reversal}",
        """j3|3|2024-01-13|MANJOURNAL|||||[{"AccountCode":"400","NetAmount":50},{"AccountCode":"090","NetAmount":-50}]""",
        """j4|4|2024-01-14|MANJOURNAL||||J3|[{"AccountCode":"400","NetAmount":70},{"AccountCode":"090","NetAmount":-70}]""",
        """j5|5|2024-01-15|MANJOURNAL|||||[{"AccountCode":"400","NetAmount":10}]""",
    ];

    /// <summary>
    /// j6 has a journal date but a blank creation time and creator, and its lines mirror j1 just as
    /// j2's do.
    /// </summary>
    private static readonly string Undated = $"j6|6|2024-01-20|MANJOURNAL|||||{Reversal}";

    /// <summary>
    /// Extra rows come after the base five, so the first extra row is Journals row 5.
    /// </summary>
    private static ReportData Data(params string[] extraJournals) => Make.Report(
        ("Journals", Make.Table(Headers, [.. Journals, .. extraJournals])),
        ("Invoices", Make.Table("XeroId|Type|Reference|CreatedDateUTC|CreatedBy|ContactID",
            "inv1|ACCREC|R1|2024-01-13T10:00:00Z|Jo|c1",
            "inv2|ACCREC|R2|2024-01-13T11:00:00Z|Max|c1")));

    [Fact]
    public void Analyze_ClassifiesExactExplicitAndUnassessableJournals()
    {
        var findings = new JournalReversalService().Analyze(Data());

        // Expected findings are, in order: the exact j1/j2 pair, the linked j3/j4 pair, and j5
        // alone.
        Assert.Equal(
            [("Exact", "j1", "j2", 200m), ("Explicit", "j3", "j4", 140m), ("Not assessable", "j5", null, 10m)],
            findings.Select(f => (f.Category, f.Original.Id, f.Other?.Id, f.Turnover)));
        Assert.Equal("Explicit reversal metadata links these journals.", findings[1].Reason);
    }

    [Fact]
    public void Analyze_MarksInferredPairsAmbiguousWhenAJournalHasTwoCandidates()
    {
        // With j6 added, j1 has two exact mirror candidates, so both pairs are marked Ambiguous
        // instead of Exact.
        var findings = new JournalReversalService().Analyze(Data(Undated));

        Assert.Equal([("j1", "j2"), ("j1", "j6")], findings.Where(f => f.Category == "Ambiguous").Select(f => (f.Original.Id, f.Other!.Id)));
    }

    [Fact]
    public void Investigation_TracesTheReversingUsersLaterActivityAndLikelyCorrection()
    {
        // j7 repeats j1's reference, lines and creator three days later, at Journals row 5.
        var data = Data($"j7|7|2024-01-15|MANJOURNAL|Accrual|2024-01-15T08:00:00Z|Jo||{Accrual}");
        var finding = new JournalReversalService().Analyze(data).First(f => f.Original.Id == "j1" && f.Other?.Id == "j2");

        // "Automatic" lets the recorded creation times decide which journal reverses the other.
        // "Same user" limits later activity to that journal's creator.
        var evidence = ReversalInvestigation.Build(data, finding, "Automatic", "Same user");

        Assert.Equal("Reversing journal identified by recorded evidence. Recorded time 2024-01-12 09:00:00Z.", evidence.Summary);
        // Rows 0 and 1 are the pair itself. Invoice inv1 is by the same creator, while inv2 by
        // another user is left out. j7 appears twice, once as a likely correction and once as the
        // creator's own later activity.
        Assert.Equal(
            [("Journals", 0, "Created", "Linked journal activity"), ("Journals", 1, "Created", "Linked journal activity"),
             ("Invoices", 0, "Created", "Same user"), ("Journals", 5, "Possible correction", "Later creation of the same document type · same reference, same accounts, tracking, tax and amounts"),
             ("Journals", 5, "Created", "Same user")],
            evidence.Activities.Select(a => (a.Section, a.RowIndex, a.Action, a.Evidence)));

        // Under the "Same contact" scope no invoice activity is listed.
        var sameContact = ReversalInvestigation.Build(data, finding, "Automatic", "Same contact");
        Assert.DoesNotContain(sameContact.Activities, a => a.Section == "Invoices");
    }

    [Fact]
    public void Investigation_ReportsWhenDirectionOrPartnerCannotBeTraced()
    {
        var data = Data(Undated);
        var findings = new JournalReversalService().Analyze(data);
        // Trace takes the first finding with the given category and partner id, and defaults to
        // the automatic side.
        ReversalEvidence Trace(string category, string? otherId, string side = "Automatic") =>
            ReversalInvestigation.Build(data, findings.First(f => f.Category == category && f.Other?.Id == otherId), side, "Same user");

        // These summaries cover a lone journal, two mirror candidates, and a linked pair with no
        // creation times. The last shows that a reviewer choosing the second journal settles the
        // direction.
        Assert.Equal("Only one journal is assessable.", Trace("Not assessable", null).Summary);
        Assert.StartsWith("Direction is ambiguous.", Trace("Ambiguous", "j6").Summary);
        Assert.Equal("A unique recorded creation or reversal time is unavailable.", Trace("Explicit", "j4").Summary);
        Assert.StartsWith("Reversing journal identified by reviewer selection.", Trace("Ambiguous", "j2", "Second journal").Summary);
    }

    [Fact]
    public void Analyze_FindsAManualJournalPairImportedFromXmlAsExact()
    {
        // Journal builds one ManualJournal element. A sign of -1 negates both lines, so mj3
        // mirrors mj1.
        static string Journal(string id, int sign) => $"""
            <ManualJournal><ManualJournalID>{id}</ManualJournalID><JournalLines>
              <JournalLine><AccountCode>400</AccountCode><LineAmount>{250 * sign}</LineAmount></JournalLine>
              <JournalLine><AccountCode>090</AccountCode><LineAmount>{-250 * sign}</LineAmount></JournalLine>
            </JournalLines></ManualJournal>
            """;
        // The import is capped at 1 MiB of input.
        var data = new ReportImportService(maxBytes: 1024 * 1024).ParseXmlToReportData(
            $"<Backup><ManualJournals>{Journal("mj1", 1)}{Journal("mj3", -1)}</ManualJournals></Backup>");

        var finding = Assert.Single(new JournalReversalService().Analyze(data));

        Assert.Equal(("Exact", "mj1", "mj3"), (finding.Category, finding.Original.Id, finding.Other?.Id));
    }

    [Fact]
    public void Analyze_CallsACentOffMirrorPossibleAndATwoCentGapNothing()
    {
        // m2 is one cent off mirroring m1 on each line, and m4 differs from m3 by 0.03 on each
        // line.
        var data = Make.Report(("ManualJournals", Make.Table("ManualJournalID|JournalLines",
            """m1|[{"AccountCode":"400","LineAmount":50},{"AccountCode":"090","LineAmount":-50}]""",
            """m2|[{"AccountCode":"400","LineAmount":-50.01},{"AccountCode":"090","LineAmount":50.01}]""",
            """m3|[{"AccountCode":"610","LineAmount":20},{"AccountCode":"090","LineAmount":-20}]""",
            """m4|[{"AccountCode":"610","LineAmount":-20.03},{"AccountCode":"090","LineAmount":20.03}]""")));

        var finding = Assert.Single(new JournalReversalService().Analyze(data));

        // Original.Section names the table the journal came from.
        Assert.Equal(("Possible", "ManualJournals", "m1", "m2"), (finding.Category, finding.Original.Section, finding.Original.Id, finding.Other?.Id));
    }
}
