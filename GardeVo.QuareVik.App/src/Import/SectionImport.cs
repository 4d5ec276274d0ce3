using System.Text.Json;
using System.Xml;
using GardeVo.QuareVik.Core;

namespace GardeVo.QuareVik.Import;

/// <summary>
/// One section file; its name without extension names the section. OpenContent returns a stream
/// the caller owns; it is read, not disposed.
/// </summary>
public sealed record SectionImportInput(string FileName, Func<Stream> OpenContent);

/// <summary>
/// Per file: the records read, the invoice line items merged into Invoices, and why the file was
/// skipped (null when it was not).
/// </summary>
public sealed record SectionImportFileResult(string Section, int Count, int LineItemCount, string? Error);

public sealed record SectionImportResult(ReportData Data, IReadOnlyList<SectionImportFileResult> Results);

/// <summary>
/// The import shared by CSV and XML section files. A file that cannot be read is skipped with its
/// error; the others still import. An InvoiceLineItems file is merged into the Invoices table as
/// a JSON array in each invoice's InvoiceLineItems cell, matched on InvoiceID, else InvoiceNumber;
/// lines with no matching invoice stay in an InvoiceLineItems table.
/// </summary>
internal static class SectionImporter
{
    private static readonly string[] InvoiceLinkFields = ["InvoiceID", "InvoiceNumber"];

    public static Task<SectionImportResult> ImportAsync(
        IReadOnlyList<SectionImportInput> inputs,
        Func<Stream, CancellationToken, List<Dictionary<string, string>>> readRows,
        CancellationToken cancellationToken)
    {
        return Task.Run(() => Import(inputs, readRows, cancellationToken), cancellationToken);
    }

    private static SectionImportResult Import(
        IReadOnlyList<SectionImportInput> inputs,
        Func<Stream, CancellationToken, List<Dictionary<string, string>>> readRows,
        CancellationToken cancellationToken)
    {
        var results = new List<SectionImportFileResult>();
        var sections = new List<(string Name, List<Dictionary<string, string>> Rows)>();
        var lineItemFiles = new List<(int Result, List<Dictionary<string, string>> Rows)>();
        foreach (var input in inputs)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var section = Path.GetFileNameWithoutExtension(input.FileName);
            List<Dictionary<string, string>> rows;
            try
            {
                rows = readRows(input.OpenContent(), cancellationToken);
            }
            catch (Exception exception) when (exception is IOException or InvalidDataException or XmlException)
            {
                results.Add(new SectionImportFileResult(section, 0, 0, exception.Message));
                continue;
            }

            results.Add(new SectionImportFileResult(section, rows.Count, 0, null));
            if (section == "InvoiceLineItems")
            {
                lineItemFiles.Add((results.Count - 1, rows));
            }
            else
            {
                sections.Add((section, rows));
            }
        }

        var invoices = sections.Where(section => section.Name == "Invoices").SelectMany(section => section.Rows).ToList();
        foreach (var (resultIndex, lines) in lineItemFiles)
        {
            var unmatched = MergeLineItems(invoices, lines);
            results[resultIndex] = results[resultIndex] with { LineItemCount = lines.Count - unmatched.Count };
            sections.Add(("InvoiceLineItems", unmatched));
        }

        return new SectionImportResult(XeroXmlParser.ToReportData(sections), results);
    }

    /// <summary>Returns the lines that matched no invoice.</summary>
    private static List<Dictionary<string, string>> MergeLineItems(List<Dictionary<string, string>> invoices, List<Dictionary<string, string>> lines)
    {
        var unmatched = new List<Dictionary<string, string>>();
        var linesByInvoice = new Dictionary<Dictionary<string, string>, List<Dictionary<string, string>>>(ReferenceEqualityComparer.Instance);
        foreach (var line in lines)
        {
            var invoice = InvoiceLinkFields
                .Where(field => !string.IsNullOrWhiteSpace(line.GetValueOrDefault(field)))
                .Select(field => invoices.FirstOrDefault(candidate => candidate.GetValueOrDefault(field) == line[field]))
                .FirstOrDefault(candidate => candidate is not null);
            if (invoice is null)
            {
                unmatched.Add(line);
                continue;
            }

            if (!linesByInvoice.TryGetValue(invoice, out var invoiceLines))
            {
                invoiceLines = [];
                linesByInvoice[invoice] = invoiceLines;
            }

            // The link columns are dropped from the line; the invoice row already holds them.
            invoiceLines.Add(line
                .Where(field => !InvoiceLinkFields.Contains(field.Key, StringComparer.Ordinal))
                .ToDictionary(field => field.Key, field => field.Value, StringComparer.Ordinal));
        }

        foreach (var (invoice, invoiceLines) in linesByInvoice)
        {
            invoice["InvoiceLineItems"] = JsonSerializer.Serialize(invoiceLines, XeroXmlParser.CellJsonOptions);
        }

        return unmatched;
    }
}
