using System.Globalization;
using ClosedXML.Excel;
using GardeVo.QuareVik.Export;

namespace GardeVo.QuareVik.App.Services;

/// <summary>
/// Writes a report document, the same model the PDF export uses, to a one-sheet workbook.
/// </summary>
public sealed class ReportXlsxExportService
{
    private const string NumberFormat = "#,##0.00";

    /// <summary>
    /// Title, subtitle and summary lines come first, then each section as a bold title, a bold
    /// header row and its rows in header order. Cells of a section's NumericColumns that parse as
    /// invariant numbers are written as numbers; everything else, including masked values, stays
    /// text, so a value starting with "=" is never read as a formula.
    /// </summary>
    public async Task ExportAsync(ReportPdfDocument document, Stream destination, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(destination);

        using var workbook = new XLWorkbook();
        var sheet = workbook.AddWorksheet("Report");
        var row = 1;
        sheet.Cell(row++, 1).SetValue(document.Title).Style.Font.SetBold().Font.SetFontSize(14);
        if (!string.IsNullOrWhiteSpace(document.Subtitle))
        {
            sheet.Cell(row++, 1).SetValue(document.Subtitle);
        }

        foreach (var line in document.SummaryLines)
        {
            sheet.Cell(row++, 1).SetValue(line);
        }

        foreach (var section in document.Sections)
        {
            cancellationToken.ThrowIfCancellationRequested();
            row++;
            sheet.Cell(row++, 1).SetValue(section.Title).Style.Font.SetBold();
            for (var column = 0; column < section.Headers.Count; column++)
            {
                sheet.Cell(row, column + 1).SetValue(section.Headers[column]).Style.Font.SetBold();
            }

            row++;
            foreach (var values in section.Rows)
            {
                for (var column = 0; column < section.Headers.Count; column++)
                {
                    var header = section.Headers[column];
                    var value = values.GetValueOrDefault(header) ?? "";
                    var cell = sheet.Cell(row, column + 1);
                    if (section.NumericColumns.Contains(header)
                        && decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var number))
                    {
                        cell.SetValue(number).Style.NumberFormat.SetFormat(NumberFormat);
                    }
                    else
                    {
                        cell.SetValue(value);
                    }
                }

                row++;
            }
        }

        // ClosedXML writes synchronously, so the workbook is built in memory and then copied to
        // the caller's stream, which is left open.
        using var buffer = new MemoryStream();
        workbook.SaveAs(buffer);
        buffer.Position = 0;
        await buffer.CopyToAsync(destination, cancellationToken).ConfigureAwait(false);
        await destination.FlushAsync(cancellationToken).ConfigureAwait(false);
    }
}
