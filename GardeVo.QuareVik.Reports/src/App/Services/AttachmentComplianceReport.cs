/*
 * Builds an attachment-compliance report from loaded report tables by matching rows of the
 * "Attachments" table to records in a fixed list of sections. Build runs the steps in a set order.
 * It indexes attachments by parent and links them to local files, works out which sections can
 * show attachments, resolves contact names, yields one record per table row, and then totals those
 * rows. Totals and the status list are computed from the unfiltered rows, so the mode, status and
 * search filters change only which rows are shown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GardeVo.QuareVik.Core;

namespace GardeVo.QuareVik.App.Services;

/// <summary>
/// CoveragePercent is a whole-number percentage of records with attachments, from 0 to 100.
/// </summary>
public sealed record AttachmentComplianceTotals(
	int TotalRecords,
	int WithAttachments,
	int MissingAttachments,
	int CoveragePercent);

public sealed record AttachmentComplianceReport(
	AttachmentComplianceTotals Totals,
	IReadOnlyList<AttachmentComplianceRecord> Rows,
	IReadOnlyList<string> AvailableSections,
	IReadOnlyList<string> AvailableStatuses);

public sealed class AttachmentComplianceReportService
{
	/// <summary>
	/// The order here sets the order of available sections and of report rows. Names must match
	/// table keys in reportData.Tables and the cases in GetRecordName exactly, since both lookups
	/// are ordinal.
	/// </summary>
	public static readonly IReadOnlyList<string> SectionsWithAttachments =
	[
		"Invoices",
		"BankTransactions",
		"CreditNotes",
		"Contacts",
		"ManualJournals",
		"PurchaseOrders",
		"Receipts",
		"Quotes",
		"RepeatingInvoices"
	];

	/// <summary>
	/// An empty section set means every available section, and a selected section the data does
	/// not offer adds nothing. Totals and the status list cover every row of those sections; only
	/// Rows is narrowed by mode ("Missing", "With" or anything else for all), statuses and search.
	/// linkedFiles maps attachment ids to local files.
	/// </summary>
	public AttachmentComplianceReport Build(
		ReportData reportData,
		string mode,
		IReadOnlySet<string> visibleSections,
		IReadOnlySet<string> selectedStatuses,
		string searchText,
		IReadOnlyDictionary<string, string> linkedFiles)
	{
		// The index comes first because both section discovery and row building look records up in
		// it.
		var attachmentIndex = BuildAttachmentIndex(reportData, linkedFiles);
		var availableSections = DiscoverAvailableSections(reportData, attachmentIndex);
		// For example, available {Invoices, Quotes} with visible {Quotes, Foo} gives effective
		// {Quotes}.
		var effectiveSections = availableSections
			.Where(section => visibleSections.Count == 0 || visibleSections.Contains(section))
			.ToHashSet(StringComparer.Ordinal);
		var rows = BuildRows(reportData, attachmentIndex, BuildContactLookup(reportData), effectiveSections).ToList();

		return new AttachmentComplianceReport(
			BuildTotals(rows),
			FilterRows(rows, mode, selectedStatuses, searchText).ToList(),
			availableSections,
			rows.Select(row => row.Status)
				.Where(status => !string.IsNullOrWhiteSpace(status))
				.Distinct(StringComparer.Ordinal)
				.Order(StringComparer.Ordinal)
				.ToList());
	}

	/// <summary>
	/// Groups attachment rows under a "Section::ParentId" key. Without an "Attachments" table the
	/// index is empty, and every record then counts only its own HasAttachments flag.
	/// </summary>
	private static IReadOnlyDictionary<string, List<AttachmentComplianceAttachment>> BuildAttachmentIndex(
		ReportData reportData,
		IReadOnlyDictionary<string, string> linkedFiles)
	{
		var index = new Dictionary<string, List<AttachmentComplianceAttachment>>(StringComparer.Ordinal);
		if (!reportData.Tables.TryGetValue("Attachments", out var table))
		{
			return index;
		}

		foreach (var row in table.Rows)
		{
			var parentSection = FirstValue(row, "ParentSection");
			var parentId = FirstValue(row, "ParentId", "ParentID");
			// A row with no parent section or id cannot be keyed to a record, so it is skipped.
			if (string.IsNullOrWhiteSpace(parentSection) || string.IsNullOrWhiteSpace(parentId))
			{
				continue;
			}

			var attachmentId = FirstValue(row, "XeroId", "AttachmentID", "AttachmentId", "Id");
			// LocalPath stays empty when the attachment has no id or the id is not in linkedFiles,
			// and IsLinked is derived from that.
			var localPath = !string.IsNullOrWhiteSpace(attachmentId) && linkedFiles.TryGetValue(attachmentId, out var mappedPath)
				? mappedPath
				: "";
			// BuildRows must produce the same key. For example, "Invoices::abc" matches an
			// Invoices row whose Id is "abc", compared case-sensitively.
			var key = $"{parentSection}::{parentId}";

			if (!index.TryGetValue(key, out var attachments))
			{
				attachments = [];
				index[key] = attachments;
			}

			attachments.Add(new AttachmentComplianceAttachment(
				FileName: FirstValue(row, "FileName", "Name"),
				MimeType: FirstValue(row, "MimeType", "ContentType"),
				ContentLength: ParseLong(FirstValue(row, "ContentLength", "Size")),
				XeroId: attachmentId,
				ParentDate: FirstValue(row, "ParentDate"),
				IsLinked: !string.IsNullOrWhiteSpace(localPath),
				LocalPath: localPath));
		}

		return index;
	}

	/// <summary>
	/// A section is offered when its table exists and has rows, and either it carries a
	/// HasAttachments column (in the headers or any row) or some indexed attachment names it as
	/// parent.
	/// </summary>
	private static IReadOnlyList<string> DiscoverAvailableSections(
		ReportData reportData,
		IReadOnlyDictionary<string, List<AttachmentComplianceAttachment>> attachmentIndex)
	{
		var attachedSections = attachmentIndex.Keys
			.Select(key => key.Split("::", 2, StringSplitOptions.None)[0])
			.ToHashSet(StringComparer.Ordinal);

		return SectionsWithAttachments
			.Where(section =>
			{
				if (!reportData.Tables.TryGetValue(section, out var table) || table.RowCount == 0)
				{
					return false;
				}

				if (!table.Headers.Contains("HasAttachments", StringComparer.Ordinal) &&
					!table.Rows.Any(row => row.ContainsKey("HasAttachments")))
				{
					return attachedSections.Contains(section);
				}

				return true;
			})
			.ToList();
	}

	/// <summary>
	/// Maps contact id to display name, falling back to "FirstName LastName" when Name is blank. A
	/// later row with the same id overwrites an earlier one.
	/// </summary>
	private static IReadOnlyDictionary<string, string> BuildContactLookup(ReportData reportData)
	{
		var lookup = new Dictionary<string, string>(StringComparer.Ordinal);
		if (!reportData.Tables.TryGetValue("Contacts", out var contactsTable))
		{
			return lookup;
		}

		foreach (var row in contactsTable.Rows)
		{
			var contactId = FirstValue(row, "XeroId", "ContactID", "ContactId", "Id");
			var name = FirstValue(row, "Name");
			if (string.IsNullOrWhiteSpace(name))
			{
				name = string.Join(" ", new[]
				{
					FirstValue(row, "FirstName"),
					FirstValue(row, "LastName")
				}.Where(part => !string.IsNullOrWhiteSpace(part)));
			}

			// Rows lacking an id or any name are left out, so the lookup never holds a blank key.
			if (!string.IsNullOrWhiteSpace(contactId) && !string.IsNullOrWhiteSpace(name))
			{
				lookup[contactId] = name;
			}
		}

		return lookup;
	}

	/// <summary>
	/// This is a lazy iterator that walks sections in SectionsWithAttachments order. Build
	/// materializes it once with ToList, so totals and filtering see the same records.
	/// </summary>
	private static IEnumerable<AttachmentComplianceRecord> BuildRows(
		ReportData reportData,
		IReadOnlyDictionary<string, List<AttachmentComplianceAttachment>> attachmentIndex,
		IReadOnlyDictionary<string, string> contactLookup,
		IReadOnlySet<string> effectiveSections)
	{
		foreach (var section in SectionsWithAttachments)
		{
			if (!effectiveSections.Contains(section) ||
				!reportData.Tables.TryGetValue(section, out var table))
			{
				continue;
			}

			for (var rowIndex = 0; rowIndex < table.Rows.Count; rowIndex++)
			{
				var row = table.Rows[rowIndex];
				// Id is preferred over XeroId. If both are blank, the key ends in "::" and finds
				// nothing, because the index skips blank parent ids.
				var recordId = FirstValue(row, "Id", "XeroId");
				var attachmentKey = $"{section}::{recordId}";
				var attachments = attachmentIndex.TryGetValue(attachmentKey, out var linkedAttachments)
					? linkedAttachments
					: [];
				var contactId = FirstValue(row, "ContactId", "ContactID");
				var contactName = FirstValue(row, "ContactName", "Contact");
				// An explicit contact name on the row wins, and the lookup is used only to fill a
				// blank one.
				if (string.IsNullOrWhiteSpace(contactName) &&
					contactLookup.TryGetValue(contactId, out var resolvedName))
				{
					contactName = resolvedName;
				}

				var name = GetRecordName(section, row, contactName);

				yield return new AttachmentComplianceRecord(
					Section: section,
					RowIndex: rowIndex,
					Name: name,
					Date: FirstValue(row, "Date", "DueDate", "UpdatedDateUtc", "UpdatedDateUTC"),
					Status: FirstValue(row, "Status"),
					Total: FirstValue(row, "Total", "Amount"),
					HasAttachments: string.Equals(
							FirstValue(row, "HasAttachments"),
							"true",
							StringComparison.OrdinalIgnoreCase) ||
						attachments.Count > 0,
					Attachments: attachments,
					ContactName: contactName);
			}
		}
	}

	/// <summary>
	/// Coverage uses Math.Round's default midpoint-to-even rounding. For example, 7 of 9 gives 77.8
	/// → 78, while 1 of 8 gives 12.5 → 12. Zero rows give 0 instead of dividing by zero.
	/// </summary>
	private static AttachmentComplianceTotals BuildTotals(IReadOnlyList<AttachmentComplianceRecord> rows)
	{
		var withCount = rows.Count(row => row.HasAttachments);
		var missingCount = rows.Count - withCount;
		var coverage = rows.Count == 0 ? 0 : (int)Math.Round(withCount / (double)rows.Count * 100d);
		return new AttachmentComplianceTotals(rows.Count, withCount, missingCount, coverage);
	}

	/// <summary>
	/// Filters are composed lazily as Where clauses. A mode other than "Missing" or "With" (any
	/// case) keeps every row, and an empty status set keeps every status.
	/// </summary>
	private static IEnumerable<AttachmentComplianceRecord> FilterRows(
		IEnumerable<AttachmentComplianceRecord> rows,
		string mode,
		IReadOnlySet<string> selectedStatuses,
		string searchText)
	{
		if (string.Equals(mode, "Missing", StringComparison.OrdinalIgnoreCase))
		{
			rows = rows.Where(row => !row.HasAttachments);
		}
		else if (string.Equals(mode, "With", StringComparison.OrdinalIgnoreCase))
		{
			rows = rows.Where(row => row.HasAttachments);
		}

		if (selectedStatuses.Count > 0)
		{
			rows = rows.Where(row => selectedStatuses.Contains(row.Status));
		}

		// A whitespace-only search adds no filter. Otherwise it is a case-insensitive substring
		// match on section, name, status, contact name or any attachment file name.
		var query = searchText.Trim();
		if (!string.IsNullOrWhiteSpace(query))
		{
			rows = rows.Where(row =>
				Contains(row.Section, query) ||
				Contains(row.Name, query) ||
				Contains(row.Status, query) ||
				Contains(row.ContactName, query) ||
				row.Attachments.Any(attachment => Contains(attachment.FileName, query)));
		}

		return rows;
	}

	/// <summary>
	/// Each section tries its own fields in order and ends with "-", so a name is never blank. For
	/// example, an invoice with no number or reference uses the contact name, then the first 8
	/// characters of its XeroId.
	/// </summary>
	private static string GetRecordName(
		string section,
		IReadOnlyDictionary<string, string> row,
		string contactName)
	{
		return section switch
		{
			"Invoices" => FirstNonEmpty(FirstValue(row, "InvoiceNumber"), FirstValue(row, "Reference"), contactName, ShortId(FirstValue(row, "XeroId")), "-"),
			"BankTransactions" => FirstNonEmpty(FirstValue(row, "Reference"), ShortId(FirstValue(row, "BankTransactionID")), contactName, "-"),
			"CreditNotes" => FirstNonEmpty(FirstValue(row, "CreditNoteNumber"), FirstValue(row, "Reference"), contactName, "-"),
			"Contacts" => FirstNonEmpty(
				FirstValue(row, "Name"),
				string.Join(" ", new[] { FirstValue(row, "FirstName"), FirstValue(row, "LastName") }.Where(part => !string.IsNullOrWhiteSpace(part))),
				"-"),
			"ManualJournals" => FirstNonEmpty(FirstValue(row, "Narration"), FirstValue(row, "JournalNumber"), "-"),
			"PurchaseOrders" => FirstNonEmpty(FirstValue(row, "PurchaseOrderNumber"), FirstValue(row, "Reference"), contactName, "-"),
			"Receipts" => FirstNonEmpty(FirstValue(row, "ReceiptNumber"), FirstValue(row, "Reference"), contactName, "-"),
			"Quotes" => FirstNonEmpty(FirstValue(row, "QuoteNumber"), FirstValue(row, "Reference"), contactName, "-"),
			"RepeatingInvoices" => FirstNonEmpty(ShortId(FirstValue(row, "RepeatingInvoiceID")), contactName, "-"),
			_ => FirstNonEmpty(FirstValue(row, "Name"), FirstValue(row, "Reference"), "-")
		};
	}

	private static bool Contains(string value, string query)
	{
		return value.Contains(query, StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>
	/// Returns the first listed field that is present with a non-blank value, else "", so callers
	/// cope with alternate column spellings and never receive null.
	/// </summary>
	private static string FirstValue(IReadOnlyDictionary<string, string> row, params string[] fields)
	{
		foreach (var field in fields)
		{
			if (row.TryGetValue(field, out var value) && !string.IsNullOrWhiteSpace(value))
			{
				return value;
			}
		}

		return "";
	}

	private static string FirstNonEmpty(params string[] values)
	{
		// The "" result occurs only when every value is blank.
		return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? "";
	}

	private static string ShortId(string value)
	{
		// Values longer than 8 characters are cut to their first 8, so a 36-character id shows 8
		// characters.
		return value.Length <= 8 ? value : value[..8];
	}

	private static long ParseLong(string value)
	{
		// NumberStyles.Any with the invariant culture accepts input like "1,024" as 1024. Any
		// failure yields 0.
		return long.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed)
			? parsed
			: 0;
	}
}
