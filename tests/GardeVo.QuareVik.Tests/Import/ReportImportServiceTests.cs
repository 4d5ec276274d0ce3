/*
 * Exercises ReportImportService on a single backup XML document. ScanXml and ScanXmlSlice inspect
 * text and report problems in their result. ParseXmlToReportData builds ReportData from a string,
 * and ImportXmlAsync builds the same data from a stream. The shared Backup constant holds six
 * sections, one of them empty, plus nested contacts and line items and a balanced journal, so a
 * single parse can be checked directly and through the trial balance and sales reports. The error
 * tests pin down which calls return a failed scan and which throw XmlException.
 */
using System.Text;
using System.Xml;
using GardeVo.QuareVik.App.Services;
using GardeVo.QuareVik.Import;

namespace GardeVo.QuareVik.Tests.Import;

public sealed class ReportImportServiceTests
{
    /// <summary>
    /// Payments is present but empty, and the third invoice is an ACCPAY bill with no InvoiceNumber
    /// and no contact.
    /// </summary>
    private const string Backup = """
        <?xml version="1.0" encoding="utf-8"?>
        <Backup>
          <OrganisationDetails><XeroOrganisationName>Demo Company</XeroOrganisationName><BaseCurrency>AUD</BaseCurrency></OrganisationDetails>
          <Accounts>
            <Account><AccountID>a1</AccountID><Code>090</Code><Name>Business Bank</Name><Type>BANK</Type><Class>ASSET</Class></Account>
            <Account><AccountID>a2</AccountID><Code>200</Code><Name>Sales</Name><Type>REVENUE</Type><Class>REVENUE</Class></Account>
          </Accounts>
          <Contacts><Contact><ContactID>c1</ContactID><Name>Acme Pty Ltd</Name><EmailAddress>ap@acme.example</EmailAddress></Contact></Contacts>
          <Invoices>
            <Invoice><InvoiceID>i1</InvoiceID><InvoiceNumber>INV-1</InvoiceNumber><Type>ACCREC</Type><Status>AUTHORISED</Status>
              <Contact><ContactID>c1</ContactID><Name>Acme Pty Ltd</Name></Contact><Total>1200.00</Total><HasAttachments>true</HasAttachments>
              <LineItems><LineItem><Description>Consulting &amp; advice</Description><LineAmount>1200.00</LineAmount><AccountCode>200</AccountCode></LineItem></LineItems>
            </Invoice>
            <Invoice><InvoiceID>i2</InvoiceID><InvoiceNumber>INV-2</InvoiceNumber><Type>ACCREC</Type><Status>PAID</Status>
              <Contact><ContactID>c1</ContactID></Contact><Total>300.00</Total></Invoice>
            <Invoice><InvoiceID>i3</InvoiceID><Type>ACCPAY</Type><Status>AUTHORISED</Status><Total>99.00</Total></Invoice>
          </Invoices>
          <Journals>
            <Journal><JournalID>j1</JournalID><JournalNumber>1</JournalNumber><JournalDate>2026-06-01</JournalDate>
              <JournalLines>
                <JournalLine><AccountCode>200</AccountCode><NetAmount>-1200.00</NetAmount></JournalLine>
                <JournalLine><AccountCode>090</AccountCode><NetAmount>1200.00</NetAmount></JournalLine>
              </JournalLines>
            </Journal>
          </Journals>
          <Payments/>
        </Backup>
        """;

    /// <summary>
    /// 10L * 1024 * 1024 is 10,485,760 bytes; the L suffix makes the product a long.
    /// </summary>
    private readonly ReportImportService _service = new(maxBytes: 10L * 1024 * 1024);

