/*
 * Builds a preview of invoice attachments from a fixed ReportData and exports it to a zip,
 * checking counts, folder layout, placeholders and filters. Data holds four invoices, one contact
 * and five attachments. BuildPreview filters them by date range, document type and contact search.
 * ExportZipAsync writes a real file where the matches dictionary maps an attachment id to an
 * existing path, and a placeholder text otherwise. The Table and Row helpers build the in-memory
 * tables.
 */
using System.IO.Compression;
using GardeVo.QuareVik.App.Services;
using GardeVo.QuareVik.Core;

namespace GardeVo.QuareVik.Tests.Export;

public sealed class DocumentAttachmentExportServiceTests
{
    private readonly DocumentAttachmentExportService _service = new();

    [Fact]
    public async Task Zip_HoldsAFolderPerContactAndMonthWithFilesAndPlaceholders()
    {
        var localFile = Path.GetTempFileName();
        await File.WriteAllTextAsync(localFile, "scanned bill");
        try
        {
            // A1 maps to the temporary file, A2 to a path that does not exist, and A3 is not
            // mapped at all, so only A1 can become a real file.
            var matches = new Dictionary<string, string> { ["A1"] = localFile, ["A2"] = "/no/such/file.pdf" };
            // Empty date bounds and an empty contact search apply no filter, which leaves only the
            // Bills type filter.
            var preview = _service.BuildPreview(Data(), "", "", "Bills", "", matches);

            // B1 (two attachments) and B2 are bills; I1 is a sales invoice and C9 has no attachment.
            Assert.Equal((3, 2, 2, 1, 2), (preview.AttachmentCount, preview.DocumentCount, preview.ContactCount, preview.LocalFileCount, preview.PlaceholderCount));
            Assert.Equal(3, preview.SectionCounts["Invoices"]);

            using var zip = new MemoryStream();
            var result = await _service.ExportZipAsync(preview, matches, zip, CancellationToken.None);

            Assert.Equal((2, 2, 1, 2), (result.ContactCount, result.DocumentCount, result.FileCount, result.PlaceholderCount));
            using var archive = new ZipArchive(new MemoryStream(zip.ToArray()));
            // B1's contact name has a slash, which becomes an underscore in the folder name. Its
            // two attachments share a file name, and the placeholder suffix keeps them apart.
            // Entries are sorted ordinally so the comparison does not depend on the order the zip
            // was written.
            Assert.Equal(
                [
                    "Acme_Co/2024-03/INV-1 - receipt.pdf",
                    "Acme_Co/2024-03/INV-1 - receipt.pdf.placeholder.txt",
                    "Beta Ltd/2024-05/INV-2 - quote.png.placeholder.txt"
                ],
                archive.Entries.Select(entry => entry.FullName).Order(StringComparer.Ordinal));
            Assert.Equal("scanned bill", Read(archive, "Acme_Co/2024-03/INV-1 - receipt.pdf"));
            var placeholder = Read(archive, "Beta Ltd/2024-05/INV-2 - quote.png.placeholder.txt");
            Assert.Contains("Attachment id: A3", placeholder);
            Assert.Contains("Contact: Beta Ltd", placeholder);
        }
        finally
        {
            File.Delete(localFile);
        }
    }

    [Fact]
    public void Preview_FiltersByDocumentTypeDateRangeAndContact()
    {
        var none = new Dictionary<string, string>();

        var sales = _service.BuildPreview(Data(), "", "", "Sales Invoices", "", none);
        Assert.Equal(["A4"], sales.Items.Select(item => item.AttachmentId));
        Assert.Equal("Gamma Inc", sales.Items[0].ContactName);

        // Among the bills only B2 falls inside this range, since B1 is dated earlier; I1 is a
        // sales invoice and is excluded by type.
        var april = _service.BuildPreview(Data(), "2024-04-01", "2024-05-31", "Bills", "", none);
        Assert.Equal(["A3"], april.Items.Select(item => item.AttachmentId));

        // The contact name comes from the Contacts table when the row has none; the search ignores case.
        var beta = _service.BuildPreview(Data(), "", "", "Bills", "BETA", none);
        Assert.Equal(["A3"], beta.Items.Select(item => item.AttachmentId));
        Assert.Equal(("Beta Ltd", "2024-05-02", "2024-05"), (beta.Items[0].ContactName, beta.Items[0].DocumentDate, beta.Items[0].MonthYear));

        // The data contains no quotes, so the result is empty.
        Assert.Empty(_service.BuildPreview(Data(), "", "", "Quotes", "", none).Items);
        Assert.Contains("Bank Transactions", DocumentAttachmentExportService.DocumentTypeLabels.Values);
    }

    private static string Read(ZipArchive archive, string name)
    {
        using var reader = new StreamReader(archive.GetEntry(name)!.Open());
        return reader.ReadToEnd();
    }

    private static ReportData Data() => new()
    {
        Tables = new Dictionary<string, TableData>
        {
            ["Invoices"] = Table(
                Row(("Id", "B1"), ("Type", "ACCPAY"), ("InvoiceNumber", "INV-1"), ("Date", "2024-03-15T00:00:00"), ("ContactName", "Acme/Co")),
                Row(("Id", "B2"), ("Type", "ACCPAY"), ("InvoiceNumber", "INV-2"), ("Date", "2024-05-02"), ("ContactID", "K2")),
                Row(("Id", "I1"), ("Type", "ACCREC"), ("InvoiceNumber", "INV-3"), ("Date", "2024-05-03"), ("ContactName", "Gamma Inc")),
                Row(("Id", "C9"), ("Type", "ACCPAY"), ("InvoiceNumber", "INV-4"), ("Date", "2024-05-04"), ("ContactName", "Delta"))),
            ["Contacts"] = Table(Row(("XeroId", "K2"), ("Name", "Beta Ltd"))),
            ["Attachments"] = Table(
                Row(("XeroId", "A1"), ("ParentSection", "Invoices"), ("ParentId", "B1"), ("FileName", "receipt.pdf")),
                Row(("XeroId", "A2"), ("ParentSection", "Invoices"), ("ParentId", "B1"), ("FileName", "receipt.pdf")),
                Row(("XeroId", "A3"), ("ParentSection", "Invoices"), ("ParentId", "B2"), ("FileName", "quote.png")),
                Row(("XeroId", "A4"), ("ParentSection", "Invoices"), ("ParentId", "I1"), ("FileName", "order.pdf")),
                Row(("XeroId", "A5"), ("ParentSection", "CreditNotes"), ("ParentId", "C9"), ("FileName", "other.pdf")))
        }
    };

    /// <summary>
    /// Headers are the union of the row keys in first-seen order, and no columns are marked as
    /// personal.
    /// </summary>
    private static TableData Table(params IReadOnlyDictionary<string, string>[] rows) => new()
    {
        Headers = rows.SelectMany(row => row.Keys).Distinct().ToList(),
        Rows = rows,
        PiiColumns = []
    };

    /// <summary>
    /// ToDictionary throws on a repeated key, so each cell name may appear only once per row.
    /// </summary>
    private static IReadOnlyDictionary<string, string> Row(params (string Key, string Value)[] cells) =>
        cells.ToDictionary(cell => cell.Key, cell => cell.Value);
}
