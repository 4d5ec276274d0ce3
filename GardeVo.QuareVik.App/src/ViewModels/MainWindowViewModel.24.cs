using System;
using System.Collections.Generic;
using System.Linq;

namespace GardeVo.QuareVik.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
	/// <summary>
	/// PopulateSelectedRecord sets this to true once the field list, title and summary for a row
	/// have been built.
	/// </summary>
	public bool HasSelectedRecord { get; set; }

	/// <summary>
	/// Maps the synthetic underscore-prefixed headers to computed values. The four contact-name
	/// headers all share ResolveContactName. The attachment count is formatted as "N0" with the
	/// invariant culture, so 1234 attachments become "1,234". Any other header yields an empty
	/// string, which BuildDesignedFact drops and DesignedPrimaryAmount skips. sectionName is used
	/// only by the attachment count.
	/// </summary>
	private string ResolveVirtualCellValue(string sectionName, IReadOnlyDictionary<string, string> row, string header) =>
		header switch
		{
			"_contactType" => ResolveContactType(row),
			"_poContactName" or "_riContactName" or "_quoteContactName" or "_receiptContactName" => ResolveContactName(row),
			"_related" => ResolveContactRelatedSummary(row),
			"_accountNumber" => ResolveAccountNumber(row),
			"_invoiceNumber" => ResolveInvoiceNumber(row),
			"_attachmentCount" => CountAttachments(sectionName, row).ToString("N0", System.Globalization.CultureInfo.InvariantCulture),
			"_receiptUserName" => ResolveUserName(row),
			"_totalDebits" => ResolveJournalTotal(row, debits: true),
			"_totalCredits" => ResolveJournalTotal(row, debits: false),
			_ => ""
		};

	/// <summary>
	/// Rebuilds every part of the record detail pane for one row of the selected section.
	/// sourceIndex is used only when building the title.
	/// </summary>
	private void PopulateSelectedRecord(int sourceIndex, IReadOnlyDictionary<string, string> row)
	{
		// Cleared first so that even the early-exit path below leaves no fields, links or history
		// from the previous selection on screen.
		SelectedRecordFields.Clear();
		RelatedRecordLinks.Clear();
		SelectedRecordVersionHistory.Clear();

		// With no section selected, or no table for it in the report data, the pane is reset. The
		// remembered source row and section name are then left untouched.
		if (_selectedSection is null || !CurrentReportData.Tables.TryGetValue(_selectedSection.Name, out var table))
		{
			ResetSelectedRecord();
			return;
		}

		// The set is ordinal, so PII matching is case-sensitive: a header "email" does not match a
		// PII column "Email".
		var piiColumns = table.PiiColumns.ToHashSet(StringComparer.Ordinal);
		foreach (var header in RecordDetailHeaders(_selectedSection.Name, table, row))
		{
			var value = FormatCell(row, header, piiColumns);
			// Blank formatted values are skipped, so the summary's field count reflects only
			// fields that actually show a value.
			if (!string.IsNullOrWhiteSpace(value))
			{
				SelectedRecordFields.Add(new RecordFieldViewModel(header, value, piiColumns.Contains(header), DisplayHeaderLabel(header)));
			}
		}

		// Keeps the row and its section name alongside the selection, so other members can find
		// which record the pane describes.
		_selectedRecordSourceRow = row;
		_selectedRecordSectionName = _selectedSection.Name;

		HasSelectedRecord = true;
		SelectedRecordTitle = BuildRecordDetailTitle(_selectedSection.Name, row, sourceIndex);
		// Built after SelectedRecordFields is filled so the count is accurate. For example, 12
		// non-blank fields give "<section> · 12 fields. PII state: ..." and 1200 would read
		// "1,200".
		SelectedRecordSummary = $"{SectionDisplayName(_selectedSection.Name)} · {SelectedRecordFields.Count:N0} fields. PII state: {PiiStateLabel}.";
		// Section names are compared ordinally. At most one of the three specialised details below
		// is non-null for a given section.
		SelectedInvoiceDetail = string.Equals(_selectedSection.Name, "Invoices", StringComparison.Ordinal)
			? BuildInvoiceRecordDetail(row, piiColumns)
			: null;
		SelectedContactDetail = string.Equals(_selectedSection.Name, "Contacts", StringComparison.Ordinal)
			? BuildContactRecordDetail(row, piiColumns)
			: null;
		SelectedItemDetail = string.Equals(_selectedSection.Name, "Items", StringComparison.Ordinal)
			? BuildItemRecordDetail(row, piiColumns)
			: null;
		// Depends on the three assignments above having run, because the HasSelected* flags are
		// read here. The generic designed detail is built only when no specialised detail applies.
		SelectedDesignedRecordDetail = HasSelectedInvoiceDetail || HasSelectedContactDetail || HasSelectedItemDetail
			? null
			: BuildDesignedRecordDetail(_selectedSection.Name, row, piiColumns);
		// Attachments, the attachment path, related links and version history are filled after the
		// main detail so they all describe the same row.
		PopulateSelectedRecordAttachments(_selectedSection.Name, row);
		SelectedAttachmentPath = ResolveAttachmentPath(row);
		PopulateRelatedRecordLinks(row);
		PopulateSelectedRecordVersionHistory(_selectedSection.Name, row);
	}

	/// <summary>
	/// Assembles the generic detail view for sections without a specialised layout. Header values
	/// such as currency, title, type, status, subtitle and primary amount are computed first, then
	/// the fact groups, line items, totals and relationships.
	/// </summary>
	private DesignedRecordDetailViewModel BuildDesignedRecordDetail(
		string sectionName,
		IReadOnlyDictionary<string, string> row,
		IReadOnlySet<string> piiColumns)
	{
		// The currency falls back in this order: row CurrencyCode, then Currency, then
		// BaseCurrency, then the organisation base currency, then "AUD". A row with none of these
		// and no organisation base currency therefore shows "AUD".
		var currency = FirstNonEmpty(Value(row, "CurrencyCode"), Value(row, "Currency"), Value(row, "BaseCurrency"), OrganisationBaseCurrency(), "AUD");
		var title = BuildRecordDetailTitle(sectionName, row, 0);
		var type = DesignedRecordType(sectionName, row);
		// A dash is the last fallback, so the status is never blank.
		var status = FirstNonEmpty(Value(row, "Status"), Value(row, "ContactStatus"), Value(row, "OrganisationStatus"), Value(row, "TaxRateStatus"), "-");
		var subtitle = DesignedRecordSubtitle(sectionName, row);
		var primaryAmount = DesignedPrimaryAmount(sectionName, row, currency);
		// The code-to-name map is built once and handed to both the hero facts and the sections,
		// so account codes are labelled the same way in both.
		var accountMap = BuildAccountCodeNameMap();

		var heroFacts = BuildDesignedHeroFacts(sectionName, row, piiColumns, accountMap);
		var sections = BuildDesignedSections(sectionName, row, piiColumns, accountMap);
		var lineItems = BuildDesignedLineItems(sectionName, row, currency, accountMap);
		var totals = BuildDesignedTotals(sectionName, row, currency);
		var relationships = BuildDesignedRelationships(sectionName, row);

		// If the built title is empty, the section's display name is used as the title instead.
		return new DesignedRecordDetailViewModel(
			sectionName,
			SectionDisplayName(sectionName),
			FirstNonEmpty(title, SectionDisplayName(sectionName)),
			subtitle,
			status,
			type,
			currency,
			primaryAmount.Label,
			primaryAmount.Value,
			heroFacts,
			sections,
			lineItems,
			totals,
			relationships);
	}

	/// <summary>
	/// Explicit type-like columns win over the section default. A BankTransactions row with Type
	/// "SPEND" returns "SPEND", not "Bank Transaction". Sections not listed fall back to
	/// SectionDisplayName.
	/// </summary>
	private string DesignedRecordType(string sectionName, IReadOnlyDictionary<string, string> row)
	{
		var explicitType = FirstNonEmpty(Value(row, "Type"), Value(row, "PaymentType"), Value(row, "SourceType"), Value(row, "Class"));
		if (!string.IsNullOrWhiteSpace(explicitType))
		{
			return explicitType;
		}

		return sectionName switch
		{
			"Accounts" => "Chart Account",
			"BankTransactions" => "Bank Transaction",
			"BankTransfers" => "Bank Transfer",
			"BatchPayments" => "Batch Payment",
			"BrandingThemes" => "Branding Theme",
			"Budgets" => "Budget",
			"ContactGroups" => "Contact Group",
			"CreditNotes" => "Credit Note",
			"Currencies" => "Currency",
			"Employees" => "Employee",
			"ExpenseClaims" => "Expense Claim",
			"Journals" => "Journal",
			"JournalLines" => "Journal Line",
			"LinkedTransactions" => "Linked Transaction",
			"ManualJournals" => "Manual Journal",
			"Organisations" => "Organisation",
			"Overpayments" => "Overpayment",
			"Payments" => "Payment",
			"Prepayments" => "Prepayment",
			"PurchaseOrders" => "Purchase Order",
			"Quotes" => "Quote",
			"Receipts" => "Receipt",
			"RepeatingInvoices" => "Repeating Invoice",
			"TaxRates" => "Tax Rate",
			"TrackingCategories" => "Tracking Category",
			"XeroUsers" => "Xero User",
			_ => SectionDisplayName(sectionName)
		};
	}

	private string DesignedRecordSubtitle(string sectionName, IReadOnlyDictionary<string, string> row)
	{
		// ContactName is formatted here with an empty PII column set rather than the table's set.
		// The other contact and user sources are tried in order after it.
		var contact = FirstNonEmpty(FormatDesignedField(sectionName, row, "ContactName", new HashSet<string>(StringComparer.Ordinal)), ResolveContactName(row), Value(row, "UserName"), ResolveUserName(row));
		var reference = FirstNonEmpty(Value(row, "Reference"), Value(row, "PaymentRef"), Value(row, "Narration"), Value(row, "Summary"), Value(row, "Description"));
		var date = FirstNonEmpty(Value(row, "Date"), Value(row, "JournalDate"), Value(row, "CreatedDateUTC"), Value(row, "CreatedDateUtc"), Value(row, "UpdatedDateUtc"));
		return sectionName switch
		{
			"Accounts" => FirstNonEmpty(Value(row, "Description"), $"{Value(row, "Code")} · {Value(row, "Type")}".Trim(' ', '·')),
			"CreditNotes" => string.Equals(Value(row, "Type"), "ACCPAYCREDIT", StringComparison.OrdinalIgnoreCase) ? FirstNonEmpty(contact, "Supplier credit note") : FirstNonEmpty(contact, "Customer credit note"),
			"RepeatingInvoices" => FirstNonEmpty(contact, "Recurring sales or bill template"),
			"Receipts" or "Prepayments" or "Quotes" or "PurchaseOrders" or "BankTransactions" or "Overpayments" => FirstNonEmpty(contact, reference),
			"Payments" => FirstNonEmpty(ResolveInvoiceNumber(row), contact, reference),
			"Journals" or "ManualJournals" or "JournalLines" => FirstNonEmpty(reference, date),
			"TrackingCategories" => "Tracking category and options",
			"TaxRates" => "Tax configuration and applicability",
			"HistoryAndNotes" => FirstNonEmpty(Value(row, "ParentSection"), "History event"),
			"Attachments" => FirstNonEmpty(Value(row, "ParentName"), Value(row, "ParentSection")),
			_ => FirstNonEmpty(contact, reference, date, SectionDisplayName(sectionName))
		};
	}

	/// <summary>
	/// Chooses the headline label and value in three stages. The first stage is section-specific
	/// cases (remaining credit, journal debits). The second is the first non-blank field from a
	/// fixed list. The last is per-section fallbacks, and when none match the result is an empty
	/// label and value.
	/// </summary>
	private (string Label, string Value) DesignedPrimaryAmount(string sectionName, IReadOnlyDictionary<string, string> row, string currency)
	{
		// If RemainingCredit is blank, control falls through to the general list, where
		// RemainingCredit is checked again but only after Total, TotalAmount, Amount, BankAmount
		// and AmountDue.
		if (sectionName is "CreditNotes" or "Overpayments" or "Prepayments")
		{
			var remainingCredit = Value(row, "RemainingCredit");
			if (!string.IsNullOrWhiteSpace(remainingCredit))
			{
				return (DisplayHeaderLabel("RemainingCredit"), FormatCurrency(remainingCredit, currency));
			}
		}

		if (sectionName == "Journals")
		{
			// The debit total comes from the virtual header. An empty result falls through to the
			// general field list.
			var debits = ResolveVirtualCellValue(sectionName, row, "_totalDebits");
			if (!string.IsNullOrWhiteSpace(debits))
			{
				return (DisplayHeaderLabel("_totalDebits"), FormatCurrency(debits, currency));
			}
		}

		foreach (var field in new[] { "Total", "TotalAmount", "Amount", "BankAmount", "AmountDue", "RemainingCredit", "GrossAmount", "NetAmount", "EffectiveRate", "DisplayTaxRate" })
		{
			var value = Value(row, field);
			if (string.IsNullOrWhiteSpace(value))
			{
				continue;
			}

			var label = DisplayHeaderLabel(field);
			// Only EffectiveRate and DisplayTaxRate in the list contain "Rate", and they are
			// returned unformatted. For example, a tax rate row whose first non-blank field is
			// EffectiveRate "10" returns ("<label>", "10"), while an Amount "50" would go through
			// FormatCurrency.
			return field.Contains("Rate", StringComparison.OrdinalIgnoreCase)
				? (label, value)
				: (label, FormatCurrency(value, currency));
		}

		return sectionName switch
		{
			"Accounts" => ("Account Code", FirstNonEmpty(Value(row, "Code"), "-")),
			"Currencies" => ("Currency", FirstNonEmpty(Value(row, "Code"), "-")),
			"TrackingCategories" => ("Options", NestedPayloadSummary(FirstNonEmpty(Value(row, "TrackingOptions"), Value(row, "Options")))),
			_ => ("", "")
		};
	}

	/// <summary>
	/// Produces the short fact strip shown at the top. The per-section list fixes the order, and
	/// blank or "-" facts are dropped. Unlike AddDesignedSection, facts with the same label are not
	/// de-duplicated here.
	/// </summary>
	private List<DesignedRecordFactViewModel> BuildDesignedHeroFacts(
		string sectionName,
		IReadOnlyDictionary<string, string> row,
		IReadOnlySet<string> piiColumns,
		IReadOnlyDictionary<string, string> accountMap)
	{
		var fields = sectionName switch
		{
			"Accounts" => new[] { "Code", "Type", "TaxType", "ReportingCode" },
			"BankTransactions" => new[] { "Date", "BankAccountName", "BankAccountCode", "IsReconciled" },
			"BankTransfers" => new[] { "Date", "FromBankAccountCode", "ToBankAccountCode", "Amount" },
			"BatchPayments" => new[] { "Date", "BankAccountNumber", "TotalAmount", "Reference" },
			"CreditNotes" => new[] { "CreditNoteNumber", "Date", "FullyPaidOnDate", "RemainingCredit" },
			"ExpenseClaims" => new[] { "Date", "PaymentDueDate", "AmountDue", "AmountPaid" },
			"Journals" => new[] { "JournalNumber", "JournalDate", "SourceType", "_totalDebits", "_totalCredits" },
			"JournalLines" => new[] { "JournalNumber", "AccountCode", "TaxType", "NetAmount" },
			"ManualJournals" => new[] { "Date", "LineAmountTypes", "ShowOnCashBasisReports", "_attachmentCount" },
			"Prepayments" or "Overpayments" => new[] { "Date", "ContactName", "RemainingCredit", "_attachmentCount" },
			"Payments" => new[] { "Date", "PaymentType", "_invoiceNumber", "_accountNumber" },
			"PurchaseOrders" => new[] { "PurchaseOrderNumber", "Date", "DeliveryDate", "SentToContact" },
			"Quotes" => new[] { "QuoteNumber", "Date", "ExpiryDate", "SentToContact" },
			"Receipts" => new[] { "ReceiptNumber", "Date", "_receiptContactName", "_receiptUserName" },
			"RepeatingInvoices" => new[] { "_riContactName", "Schedule_NextScheduledDate", "Schedule_Period", "Schedule_Unit" },
			"TaxRates" => new[] { "TaxType", "DisplayTaxRate", "EffectiveRate", "Status" },
			"TrackingCategories" => new[] { "Name", "Status", "TrackingOptions" },
			"XeroUsers" => new[] { "OrganisationRole", "EmailAddress", "UpdatedDateUtc" },
			_ => new[] { "Date", "Reference", "Name", "Code" }
		};

		return fields
			.Select(field => BuildDesignedFact(sectionName, row, field, piiColumns, accountMap))
			.Where(fact => fact is not null)
			.Cast<DesignedRecordFactViewModel>()
			.ToList();
	}

	/// <summary>
	/// Sections are attempted in the fixed order Document, Party, Accounting, Schedule, Dates, and
	/// each is added only when it has at least one non-blank fact.
	/// </summary>
	private List<DesignedRecordSectionViewModel> BuildDesignedSections(
		string sectionName,
		IReadOnlyDictionary<string, string> row,
		IReadOnlySet<string> piiColumns,
		IReadOnlyDictionary<string, string> accountMap)
	{
		var sections = new List<DesignedRecordSectionViewModel>();
		var documentFields = DesignedDocumentFields(sectionName);
		AddDesignedSection(sections, "Document", sectionName, row, piiColumns, accountMap, documentFields);

		var partyFields = DesignedPartyFields(sectionName);
		AddDesignedSection(sections, "Party", sectionName, row, piiColumns, accountMap, partyFields);

		var accountingFields = DesignedAccountingFields(sectionName);
		AddDesignedSection(sections, "Accounting", sectionName, row, piiColumns, accountMap, accountingFields);

		var scheduleFields = DesignedScheduleFields(sectionName);
		AddDesignedSection(sections, "Schedule", sectionName, row, piiColumns, accountMap, scheduleFields);

		var dateFields = DesignedDateFields(sectionName);
		AddDesignedSection(sections, "Dates", sectionName, row, piiColumns, accountMap, dateFields);

		// Only when none of the five groups produced anything is a single "Details" group built.
		// It uses the configured field order for the section, or the row's own key order when no
		// order is configured.
		if (sections.Count == 0)
		{
			var preferredOrder = RecordDetailFieldOrder.TryGetValue(sectionName, out var order)
				? order
				: [.. row.Keys];
			var details = preferredOrder.Take(ProtectedStandaloneIvSizeBytes).ToArray();
			AddDesignedSection(sections, "Details", sectionName, row, piiColumns, accountMap, details);
		}

		return sections;
	}

	/// <summary>
	/// Field lists for the Document group. An empty array means this section contributes no
	/// Document group.
	/// </summary>
	private static string[] DesignedDocumentFields(string sectionName) =>
		sectionName switch
		{
			"CreditNotes" => ["CreditNoteNumber", "Type", "Status", "Reference"],
			"PurchaseOrders" => ["PurchaseOrderNumber", "Status", "Reference", "SentToContact"],
			"Quotes" => ["QuoteNumber", "Status", "Title", "Summary", "Reference", "SentToContact"],
			"Receipts" => ["ReceiptNumber", "Status", "Reference"],
			"RepeatingInvoices" => ["Type", "Status", "Reference", "LineAmountTypes"],
			"BankTransactions" => ["Type", "Status", "Reference", "Description", "PaymentRef", "IsReconciled"],
			"ManualJournals" => ["Narration", "Status", "LineAmountTypes", "ShowOnCashBasisReports"],
			"Journals" => ["JournalNumber", "Reference", "SourceType"],
			"JournalLines" => ["JournalNumber", "Description"],
			"Payments" => ["PaymentType", "Status", "Reference"],
			"Prepayments" or "Overpayments" => ["Type", "Status", "Reference"],
			"ExpenseClaims" => ["Status", "UserName"],
			"LinkedTransactions" => ["Type", "Status", "SourceTransactionID", "TargetTransactionID"],
			"Attachments" => ["FileName", "MimeType", "ContentLength", "Url"],
			"HistoryAndNotes" => ["Changes", "Details", "User"],
			"Accounts" => ["Code", "Name", "Type", "Status", "Description"],
			"BrandingThemes" => ["Name", "SortOrder"],
			"Budgets" => ["Description", "Type"],
			"ContactGroups" => ["Name", "Status", "Contacts"],
			"Currencies" => ["Code", "Description"],
			"Employees" => ["FirstName", "LastName", "Status", "Email", "Phone", "Mobile"],
			"Organisations" => ["Name", "LegalName", "OrganisationType", "OrganisationStatus", "Version"],
			"TaxRates" => ["Name", "TaxType", "Status", "DisplayTaxRate", "EffectiveRate"],
			"TrackingCategories" => ["Name", "Status", "TrackingOptions"],
			"XeroUsers" => ["FirstName", "LastName", "EmailAddress", "OrganisationRole"],
			_ => []
		};

	/// <summary>
	/// Party fields mostly use the virtual headers, so contact, user, invoice and account names
	/// come from ResolveVirtualCellValue. The raw ID columns remain alongside them.
	/// </summary>
	private static string[] DesignedPartyFields(string sectionName) =>
		sectionName switch
		{
			"BankTransactions" or "CreditNotes" or "Prepayments" or "Overpayments" => ["ContactName", "ContactID"],
			"PurchaseOrders" => ["_poContactName", "ContactID"],
			"Quotes" => ["_quoteContactName", "ContactID"],
			"Receipts" => ["_receiptContactName", "_receiptUserName", "ContactID", "UserID"],
			"RepeatingInvoices" => ["_riContactName", "ContactID"],
			"Payments" => ["_invoiceNumber", "_accountNumber", "InvoiceID", "AccountID"],
			"ExpenseClaims" => ["UserName", "UserID"],
			"Attachments" => ["ParentSection", "ParentName", "ParentDate", "ParentId"],
			"HistoryAndNotes" => ["ParentSection", "ParentName", "ParentDate", "ParentId"],
			_ => []
		};

	/// <summary>
	/// Accounting fields mix raw columns with virtual totals. Amount-like names among them are
	/// currency-formatted by FormatDesignedField.
	/// </summary>
	private static string[] DesignedAccountingFields(string sectionName) =>
		sectionName switch
		{
			"Accounts" => ["TaxType", "ReportingCode", "ReportingCodeName", "Class", "SystemAccount", "BankAccountNumber", "CurrencyCode", "EnablePaymentsToAccount", "ShowInExpenseClaims"],
			"BankTransactions" => ["BankAccountName", "BankAccountCode", "_accountNumber", "CurrencyCode", "SubTotal", "TotalTax", "Total"],
			"BankTransfers" => ["FromBankAccountCode", "FromBankAccountName", "ToBankAccountCode", "ToBankAccountName", "Amount", "CurrencyRate"],
			"BatchPayments" => ["BankAccountNumber", "TotalAmount", "Details"],
			"CreditNotes" or "Prepayments" or "Overpayments" => ["CurrencyCode", "SubTotal", "TotalTax", "Total", "RemainingCredit"],
			"ExpenseClaims" => ["AmountDue", "AmountPaid"],
			"Journals" => ["_totalDebits", "_totalCredits"],
			"JournalLines" => ["AccountCode", "AccountName", "NetAmount", "GrossAmount", "TaxAmount", "TaxType", "TaxName"],
			"ManualJournals" => ["LineAmountTypes", "_attachmentCount"],
			"Payments" => ["Amount", "BankAmount", "CurrencyRate"],
			"Receipts" or "PurchaseOrders" or "Quotes" or "RepeatingInvoices" => ["CurrencyCode", "SubTotal", "TotalTax", "Total"],
			"TaxRates" => ["CanApplyToAssets", "CanApplyToEquity", "CanApplyToExpenses", "CanApplyToLiabilities", "CanApplyToRevenue"],
			_ => []
		};

	/// <summary>
	/// Only repeating invoices carry schedule columns, so every other section gets an empty list
	/// and no Schedule group.
	/// </summary>
	private static string[] DesignedScheduleFields(string sectionName) =>
		sectionName == "RepeatingInvoices"
			? ["Schedule_Period", "Schedule_Unit", "Schedule_DueDate", "Schedule_DueDateType", "Schedule_StartDate", "Schedule_NextScheduledDate", "Schedule_EndDate"]
			: [];

	/// <summary>
	/// Some lists name both UpdatedDateUtc and UpdatedDateUTC, or both CreatedDate spellings, so
	/// whichever column spelling the row uses is picked up.
	/// </summary>
	private static string[] DesignedDateFields(string sectionName) =>
		sectionName switch
		{
			"CreditNotes" => ["Date", "FullyPaidOnDate", "UpdatedDateUtc"],
			"PurchaseOrders" => ["Date", "DeliveryDate", "UpdatedDateUtc"],
			"Quotes" => ["Date", "ExpiryDate", "UpdatedDateUtc"],
			"Receipts" => ["Date", "CreatedDateUtc", "UpdatedDateUtc"],
			"Prepayments" or "Payments" or "BankTransactions" or "BankTransfers" or "BatchPayments" or "Overpayments" => ["Date", "UpdatedDateUtc"],
			"ExpenseClaims" => ["Date", "PaymentDueDate", "ReportingDate", "UpdatedDateUtc"],
			"Journals" => ["JournalDate", "CreatedDateUTC"],
			"ManualJournals" => ["Date", "UpdatedDateUtc"],
			"HistoryAndNotes" => ["DateUTC"],
			"BrandingThemes" => ["CreatedDateUtc"],
			"Organisations" or "Budgets" or "LinkedTransactions" or "XeroUsers" => ["CreatedDateUTC", "UpdatedDateUtc", "UpdatedDateUTC"],
			_ => []
		};

	/// <summary>
	/// Builds one titled group. Facts are de-duplicated by display label with ordinal comparison,
	/// keeping the first occurrence in list order, so two fields that map to the same label show
	/// once. Empty groups are not added.
	/// </summary>
	private void AddDesignedSection(
		List<DesignedRecordSectionViewModel> sections,
		string title,
		string sectionName,
		IReadOnlyDictionary<string, string> row,
		IReadOnlySet<string> piiColumns,
		IReadOnlyDictionary<string, string> accountMap,
		IReadOnlyList<string> fields)
	{
		var facts = fields
			.Select(field => BuildDesignedFact(sectionName, row, field, piiColumns, accountMap))
			.Where(fact => fact is not null)
			.Cast<DesignedRecordFactViewModel>()
			.GroupBy(fact => fact.Label, StringComparer.Ordinal)
			.Select(group => group.First())
			.ToList();
		if (facts.Count > 0)
		{
			sections.Add(new DesignedRecordSectionViewModel(title, facts));
		}
	}

	/// <summary>
	/// Returns null for blank or "-" values so callers can filter them out. Fields whose names end
	/// in "AccountCode", such as FromBankAccountCode, are shown through AccountLabel using the
	/// shared code-to-name map.
	/// </summary>
	private DesignedRecordFactViewModel? BuildDesignedFact(
		string sectionName,
		IReadOnlyDictionary<string, string> row,
		string field,
		IReadOnlySet<string> piiColumns,
		IReadOnlyDictionary<string, string> accountMap)
	{
		var rawValue = FormatDesignedField(sectionName, row, field, piiColumns);
		if (string.IsNullOrWhiteSpace(rawValue) || rawValue == "-")
		{
			return null;
		}

		var value = (field.EndsWith("AccountCode", StringComparison.Ordinal) || field is "AccountCode" or "BankAccountCode" or "FromBankAccountCode" or "ToBankAccountCode")
			? AccountLabel(rawValue, accountMap)
			: rawValue;

		return new DesignedRecordFactViewModel(DisplayHeaderLabel(field), value);
	}

	/// <summary>
	/// Virtual headers go through ResolveVirtualCellValue and real columns through FormatRecordCell
	/// with the PII set. The result is then formatted by name pattern.
	/// </summary>
	private string FormatDesignedField(
		string sectionName,
		IReadOnlyDictionary<string, string> row,
		string field,
		IReadOnlySet<string> piiColumns)
	{
		var value = IsSupportedRecordVirtualHeader(field)
			? ResolveVirtualCellValue(sectionName, row, field)
			: FormatRecordCell(row, field, piiColumns);
		// A blank value returns an empty string, which BuildDesignedFact treats as no fact.
		if (string.IsNullOrWhiteSpace(value))
		{
			return "";
		}

		// The date test comes first and is case-insensitive, so any name containing "Date" (for
		// example Schedule_NextScheduledDate or PaymentDueDate) is formatted as a date even if it
		// also matches an amount pattern.
		if (field.Contains("Date", StringComparison.OrdinalIgnoreCase))
		{
			return FormatDateLabel(value);
		}

		// Substring checks are case-insensitive, so "_totalDebits", "SubTotal", "AmountDue" and
		// "RemainingCredit" all take the currency path.
		if (field.Contains("Amount", StringComparison.OrdinalIgnoreCase)
			|| field.Contains("Total", StringComparison.OrdinalIgnoreCase)
			|| field.Contains("Credit", StringComparison.OrdinalIgnoreCase)
			|| field is "NetAmount" or "GrossAmount" or "TaxAmount")
		{
			// The currency here comes from the row's CurrencyCode, then Currency, then the
			// organisation base currency, then "AUD".
			return FormatCurrency(value, FirstNonEmpty(Value(row, "CurrencyCode"), Value(row, "Currency"), OrganisationBaseCurrency(), "AUD"));
		}

		return value;
	}
}