    [Fact]
    public void ScannedAndParsedBackup_FeedsTrialBalanceAndSalesReport()
    {
        // Scan and parse take the same string: the scan reports structure, and the parse builds
        // the tables.
        var scan = _service.ScanXml(Backup);
        var data = _service.ParseXmlToReportData(Backup);

        Assert.True(scan.IsValidXml);
        Assert.Equal("Backup", scan.RootTag);
        Assert.Equal(
            ["OrganisationDetails 1", "Accounts 2", "Contacts 1", "Invoices 3", "Journals 1", "Payments 0"],
            scan.Sections.Select(section => $"{section.Name} {section.Count}"));
        // The 8 records are the section counts added up, 1 + 2 + 1 + 3 + 1 + 0; HasAttachments is
        // true because INV-1 carries HasAttachments true.
        Assert.Equal((8, true), (scan.TotalRecords, scan.HasAttachments));
        // Payments exists as an empty element and is not listed as missing, while BankTransactions
        // never appears at all.
        Assert.Contains("BankTransactions", scan.MissingSections);
        Assert.DoesNotContain("Payments", scan.MissingSections);

        // A section with no records is not a table.
        Assert.Equal(["OrganisationDetails", "Accounts", "Contacts", "Invoices", "Journals"], data.Tables.Keys);
        var invoice = data.Tables["Invoices"].Rows[0];
        // The nested Contact element is flattened into ContactID and ContactName columns on the
        // invoice row.
        Assert.Equal(("c1", "Acme Pty Ltd"), (invoice["ContactID"], invoice["ContactName"]));
        // Line items are packed into one JSON array string under InvoiceLineItems, with the &amp;
        // entity decoded to &.
        Assert.Equal("""[{"Description":"Consulting & advice","LineAmount":"1200.00","AccountCode":"200"}]""", invoice["InvoiceLineItems"]);
        // The bill has no InvoiceNumber element but still gets the column, as an empty string.
        Assert.Equal("", data.Tables["Invoices"].Rows[2]["InvoiceNumber"]);
        // On invoices only the contact name is marked as PII; on contacts both Name and
        // EmailAddress are.
        Assert.Equal(["ContactName"], data.Tables["Invoices"].PiiColumns);
        Assert.Equal(["Name", "EmailAddress"], data.Tables["Contacts"].PiiColumns);
        Assert.Equal("Demo Company", data.Tables["OrganisationDetails"].Rows.Single()["XeroOrganisationName"]);

        var trialBalance = new TrialBalanceService().Build(data);
        Assert.Equal(new TrialBalanceTotals(2, 1200m, 1200m, 0m, true), trialBalance.Totals);
        Assert.Equal(["Business Bank", "Sales"], trialBalance.Accounts.Select(account => account.Name));
        var sales = new SalesReportService().Build(data);
        // Acme's 1500 is INV-1's 1200 plus INV-2's 300; INV-2 has only a ContactID yet still
        // groups under Acme, and the 99.00 ACCPAY bill is left out.
        Assert.Equal(("Acme Pty Ltd", 2, 1500m), (sales.Customers.Single().ContactName, sales.Customers[0].InvoiceCount, sales.Customers[0].TotalSales));
    }

    [Fact]
    public void NestedLists_TakeTheNamesTheirReadersLookFor()
    {
        var data = _service.ParseXmlToReportData("""
            <Backup>
              <ManualJournals><ManualJournal><ManualJournalID>mj1</ManualJournalID>
                <JournalLines><JournalLine><LineAmount>10</LineAmount></JournalLine></JournalLines></ManualJournal></ManualJournals>
              <TrackingCategories><TrackingCategory><Name>Region</Name>
                <Options><Option><Name>North</Name></Option></Options></TrackingCategory></TrackingCategories>
              <ContactGroups><ContactGroup><Name>Wholesale</Name>
                <Contacts><Contact><ContactID>c1</ContactID></Contact></Contacts></ContactGroup></ContactGroups>
            </Backup>
            """);

        // Manual journal lines land under ManualJournalLineItems rather than under their element
        // name JournalLines.
        Assert.Equal("""[{"LineAmount":"10"}]""", data.Tables["ManualJournals"].Rows[0]["ManualJournalLineItems"]);
        // Options inside a tracking category become the TrackingOptions column.
        Assert.Equal("""[{"Name":"North"}]""", data.Tables["TrackingCategories"].Rows[0]["TrackingOptions"]);
        // A contact group's nested contacts keep the name Contacts.
        Assert.Equal("""[{"ContactID":"c1"}]""", data.Tables["ContactGroups"].Rows[0]["Contacts"]);
    }

