/*
 * Records holding a built sales report: one row per customer with invoice count, sales total and
 * contributing invoice rows, plus totals summed across those rows.
 */
namespace GardeVo.QuareVik.App.Services;

public sealed record SalesReportResult(
	IReadOnlyList<SalesReportCustomer> Customers,
	SalesReportTotals Totals)
{
	/// <summary>
	/// One shared instance with no customers and all-zero totals, which Build returns when the
	/// snapshot has no Invoices table.
	/// </summary>
	public static SalesReportResult Empty { get; } = new(Array.Empty<SalesReportCustomer>(), new(0, 0, 0));
}

public sealed record SalesReportCustomer(
	string ContactId,
	string ContactName,
	int InvoiceCount,
	decimal TotalSales,
	List<IReadOnlyDictionary<string, string>> ContributingRecords);

public sealed record SalesReportTotals(
	int Customers,
	int InvoiceCount,
	decimal TotalSales);
