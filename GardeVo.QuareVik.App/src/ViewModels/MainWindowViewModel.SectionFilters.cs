/*
 * Provides the filtering for two table views: the history-notes view, filtered by section
 * checkboxes, a date range and free text, and ordinary tables, whose status, type, date and two
 * search filters are built from whichever known headers the table has. The Refresh methods rebuild
 * the option collections from the live rows, and the Apply methods narrow a row sequence and then
 * write a summary line. The `_isRefreshingHistoryFilterSections` and
 * `_isRefreshingTableSectionFilterOptions` flags are set while collections and selections are
 * rewritten, so the filter callbacks return early instead of starting one refresh per change.
 * Helpers for snapshot identity fields and snapshot ordering sit alongside.
 */
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GardeVo.QuareVik.Core;
using GardeVo.QuareVik.Export;
using GardeVo.QuareVik.Import;
using GardeVo.QuareVik.Reports;
using GardeVo.QuareVik.Storage;
using Duende.IdentityModel.OidcClient;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace GardeVo.QuareVik.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
	/// <summary>
	/// Lazily yields candidate identity column names in a fixed priority order, so a caller that
	/// stops at the first match gets the most specific one.
	/// </summary>
	private static IEnumerable<string> SnapshotNaturalIdentityFields(string sectionName)
	{
		var fields = new[]
		{
			"XeroId",
			"InvoiceID",
			"InvoiceId",
			"InvoiceNumber",
			"CreditNoteID",
			"CreditNoteId",
			"CreditNoteNumber",
			"BankTransactionID",
			"BankTransactionId",
			"ContactID",
			"ContactId",
			"ContactNumber",
			"AccountID",
			"AccountId",
			"Code",
			"ManualJournalID",
			"ManualJournalId",
			"JournalID",
			"JournalId",
			"JournalNumber",
			"PaymentID",
			"PaymentId",
			"ReceiptID",
			"ReceiptId",
			"ReceiptNumber",
			"PurchaseOrderID",
			"PurchaseOrderId",
			"PurchaseOrderNumber",
			"QuoteID",
			"QuoteId",
			"QuoteNumber",
			"OverpaymentID",
			"OverpaymentId",
			"PrepaymentID",
			"PrepaymentId",
			"ExpenseClaimID",
			"ExpenseClaimId",
			"EmployeeID",
			"EmployeeId",
			"BatchPaymentID",
			"BatchPaymentId",
			"BankTransferID",
			"BankTransferId",
			"RepeatingInvoiceID",
			"RepeatingInvoiceId",
			"LinkedTransactionID",
			"LinkedTransactionId",
			"FixedAssetID",
			"FixedAssetId",
			"AssetID",
			"AssetId",
			"FixedAssetNumber",
			"AssetNumber",
			"PayrollCalendarID",
			"PayrollCalendarId",
			"PayRunID",
			"PayRunId",
			"PayslipID",
			"PayslipId",
			"TimesheetID",
			"TimesheetId",
			"LeaveApplicationID",
			"LeaveApplicationId"
		};

		foreach (var field in fields)
		{
			yield return field;
		}

		// Only sections whose name contains "Asset", in any case, also fall back to "Name",
		// because a name column is too generic to use elsewhere.
		if (sectionName.Contains("Asset", StringComparison.OrdinalIgnoreCase))
		{
			yield return "Name";
		}
	}

	/// <summary>
	/// Orders snapshot rows by sort token, then BackupLibraryId, then Id, so rows with equal tokens
	/// still get a stable order.
	/// </summary>
	private static int CompareSnapshotOrder(IReadOnlyDictionary<string, string> left, IReadOnlyDictionary<string, string> right)
	{
		var leftToken = SnapshotSortToken(left);
		var rightToken = SnapshotSortToken(right);
		// The comparison is ordinal, character by character, so timestamps sort chronologically
		// only when every row writes them in the same fixed-width format.
		var tokenCompare = string.Compare(leftToken, rightToken, StringComparison.Ordinal);
		if (tokenCompare != 0)
		{
			return tokenCompare;
		}

		var leftLibrary = ParseLong(Value(left, "BackupLibraryId"));
		var rightLibrary = ParseLong(Value(right, "BackupLibraryId"));
		var libraryCompare = leftLibrary.CompareTo(rightLibrary);
		if (libraryCompare != 0)
		{
			return libraryCompare;
		}

		var leftId = ParseLong(Value(left, "Id"));
		var rightId = ParseLong(Value(right, "Id"));
		return leftId.CompareTo(rightId);
	}

	/// <summary>
	/// Takes the first non-empty timestamp in this priority list, so a row's "_snapshot" value
	/// outranks its backup and update times.
	/// </summary>
	private static string SnapshotSortToken(IReadOnlyDictionary<string, string> row)
	{
		return FirstNonEmpty(
			Value(row, "_snapshot"),
			Value(row, "BackupCompletedUtc"),
			Value(row, "BackupStartedUtc"),
			Value(row, "DateUtc"),
			Value(row, "DateUTC"),
			Value(row, "UpdatedDateUtc"),
			Value(row, "UpdatedDateUTC")
		);
	}

	private void RefreshHistoryFilterSections(TableData table)
	{
		// An empty list means a first fill, where every section starts checked; after that, only
		// names that were checked before stay checked.
		var hadRememberedSelection = HistoryFilterSections.Count > 0;
		// Keeps the checked names before the list is cleared, because clearing it discards the old
		// items' state.
		var rememberedSelections = HistoryFilterSections
			.Where(section => section.IsSelected)
			.Select(section => section.Name)
			.ToHashSet(StringComparer.Ordinal);

		// Builds one entry per distinct non-blank ParentSection with its row count, sorted
		// ordinally, e.g. rows A, A, B give "A" (2) and "B" (1).
		var availableSections = table.Rows
			.Select(row => Value(row, "ParentSection"))
			.Where(section => !string.IsNullOrWhiteSpace(section))
			.GroupBy(section => section, StringComparer.Ordinal)
			.OrderBy(group => group.Key, StringComparer.Ordinal)
			.ToList();

		// Clearing and adding items could fire the per-item callback, and the guard makes
		// RefreshHistoryNotesFromSectionFilter ignore those calls.
		_isRefreshingHistoryFilterSections = true;
		try
		{
			HistoryFilterSections.Clear();
			foreach (var section in availableSections)
			{
				HistoryFilterSections.Add(new AttachmentReportFilterViewModel(
					section.Key,
					section.Count(),
					!hadRememberedSelection || rememberedSelections.Contains(section.Key),
					RefreshHistoryNotesFromSectionFilter));
			}
		}
		finally
		{
			_isRefreshingHistoryFilterSections = false;
		}
	}

	private IEnumerable<IReadOnlyDictionary<string, string>> ApplyHistoryNotesFilters(IEnumerable<IReadOnlyDictionary<string, string>> rows, TableData table)
	{
		var sourceCount = table.Rows.Count;
		var selectedSections = HistoryFilterSections
			.Where(section => section.IsSelected)
			.Select(section => section.Name)
			.ToHashSet(StringComparer.Ordinal);
		// The section filter applies only when some checkbox is cleared. With all checked, rows
		// with a blank ParentSection, which have no checkbox, still show. With none checked, every
		// row is dropped.
		var sectionFilterIsCustom = HistoryFilterSections.Count > 0 && selectedSections.Count != HistoryFilterSections.Count;
		var dateFrom = ParseIsoDate(HistoryNotesDateFrom);
		// Pushes the end date to the last tick of that day, so the range includes the whole day: a
		// To date of day D becomes D at 23:59:59.9999999.
		var dateTo = ParseIsoDate(HistoryNotesDateTo)?.Date.AddDays(1).AddTicks(-1);
		var search = HistoryNotesSearchText.Trim();

		if (sectionFilterIsCustom)
		{
			rows = rows.Where(row => selectedSections.Contains(Value(row, "ParentSection")));
		}

		if (dateFrom != null || dateTo != null)
		{
			rows = rows.Where(row =>
			{
				var value = ParseIsoDate(FirstNonEmpty(
					Value(row, "DateUTC"),
					Value(row, "DateUtc"),
					Value(row, "Date")
				));
				// A row with no parsable date is kept rather than hidden by a date range.
				if (value == null)
				{
					return true;
				}

				return (dateFrom == null || value >= dateFrom)
					&& (dateTo == null || value <= dateTo);
			});
		}

		if (!string.IsNullOrWhiteSpace(search))
		{
			// Free text matches as a case-insensitive substring of any of these five columns.
			rows = rows.Where(row => new[]
			{
				Value(row, "Changes"),
				Value(row, "Details"),
				Value(row, "User"),
				Value(row, "ParentName"),
				Value(row, "ParentSection")
			}.Any(value => value.Contains(search, StringComparison.OrdinalIgnoreCase)));
		}

		// Materializes the deferred query once, so the count and the returned rows come from one
		// pass.
		var materialized = rows.ToList();
		// Compares against the whole table's row count, not the count of the incoming sequence.
		HistoryNotesFilterSummary = materialized.Count == sourceCount
			? $"{sourceCount:N0} history entries"
			: $"{materialized.Count:N0} of {sourceCount:N0} history entries";
		return materialized;
	}

	private void RefreshHistoryNotesFromSectionFilter()
	{
		if (_isRefreshingHistoryFilterSections)
		{
			return;
		}

		// Returns to the first page, because the filtered set may now have fewer pages than the
		// current index.
		_currentPageIndex = 0;
		RefreshSelectedTable();
	}

	private void SetAllHistoryFilterSections(bool isSelected)
	{
		// With the guard set, each item's callback returns early, so this method changes the
		// checkboxes but does not refresh the table itself.
		_isRefreshingHistoryFilterSections = true;
		try
		{
			foreach (var section in HistoryFilterSections)
			{
				section.IsSelected = isSelected;
			}
		}
		finally
		{
			_isRefreshingHistoryFilterSections = false;
		}
	}

	private void RefreshSelectedTableFromSectionFilter()
	{
		if (_isRefreshingTableSectionFilterOptions)
		{
			return;
		}

		// Returns to the first page for the same reason as the history filter: the narrowed row
		// set may be shorter.
		_currentPageIndex = 0;
		RefreshSelectedTable();
	}

	private void ResetTableSectionFilters()
	{
		// Any of these setters that reach RefreshSelectedTableFromSectionFilter return early under
		// the guard, so a reset does not trigger eight refreshes.
		_isRefreshingTableSectionFilterOptions = true;
		try
		{
			SelectedTableSectionStatus = "All";
			SelectedTableSectionType = "All";
			TableSectionDateFromValue = null;
			TableSectionDateToValue = null;
			TableSectionDateFrom = "";
			TableSectionDateTo = "";
			TableSectionContactSearch = "";
			TableSectionReferenceSearch = "";
		}
		finally
		{
			_isRefreshingTableSectionFilterOptions = false;
		}
	}

	private void RefreshTableSectionFilterOptions(TableData table)
	{
		// Resolves every filter field from the current headers, so a table shows only the filters
		// its columns can support.
		var statusField = ResolveSectionStatusField(table);
		var typeField = ResolveSectionTypeField(table);
		var dateField = ResolveSectionDateField(table);
		var sectionName = _selectedSection?.Name ?? "";
		var primarySearch = ResolveSectionPrimarySearch(sectionName, table);
		var secondarySearch = ResolveSectionSecondarySearch(sectionName, table);

		var hasFilters = statusField != null
			|| typeField != null
			|| dateField != null
			|| primarySearch.Fields.Count > 0
			|| secondarySearch.Fields.Count > 0;
		IsTableSectionFilterVisible = hasFilters;

		if (!hasFilters)
		{
			// No section-specific fields means we clear the toolbar
			// and keep the "no filters" summary.
			TableSectionFilterSummary = "No section-specific filters for this table.";
			ResetTableSectionOptionCollections();
			return;
		}

		// Rewriting the options and selections below would otherwise call back into the table
		// refresh partway through.
		_isRefreshingTableSectionFilterOptions = true;
		try
		{
			// Build combo values from live table data so new status/type values
			// discovered by a refresh appear automatically without extra mapping.
			ReplaceOptions(TableSectionStatusOptions, DiscoverSectionOptions(table, statusField));
			ReplaceOptions(TableSectionTypeOptions, DiscoverSectionOptions(table, typeField));

			// Option lists always begin with "All", so a count above one means at least one real
			// value exists to filter on.
			IsTableSectionStatusFilterVisible = statusField != null && TableSectionStatusOptions.Count > 1;
			IsTableSectionTypeFilterVisible = typeField != null && TableSectionTypeOptions.Count > 1;
			IsTableSectionDateFilterVisible = dateField != null;
			IsTableSectionPrimarySearchVisible = primarySearch.Fields.Count > 0;
			IsTableSectionSecondarySearchVisible = secondarySearch.Fields.Count > 0;
			TableSectionPrimarySearchLabel = primarySearch.Label;
			TableSectionPrimarySearchPlaceholder = primarySearch.Placeholder;
			TableSectionSecondarySearchLabel = secondarySearch.Label;
			TableSectionSecondarySearchPlaceholder = secondarySearch.Placeholder;

			// A previous choice that no longer appears in the rebuilt options falls back to "All",
			// so no filter stays applied that nothing can match. The check is ordinal, so a value
			// that differs only in case also resets.
			if (!TableSectionStatusOptions.Contains(SelectedTableSectionStatus, StringComparer.Ordinal))
			{
				SelectedTableSectionStatus = "All";
			}

			if (!TableSectionTypeOptions.Contains(SelectedTableSectionType, StringComparer.Ordinal))
			{
				SelectedTableSectionType = "All";
			}

			ReplaceFilterOptions(TableSectionStatusFilterOptions, TableSectionStatusOptions, SelectedTableSectionStatus);
			ReplaceFilterOptions(TableSectionTypeFilterOptions, TableSectionTypeOptions, SelectedTableSectionType);
		}
		finally
		{
			_isRefreshingTableSectionFilterOptions = false;
		}

		// Runs after the guard is cleared so the option items' selected state matches the final
		// status and type choices.
		RefreshTableSectionFilterOptionSelections();
	}

	private IEnumerable<IReadOnlyDictionary<string, string>> ApplyTableSectionFilters(IEnumerable<IReadOnlyDictionary<string, string>> rows, TableData table)
	{
		var statusField = ResolveSectionStatusField(table);
		// Status and type compare case-insensitively, while the options were deduplicated
		// case-insensitively, so any casing in the data matches the chosen option.
		if (statusField != null && !IsAllFilter(SelectedTableSectionStatus))
		{
			rows = rows.Where(row => string.Equals(Value(row, statusField), SelectedTableSectionStatus, StringComparison.OrdinalIgnoreCase));
		}

		var typeField = ResolveSectionTypeField(table);
		if (typeField != null && !IsAllFilter(SelectedTableSectionType))
		{
			rows = rows.Where(row => string.Equals(Value(row, typeField), SelectedTableSectionType, StringComparison.OrdinalIgnoreCase));
		}

		var dateField = ResolveSectionDateField(table);
		// A value chosen in the date picker wins over the typed text, and the text is parsed only
		// when the picker is empty.
		var dateFrom = DatePickerOrText(TableSectionDateFromValue, TableSectionDateFrom);
		var dateTo = DatePickerOrText(TableSectionDateToValue, TableSectionDateTo)?.Date.AddDays(1).AddTicks(-1);
		// The date range is ignored when the table has no recognised date column.
		if (dateField != null && (dateFrom != null || dateTo != null))
		{
			rows = rows.Where(row =>
			{
				var value = ParseIsoDate(Value(row, dateField));
				if (value == null)
				{
					return true;
				}

				return (dateFrom == null || value >= dateFrom)
					&& (dateTo == null || value <= dateTo);
			});
		}

		var displayHeaders = GetDefaultDisplayHeaders(table);
		var piiColumns = table.PiiColumns
			.ToHashSet(StringComparer.Ordinal);

		var sectionName = _selectedSection?.Name ?? "";
		var primarySearch = ResolveSectionPrimarySearch(sectionName, table);
		var secondarySearch = ResolveSectionSecondarySearch(sectionName, table);

		// The primary box is bound to TableSectionContactSearch whatever its label says, so it
		// also drives account, file and item searches.
		var firstFieldSearch = TableSectionContactSearch.Trim();
		if (!string.IsNullOrWhiteSpace(firstFieldSearch))
		{
			rows = rows.Where(row =>
				RowMatchesAnySearchField(
					row,
					primarySearch.Fields,
					displayHeaders,
					piiColumns,
					firstFieldSearch
				)
			);
		}

		// The secondary box is bound to TableSectionReferenceSearch and searches whichever amount
		// or reference fields ResolveSectionSecondarySearch chose.
		var secondFieldSearch = TableSectionReferenceSearch.Trim();
		if (!string.IsNullOrWhiteSpace(secondFieldSearch))
		{
			rows = rows.Where(row =>
				RowMatchesAnySearchField(
					row,
					secondarySearch.Fields,
					displayHeaders,
					piiColumns,
					secondFieldSearch
				)
			);
		}

		var materialized = rows.ToList();
		// Unlike the history summary, this always shows both counts, even when no filter removed
		// any rows.
		TableSectionFilterSummary = $"Showing {materialized.Count:N0} of {table.Rows.Count:N0} rows";
		return materialized;
	}

	private void ResetTableSectionOptionCollections()
	{
		// Empties both option lists so that each holds only "All", and hides every filter control
		// under the guard.
		_isRefreshingTableSectionFilterOptions = true;
		try
		{
			ReplaceOptions(TableSectionStatusOptions, Array.Empty<string>());
			ReplaceOptions(TableSectionTypeOptions, Array.Empty<string>());
			SelectedTableSectionStatus = "All";
			SelectedTableSectionType = "All";
			ReplaceFilterOptions(TableSectionStatusFilterOptions, TableSectionStatusOptions, SelectedTableSectionStatus);
			ReplaceFilterOptions(TableSectionTypeFilterOptions, TableSectionTypeOptions, SelectedTableSectionType);
			IsTableSectionStatusFilterVisible = false;
			IsTableSectionTypeFilterVisible = false;
			IsTableSectionDateFilterVisible = false;
			IsTableSectionPrimarySearchVisible = false;
			IsTableSectionSecondarySearchVisible = false;
		}
		finally
		{
			_isRefreshingTableSectionFilterOptions = false;
		}

		RefreshTableSectionFilterOptionSelections();
	}

	/// <summary>
	/// Marks exactly the option whose value equals the current selection (ordinal match), so the
	/// option items agree with the selected strings.
	/// </summary>
	private void RefreshTableSectionFilterOptionSelections()
	{
		foreach (var option in TableSectionStatusFilterOptions)
		{
			option.IsSelected = string.Equals(option.Value, SelectedTableSectionStatus, StringComparison.Ordinal);
		}

		foreach (var option in TableSectionTypeFilterOptions)
		{
			option.IsSelected = string.Equals(option.Value, SelectedTableSectionType, StringComparison.Ordinal);
		}
	}

	/// <summary>
	/// Rebuilds the list with "All" first, then the distinct non-blank values sorted
	/// case-insensitively. For values that differ only in case, Distinct keeps the first one seen.
	/// </summary>
	private static void ReplaceOptions(ObservableCollection<string> target, IEnumerable<string> values)
	{
		target.Clear();
		target.Add("All");
		foreach (var value in values
			.Where(value => !string.IsNullOrWhiteSpace(value))
			.Distinct(StringComparer.OrdinalIgnoreCase)
			.OrderBy(value => value, StringComparer.OrdinalIgnoreCase))
		{
			target.Add(value);
		}
	}

	/// <summary>
	/// Creates one option item per value and marks the one equal to the selection, so the list
	/// starts out with its selection already shown.
	/// </summary>
	private static void ReplaceFilterOptions(
		ObservableCollection<TableSectionFilterOptionViewModel> target,
		IEnumerable<string> values,
		string selectedValue)
	{
		target.Clear();
		foreach (var value in values)
		{
			target.Add(new TableSectionFilterOptionViewModel(value, string.Equals(value, selectedValue, StringComparison.Ordinal)));
		}
	}

	/// <summary>
	/// A missing field yields no values, which leaves the option list with only "All".
	/// </summary>
	private static IEnumerable<string> DiscoverSectionOptions(TableData table, string? field)
	{
		if (field == null)
		{
			return Array.Empty<string>();
		}

		// Returns a deferred query over the rows, which ReplaceOptions enumerates once while
		// rebuilding the list.
		return table.Rows
			.Select(row => Value(row, field))
			.Where(value => !string.IsNullOrWhiteSpace(value));
	}

	/// <summary>
	/// The checks run in a fixed order (contact, account, attachment, item), so the first section
	/// rule whose columns exist decides the spec. For example, an "Invoices" table with a
	/// ContactName header gets the CONTACT: search over that column only.
	/// </summary>
	private static SectionSearchSpec ResolveSectionPrimarySearch(string sectionName, TableData table)
	{
		var contactFields = ExistingHeaders(
			table,
			"ContactName",
			"_contactName",
			"_poContactName",
			"_quoteContactName",
			"_riContactName",
			"_receiptContactName",
			"_receiptUserName",
			"Name",
			"FirstName",
			"LastName",
			"EmailAddress");
		// Contact columns are used only for the listed contact-led sections, so another table with
		// a "Name" column does not get a contact search.
		if (contactFields.Count > 0 && IsContactLedSection(sectionName))
		{
			return new SectionSearchSpec("CONTACT:", "Any contact", contactFields);
		}

		var accountFields = ExistingHeaders(
			table,
			"Account",
			"AccountName",
			"AccountNumber",
			"_accountNumber",
			"Code",
			"Name");
		if (accountFields.Count > 0 && IsAccountLedSection(sectionName))
		{
			return new SectionSearchSpec("ACCOUNT:", "Account name, code or number", accountFields);
		}

		var attachmentFields = ExistingHeaders(
			table,
			"FileName",
			"Name",
			"ParentSection",
			"ParentName",
			"ParentId");
		// Section names are matched exactly and with case, so "attachments" would not select the
		// file search.
		if (attachmentFields.Count > 0 && string.Equals(sectionName, "Attachments", StringComparison.Ordinal))
		{
			return new SectionSearchSpec("FILE:", "File or parent record", attachmentFields);
		}

		var itemFields = ExistingHeaders(
			table,
			"Code",
			"Name",
			"Description");
		if (itemFields.Count > 0 && string.Equals(sectionName, "Items", StringComparison.Ordinal))
		{
			return new SectionSearchSpec("ITEM:", "Item code, name or description", itemFields);
		}

		return SectionSearchSpec.Empty;
	}

	/// <summary>
	/// Transaction-led sections search amounts and references together. Any other section with a
	/// reference column searches references only. A table with amount columns but no reference
	/// column gets no secondary search.
	/// </summary>
	private static SectionSearchSpec ResolveSectionSecondarySearch(string sectionName, TableData table)
	{
		// "Id" is a reference candidate, so most tables that have an Id column get at least the
		// REF: search.
		var referenceFields = ExistingHeaders(
			table,
			"Reference",
			"PaymentRef",
			"InvoiceNumber",
			"_invoiceNumber",
			"CreditNoteNumber",
			"PurchaseOrderNumber",
			"QuoteNumber",
			"ReceiptNumber",
			"JournalNumber",
			"BankTransactionID",
			"XeroId",
			"Id");

		var amountFields = ExistingHeaders(
			table,
			"Total",
			"Amount",
			"SubTotal",
			"TotalTax",
			"AmountDue",
			"AmountPaid",
			"RemainingCredit",
			"TotalDebits",
			"TotalCredits");

		// Amount fields come first, and Distinct removes any name that appears in both lists.
		var amountAndReferenceFields = amountFields
			.Concat(referenceFields)
			.Distinct(StringComparer.Ordinal)
			.ToList();

		if (amountAndReferenceFields.Count > 0 && IsTransactionLedSection(sectionName))
		{
			return new SectionSearchSpec("AMOUNT / REF:", "Amount or reference contains", amountAndReferenceFields);
		}

		if (referenceFields.Count > 0)
		{
			return new SectionSearchSpec("REF:", "Reference contains", referenceFields);
		}

		return SectionSearchSpec.Empty;
	}

	/// <summary>
	/// Keeps only candidates present as headers, in candidate order and matched with case, so
	/// "invoicenumber" would not match "InvoiceNumber".
	/// </summary>
	private static IReadOnlyList<string> ExistingHeaders(TableData table, params string[] candidates)
	{
		return candidates
			.Where(candidate => table.Headers.Contains(candidate, StringComparer.Ordinal))
			.Distinct(StringComparer.Ordinal)
			.ToList();
	}

	private static bool IsContactLedSection(string sectionName)
	{
		return sectionName switch
		{
			"Invoices" or "Payments" or "Receipts" or "Contacts" or "CreditNotes" or "Prepayments" or "PurchaseOrders" or "Quotes" or "RepeatingInvoices" or "Overpayments" => true,
			_ => false,
		};
	}

	private static bool IsTransactionLedSection(string sectionName)
	{
		return sectionName switch
		{
			"Invoices" or "Payments" or "Receipts" or "Journals" or "CreditNotes" or "Prepayments" or "PurchaseOrders" or "ManualJournals" or "Quotes" or "RepeatingInvoices" or "Overpayments" or "JournalLines" or "BankTransactions" => true,
			_ => false,
		};
	}

	private static bool IsAccountLedSection(string sectionName)
	{
		if (sectionName == "BankTransactions"
			|| sectionName == "BankAccounts"
			|| sectionName == "TrialBalance")
		{
			return true;
		}

		return false;
	}

	/// <summary>
	/// Treats blank, or exactly "All" with that casing, as no filter.
	/// </summary>
	private static bool IsAllFilter(string value) =>
		string.IsNullOrWhiteSpace(value) || string.Equals(value, "All", StringComparison.Ordinal);

	private static DateTime? DatePickerOrText(DateTimeOffset? selectedDate, string textValue)
	{
		if (selectedDate != null)
		{
			// Takes the date part of the picker value in its own offset, dropping the time of day.
			return selectedDate.Value.Date;
		}

		return ParseIsoDate(textValue);
	}

	private static void SyncDatePickerFromText(
		string textValue,
		DateTimeOffset? currentValue,
		Action<DateTimeOffset?> setValue)
	{
		// Clearing the text clears the picker too, and the null check avoids setting a value that
		// is already null.
		if (string.IsNullOrWhiteSpace(textValue))
		{
			if (currentValue != null)
			{
				setValue(null);
			}

			return;
		}

		var parsedDate = ParseIsoDate(textValue);
		// Unparsable text, such as a date still being typed, leaves the picker unchanged rather
		// than clearing it.
		if (parsedDate == null)
		{
			return;
		}

		var parsedDateOnly = parsedDate.Value.Date;
		// Builds midnight at a zero offset so the picker holds a plain calendar date.
		var parsedValue = new DateTimeOffset(parsedDateOnly.Year, parsedDateOnly.Month, parsedDateOnly.Day, 0, 0, 0, TimeSpan.Zero);
		var currentDate = currentValue?.Date;
		// Skips the update when the picker already shows that day, which stops the text and the
		// picker from updating each other in a loop.
		if (currentDate.HasValue && currentDate.Value == parsedValue.Date)
		{
			return;
		}

		setValue(parsedValue);
	}

	private static void SyncTextFromDatePicker(
		DateTimeOffset? selectedDate,
		string currentText,
		Action<string> setText)
	{
		// Writes yyyy-MM-dd with the invariant culture, so the text looks the same under every
		// locale. A null date gives an empty string.
		var updatedText = selectedDate?.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "";
		// Leaving equal text alone stops the text-to-picker sync from firing again.
		if (string.Equals(currentText, updatedText, StringComparison.Ordinal))
		{
			return;
		}

		setText(updatedText);
	}

	private static string? ResolveSectionStatusField(TableData table)
	{
		// Each resolver returns the first listed header that exists. For example, a table with
		// both Status and AccountStatus filters on Status.
		return FirstExistingHeader(table, "Status", "AccountStatus", "ContactStatus");
	}

	private static string? ResolveSectionTypeField(TableData table)
	{
		return FirstExistingHeader(table, "Type", "PaymentType", "SourceType", "AccountType");
	}

	private static string? ResolveSectionDateField(TableData table)
	{
		// "Date" outranks the update and create timestamps, so a table with both Date and
		// UpdatedDateUTC filters on Date.
		return FirstExistingHeader(table, "Date", "UpdatedDateUTC", "UpdatedDateUtc", "DateUTC", "DateUtc", "CreatedDateUTC", "CreatedDateUtc");
	}

	private static string? FirstExistingHeader(TableData table, params string[] candidates)
	{
		foreach (var candidate in candidates)
		{
			if (table.Headers.Contains(candidate, StringComparer.Ordinal))
			{
				return candidate;
			}
		}

		return null;
	}

	/// <summary>
	/// Matches when any header's resolved cell contains the filter text, ignoring case. Columns in
	/// piiColumns are searched only while IsPiiVisible is true, so hidden values cannot be found by
	/// search.
	/// </summary>
	private bool RowMatchesFilter(
		IReadOnlyDictionary<string, string> row,
		IReadOnlyList<string> headers,
		IReadOnlySet<string> piiColumns,
		string filter)
		=> headers.Any(header => (IsPiiVisible || !piiColumns.Contains(header)) && ResolveTableCellValue(row, header)
			.Contains(filter, StringComparison.OrdinalIgnoreCase));
}