    [Fact]
    public void ScanXml_ReportsEmptyOversizedAndMalformedFilesWithoutThrowing()
    {
        // Input that is only whitespace counts as empty.
        Assert.Equal("The file is empty.", _service.ScanXml("  ").ErrorMessage);
        // The Backup text is longer than 100 bytes, so a 100-byte limit gives an invalid result
        // instead of an exception.
        Assert.False(new ReportImportService(maxBytes: 100).ScanXml(Backup).IsValidXml);

        // The mismatched closing tag is on the second line of the input.
        var malformed = _service.ScanXml("<Backup>\n  <Invoices><Invoice></Invoices>\n</Backup>");

        Assert.False(malformed.IsValidXml);
        Assert.Contains("Line 2", malformed.ErrorMessage);
        // The diagnostic repeats the offending source line and ends with a caret line that points
        // into it.
        Assert.Equal("  <Invoices><Invoice></Invoices>", malformed.Diagnostic!.Split('\n')[0]);
        Assert.EndsWith("^", malformed.Diagnostic);
        // Unlike scanning, parsing throws XmlException for unclosed elements.
        Assert.Throws<XmlException>(() => _service.ParseXmlToReportData("<Backup><Invoices>"));
    }

    [Fact]
    public void BackupWithOnlyEmptySections_GivesNoTables()
    {
        // Self-closing sections, empty sections and a section whose only record has no content all
        // produce no table.
        var data = _service.ParseXmlToReportData("<Backup><Invoices/><Accounts></Accounts><Contacts><Contact/></Contacts></Backup>");

        Assert.Equal(0, data.TableCount);
    }

    [Fact]
    public async Task LargeBackup_PassesTheSliceScanAndStreamsToTheSameData()
    {
        // Each invoice is well over 100 bytes, so 3000 of them far exceed the 32 KiB slice below,
        // and the é in every name takes two bytes in UTF-8.
        var xml = new StringBuilder("<?xml version=\"1.0\" encoding=\"utf-8\"?><Backup><Invoices>");
        for (var i = 0; i < 3000; i++)
        {
            xml.Append($"<Invoice><InvoiceNumber>INV-{i}</InvoiceNumber><Type>ACCREC</Type><Contact><Name>Café {i % 7}</Name></Contact><Total>10.00</Total></Invoice>");
        }

        xml.Append("</Invoices></Backup>");
        // The three-byte UTF-8 preamble is put in front, so the streamed import has to cope with a
        // byte order mark.
        var bytes = Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes(xml.ToString())).ToArray();
        using var stream = new MemoryStream(bytes);

        // As the view model peeks: the first 32 KiB, cut mid-record, without the byte order mark.
        var slice = _service.ScanXmlSlice(Encoding.UTF8.GetString(bytes, 3, 32 * 1024));
        var data = await _service.ImportXmlAsync(stream);

        Assert.True(slice.IsValidXml, slice.ErrorMessage);
        // The slice is accepted as partial with its root known, and it reports no sections.
        Assert.Equal((true, "Backup", 0), (slice.Partial, slice.RootTag, slice.Sections.Count));
        Assert.Equal(3000, data.TotalRows);
        // 3000 ACCREC invoices at 10.00 each give 30000.
        Assert.Equal(30000m, new SalesReportService().Build(data).Totals.TotalSales);
        // The last streamed row equals the row parsed from the same text without the preamble, so
        // the stream and string paths agree.
        Assert.Equal(_service.ParseXmlToReportData(xml.ToString()).Tables["Invoices"].Rows[2999], data.Tables["Invoices"].Rows[2999]);
        // The stream is still readable after the import, so it is the using declaration above that
        // closes it.
        Assert.True(stream.CanRead, "the caller owns the stream");
    }

    [Fact]
    public async Task SliceScanAndStreamingImport_RejectDamagedXml()
    {
        // This slice is cut off like the large one, but the </Invoices> that closes an open
        // Invoice makes it invalid.
        Assert.False(_service.ScanXmlSlice("<Backup><Invoices><Invoice></Invoices><Inv").IsValidXml);
        // Text that starts with the ZIP local file header signature is not XML.
        Assert.False(_service.ScanXmlSlice("PK\u0003\u0004 not xml").IsValidXml);
        Assert.False(_service.ScanXmlSlice("").IsValidXml);

        // </Invoice> closes while Total is still open.
        using var damaged = new MemoryStream(Encoding.UTF8.GetBytes("<Backup><Invoices><Invoice><Total>1</Invoice></Invoices></Backup>"));
        await Assert.ThrowsAsync<XmlException>(() => _service.ImportXmlAsync(damaged));
    }
}
