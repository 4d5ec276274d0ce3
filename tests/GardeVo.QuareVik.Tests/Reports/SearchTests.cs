/*
 * Covers the global search, the advanced condition search and the ExploreSectionFilters helpers.
 * Both searches take a showPii flag: with it off, columns listed in a table's PiiColumns, and
 * names resolved from them, neither match nor show. The filter tests call static helpers directly
 * on single rows built by Make.Row or small tables.
 */
using GardeVo.QuareVik.App.Services;
using GardeVo.QuareVik.Core;

namespace GardeVo.QuareVik.Tests.Reports;

public class SearchTests
{
    /// <summary>
    /// c1's name and email are PII; INV-1 links to c1, INV-2 to an unknown c2 with ACME-77 in its
    /// Reference, and INV-1's _snapshot cell also holds the search text.
    /// </summary>
    private static ReportData SearchData() => Make.Report(
        ("Contacts", Make.Table("XeroId|Name|EmailAddress", "c1|Acme Widgets|ops@acme.test") with { PiiColumns = ["Name", "EmailAddress"] }),
        ("Invoices", Make.Table("InvoiceNumber|ContactID|Reference|_snapshot", "INV-1|c1|Order 5|acme", "INV-2|c2|ACME-77|")));

    [Fact]
    public void GlobalSearch_FindsTextAndContactNamesOnlyWhenPiiIsShown()
    {
        var service = new GlobalSearchService();

        var shown = service.Search(SearchData(), " acme ", showPii: true);
        Assert.Equal(
            [("Contacts", 0, "Acme Widgets", "Name:0-4,EmailAddress:4-8"), ("Invoices", 0, "INV-1", "Contact:0-4"), ("Invoices", 1, "INV-2", "Reference:0-4")],
            shown.Select(m => (m.Section, m.RowIndex, m.Summary, string.Join(",", m.Fields.Select(f => $"{f.Header}:{f.MatchStart}-{f.MatchEnd}")))));

        var hidden = service.Search(SearchData(), "acme", showPii: false);
        // With PII hidden, the contact row and INV-1's resolved name stop matching, leaving only
        // INV-2's Reference.
        Assert.Equal([("Invoices", 1)], hidden.Select(m => (m.Section, m.RowIndex)));
    }

    [Fact]
    public void GlobalSearch_IgnoresOneLetterQueriesAndCapsHitsPerSection()
    {
        var items = Make.Table("Code", Enumerable.Range(1, 7).Select(i => $"WIDGET-{i}").ToArray());
        var service = new GlobalSearchService();

        // Seven rows match, but only five are returned for the section.
        Assert.Equal(5, service.Search(Make.Report(("Items", items)), "widget", true).Count);
        // After trimming, " w " is a single letter and returns nothing.
        Assert.Empty(service.Search(Make.Report(("Items", items)), " w ", true));
    }

    /// <summary>
    /// INV-1's Total carries a thousands separator, INV-3's Date a time, and the tracking names
    /// live inside the LineItems JSON; ContactName is PII.
    /// </summary>
    private static ReportData AdvancedData() => Make.Report(
        ("Invoices", Make.Table("InvoiceNumber|Status|Total|Date|ContactName|LineItems",
            """INV-1|PAID|1,500.00|2024-01-10|Acme|[{"TrackingOption1Name":"North"}]""",
            """INV-2|AUTHORISED|90|2024-03-01|Bolt|[{"TrackingOption1Name":"South"}]""",
            "INV-3|PAID|40|2024-02-01T10:00:00|Cato|") with { PiiColumns = ["ContactName"] }));

    /// <summary>
    /// Returns only each hit's Summary, the invoice number, passing an empty set as the fourth
    /// argument.
    /// </summary>
    private static IEnumerable<string> Hits(string mode, bool showPii, params AdvancedSearchCondition[] conditions) =>
        new AdvancedSearchService().Search(AdvancedData(), conditions, mode, Make.Set(), showPii).Select(m => m.Summary);

    [Fact]
    public void AdvancedSearch_CombinesNumericDateTextAndNestedConditions()
    {
        // INV-1 meets both conditions (1,500.00 > 1000, and PAID matches "paid" regardless of
        // case); INV-3 is PAID but only 40, and INV-2 meets neither, so all, any and none give
        // INV-1, then INV-1 and INV-3, then INV-2.
        AdvancedSearchCondition[] bigPaid = [new("Total", "Greater than", "1000"), new("Status", "Equals", "paid")];

        Assert.Equal(["INV-1"], Hits("all", false, bigPaid));
        Assert.Equal(["INV-1", "INV-3"], Hits("any", false, bigPaid));
        Assert.Equal(["INV-2"], Hits("none", false, bigPaid));
        // INV-3's 2024-02-01T10:00:00 counts as before 2024-02-15, alongside INV-1.
        Assert.Equal(["INV-1", "INV-3"], Hits("all", false, new AdvancedSearchCondition("Date", "Is before", "2024-02-15")));
        Assert.Equal(["INV-1"], Hits("all", false, new AdvancedSearchCondition("Total", "Equals", "1500")));
        // Conditions on TrackingOption1Name look inside each row's LineItems.
        Assert.Equal(["INV-2"], Hits("all", false, new AdvancedSearchCondition("TrackingOption1Name", "Equals", "south")));
        // AnyField searches every column; only INV-3's Date contains 02-01.
        Assert.Equal(["INV-3"], Hits("all", false, new AdvancedSearchCondition(AdvancedSearchService.AnyField, "Contains", "02-01")));
    }

