using System.Globalization;
using GardeVo.QuareVik.Core;

namespace GardeVo.QuareVik.App.Services;

/// <summary>
///     Builds the Sales report: each customer (contact) who was sold to and the total
///     sales to them, computed from the Xero accounting data in the snapshot.
/// </summary>
public sealed class SalesReportService
{
	// Sales comes from sales invoices (ACCREC) in one of these statuses.
	/// <summary>
	/// Statuses an invoice may carry and still count as a sale, compared case-insensitively.
	/// </summary>
	private static readonly HashSet<string> DefaultSalesStatuses = new(StringComparer.OrdinalIgnoreCase)
	{
		"DRAFT",
		"SUBMITTED",
		"AUTHORISED",
		"PAID"
	};

	public SalesReportResult Build(ReportData reportData)
	{
		// Without an Invoices table there is nothing to report on; return an empty result.
		if(!reportData.Tables.TryGetValue("Invoices", out var invoices))
			return SalesReportResult.Empty;

		var contactLookup = BuildContactLookup(reportData);
		var customers = new Dictionary<string, SalesReportCustomer>(StringComparer.Ordinal);

		foreach(var row in invoices.Rows)
		{
			// Only count sales invoices (ACCREC).
			if(!string.Equals(Value(row, "Type"), "ACCREC", StringComparison.OrdinalIgnoreCase))
				continue;

			// Treat a missing status as included.
			// Blank status is kept; any other status outside the default set drops the invoice.
			// Upper-casing is redundant with the ignore-case set but harmless.
			var status = Value(row, "Status").ToUpperInvariant();
			if(status.Length > 0 && !DefaultSalesStatuses.Contains(status))
				continue;

			// Skip rows whose total cannot be parsed rather than guessing a value.
			var total = ParseAmount(Value(row, "Total"));
			// A blank total parses as 0, so that invoice still adds to InvoiceCount; only
			// unparseable text drops the row.
			if(total is null)
				continue;

			// Prefer ContactID for grouping, then fall back to the contact name.
			var contactId = FirstValue(row, ["ContactId", "ContactID"]);
			var contactName = FirstValue(row, ["ContactName", "Contact"]);

			if(string.IsNullOrWhiteSpace(contactName))
				contactName = !string.IsNullOrWhiteSpace(contactId) && contactLookup.TryGetValue(contactId, out var foundName)
					? foundName
					: "Unknown";
			// The "name:" prefix keeps name-based keys apart from contact IDs. Invoices with
			// neither ID nor name all merge under "Unknown".
			var contactKey = string.IsNullOrWhiteSpace(contactId)
				? "name:" + contactName
				: contactId;

			// Keep every matching invoice as a contributing record so rows can be audit-traced.
			if(!customers.TryGetValue(contactKey, out var current))
			{
				// The first invoice fixes the customer's name; later invoices with another name
				// for the same id do not change it.
				current = new(
					contactId,
					contactName,
					0,
					0,
					[]);
				customers[contactKey] = current;
			}

			// The with expression copies the list reference, so this same list carries over into
			// the replacement record.
			current.ContributingRecords.Add(row);
			customers[contactKey] = current with
			{
				InvoiceCount = current.InvoiceCount + 1,
				TotalSales = current.TotalSales + total.Value
			};
		}

		// Highest total comes first; equal totals are ordered by name with ordinal comparison, so
		// the output order is repeatable.
		var rows = customers.Values
			.OrderByDescending(customer => customer.TotalSales)
			.ThenBy(customer => customer.ContactName, StringComparer.Ordinal)
			.ToList();

		return new(
			rows,
			new(
				rows.Count,
				rows.Sum(row => row.InvoiceCount),
				rows.Sum(row => row.TotalSales)));
	}

	private static Dictionary<string, string> BuildContactLookup(
		ReportData reportData)
	{
		var lookup = new Dictionary<string, string>(StringComparer.Ordinal);

		if(!reportData.Tables.TryGetValue("Contacts", out var contacts))
			return lookup;

		// Map contact IDs to display names for invoice rows that only have IDs.
		foreach(var row in contacts.Rows)
		{
			// The first non-blank id column wins.
			// When two contacts share an ID, the later row's name overwrites the earlier one.
			var id = FirstValue(row, ["XeroId", "ContactID", "Id"]);
			var name = FirstValue(row, ["Name", "ContactName"]);

			// Falls back to first and last name when no full name is given.
			if(string.IsNullOrWhiteSpace(name))
				name = string.Join(' ', new[]
					{
						Value(row, "FirstName"),
						Value(row, "LastName")
					}
					.Where(value => !string.IsNullOrWhiteSpace(value)))
					.Trim();

			if(!string.IsNullOrWhiteSpace(id) && !string.IsNullOrWhiteSpace(name))
				lookup[id] = name;
		}

		return lookup;
	}

	/// <summary>
	/// Blank input yields 0 rather than null, so it never causes a skip.
	/// </summary>
	private static decimal? ParseAmount(
		string value)
	{
		// Xero values may include currency symbols or thousand separators.
		if(string.IsNullOrWhiteSpace(value))
			return 0;

		// For example, "$1,234.50" becomes "1234.50" and parses to 1234.50; any other currency
		// symbol fails the parse and gives null.
		var cleaned = new string(
			value.Where(ch => ch is not '$' and not ',' && !char.IsWhiteSpace(ch)).ToArray());

		return decimal.TryParse(cleaned, NumberStyles.Number, CultureInfo.InvariantCulture, out var amount)
			? amount
			: null;
	}

	private static string Value(
		IReadOnlyDictionary<string, string> row,
		string key)
	{
		// Snapshot tables are dictionaries of column-to-value pairs.
		return row.TryGetValue(key, out var value) ? value : "";
	}

	private static string FirstValue(
		IReadOnlyDictionary<string, string> row,
		IReadOnlyList<string> keys)
	{
		// Try the snapshot schema spellings until one has a meaningful value.
		foreach(var key in keys)
		{
			var value = Value(row, key);
			// Whitespace-only values count as absent, so the next spelling is tried.
			if(!string.IsNullOrWhiteSpace(value))
				return value;
		}

		return "";
	}
}
