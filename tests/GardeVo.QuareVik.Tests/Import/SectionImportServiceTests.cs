/*
 * Checks the two per-section importers, CsvSectionImportService and XmlSectionImportService. Each
 * takes one file per section, named after the file, and combines the files into a ReportData along
 * with a result for each file. Files writes each test file into a temporary folder, opens it and
 * keeps the stream, so Dispose can close the streams before deleting the folder. The tests cover
 * CSV quoting and line endings and line items joined onto invoices. They also cover empty,
 * header-only, unreadable or malformed files, which are reported while the rest still import.
 */
using System.Text;
using GardeVo.QuareVik.App.Services;
using GardeVo.QuareVik.Import;

namespace GardeVo.QuareVik.Tests.Import;

public sealed class SectionImportServiceTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("quarevik-sections-").FullName;
    /// <summary>
    /// Holds every stream opened by Files until Dispose.
    /// </summary>
    private readonly List<Stream> _streams = [];

    public void Dispose()
    {
        // Streams close first, because deleting a folder that still has open files in it can fail.
        _streams.ForEach(stream => stream.Dispose());
        Directory.Delete(_folder, recursive: true);
    }

    [Fact]
    public async Task CsvSectionFiles_ImportTablesThatReportsRead()
    {
        var inputs = Files(
            ("Accounts.csv", "\uFEFFCode,Name,Type,Class\r\n090,Business Bank,BANK,ASSET\r\n200,Sales,REVENUE,REVENUE\r\n"),
            ("Invoices.csv", "InvoiceID,InvoiceNumber,Type,Status,ContactName,Total\ni1,INV-1,ACCREC,AUTHORISED,\"Acme, Pty \"\"Ltd\"\"\",1200.00\n\ni2,INV-2,ACCPAY,AUTHORISED,Supplier,80.00"),
            ("InvoiceLineItems.csv", "InvoiceNumber,Description,LineAmount,AccountCode\nINV-1,\"Consulting,\nphase 1\",1200.00,200\nINV-9,Orphan,5.00,200\n"),
            ("JournalLines.csv", "JournalNumber,JournalDate,AccountCode,NetAmount\n1,2026-06-01,200,-1200.00\n1,2026-06-01,090,1200.00\n"));

        var result = await new CsvSectionImportService().ImportAsync(inputs);

        // Each section is named after its file minus .csv; InvoiceLineItems reads two rows and
        // reports 1 as LineItemCount, and the blank line in Invoices.csv does not become a row.
        Assert.Equal(
            [("Accounts", 2, 0), ("Invoices", 2, 0), ("InvoiceLineItems", 2, 1), ("JournalLines", 2, 0)],
            result.Results.Select(item => (item.Section, item.Count, item.LineItemCount)));
        Assert.All(result.Results, item => Assert.Null(item.Error));
        var invoice = result.Data.Tables["Invoices"].Rows[0];
        // The quoted field keeps its comma, and each doubled quote becomes a single quote.
        Assert.Equal("Acme, Pty \"Ltd\"", invoice["ContactName"]);
        // INV-1's line item is folded into the invoice as a JSON array, including the newline
        // inside its quoted Description.
        Assert.Equal("""[{"Description":"Consulting,\nphase 1","LineAmount":"1200.00","AccountCode":"200"}]""", invoice["InvoiceLineItems"]);
        // INV-2 has no line items, so its column is an empty string.
        Assert.Equal("", result.Data.Tables["Invoices"].Rows[1]["InvoiceLineItems"]);
        // INV-9 matches no invoice, so it stays behind as the one row of the InvoiceLineItems
        // table.
        Assert.Equal("INV-9", result.Data.Tables["InvoiceLineItems"].Rows.Single()["InvoiceNumber"]);
        Assert.Equal(["ContactName"], result.Data.Tables["Invoices"].PiiColumns);

        // Only INV-1 is ACCREC; the 80.00 ACCPAY invoice does not count as a sale.
        Assert.Equal(1200m, new SalesReportService().Build(result.Data).Totals.TotalSales);
        var trialBalance = new TrialBalanceService().Build(result.Data);
        Assert.Equal(new TrialBalanceTotals(2, 1200m, 1200m, 0m, true), trialBalance.Totals);
        Assert.Equal(["Business Bank", "Sales"], trialBalance.Accounts.Select(account => account.Name));
    }

    [Fact]
    public async Task UnreadableEmptyAndHeaderOnlyFiles_AreReportedWhileTheRestImports()
    {
        // Contacts.csv is empty, Payments.csv has only a header, Accounts.csv has one row that is
        // too long and one that is too short, and Invoices.csv fails on its first read.
        var inputs = Files(("Contacts.csv", ""), ("Payments.csv", "PaymentID,Amount\r\n"), ("Accounts.csv", "Code,Name\n090,Bank,extra\n200"))
            .Append(new SectionImportInput("Invoices.csv", () => new FailingStream()))
            .ToList();

        var result = await new CsvSectionImportService().ImportAsync(inputs);

        // Results come back in input order; the empty file and the failed read carry error
        // messages, and the header-only file counts zero rows with no error.
        Assert.Equal(
            [("Contacts", 0, "The file is empty."), ("Payments", 0, null), ("Accounts", 2, null), ("Invoices", 0, "disk error")],
            result.Results.Select(item => (item.Section, item.Count, item.Error)));
        // Payments has no rows, so, like the failed sections, it adds no table.
        Assert.Equal(["Accounts"], result.Data.Tables.Keys);
        // The surplus value "extra" is dropped, and the missing Name of row 200 is filled with an
        // empty string.
        Assert.Equal([("090", "Bank"), ("200", "")], result.Data.Tables["Accounts"].Rows.Select(row => (row["Code"], row["Name"])));
    }

    [Fact]
    public async Task XmlSectionFiles_ImportRecordsNamedByTheFile()
    {
        // Invoices.xml uses the section element as its root, Contacts.xml is cut off, and
        // Payments.xml is an empty section.
        var inputs = Files(
            ("Invoices.xml", """
                <?xml version="1.0" encoding="utf-8"?>
                <Invoices>
                  <Invoice><InvoiceNumber>INV-1</InvoiceNumber><Type>ACCREC</Type><Contact><ContactID>c1</ContactID><Name>Acme</Name></Contact><Total>40.00</Total></Invoice>
                  <Invoice><InvoiceNumber>INV-2</InvoiceNumber><Type>ACCREC</Type><Contact><ContactID>c1</ContactID></Contact><Total>2.50</Total></Invoice>
                </Invoices>
                """),
            ("Contacts.xml", "<Contacts><Contact><ContactID>c1</ContactID>"),
            ("Payments.xml", "<Payments/>"));

        var result = await new XmlSectionImportService().ImportAsync(inputs);

        // Contacts counts zero records because its parse failed.
        Assert.Equal([("Invoices", 2), ("Contacts", 0), ("Payments", 0)], result.Results.Select(item => (item.Section, item.Count)));
        Assert.NotNull(result.Results[1].Error);
        Assert.Null(result.Results[2].Error);
        Assert.Equal(["Invoices"], result.Data.Tables.Keys);
        var customer = new SalesReportService().Build(result.Data).Customers.Single();
        // 42.50 is 40.00 plus 2.50; INV-2 names only ContactID c1 and still falls under Acme.
        Assert.Equal(("c1", "Acme", 42.50m), (customer.ContactId, customer.ContactName, customer.TotalSales));
    }

    /// <summary>
    /// Writes each file as UTF-8 without a preamble and opens it; each input's factory returns that
    /// same open stream on every call.
    /// </summary>
    private List<SectionImportInput> Files(params (string Name, string Content)[] files)
    {
        var inputs = new List<SectionImportInput>();
        foreach (var (name, content) in files)
        {
            var path = Path.Combine(_folder, name);
            File.WriteAllText(path, content, new UTF8Encoding(false));
            var stream = File.OpenRead(path);
            _streams.Add(stream);
            inputs.Add(new SectionImportInput(name, () => stream));
        }

        return inputs;
    }

    /// <summary>
    /// Both synchronous Read overloads throw IOException with "disk error", which is the message
    /// the test expects in the Invoices result.
    /// </summary>
    private sealed class FailingStream : MemoryStream
    {
        public override int Read(byte[] buffer, int offset, int count) => throw new IOException("disk error");

        public override int Read(Span<byte> buffer) => throw new IOException("disk error");
    }
}
