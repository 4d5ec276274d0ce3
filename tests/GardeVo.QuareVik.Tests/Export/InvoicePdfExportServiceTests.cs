/*
 * Exports one invoice to PDF through InvoicePdfExportService and checks the text lines read back
 * by PdfText.ReadText. Both tests share one static ReportData, holding an organisation row and a
 * contact row built by Table, and one invoice dictionary whose ContactId equals that contact's id.
 * The second test copies the invoice, changes only its Type and turns showPii off.
 */
using GardeVo.QuareVik.Core;
using GardeVo.QuareVik.Export;

namespace GardeVo.QuareVik.Tests.Export;

public sealed class InvoicePdfExportServiceTests
{
    /// <summary>
    /// The contact row carries the same id as the invoice's ContactId, which is how the expected
    /// customer name and email line up with this invoice.
    /// </summary>
    private static readonly ReportData Data = new()
    {
        Tables = new Dictionary<string, TableData>
        {
            ["OrganisationDetails"] = Table(new() { ["LegalName"] = "Acme (NZ) Ltd", ["TaxNumber"] = "123-456-789", ["CountryCode"] = "NZ", ["BaseCurrency"] = "NZD" }),
            ["Contacts"] = Table(new() { ["XeroId"] = "c-1", ["Name"] = "Jane Doe", ["EmailAddress"] = "jane@example.com" }),
        },
    };

    private static readonly Dictionary<string, string> Invoice = new()
    {
        ["InvoiceNumber"] = "INV-0042",
        ["ContactId"] = "c-1",
        ["Type"] = "ACCREC",
        ["Date"] = "2024-11-15",
        ["InvoiceLineItems"] = """[{"Description":"Widget","Quantity":2,"UnitAmount":50,"TaxAmount":15,"AccountCode":"200","LineAmount":100}]""",
        ["SubTotal"] = "100",
        ["TotalTax"] = "15",
        ["Total"] = "115",
        ["AmountDue"] = "115",
    };

    [Fact]
    public async Task Export_WritesInvoiceNumberCustomerLineItemsAndTotals()
    {
        var text = await ExportAsync(Invoice, showPii: true);

        Assert.Equal("Acme (NZ) Ltd", text[0]);
        Assert.Contains("GST Number: 123-456-789", text);
        Assert.Contains("TAX INVOICE", text);
        // SkipWhile finds the Customer heading, and Take(3) requires the name and email to be the
        // next two lines, in that order.
        Assert.Equal(["Customer", "Jane Doe", "jane@example.com"], text.SkipWhile(line => line != "Customer").Take(3));
        Assert.Contains("Invoice #: INV-0042", text);
        Assert.Contains("Date: 15/11/2024", text);
        // The expected row follows the JSON fields in order (description, quantity, unit amount,
        // tax, account code, line amount), with money printed to two decimals, so 50 becomes
        // 50.00.
        Assert.Contains("Widget | 2 | 50.00 | 15.00 | 200 | 100.00", text);
        Assert.Contains("Subtotal: NZD 100.00", text);
        Assert.Contains("Total: NZD 115.00", text);
        Assert.Contains("Amount Due: NZD 115.00", text);
    }

    [Fact]
    public async Task Export_MasksPiiAndTitlesABill_WhenShowPiiIsFalse()
    {
        // The copy constructor leaves the shared Invoice unchanged, so the first test still sees
        // ACCREC.
        var text = await ExportAsync(new Dictionary<string, string>(Invoice) { ["Type"] = "ACCPAY" }, showPii: false);

        Assert.Contains("BILL", text);
        Assert.Contains("GST Number: ******", text);
        Assert.Equal(["Supplier", "******", "******"], text.SkipWhile(line => line != "Supplier").Take(3));
        // Masking must hold on every line, not only in the Supplier block: no line may contain any
        // part of the contact name or the tax number.
        Assert.DoesNotContain(text, line => line.Contains("Jane", StringComparison.Ordinal) || line.Contains("123-456", StringComparison.Ordinal));
    }

    private static async Task<List<string>> ExportAsync(IReadOnlyDictionary<string, string> invoice, bool showPii)
    {
        using var destination = new MemoryStream();
        // The bytes are copied out with ToArray before the using disposes the stream.
        await new InvoicePdfExportService().ExportAsync(Data, invoice, destination, showPii);
        return PdfText.ReadText(destination.ToArray());
    }

    /// <summary>
    /// Builds a one-row table whose headers follow the row's key order and which lists no PII
    /// columns.
    /// </summary>
    private static TableData Table(Dictionary<string, string> row) =>
        new() { Headers = [.. row.Keys], Rows = [row], PiiColumns = [] };
}
