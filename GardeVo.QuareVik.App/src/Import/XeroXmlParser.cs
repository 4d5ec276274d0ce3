using System.Text.Encodings.Web;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;
using GardeVo.QuareVik.Core;

namespace GardeVo.QuareVik.Import;

/// <summary>
/// Reads Xero backup XML one record at a time, so a large file is never held as one document.
/// The root's children are sections (<c>&lt;Backup&gt;&lt;Invoices&gt;&lt;Invoice&gt;...</c>).
/// </summary>
internal static class XeroXmlParser
{
    internal static readonly JsonSerializerOptions CellJsonOptions = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    /// <summary>Lists that the readers know by another name than record plus list.</summary>
    private static readonly Dictionary<string, string> ListColumns = new(StringComparer.Ordinal)
    {
        ["ManualJournalJournalLines"] = "ManualJournalLineItems",
        ["TrackingCategoryOptions"] = "TrackingOptions",
        ["ContactGroupContacts"] = "Contacts"
    };

    public static XmlReader CreateReader(TextReader text) => XmlReader.Create(text, Settings());

    /// <summary>The stream is left open; whoever opened it disposes it.</summary>
    public static XmlReader CreateReader(Stream stream) => XmlReader.Create(stream, Settings());

    private static XmlReaderSettings Settings() => new()
    {
        DtdProcessing = DtdProcessing.Prohibit,
        IgnoreComments = true,
        IgnoreProcessingInstructions = true,
        IgnoreWhitespace = true
    };

    /// <summary>
    /// Reads every section under the root, in document order, and then the rest of the document,
    /// so trailing damage still raises an XmlException.
    /// </summary>
    public static (string RootTag, List<(string Name, List<Dictionary<string, string>> Rows)> Sections) ReadBackup(
        XmlReader reader,
        CancellationToken cancellationToken)
    {
        reader.MoveToContent();
        var rootTag = reader.LocalName;
        var sections = new List<(string, List<Dictionary<string, string>>)>();
        if (reader.IsEmptyElement)
        {
            reader.Read();
        }
        else
        {
            reader.Read();
            while (reader.NodeType != XmlNodeType.EndElement && !reader.EOF)
            {
                if (reader.NodeType == XmlNodeType.Element)
                {
                    var name = reader.LocalName;
                    sections.Add((name, ReadSection(reader, cancellationToken)));
                }
                else
                {
                    reader.Read();
                }
            }
        }

        while (reader.Read())
        {
        }

        return (rootTag, sections);
    }

    /// <summary>
    /// The reader stands on a section element and is left after it. When the first child has
    /// children of its own, every child is a record (<c>&lt;Invoices&gt;&lt;Invoice&gt;</c>);
    /// otherwise the section is one record whose children are its fields
    /// (<c>&lt;OrganisationDetails&gt;&lt;Name&gt;</c>).
    /// </summary>
    public static List<Dictionary<string, string>> ReadSection(XmlReader reader, CancellationToken cancellationToken)
    {
        var rows = new List<Dictionary<string, string>>();
        if (reader.IsEmptyElement)
        {
            reader.Read();
            return rows;
        }

        reader.Read();
        bool? childrenAreRecords = null;
        var sectionRecord = new Dictionary<string, object>(StringComparer.Ordinal);
        while (reader.NodeType != XmlNodeType.EndElement && !reader.EOF)
        {
            if (reader.NodeType != XmlNodeType.Element)
            {
                reader.Read();
                continue;
            }

            cancellationToken.ThrowIfCancellationRequested();
            var child = (XElement)XNode.ReadFrom(reader);
            // An empty element (<Contact/>) says nothing about the layout, so the choice waits.
            if (childrenAreRecords is null && !child.HasElements && child.Value.Length == 0)
            {
                AddField(child, "", "", sectionRecord);
                continue;
            }

            childrenAreRecords ??= child.HasElements;
            if (!childrenAreRecords.Value)
            {
                AddField(child, "", "", sectionRecord);
                continue;
            }

            var fields = new Dictionary<string, object>(StringComparer.Ordinal);
            foreach (var field in child.Elements())
            {
                // Lists inside a record take the record's name: Invoice/LineItems gives
                // InvoiceLineItems, while Journal/JournalLines stays JournalLines. ListColumns
                // renames the few that the readers know otherwise.
                AddField(field, "", child.Name.LocalName, fields);
            }

            // An empty record element holds nothing to show and is skipped.
            if (fields.Count > 0)
            {
                rows.Add(ToRow(fields));
            }
        }

        reader.Read();
        if (childrenAreRecords != true && sectionRecord.Values.Any(value => value is not ""))
        {
            rows.Add(ToRow(sectionRecord));
        }

        return rows;
    }

