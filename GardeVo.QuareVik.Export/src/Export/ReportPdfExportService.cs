namespace GardeVo.QuareVik.Export;

public sealed record ReportPdfDocument(
    string Title,
    string Subtitle,
    IReadOnlyList<string> SummaryLines,
    IReadOnlyList<ReportPdfSection> Sections);

/// <summary>
/// One titled table of a report. Each row maps a header to its cell text, and cells are printed in
/// header order. The constructor takes camel-case names so callers may pass them as named
/// arguments (title:, headers:, rows:).
/// </summary>
public sealed record ReportPdfSection
{
    public ReportPdfSection(
        string title,
        IReadOnlyList<string> headers,
        IReadOnlyList<IReadOnlyDictionary<string, string>> rows)
    {
        Title = title;
        Headers = headers;
        Rows = rows;
    }

    public string Title { get; init; }

    public IReadOnlyList<string> Headers { get; init; }

    public IReadOnlyList<IReadOnlyDictionary<string, string>> Rows { get; init; }

    /// <summary>
    /// Headers whose cells hold numbers. The PDF layout ignores it; spreadsheet exports can use it
    /// to write those cells as numbers.
    /// </summary>
    public IReadOnlySet<string> NumericColumns { get; init; } = new HashSet<string>(StringComparer.Ordinal);
}

public sealed class ReportPdfExportService
{
    /// <summary>
    /// Lays out title, subtitle, generation time, summary lines and then each section in order as
    /// plain wrapped text lines.
    /// </summary>
    public Task ExportAsync(ReportPdfDocument document, Stream destination, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(destination);
        cancellationToken.ThrowIfCancellationRequested();

        var pdf = new SimplePdfDocument();
        pdf.AddLine(document.Title, 18, bold: true);
        if (!string.IsNullOrWhiteSpace(document.Subtitle))
        {
            pdf.AddWrappedLine(document.Subtitle, 9, 110);
        }

        // Uses local time at export, so the same data exported twice gives different output.
        pdf.AddLine($"Generated: {DateTimeOffset.Now:yyyy-MM-dd HH:mm}", 8);
        pdf.AddGap(8);

        foreach (var line in document.SummaryLines)
        {
            pdf.AddWrappedLine(line, 10, 105);
        }

        foreach (var section in document.Sections)
        {
            pdf.AddGap(10);
            pdf.AddLine(section.Title, 12, bold: true);
            pdf.AddWrappedLine(string.Join(" | ", section.Headers), 8, 110, bold: true);
            if (section.Rows.Count == 0)
            {
                pdf.AddLine("No rows.", 8);
            }
            else
            {
                foreach (var row in section.Rows)
                {
                    // Cells follow the section header order; a missing or null value becomes
                    // empty, keeping the columns lined up with the header line.
                    var values = section.Headers.Select(header => row.GetValueOrDefault(header) ?? "");
                    pdf.AddWrappedLine(string.Join(" | ", values), 8, 110);
                }
            }
        }

        pdf.AddGap(12);
        pdf.AddLine("Generated from Xero XML backup by QuareVik Backapp.", 7, italic: true);

        return pdf.WriteAsync(destination, cancellationToken);
    }
}
