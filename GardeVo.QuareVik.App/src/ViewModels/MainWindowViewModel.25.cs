/*
 * Builds the display models for the record detail panes from string-keyed rows of the current
 * report data. The designed record view gets its line items, totals and relationship links from
 * BuildDesignedLineItems, BuildDesignedTotals and BuildDesignedRelationships. Contact, item and
 * invoice pages each gather a model from one source row plus lookups into other tables, such as
 * Accounts for account names, Contacts for masking rules, and Payments and Invoices for links and
 * counts. All lookups read the shared CurrentReportData.Tables by name and treat a missing table
 * as having no rows. The results are plain string labels, with "-" or a fixed phrase standing in
 * for blanks.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GardeVo.QuareVik.Core;

namespace GardeVo.QuareVik.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Turns one record row into display line items; the currency and account map passed in are
    /// used only for formatting, not for filtering.
    /// </summary>
    private List<DesignedRecordLineItemViewModel> BuildDesignedLineItems(
        string                   sectionName,
        IReadOnlyDictionary<string, string> row,
        string                   currency,
        IReadOnlyDictionary<string, string> accountMap)
    {
        // Line items may sit in any of these columns, depending on the record kind, and they are
        // offered to FirstNonEmpty in this order, so if a row fills more than one, the order
        // decides which is parsed.
        var parsedItems = ParseInvoiceLineItems(FirstNonEmpty(
            Value(row, "LineItems"),
            Value(row, "BankTransactionLineItems"),
            Value(row, "CreditNoteLineItems"),
            Value(row, "ManualJournalLineItems"),
            Value(row, "OverpaymentLineItems"),
            Value(row, "PrepaymentLineItems"),
            Value(row, "PurchaseOrderLineItems"),
            Value(row, "QuoteLineItems"),
            Value(row, "RepeatingInvoiceLineItems"),
            Value(row, "ExpenseClaimReceipts"),
            Value(row, "JournalLines"),
            Value(row, "ReceiptLineItems"),
            Value(row, "TrackingOptions"),
            Value(row, "Options"),
            Value(row, "Contacts")));

        // Journal rows can carry no embedded lines, so their lines are taken from the separate
        // JournalLines table instead, but only when nothing was parsed and that table was loaded.
        if (parsedItems.Count == 0 && sectionName == "Journals" && CurrentReportData.Tables.TryGetValue("JournalLines", out var journalLines))
        {
            var journalNumber = Value(row, "JournalNumber");
            // Journal numbers are compared ordinally and case-sensitively; the Cast gives these
            // rows the same dictionary type as the parsed items, so the list can replace
            // parsedItems.
            parsedItems = journalLines.Rows
                .Where(line => string.Equals(Value(line, "JournalNumber"), journalNumber, StringComparison.Ordinal))
                .Cast<IReadOnlyDictionary<string, string>>()
                .ToList();
        }

        // Each item maps to six display columns, each filled from alternative column names;
        // quantity falls back to the text "1" before FormatQuantity sees it, and the description
        // and tax columns fall back to "-".
        return parsedItems.Select(item => new DesignedRecordLineItemViewModel(
                FirstNonEmpty(Value(item, "Description"), Value(item, "Name"), Value(item, "AccountName"), Value(item, "ContactName"), "-"),
                FormatQuantity(FirstNonEmpty(Value(item, "Quantity"), Value(item, "Units"), "1")),
                FormatCurrency(FirstNonEmpty(Value(item, "UnitAmount"), Value(item, "UnitPrice"), Value(item, "Rate")), currency),
                AccountLabel(FirstNonEmpty(Value(item, "AccountCode"), Value(item, "Code")), accountMap),
                FirstNonEmpty(Value(item, "TaxType"), Value(item, "TaxName"), FormatCurrencyIfPositive(Value(item, "TaxAmount"), currency), "-"),
                FormatCurrency(FirstNonEmpty(Value(item, "LineAmount"), Value(item, "GrossAmount"), Value(item, "NetAmount"), Value(item, "Amount")), currency)))
            .ToList();
    }

    /// <summary>
    /// Builds the totals footer for a record; the headers tried depend on the section, and blank
    /// values yield no row.
    /// </summary>
    private List<DesignedRecordTotalViewModel> BuildDesignedTotals(
        string                   sectionName,
        IReadOnlyDictionary<string, string> row,
        string                   currency)
    {
        // Sections not listed here get the invoice-style headers; Journals uses the two
        // underscore-prefixed headers, which are not row columns but computed values.
        string[] headers = sectionName switch
        {
            "Payments"      => new[] { "Amount", "BankAmount", "CurrencyRate" },
            "BankTransfers" => new[] { "Amount", "CurrencyRate" },
            "BatchPayments" => new[] { "TotalAmount" },
            "Journals"      => new[] { "_totalDebits", "_totalCredits" },
            "JournalLines"  => new[] { "NetAmount", "GrossAmount", "TaxAmount" },
            "ExpenseClaims" => new[] { "AmountDue", "AmountPaid" },
            _ => new[] { "SubTotal", "TotalTax", "Total", "AmountPaid", "AmountCredited", "AmountDue", "RemainingCredit" }
        };
        var totals = new List<DesignedRecordTotalViewModel>();
        foreach (var header in headers)
        {
            // Virtual headers such as _totalDebits are computed by ResolveVirtualCellValue from
            // the section and row, while all other headers are read straight from the row.
            var isVirtual = IsSupportedRecordVirtualHeader(header);
            var value = isVirtual
                ? ResolveVirtualCellValue(sectionName, row, header)
                : Value(row, header);
            // Skipping blanks keeps the footer to the totals that were actually found, so a
            // section can return an empty list.
            if (string.IsNullOrWhiteSpace(value))
            {
                continue;
            }

            // Any header with "Rate" in it, in any case, is shown raw, not as money; for example a
            // Payments row with Amount "100", a blank BankAmount and CurrencyRate "1.5" gives two
            // totals, a formatted Amount and a raw CurrencyRate.
            var isCurrency = !header.Contains("Rate", StringComparison.OrdinalIgnoreCase);
            var formattedValue = isCurrency ? FormatCurrency(value, currency) : value;
            // The third argument flags the headline totals (Total, AmountDue, RemainingCredit and
            // the two journal sums); every other total passes false.
            totals.Add(new DesignedRecordTotalViewModel(
                DisplayHeaderLabel(header),
                formattedValue,
                header == "Total" || header == "AmountDue" || header == "RemainingCredit" || header == "_totalDebits" || header == "_totalCredits"));
        }

        return totals;
    }

    /// <summary>
    /// Collects label and value pairs that link a record to related data, in a fixed order, leaving
    /// out any that are blank.
    /// </summary>
    private List<DesignedRecordRelationshipViewModel> BuildDesignedRelationships(
        string                   sectionName,
        IReadOnlyDictionary<string, string> row)
    {
        var relationships = new List<DesignedRecordRelationshipViewModel>();

        // The attachment count is shown only when positive, formatted with group separators in the
        // invariant culture, so 1234 shows as "1,234" whatever the user's locale.
        var attachmentCount = CountAttachments(sectionName, row);

        if (attachmentCount > 0)
        {
            relationships.Add(new DesignedRecordRelationshipViewModel("Attachments", attachmentCount.ToString("N0", CultureInfo.InvariantCulture)));
        }

        // Each link is added in this order through AddRelationship, which drops any blank value,
        // so a record with no links returns an empty list.
        AddRelationship(relationships, "Invoice", ResolveInvoiceNumber(row));
        AddRelationship(relationships, "Contact", ResolveContactName(row));
        AddRelationship(relationships, "User", ResolveUserName(row));
        AddRelationship(relationships, "Source", FirstNonEmpty(Value(row, "SourceTransactionID"), Value(row, "SourceLineItemID")));
        AddRelationship(relationships, "Target", FirstNonEmpty(Value(row, "TargetTransactionID"), Value(row, "TargetLineItemID")));
        return relationships;
    }

    /// <summary>
    /// Appends a relationship only when its value has visible text; whitespace-only values are
    /// dropped as well.
    /// </summary>
    private static void AddRelationship(
        List<DesignedRecordRelationshipViewModel> relationships,
        string label,
        string value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            relationships.Add(new DesignedRecordRelationshipViewModel(label, value));
        }
    }

    /// <summary>
    /// Reads the base currency from the first row of OrganisationDetails, or failing that
    /// Organisations; a later row is never consulted.
    /// </summary>
    private string OrganisationBaseCurrency()
    {
        if (CurrentReportData.Tables.TryGetValue("OrganisationDetails", out var orgTable) && orgTable.Rows.Count > 0)
        {
            return FirstNonEmpty(Value(orgTable.Rows[0], "BaseCurrency"), Value(orgTable.Rows[0], "DefaultCurrency"));
        }

        if (CurrentReportData.Tables.TryGetValue("Organisations", out var orgsTable) && orgsTable.Rows.Count > 0)
        {
            return FirstNonEmpty(Value(orgsTable.Rows[0], "BaseCurrency"), Value(orgsTable.Rows[0], "DefaultCurrency"));
        }

        // With neither table loaded, or both empty, the result is an empty string, not a default
        // currency code.
        return "";
    }

    /// <summary>
    /// Builds the contact page model; PII-marked fields go through FormatRecordCell, so they can
    /// come back masked, while status, currency, website and tax types are read raw.
    /// </summary>
    private ContactRecordDetailViewModel BuildContactRecordDetail(
        IReadOnlyDictionary<string, string> contact,
        IReadOnlySet<string> piiColumns)
    {
        var displayName = FirstNonEmpty(FormatRecordCell(contact, "Name", piiColumns), "Unnamed contact");
        // The parts are joined with a space after dropping blanks and "-"; a contact with only a
        // first name gets just that name, with no trailing space.
        var personName = string.Join(" ", new[]
        {
            FormatRecordCell(contact, "FirstName", piiColumns),
            FormatRecordCell(contact, "LastName", piiColumns)
        }.Where(value => !string.IsNullOrWhiteSpace(value) && value != "-"));
        // All known identity values of the contact are collected so that rows in other tables
        // linked by any of them are counted.
        var contactIds = ContactIdentityValues(contact);

        // The four counts scan whole tables on every call; the updated date accepts either casing
        // of the UTC suffix.
        return new ContactRecordDetailViewModel(
            displayName,
            personName,
            FirstNonEmpty(Value(contact, "ContactsStatus"), Value(contact, "ContactStatus"), "-"),
            IsTruthy(Value(contact, "IsCustomer")),
            IsTruthy(Value(contact, "IsSupplier")),
            FirstNonEmpty(Value(contact, "DefaultCurrency"), "-"),
            FormatRecordCell(contact, "EmailAddress", piiColumns),
            FormatRecordCell(contact, "ContactNumber", piiColumns),
            FormatRecordCell(contact, "TelephonePhoneNumber", piiColumns),
            FormatRecordCell(contact, "MobilePhoneNumber", piiColumns),
            FirstNonEmpty(Value(contact, "Website"), "-"),
            FormatRecordCell(contact, "AccountNumber", piiColumns),
            FormatRecordCell(contact, "TaxNumber", piiColumns),
            FormatRecordCell(contact, "BankAccountDetails", piiColumns),
            FirstNonEmpty(Value(contact, "AccountsReceivableTaxType"), "-"),
            FirstNonEmpty(Value(contact, "AccountsPayableTaxType"), "-"),
            AddressLines(contact, "PhysicalAddress", piiColumns),
            AddressLines(contact, "PostalAddress", piiColumns),
            CountRowsByContactId("Invoices", contactIds),
            CountRowsByContactId("CreditNotes", contactIds),
            CountRowsByContactId("BankTransactions", contactIds),
            CountRowsByContactId("Receipts", contactIds),
            FormatDateLabel(FirstNonEmpty(Value(contact, "UpdatedDateUtc"), Value(contact, "UpdatedDateUTC"))));
    }

    /// <summary>
    /// Builds the item page model; sales and purchase fields may come from flattened columns or
    /// from a nested JSON object column.
    /// </summary>
    private ItemRecordDetailViewModel BuildItemRecordDetail(
        IReadOnlyDictionary<string, string> item,
        IReadOnlySet<string> piiColumns)
    {
        // Only OrganisationDetails and its BaseCurrency are consulted here, with "AUD" used when
        // the table is missing, empty, or has no base currency; an empty table gets a blank
        // dictionary, so Value still gets a row.
        var currency = CurrentReportData.Tables.TryGetValue("OrganisationDetails", out var orgTable)
            ? FirstNonEmpty(Value(orgTable.Rows.FirstOrDefault() ?? new Dictionary<string, string>(), "BaseCurrency"), "AUD")
            : "AUD";
        var accountMap = BuildAccountCodeNameMap();
        // The flattened column names are tried before the JSON object in SalesDetails, so a filled
        // flat column wins.
        var salesAccountCode = FirstNonEmpty(
            Value(item, "SalesDetailsAccountCode"),
            Value(item, "SalesAccountCode"),
            NestedObjectValue(item, "SalesDetails", "AccountCode"));
        var purchaseAccountCode = FirstNonEmpty(
            Value(item, "PurchaseDetailsAccountCode"),
            Value(item, "PurchaseAccountCode"),
            NestedObjectValue(item, "PurchaseDetails", "AccountCode"));

        return new ItemRecordDetailViewModel(
            FirstNonEmpty(Value(item, "Code"), "-"),
            FirstNonEmpty(FormatRecordCell(item, "Name", piiColumns), Value(item, "Code"), "Unnamed item"),
            FirstNonEmpty(FormatRecordCell(item, "Description", piiColumns), "-"),
            FirstNonEmpty(FormatRecordCell(item, "PurchaseDescription", piiColumns), "-"),
            IsTruthy(Value(item, "IsSold")),
            IsTruthy(Value(item, "IsPurchased")),
            IsTruthy(Value(item, "IsTrackedAsInventory")),
            FormatCurrency(FirstNonEmpty(Value(item, "SalesDetailsUnitPrice"), Value(item, "SalesUnitPrice"), NestedObjectValue(item, "SalesDetails", "UnitPrice")), currency),
            FirstNonEmpty(Value(item, "SalesDetailsTaxType"), Value(item, "SaleTaxRate"), Value(item, "SalesTaxRate"), NestedObjectValue(item, "SalesDetails", "TaxType"), "-"),
            AccountLabel(salesAccountCode, accountMap),
            FormatCurrency(FirstNonEmpty(Value(item, "PurchaseDetailsUnitPrice"), Value(item, "PurchaseUnitPrice"), NestedObjectValue(item, "PurchaseDetails", "UnitPrice")), currency),
            FirstNonEmpty(Value(item, "PurchaseDetailsTaxType"), Value(item, "PurchaseTaxRate"), NestedObjectValue(item, "PurchaseDetails", "TaxType"), "-"),
            AccountLabel(purchaseAccountCode, accountMap),
            FormatDateLabel(FirstNonEmpty(Value(item, "UpdatedDateUtc"), Value(item, "UpdatedDateUTC"))));
    }

    /// <summary>
    /// Builds the invoice or bill page model from one invoice row, joined to organisation, contact,
    /// account and payment data.
    /// </summary>
    private InvoiceRecordDetailViewModel BuildInvoiceRecordDetail(
        IReadOnlyDictionary<string, string> invoice,
        IReadOnlySet<string>       invoicePiiColumns)
    {
        // An empty dictionary stands in for a missing organisation row, so the lookups below read
        // from it in the same way.
        var organisation = CurrentReportData.Tables.TryGetValue("OrganisationDetails", out var orgTable)
            ? orgTable.Rows.FirstOrDefault() ?? new Dictionary<string, string>()
            : new Dictionary<string, string>();
        // The invoice's own currency is preferred, then the organisation base currency, then
        // "AUD".
        var currency = FirstNonEmpty(Value(invoice, "CurrencyCode"), Value(organisation, "BaseCurrency"), "AUD");
        var type = Value(invoice, "Type");
        // Only Type ACCPAY, in any case, is treated as a bill; it switches the title to "Bill" and
        // the contact label to "Supplier", and every other type is shown as an invoice.
        var isBill = string.Equals(type, "ACCPAY", StringComparison.OrdinalIgnoreCase);
        var contact = ResolveContact(invoice);
        // The name on the invoice row wins over the linked contact's name; "N/A" is used when
        // neither is present or the contact is not found.
        var contactName = FirstNonEmpty(
            FormatInvoiceCell(invoice, "ContactName", invoicePiiColumns),
            FormatContactCell(contact, "Name"),
            "N/A");
        var contactSubtitle = BuildContactSubtitle(contact);
        var accountMap = BuildAccountCodeNameMap();

        // Unlike the designed view, invoices parse only the InvoiceLineItems column.
        var lineItems = ParseInvoiceLineItems(Value(invoice, "InvoiceLineItems"))
            .Select(item => BuildInvoiceLineItem(item, currency, accountMap))
            .ToList();

        // At most 20 payments are shown, in the order they appear in the Payments table.
        List<InvoiceRelatedPaymentViewModel> relatedPayments = RelatedInvoicePayments(invoice)
            .Take(20)
            .Select(payment => new InvoiceRelatedPaymentViewModel(
                FormatDateLabel(Value(payment, "Date")),
                FormatCurrency(Value(payment, "Amount"), currency),
                FirstNonEmpty(Value(payment, "PaymentType"), "-"),
                FirstNonEmpty(Value(payment, "Status"), "-"),
                FirstNonEmpty(Value(payment, "Reference"), "-")))
            .ToList();

        return new InvoiceRecordDetailViewModel(
            Title: isBill ? "Bill" : "Invoice",
            InvoiceNumber: FirstNonEmpty(Value(invoice, "InvoiceNumber"), Value(invoice, "XeroId"), Value(invoice, "Id"), "unknown"),
            Status: FirstNonEmpty(Value(invoice, "Status"), "-"),
            Type: FirstNonEmpty(type, "-"),
            Currency: currency,
            ContactLabel: isBill ? "Supplier" : "Customer",
            ContactName: contactName,
            ContactSubtitle: contactSubtitle,
            IssueDateLabel: FormatDateLabel(Value(invoice, "Date")),
            DueDateLabel: FormatDateLabel(Value(invoice, "DueDate")),
            PaidDateLabel: FormatDateLabel(Value(invoice, "FullyPaidOnDate")),
            Reference: FirstNonEmpty(Value(invoice, "Reference"), "-"),
            LineAmountTypes: FirstNonEmpty(Value(invoice, "LineAmountTypes"), "-"),
            SubtotalLabel: FormatCurrency(Value(invoice, "SubTotal"), currency),
            TaxLabel: FormatCurrency(Value(invoice, "TotalTax"), currency),
            TotalLabel: FormatCurrency(Value(invoice, "Total"), currency),
            AmountPaidLabel: FormatCurrencyIfPositive(Value(invoice, "AmountPaid"), currency),
            AmountCreditedLabel: FormatCurrencyIfPositive(Value(invoice, "AmountCredited"), currency),
            AmountDueLabel: FormatCurrency(Value(invoice, "AmountDue"), currency),
            LineItems: lineItems,
            RelatedPayments: relatedPayments);
    }

    /// <summary>
    /// A column the row lacks gives an empty string without calling FormatCell, so the
    /// FirstNonEmpty callers move on to their next candidate.
    /// </summary>
    private string FormatInvoiceCell(
        IReadOnlyDictionary<string, string> row,
        string                   header,
        IReadOnlySet<string>       piiColumns)
    {
        if (!row.ContainsKey(header))
        {
            return string.Empty;
        }

        return FormatCell(row, header, piiColumns);
    }

    /// <summary>
    /// Like FormatInvoiceCell, but a whitespace-only formatted result also becomes empty, so
    /// callers' fallbacks such as "Unnamed contact" take effect.
    /// </summary>
    private string FormatRecordCell(
        IReadOnlyDictionary<string, string> row,
        string                   header,
        IReadOnlySet<string>       piiColumns)
    {
        if (!row.ContainsKey(header))
        {
            return string.Empty;
        }

        var value = FormatCell(row, header, piiColumns);
        return !string.IsNullOrWhiteSpace(value) ? value : string.Empty;
    }

    /// <summary>
    /// Finds the contact row for an invoice by ID; returns null when the invoice has no contact ID,
    /// the Contacts table is absent, or no row matches.
    /// </summary>
    private IReadOnlyDictionary<string, string>? ResolveContact(
        IReadOnlyDictionary<string, string> invoice)
    {
        var contactId = FirstNonEmpty(Value(invoice, "ContactId"), Value(invoice, "ContactID"));
        if (string.IsNullOrWhiteSpace(contactId) || !CurrentReportData.Tables.TryGetValue("Contacts", out var contactsTable))
        {
            return null;
        }

        // A match in any of three identity columns counts, compared ordinally, and the first
        // matching row wins.
        return contactsTable.Rows.FirstOrDefault(contact =>
            string.Equals(Value(contact, "XeroId"), contactId, StringComparison.Ordinal)
            || string.Equals(Value(contact, "Id"), contactId, StringComparison.Ordinal)
            || string.Equals(Value(contact, "ContactID"), contactId, StringComparison.Ordinal));
    }

    /// <summary>
    /// Reads a raw contact field, masking it when the Contacts table lists it as PII and PII
    /// display is off; null contact, missing field or blank value gives an empty string.
    /// </summary>
    private string FormatContactCell(
        IReadOnlyDictionary<string, string>? contact,
        string                       header)
    {
        if (contact is null || !contact.TryGetValue(header, out var value) || string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        // The PII set is rebuilt from the Contacts table on every call; without that table, no
        // field counts as PII.
        var piiColumns = CurrentReportData.Tables.TryGetValue("Contacts", out var contactsTable)
            ? contactsTable.PiiColumns.ToHashSet(StringComparer.Ordinal)
            : new HashSet<string>(StringComparer.Ordinal);
        return IsPiiVisible || !piiColumns.Contains(header)
            ? value
            : MaskedValue;
    }

    /// <summary>
    /// Produces the line under the contact name from email and contact number, joined with " · ",
    /// or a fixed notice when both are empty.
    /// </summary>
    private string BuildContactSubtitle(
        IReadOnlyDictionary<string, string>? contact)
    {
        var detail = new[]
        {
            FormatContactCell(contact, "EmailAddress"),
            FormatContactCell(contact, "ContactNumber")
        }.Where(part => !string.IsNullOrWhiteSpace(part)).ToList();

        return detail.Count > 0
            ? string.Join(" · ", detail)
            : "No contact details in this workspace";
    }

    /// <summary>
    /// Blank values are dropped and duplicates collapse under ordinal comparison, so a contact
    /// whose IDs all hold the same value gives a one-element set.
    /// </summary>
    private static HashSet<string> ContactIdentityValues(IReadOnlyDictionary<string, string> contact) =>
        new[]
            {
                Value(contact, "XeroId"),
                Value(contact, "Id"),
                Value(contact, "ContactID"),
                Value(contact, "ContactId")
            }
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// Counts rows in the named table whose ContactId or ContactID is one of the given IDs; an
    /// empty set or a missing table gives 0.
    /// </summary>
    private int CountRowsByContactId(
        string                 tableName,
        IReadOnlySet<string> contactIds)
    {
        if (contactIds.Count == 0 || !CurrentReportData.Tables.TryGetValue(tableName, out var table))
        {
            return 0;
        }

        // Because the ID set never holds blanks, rows with no contact ID never match.
        return table.Rows.Count(row =>
            contactIds.Contains(Value(row, "ContactId"))
            || contactIds.Contains(Value(row, "ContactID")));
    }

    /// <summary>
    /// Lays out one address as display lines: up to five street lines, then a combined locality
    /// line, then the country.
    /// </summary>
    private static IReadOnlyList<string> AddressLines(
        IReadOnlyDictionary<string, string> row,
        string                   prefix,
        IReadOnlySet<string>       piiColumns)
    {
        // Street fields named in piiColumns are replaced by MaskedValue, and the rest are trimmed;
        // blank or missing fields are dropped, so an address with only Line2 gives a single line.
        var lines = new[]
            {
                $"{prefix}AttentionTo",
                $"{prefix}Line1",
                $"{prefix}Line2",
                $"{prefix}Line3",
                $"{prefix}Line4"
            }
            .Select(field => row.TryGetValue(field, out var value) && !string.IsNullOrWhiteSpace(value)
                ? piiColumns.Contains(field) ? MaskedValue : value.Trim()
                : "")
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .ToList();

        // City, region and postal code share one comma-separated line, and blanks are skipped, so
        // a blank region gives "city, postcode".
        var cityLine = string.Join(", ", new[]
        {
            Value(row, $"{prefix}City"),
            Value(row, $"{prefix}Region"),
            Value(row, $"{prefix}PostalCode")
        }.Where(value => !string.IsNullOrWhiteSpace(value)));
        if (!string.IsNullOrWhiteSpace(cityLine))
        {
            lines.Add(cityLine);
        }

        var country = Value(row, $"{prefix}Country");
        if (!string.IsNullOrWhiteSpace(country))
        {
            lines.Add(country);
        }

        return lines;
    }

    /// <summary>
    /// Maps account code to account name from the Accounts table; blank codes are skipped and the
    /// first row for a code wins over later duplicates.
    /// </summary>
    private Dictionary<string, string> BuildAccountCodeNameMap()
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        if (!CurrentReportData.Tables.TryGetValue("Accounts", out var accounts))
        {
            return result;
        }

        foreach (var account in accounts.Rows)
        {
            var code = Value(account, "Code");
            if (!string.IsNullOrWhiteSpace(code) && !result.ContainsKey(code))
            {
                result[code] = Value(account, "Name");
            }
        }

        return result;
    }

    /// <summary>
    /// Formats an account as code and name; for example code "200" named "Sales" gives "200 ·
    /// Sales", an unmapped or unnamed code gives just "200", and a blank code gives "-".
    /// </summary>
    private static string AccountLabel(
        string                   accountCode,
        IReadOnlyDictionary<string, string> accountMap)
    {
        if (string.IsNullOrWhiteSpace(accountCode))
        {
            return "-";
        }

        return accountMap.TryGetValue(accountCode, out var name) && !string.IsNullOrWhiteSpace(name)
            ? $"{accountCode} · {name}"
            : accountCode;
    }

    /// <summary>
    /// Only "true", "yes" and "1", in any case, count as true; every other value, including
    /// "false", "no" or blank, gives false.
    /// </summary>
    private static bool IsTruthy(string value) =>
        string.Equals(value, "true", StringComparison.OrdinalIgnoreCase)
        || string.Equals(value, "yes", StringComparison.OrdinalIgnoreCase)
        || string.Equals(value, "1", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Reads one field from a column holding a JSON object; blank input, a non-object root, a
    /// missing field, or malformed JSON gives an empty string.
    /// </summary>
    private static string NestedObjectValue(
        IReadOnlyDictionary<string, string> row,
        string                   objectField,
        string                   childField)
    {
        var raw = Value(row, objectField);
        if (string.IsNullOrWhiteSpace(raw))
        {
            return "";
        }

        try
        {
            using var json = System.Text.Json.JsonDocument.Parse(raw);
            if (json.RootElement.ValueKind != System.Text.Json.JsonValueKind.Object ||
                !json.RootElement.TryGetProperty(childField, out var child))
            {
                return "";
            }

            // Numbers keep their exact JSON text, so 12.50 stays "12.50"; null, objects and arrays
            // give an empty string.
            return child.ValueKind switch
            {
                System.Text.Json.JsonValueKind.String => child.GetString() ?? "",
                System.Text.Json.JsonValueKind.Number => child.GetRawText(),
                System.Text.Json.JsonValueKind.True => "true",
                System.Text.Json.JsonValueKind.False => "false",
                _ => ""
            };
        }
        catch (System.Text.Json.JsonException)
        {
            return "";
        }
    }

    /// <summary>
    /// Builds one invoice line; the account label follows the same rules as AccountLabel.
    /// </summary>
    private InvoiceLineItemViewModel BuildInvoiceLineItem(
        IReadOnlyDictionary<string, string> item,
        string                   currency,
        IReadOnlyDictionary<string, string> accountMap)
    {
        var accountCode = Value(item, "AccountCode");
        var accountLabel = string.IsNullOrWhiteSpace(accountCode)
            ? "-"
            : accountMap.TryGetValue(accountCode, out var accountName) && !string.IsNullOrWhiteSpace(accountName)
                ? $"{accountCode} · {accountName}"
                : accountCode;
        // The two tracking options are joined with " · " when both are present, each preferring
        // its Name column; with neither present the label falls back to "-".
        var tracking = string.Join(" · ", new[]
        {
            FirstNonEmpty(Value(item, "TrackingOption1Name"), Value(item, "TrackingOption1")),
            FirstNonEmpty(Value(item, "TrackingOption2Name"), Value(item, "TrackingOption2"))
        }.Where(value => !string.IsNullOrWhiteSpace(value)));

        return new InvoiceLineItemViewModel(
            Description: FirstNonEmpty(Value(item, "Description"), "-"),
            Quantity: FormatQuantity(Value(item, "Quantity")),
            UnitAmount: FormatCurrency(Value(item, "UnitAmount"), currency),
            AccountLabel: accountLabel,
            TrackingLabel: string.IsNullOrWhiteSpace(tracking) ? "-" : tracking,
            TaxAmount: FormatCurrency(Value(item, "TaxAmount"), currency),
            Amount: FormatCurrency(Value(item, "LineAmount"), currency));
    }

    /// <summary>
    /// Returns the Payments rows linked to an invoice through any of its identity values, or an
    /// empty sequence when there is no Payments table.
    /// </summary>
    private IEnumerable<IReadOnlyDictionary<string, string>> RelatedInvoicePayments(
        IReadOnlyDictionary<string, string> invoice)
    {
        if (!CurrentReportData.Tables.TryGetValue("Payments", out var paymentsTable))
        {
            return [];
        }

        // Blanks are left out so that payments with no invoice ID are never matched.
        var invoiceIds = new[]
            {
                Value(invoice, "XeroId"),
                Value(invoice, "Id"),
                Value(invoice, "InvoiceID"),
                Value(invoice, "InvoiceId")
            }
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .ToHashSet(StringComparer.Ordinal);

        // The filter is lazy and runs when the caller enumerates it, so the Take(20) in
        // BuildInvoiceRecordDetail stops after the first 20 matches.
        return paymentsTable.Rows.Where(payment =>
            invoiceIds.Contains(Value(payment, "InvoiceID"))
            || invoiceIds.Contains(Value(payment, "InvoiceId")));
    }
}