    /// <summary>
    /// A leaf becomes a cell. A repeated child list (<c>&lt;JournalLines&gt;&lt;JournalLine&gt;</c>)
    /// becomes a JSON array in one cell. A single nested object is flattened into cells named after
    /// it, so Contact/ContactID gives ContactID and Contact/Name gives ContactName.
    /// </summary>
    private static void AddField(XElement element, string prefix, string listPrefix, Dictionary<string, object> fields)
    {
        var name = element.Name.LocalName;
        if (!element.HasElements)
        {
            fields[Column(prefix, name)] = element.Value;
        }
        else if (IsList(element))
        {
            var column = Column(listPrefix, name);
            fields[ListColumns.GetValueOrDefault(column, column)] = element.Elements().Select(ReadItem).ToList();
        }
        else
        {
            var column = Column(prefix, name);
            foreach (var child in element.Elements())
            {
                AddField(child, column, column, fields);
            }
        }
    }

    private static object ReadItem(XElement item)
    {
        if (!item.HasElements)
        {
            return item.Value;
        }

        var fields = new Dictionary<string, object>(StringComparer.Ordinal);
        foreach (var child in item.Elements())
        {
            AddField(child, "", "", fields);
        }

        return fields;
    }

    /// <summary>
    /// Children sharing one name form a list when there are several, or when the only one has
    /// children of its own.
    /// </summary>
    private static bool IsList(XElement element)
    {
        var children = element.Elements().ToList();
        return children.All(child => child.Name == children[0].Name)
            && (children.Count > 1 || children[0].HasElements);
    }

    private static string Column(string prefix, string name) =>
        prefix.Length == 0 || name.StartsWith(prefix, StringComparison.Ordinal) ? name : prefix + name;

    private static Dictionary<string, string> ToRow(Dictionary<string, object> fields) =>
        fields.ToDictionary(
            field => field.Key,
            field => field.Value as string ?? JsonSerializer.Serialize(field.Value, CellJsonOptions),
            StringComparer.Ordinal);

    /// <summary>
    /// Headers are the union of the rows' fields in first-seen order, and every row gets every
    /// header, blank where it had none.
    /// </summary>
    public static TableData ToTable(string section, IReadOnlyList<IReadOnlyDictionary<string, string>> rows, IEnumerable<string>? leadingHeaders = null)
    {
        var headers = new List<string>(leadingHeaders ?? []);
        var seen = new HashSet<string>(headers, StringComparer.Ordinal);
        foreach (var key in rows.SelectMany(row => row.Keys))
        {
            if (seen.Add(key))
            {
                headers.Add(key);
            }
        }

        return new TableData
        {
            Headers = headers,
            Rows = rows
                .Select(row => (IReadOnlyDictionary<string, string>)headers.ToDictionary(
                    header => header,
                    header => row.TryGetValue(header, out var value) ? value : "",
                    StringComparer.Ordinal))
                .ToList(),
            PiiColumns = PiiFieldPolicy.Resolve(section, headers)
        };
    }

    /// <summary>Sections without rows are left out, so an empty export has no tables.</summary>
    public static ReportData ToReportData(IEnumerable<(string Name, List<Dictionary<string, string>> Rows)> sections)
    {
        var tables = new Dictionary<string, TableData>(StringComparer.Ordinal);
        foreach (var group in sections.Where(section => section.Rows.Count > 0).GroupBy(section => section.Name, StringComparer.Ordinal))
        {
            tables[group.Key] = ToTable(group.Key, group.SelectMany(section => section.Rows).ToList());
        }

        return new ReportData { Tables = tables };
    }
}
