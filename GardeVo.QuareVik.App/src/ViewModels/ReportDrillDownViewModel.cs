/*
 * Display models for drilling from a report into its source rows: column definitions, rows of
 * cells that remember the section and index they came from, and a per-customer sales summary.
 * Search text and numeric labels are computed once at construction, and the read-only inputs keep
 * them in step.
 */
using System.Collections.Generic;
using GardeVo.QuareVik.Core;
using System.Globalization;
using System.Linq;

namespace GardeVo.QuareVik.App.ViewModels;

public sealed record ReportDrillDownColumnViewModel(string Key, string Label, bool IsNumeric = false);

public sealed class ReportDrillDownRowViewModel
{
    public ReportDrillDownRowViewModel(string sourceSection, int sourceIndex, IReadOnlyDictionary<string, string> sourceRecord, IEnumerable<ReportDrillDownCellViewModel> cells)
    {
        SourceSection = sourceSection;
        SourceIndex = sourceIndex;
        SourceRecord = sourceRecord;
        // ToList enumerates the incoming sequence exactly once, so later reads of Cells see a
        // fixed list even if the source was lazy.
        Cells = cells.ToList();
        // Joining with newlines keeps neighbouring cell values apart within the single searchable
        // string.
        SearchText = string.Join('\n', Cells.Select(cell => cell.Value));
    }

    public string SourceSection { get; }
    public int SourceIndex { get; }
    public IReadOnlyDictionary<string, string> SourceRecord { get; }
    public IReadOnlyList<ReportDrillDownCellViewModel> Cells { get; }
    public string SearchText { get; }
}

public sealed record ReportDrillDownCellViewModel(string Value, bool IsNumeric);

public sealed class SalesReportCustomerViewModel
{
    public SalesReportCustomerViewModel(string contactId, string contactName, int invoiceCount, decimal totalSales, IReadOnlyList<IReadOnlyDictionary<string, string>> contributingRecords)
    {
        ContactId = contactId;
        ContactName = contactName;
        InvoiceCount = invoiceCount;
        TotalSales = totalSales;
        InvoiceCountLabel = invoiceCount.ToString("N0", CultureInfo.InvariantCulture);
        // N2 with the invariant culture gives two decimals and comma grouping: 1234.5 becomes
        // "1,234.50".
        TotalSalesLabel = totalSales.ToString("N2", CultureInfo.InvariantCulture);
        ContributingRecords = contributingRecords;
    }

    public string ContactId { get; }
    public string ContactName { get; }
    public int InvoiceCount { get; }
    public decimal TotalSales { get; }
    public string InvoiceCountLabel { get; }
    public string TotalSalesLabel { get; }
    public IReadOnlyList<IReadOnlyDictionary<string, string>> ContributingRecords { get; }
}
