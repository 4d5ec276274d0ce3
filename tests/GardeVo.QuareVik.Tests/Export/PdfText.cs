/*
 * Checks the structure of a PDF and pulls out each drawn text line with its vertical position. The
 * bytes are read as Latin-1, so each byte maps to one character and string indexes equal byte
 * offsets. ReadPages checks the trailer and xref, follows the page tree in object 2 to each page's
 * content stream and parses the text operators. ReadText flattens all pages into plain strings.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace GardeVo.QuareVik.Tests.Export;

internal sealed record PdfLine(string Text, double Y);

/// <summary>
/// Asserts that a PDF from SimplePdfDocument is well formed (header, xref offsets, trailer, stream
/// lengths) and reads back the text of each page from its uncompressed content stream.
/// </summary>
internal static class PdfText
{
    /// <summary>
    /// Text drawn with Tj is decoded from its raw bytes through code page 1252, so characters such
    /// as the euro sign come back as written.
    /// </summary>
    private static readonly Encoding WinAnsi = CodePagesEncodingProvider.Instance.GetEncoding(1252)!;

    public static List<List<PdfLine>> ReadPages(byte[] bytes)
    {
        var pdf = Encoding.Latin1.GetString(bytes);
        Assert.StartsWith("%PDF-1.4\n", pdf);
        // The file must end exactly with startxref, the offset and %%EOF. With no match the group
        // is empty and int.Parse throws.
        var startXref = int.Parse(Regex.Match(pdf, @"startxref\n(\d+)\n%%EOF\n$").Groups[1].Value, CultureInfo.InvariantCulture);
        // Object 0 must be the free entry, and the trailer must name object 1 as the root. Objects
        // are expected to be numbered 1 to N in xref order.
        var xref = Regex.Match(pdf[startXref..], @"^xref\n0 (\d+)\n0000000000 65535 f \n((?:\d{10} 00000 n \n)+)trailer\n<< /Size (\d+) /Root 1 0 R >>");
        Assert.True(xref.Success, "xref table or trailer is malformed");
        var offsets = xref.Groups[2].Value.Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(entry => int.Parse(entry[..10], CultureInfo.InvariantCulture)).ToList();
        // Both the xref header count and /Size include the free object 0, hence one more than the
        // in-use entries.
        Assert.Equal(offsets.Count + 1, int.Parse(xref.Groups[1].Value, CultureInfo.InvariantCulture));
        Assert.Equal(offsets.Count + 1, int.Parse(xref.Groups[3].Value, CultureInfo.InvariantCulture));
        for (var i = 0; i < offsets.Count; i++)
        {
            // Each offset must point at the start of its own object.
            Assert.StartsWith($"{i + 1} 0 obj\n", pdf[offsets[i]..]);
        }

        string Object(int number) => pdf[offsets[number - 1]..pdf.IndexOf("endobj", offsets[number - 1], StringComparison.Ordinal)];
        // Object 2 is read as the page tree, and its /Kids order gives the page order.
        var kids = Regex.Matches(Regex.Match(Object(2), @"/Kids \[([^\]]*)\]").Groups[1].Value, @"(\d+) 0 R");
        return kids.Select(kid =>
        {
            var contents = int.Parse(Regex.Match(Object(int.Parse(kid.Groups[1].Value, CultureInfo.InvariantCulture)), @"/Contents (\d+) 0 R").Groups[1].Value, CultureInfo.InvariantCulture);
            var stream = Regex.Match(Object(contents), @"/Length (\d+) >>\nstream\n");
            // The object's file offset plus the end of the stream-header match gives the absolute
            // index of the first data byte.
            var start = offsets[contents - 1] + stream.Index + stream.Length;
            var length = int.Parse(stream.Groups[1].Value, CultureInfo.InvariantCulture);
            // Checks that /Length is exact: endstream must follow the data, allowing an optional
            // line break.
            Assert.Matches(@"^\r?\n?endstream", pdf[(start + length)..]);
            // Only text drawn as "x y Td (string) Tj" is read. Escapes are undone by keeping the
            // character after each backslash, and the Y operand is kept for layout checks.
            return Regex.Matches(pdf.Substring(start, length), @"(-?[\d.]+) (-?[\d.]+) Td \(((?:\\.|[^\\)])*)\) Tj")
                .Select(match => new PdfLine(
                    WinAnsi.GetString(Encoding.Latin1.GetBytes(Regex.Replace(match.Groups[3].Value, @"\\(.)", "$1"))),
                    double.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture)))
                .ToList();
        }).ToList();
    }

    public static List<string> ReadText(byte[] bytes) =>
        ReadPages(bytes).SelectMany(page => page.Select(line => line.Text)).ToList();
}
