namespace GardeVo.QuareVik.Import;

/// <summary>
/// Imports one XML file per section, such as Invoices.xml holding
/// <c>&lt;Invoices&gt;&lt;Invoice&gt;...</c>. Records are read as in a full backup; the file
/// name, not the root tag, names the section.
/// </summary>
public sealed class XmlSectionImportService
{
    public Task<SectionImportResult> ImportAsync(IReadOnlyList<SectionImportInput> inputs, CancellationToken cancellationToken = default)
    {
        return SectionImporter.ImportAsync(inputs, ReadRows, cancellationToken);
    }

    private static List<Dictionary<string, string>> ReadRows(Stream content, CancellationToken cancellationToken)
    {
        using var reader = XeroXmlParser.CreateReader(content);
        reader.MoveToContent();
        var rows = XeroXmlParser.ReadSection(reader, cancellationToken);
        while (reader.Read())
        {
        }

        return rows;
    }
}
