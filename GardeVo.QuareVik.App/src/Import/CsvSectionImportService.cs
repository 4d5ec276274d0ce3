/*
 * Turns each CSV section file into rows keyed by column name for SectionImporter. ReadRows decodes
 * the whole stream, ParseRecords splits it into records of fields, and the first record gives the
 * headers that later records map onto.
 */
using System.Text;

namespace GardeVo.QuareVik.Import;

/// <summary>
/// Imports one CSV file per section. The first row names the columns; a short row leaves its
/// missing cells blank and cells past the last header are dropped. Quoting follows RFC 4180.
/// </summary>
public sealed class CsvSectionImportService
{
    public Task<SectionImportResult> ImportAsync(IReadOnlyList<SectionImportInput> inputs, CancellationToken cancellationToken = default)
    {
        return SectionImporter.ImportAsync(inputs, ReadRows, cancellationToken);
    }

    private static List<Dictionary<string, string>> ReadRows(Stream content, CancellationToken cancellationToken)
    {
        // leaveOpen leaves the caller's stream open; a byte-order mark picks the encoding, else
        // UTF-8.
        using var reader = new StreamReader(content, Encoding.UTF8, detectEncodingFromByteOrderMarks: true, bufferSize: -1, leaveOpen: true);
        var records = ParseRecords(reader.ReadToEnd());
        if (records.Count == 0)
        {
            throw new InvalidDataException("The file is empty.");
        }

        // A duplicated header keeps only its first column, so headers a,b,a over cells 1,2,3 give
        // a=1 and b=2.
        var headers = records[0];
        return records
            .Skip(1)
            .Select(record => headers
                .Select((header, index) => (header, value: index < record.Count ? record[index] : ""))
                .DistinctBy(cell => cell.header, StringComparer.Ordinal)
                .ToDictionary(cell => cell.header, cell => cell.value, StringComparer.Ordinal))
            .ToList();
    }

    /// <summary>Blank lines are skipped.</summary>
    private static List<List<string>> ParseRecords(string text)
    {
        var records = new List<List<string>>();
        var record = new List<string>();
        var field = new StringBuilder();
        var quoted = false;
        for (var i = 0; i < text.Length; i++)
        {
            var character = text[i];
            if (quoted)
            {
                // Inside quotes a doubled quote is a literal quote and the second one is skipped,
                // so "a""b" reads as a"b.
                if (character == '"' && i + 1 < text.Length && text[i + 1] == '"')
                {
                    field.Append('"');
                    i++;
                }
                else if (character == '"')
                {
                    quoted = false;
                }
                else
                {
                    field.Append(character);
                }
            }
            else if (character == '"')
            {
                // A quote starts quoted mode anywhere in a field, so x"y,z"w reads as the one
                // field xy,zw.
                quoted = true;
            }
            else if (character == ',')
            {
                record.Add(field.ToString());
                field.Clear();
            }
            else if (character is '\r' or '\n')
            {
                // CRLF counts as one break; a line break inside quotes never reaches here and
                // stays in the field.
                if (character == '\r' && i + 1 < text.Length && text[i + 1] == '\n')
                {
                    i++;
                }

                EndRecord();
            }
            else
            {
                field.Append(character);
            }
        }

        EndRecord();
        return records;

        void EndRecord()
        {
            record.Add(field.ToString());
            field.Clear();
            // A record of one empty field is a blank line and is dropped; this also drops the
            // empty record after a trailing newline.
            if (record.Count > 1 || record[0].Length > 0)
            {
                records.Add(record);
            }

            record = [];
        }
    }
}
