using System.Text;
using System.Xml;
using GardeVo.QuareVik.Core;

namespace GardeVo.QuareVik.Import;

/// <summary>
/// Scans and imports a Xero XML backup. Files held in memory are capped at maxBytes; larger files
/// go through ScanXmlSlice and the streaming ImportXmlAsync instead.
/// </summary>
public sealed class ReportImportService
{
    /// <summary>The sections a Xero backup may hold; any other section is shown as new.</summary>
    private static readonly string[] KnownSections =
    [
        "Accounts", "Attachments", "BankTransactions", "BankTransfers", "BatchPayments", "BrandingThemes",
        "Budgets", "ContactGroups", "Contacts", "CreditNotes", "Currencies", "Employees", "ExpenseClaims",
        "HistoryAndNotes", "Invoices", "Items", "JournalLines", "Journals", "LinkedTransactions",
        "ManualJournals", "OrganisationDetails", "Organisations", "Overpayments", "Payments", "Prepayments",
        "PurchaseOrders", "Quotes", "Receipts", "RepeatingInvoices", "TaxRates", "TrackingCategories",
        "XeroUsers"
    ];

    private readonly long _maxBytes;

    public ReportImportService(long maxBytes)
    {
        _maxBytes = maxBytes;
    }

    /// <summary>
    /// Reads the whole document and counts the records of each section. Nothing is thrown: an
    /// empty, oversized or malformed file comes back with IsValidXml false.
    /// </summary>
    public XmlScanResult ScanXml(string xml)
    {
        if (string.IsNullOrWhiteSpace(xml))
        {
            return Invalid("The file is empty.");
        }

        if (Encoding.UTF8.GetByteCount(xml) > _maxBytes)
        {
            return Invalid($"The file is larger than {_maxBytes:N0} bytes.");
        }

        try
        {
            using var reader = XeroXmlParser.CreateReader(new StringReader(xml));
            var (rootTag, sections) = XeroXmlParser.ReadBackup(reader, CancellationToken.None);
            var found = sections.Select(section => section.Name).ToHashSet(StringComparer.Ordinal);
            return new XmlScanResult
            {
                IsValidXml = true,
                RootTag = rootTag,
                Sections = sections
                    .Select(section => new XmlScanSection(section.Name, section.Rows.Count, KnownSections.Contains(section.Name, StringComparer.Ordinal)))
                    .ToList(),
                TotalRecords = sections.Sum(section => section.Rows.Count),
                // Attachments show either as their own section or as Xero's HasAttachments flag.
                HasAttachments = sections.Any(section =>
                    (section.Name == "Attachments" && section.Rows.Count > 0) ||
                    section.Rows.Any(row => row.TryGetValue("HasAttachments", out var flag) && string.Equals(flag, "true", StringComparison.OrdinalIgnoreCase))),
                MissingSections = KnownSections.Where(section => !found.Contains(section)).ToList()
            };
        }
        catch (XmlException exception)
        {
            return Invalid(exception, xml);
        }
    }

    /// <summary>
    /// Checks the opening slice of a large file. The slice is cut back to its last complete tag;
    /// if it only fails for the elements left open by the cut, closing them makes it parse, and
    /// the slice passes as a partial scan with no counts.
    /// </summary>
    public XmlScanResult ScanXmlSlice(string slice)
    {
        var end = slice.LastIndexOf('>');
        if (end < 0)
        {
            return Invalid(string.IsNullOrWhiteSpace(slice) ? "The file is empty." : "The file does not start with XML.");
        }

        var text = slice[..(end + 1)];
        var openElements = new List<string>();
        try
        {
            ReadElements(text, openElements);
        }
        catch (XmlException)
        {
            var closed = text + string.Concat(Enumerable.Reverse(openElements).Select(name => $"</{name}>"));
            try
            {
                ReadElements(closed, []);
            }
            catch (XmlException exception)
            {
                return Invalid(exception, closed);
            }
        }

        using var rootReader = XeroXmlParser.CreateReader(new StringReader(text));
        rootReader.MoveToContent();
        return new XmlScanResult
        {
            IsValidXml = true,
            Partial = true,
            RootTag = rootReader.LocalName
        };
    }

    /// <summary>Parses XML held in memory. Malformed XML throws an XmlException.</summary>
    public ReportData ParseXmlToReportData(string xml)
    {
        using var reader = XeroXmlParser.CreateReader(new StringReader(xml));
        return XeroXmlParser.ToReportData(XeroXmlParser.ReadBackup(reader, CancellationToken.None).Sections);
    }

    /// <summary>
    /// Parses from the stream's current position without reading it into a string; the stream is
    /// left open. Malformed XML anywhere in the file throws an XmlException.
    /// </summary>
    public Task<ReportData> ImportXmlAsync(Stream stream, CancellationToken cancellationToken = default)
    {
        return Task.Run(() =>
        {
            using var reader = XeroXmlParser.CreateReader(stream);
            return XeroXmlParser.ToReportData(XeroXmlParser.ReadBackup(reader, cancellationToken).Sections);
        }, cancellationToken);
    }

    /// <summary>After a failure, openElements holds the elements still open at that point.</summary>
    private static void ReadElements(string text, List<string> openElements)
    {
        using var reader = XeroXmlParser.CreateReader(new StringReader(text));
        while (reader.Read())
        {
            if (reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement)
            {
                openElements.Add(reader.Name);
            }
            else if (reader.NodeType == XmlNodeType.EndElement)
            {
                openElements.RemoveAt(openElements.Count - 1);
            }
        }
    }

    private static XmlScanResult Invalid(string message) => new() { IsValidXml = false, ErrorMessage = message };

    private static XmlScanResult Invalid(XmlException exception, string xml)
    {
        // The diagnostic quotes the offending line, cut to 120 characters around the error.
        var lines = xml.Split('\n');
        var line = exception.LineNumber >= 1 && exception.LineNumber <= lines.Length
            ? lines[exception.LineNumber - 1].TrimEnd('\r')
            : "";
        var column = Math.Max(0, exception.LinePosition - 1);
        var start = Math.Max(0, Math.Min(column - 60, line.Length - 120));
        var excerpt = line.Substring(start, Math.Min(120, line.Length - start));
        return new XmlScanResult
        {
            IsValidXml = false,
            ErrorMessage = exception.Message,
            Diagnostic = excerpt.Length == 0 ? null : excerpt + "\n" + new string(' ', Math.Min(column - start, excerpt.Length)) + "^"
        };
    }
}