    [Fact]
    public void AdvancedSearch_HidesPiiColumnsAndIgnoresBlankConditions()
    {
        // The condition names "Name", and with PII shown the match lands on the ContactName column
        // at offsets 0-3.
        var byName = new AdvancedSearchCondition("Name", "Contains", "acm");

        Assert.Empty(Hits("all", false, byName));
        var match = new AdvancedSearchService().Search(AdvancedData(), [byName], "all", Make.Set(), true).Single();
        Assert.Equal(("ContactName", "Acme", 0, 3), (match.Fields[0].Header, match.Fields[0].Value, match.Fields[0].MatchStart, match.Fields[0].MatchEnd));
        // A whitespace-only value leaves the condition blank, and a search with only a blank
        // condition returns no rows.
        Assert.Empty(Hits("all", true, new AdvancedSearchCondition("Status", "Contains", " ")));
        // AnyField is offered first, and TrackingOption2Id is listed although no line item in the
        // data carries it.
        var fields = AdvancedSearchService.DiscoverFields(AdvancedData());
        Assert.Equal(AdvancedSearchService.AnyField, fields[0]);
        Assert.Contains("TrackingOption2Id", fields);
    }

    [Fact]
    public void ExploreFilters_ReadSectionAmounts()
    {
        // The expected 125.5 is 100 + 25.5: the negative line adds nothing, and the quoted "25.5"
        // is read as a number.
        var journal = Make.Row(("JournalLines", """[{"GrossAmount":100},{"GrossAmount":-100},{"GrossAmount":"25.5"}]"""));

        Assert.Equal(("JournalLines", "Amount", null), (ExploreSectionFilters.AmountField("Journals"), ExploreSectionFilters.AmountField("Payments"), ExploreSectionFilters.AmountField("Contacts")));
        Assert.Equal(125.5m, ExploreSectionFilters.Amount(journal, "JournalLines"));
        // A thousands separator is accepted here, but "$5" is not, unlike in the ageing and sales
        // reports.
        Assert.Equal(1234.5m, ExploreSectionFilters.Amount(Make.Row(("Total", "1,234.5")), "Total"));
        // One line lacking GrossAmount makes the whole amount null rather than a partial sum.
        Assert.Null(ExploreSectionFilters.Amount(Make.Row(("JournalLines", """[{"GrossAmount":1},{"NetAmount":2}]""")), "JournalLines"));
        Assert.Null(ExploreSectionFilters.Amount(Make.Row(("ManualJournalLineItems", "[{")), "ManualJournalLineItems"));
        Assert.Null(ExploreSectionFilters.Amount(Make.Row(("Total", "$5")), "Total"));
    }

    [Fact]
    public void ExploreFilters_MapHistoryUsersToTheRecordsTheyTouched()
    {
        // The first invoice is known by XeroId x1, the second only by InvoiceID i2; history rows
        // for another section, an unknown id or a blank user add nothing.
        var invoices = Make.Table("XeroId|InvoiceID", "x1|", "|i2");
        var history = Make.Table("ParentSection|ParentId|User",
            "Invoices|x1|Jo", "Invoices|i2|Ann", "Invoices|i2|Jo", "Contacts|x1|Max", "Invoices|zz|Max", "Invoices|x1|");

        var actors = ExploreSectionFilters.Actors("Invoices", invoices, history);

        // Each user maps to the set of record ids they touched; Jo touched both.
        Assert.Equal([("Ann", "i2"), ("Jo", "i2,x1")], actors.OrderBy(a => a.Key).Select(a => (a.Key, string.Join(",", a.Value.Order()))));
        // JournalLines gets no actors even with the same history.
        Assert.Empty(ExploreSectionFilters.Actors("JournalLines", invoices, history));
    }

    [Fact]
    public void ExploreFilters_GiveJournalLinesTheirJournalsDateUnlessAmbiguous()
    {
        // j3 and j4 share JournalNumber 3, so that number cannot pick a single journal.
        var journals = Make.Table("JournalID|JournalNumber|JournalDate",
            "j1|1|2024-01-10T00:00:00", "j2|2|2024-02-01", "j3|3|2024-03-01", "j4|3|2024-03-02");
        var dateOf = ExploreSectionFilters.JournalLineDates(journals);

        // The time part is cut off, leaving the date.
        Assert.Equal("2024-01-10", dateOf(Make.Row(("JournalID", "j1"))));
        Assert.Equal("2024-02-01", dateOf(Make.Row(("JournalNumber", "2"))));
        // A line's own JournalDate wins over its journal's.
        Assert.Equal("2023-12-31", dateOf(Make.Row(("JournalID", "j1"), ("JournalDate", "2023-12-31"))));
        // An ambiguous number and an unknown id both give an empty string.
        Assert.Equal("", dateOf(Make.Row(("JournalNumber", "3"))));
        Assert.Equal("", dateOf(Make.Row(("JournalID", "missing"))));
    }
}
