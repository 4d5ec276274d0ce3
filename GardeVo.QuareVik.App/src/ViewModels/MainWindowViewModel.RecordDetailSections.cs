/*
 * Turns one record row, a map from column name to string, into the view models a detail pane
 * shows. The row can become field sections, line items, totals and relationships, or a dedicated
 * contact, item or invoice detail. Values pass through FormatRecordCell or virtual-header
 * resolution, where PII columns can be masked. Date and money formatting come next, and account
 * codes become labels from an account map. The methods only read shared state:
 * CurrentReportData.Tables, IsPiiVisible, MaskedValue and PageSize. Blank values are either
 * dropped or shown as placeholders such as "-".
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GardeVo.QuareVik.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Returns the accounting field names for a section, in display order. An unknown section name
    /// gets an empty array, so AddDesignedSection adds no section for it. Names with a leading
    /// underscore, like the others, go through the virtual-header check in FormatDesignedField.
    /// </summary>
    private static string[] DesignedAccountingFields(string sectionName)
    {
        // Several sections share one list through "or" patterns. For example, CreditNotes,
        // Prepayments and Overpayments all get the five currency and total fields.
        return sectionName switch
        {
            "Accounts" =>
            [
                "TaxType",
                "ReportingCode",
                "ReportingCodeName",
                "Class",
                "SystemAccount",
                "BankAccountNumber",
                "CurrencyCode",
                "EnablePaymentsToAccount",
                "ShowInExpenseClaims",
            ],
            "BankTransactions" =>
            [
                "BankAccountName",
                "BankAccountCode",
                "_accountNumber",
                "CurrencyCode",
                "SubTotal",
                "TotalTax",
                "Total",
            ],
            "BankTransfers" =>
            [
                "FromBankAccountCode",
                "FromBankAccountName",
                "ToBankAccountCode",
                "ToBankAccountName",
                "Amount",
                "CurrencyRate",
            ],
            "BatchPayments" => ["BankAccountNumber", "TotalAmount", "Details"],
            "CreditNotes" or "Prepayments" or "Overpayments" =>
            [
                "CurrencyCode",
                "SubTotal",
                "TotalTax",
                "Total",
                "RemainingCredit",
            ],
            "ExpenseClaims" => ["AmountDue", "AmountPaid"],
            "Journals" => ["_totalDebits", "_totalCredits"],
            "JournalLines" =>
            [
                "AccountCode",
                "AccountName",
                "NetAmount",
                "GrossAmount",
                "TaxAmount",
                "TaxType",
                "TaxName",
            ],
            "ManualJournals" => ["LineAmountTypes", "_attachmentCount"],
            "Payments" => ["Amount", "BankAmount", "CurrencyRate"],
            "Receipts" or "PurchaseOrders" or "Quotes" or "RepeatingInvoices" =>
            [
                "CurrencyCode",
                "SubTotal",
                "TotalTax",
                "Total",
            ],
            "TaxRates" =>
            [
                "CanApplyToAssets",
                "CanApplyToEquity",
                "CanApplyToExpenses",
                "CanApplyToLiabilities",
                "CanApplyToRevenue",
            ],
            _ => Array.Empty<string>(),
        };
    }

    /// <summary>
    /// Only RepeatingInvoices has schedule fields. Every other section gets an empty array and
    /// therefore no schedule section.
    /// </summary>
    private static string[] DesignedScheduleFields(string sectionName)
    {
        // Each schedule name contains "Date" or not. That decides whether FormatDesignedField
        // formats it as a date or returns it raw.
        return sectionName == "RepeatingInvoices"
            ?
            [
                "Schedule_Period",
                "Schedule_Unit",
                "Schedule_DueDate",
                "Schedule_DueDateType",
                "Schedule_StartDate",
                "Schedule_NextScheduledDate",
                "Schedule_EndDate",
            ]
            : Array.Empty<string>();
    }

    /// <summary>
    /// Lists the date columns for each section. Organisations, Budgets, LinkedTransactions and
    /// XeroUsers list both UpdatedDateUtc and UpdatedDateUTC, so whichever casing the row carries
    /// gets shown.
    /// </summary>
    private static string[] DesignedDateFields(string sectionName)
    {
        return sectionName switch
        {
            "CreditNotes" => ["Date", "FullyPaidOnDate", "UpdatedDateUtc"],
            "PurchaseOrders" => ["Date", "DeliveryDate", "UpdatedDateUtc"],
            "Quotes" => ["Date", "ExpiryDate", "UpdatedDateUtc"],
            "Receipts" => ["Date", "CreatedDateUtc", "UpdatedDateUtc"],
            "Prepayments" or
            "Payments" or
            "BankTransactions" or
            "BankTransfers" or
            "BatchPayments" or
            "Overpayments" => ["Date", "UpdatedDateUtc"],
            "ExpenseClaims" => ["Date", "PaymentDueDate", "ReportingDate", "UpdatedDateUtc"],
            "Journals" => ["JournalDate", "CreatedDateUTC"],
            "ManualJournals" => ["Date", "UpdatedDateUtc"],
            "HistoryAndNotes" => ["DateUTC"],
            "BrandingThemes" => ["CreatedDateUtc"],
            "Organisations" or
            "Budgets" or
            "LinkedTransactions" or
            "XeroUsers" => ["CreatedDateUTC", "UpdatedDateUtc", "UpdatedDateUTC"],
            _ => Array.Empty<string>(),
        };
    }

    /// <summary>
    /// Builds one titled section from a field list. When no field yields a displayable value, the
    /// section is not appended, so callers never see empty sections.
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
        // Fields that format to nothing return null from BuildDesignedFact and are filtered out.
        // The GroupBy keeps only the first fact per label, compared ordinally, so two fields that
        // DisplayHeaderLabel turns into the same label show once, in their original order.
        List<DesignedRecordFactViewModel> facts = fields
            .Select(field => BuildDesignedFact(sectionName, row, field, piiColumns, accountMap))
            .Where(fact => fact != null)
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
    /// Returns null when the formatted value is blank or the "-" placeholder. AddDesignedSection
    /// relies on that null to drop the field.
    /// </summary>
    private DesignedRecordFactViewModel? BuildDesignedFact(
        string sectionName,
        IReadOnlyDictionary<string, string> row,
        string field,
        IReadOnlySet<string> piiColumns,
        IReadOnlyDictionary<string, string> accountMap)
    {
        string value = FormatDesignedField(sectionName, row, field, piiColumns);
        if (string.IsNullOrWhiteSpace(value) || value == "-")
        {
            return null;
        }

        // Any field ending in "AccountCode" counts as an account code, for example
        // FromBankAccountCode or SalesDetailsAccountCode. Its value is swapped for the
        // AccountLabel text built from the account map.
        bool isAccountCode =
            field.EndsWith("AccountCode", StringComparison.Ordinal) ||
            field == "AccountCode" ||
            field == "BankAccountCode" ||
            field == "FromBankAccountCode" ||
            field == "ToBankAccountCode";
        if (isAccountCode)
        {
            value = AccountLabel(value, accountMap);
        }

        // The fact's label comes from DisplayHeaderLabel, not the raw column name. Facts that
        // share a label are collapsed in AddDesignedSection.
        return new DesignedRecordFactViewModel(DisplayHeaderLabel(field), value);
    }

    /// <summary>
    /// Resolves a field to display text in three steps: a date rule first, then a money rule,
    /// otherwise the raw text. Whitespace-only input returns "" so BuildDesignedFact can drop it.
    /// </summary>
    private string FormatDesignedField(
        string sectionName,
        IReadOnlyDictionary<string, string> row,
        string field,
        IReadOnlySet<string> piiColumns)
    {
        // Virtual headers are computed from the whole row by ResolveVirtualCellValue and bypass
        // PII masking. Ordinary columns go through FormatRecordCell, which masks PII columns and
        // returns "" for missing ones.
        string raw = IsSupportedRecordVirtualHeader(field)
            ? ResolveVirtualCellValue(sectionName, row, field)
            : FormatRecordCell(row, field, piiColumns);
        if (string.IsNullOrWhiteSpace(raw))
        {
            return "";
        }

        // The date test runs before the money test. So "FullyPaidOnDate" or "PaymentDueDate" is
        // formatted as a date even though it also contains "Paid" or "Due".
        if (field.Contains("Date", StringComparison.OrdinalIgnoreCase))
        {
            return FormatDateLabel(raw);
        }

        // Money is detected by substring, case-insensitively. "TotalTax", "_totalDebits" and
        // "RemainingCredit" all match, while "CurrencyRate" matches none and is returned raw.
        bool isMoney = field.Contains("Amount", StringComparison.OrdinalIgnoreCase) ||
                       field.Contains("Total", StringComparison.OrdinalIgnoreCase) ||
                       field.Contains("Credit", StringComparison.OrdinalIgnoreCase) ||
                       field == "NetAmount" ||
                       field == "GrossAmount" ||
                       field == "TaxAmount";
        if (isMoney)
        {
            // The currency falls back through four sources: the row's CurrencyCode, then its
            // Currency, then the organisation's base currency, then the literal "AUD".
            return FormatCurrency(
                raw,
                FirstNonEmpty(Value(row, "CurrencyCode"), Value(row, "Currency"),
                              OrganisationBaseCurrency(), "AUD"));
        }

        return raw;
    }

    /// <summary>
    /// Builds the table rows for a record's line items. The currency and account map are passed in
    /// by the caller rather than derived here.
    /// </summary>
    private List<DesignedRecordLineItemViewModel> BuildDesignedLineItems(
        string sectionName,
        IReadOnlyDictionary<string, string> row,
        string currency,
        IReadOnlyDictionary<string, string> accountMap)
    {
        // Only the first non-empty line-item column is parsed. A row holding both LineItems and
        // another list column shows just LineItems.
        IReadOnlyList<IReadOnlyDictionary<string, string>> items =
            ParseInvoiceLineItems(FirstNonEmpty(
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

        // Journals usually carry no embedded lines. In that case the lines come from the separate
        // JournalLines table, matched ordinally on JournalNumber. The fallback runs only when
        // nothing was parsed from the row itself.
        if (items.Count == 0 && sectionName == "Journals" &&
            CurrentReportData.Tables.TryGetValue("JournalLines", out GardeVo.QuareVik.Core.TableData lines))
        {
            string journalNumber = Value(row, "JournalNumber");
            items = lines.Rows
                .Where(line => string.Equals(Value(line, "JournalNumber"), journalNumber, StringComparison.Ordinal))
                .Cast<IReadOnlyDictionary<string, string>>()
                .ToList();
        }

        // Each line falls back through alternative column names. The description defaults to "-"
        // and the quantity to "1". The tax column prefers TaxType or TaxName and shows TaxAmount
        // only if positive, otherwise "-". The amount takes the first of LineAmount, GrossAmount,
        // NetAmount and Amount.
        return items
            .Select(item => new DesignedRecordLineItemViewModel(
                FirstNonEmpty(Value(item, "Description"), Value(item, "Name"),
                              Value(item, "AccountName"), Value(item, "ContactName"), "-"),
                FormatQuantity(FirstNonEmpty(Value(item, "Quantity"), Value(item, "Units"), "1")),
                FormatCurrency(FirstNonEmpty(Value(item, "UnitAmount"), Value(item, "UnitPrice"), Value(item, "Rate")), currency),
                AccountLabel(FirstNonEmpty(Value(item, "AccountCode"), Value(item, "Code")), accountMap),
                FirstNonEmpty(Value(item, "TaxType"), Value(item, "TaxName"), FormatCurrencyIfPositive(Value(item, "TaxAmount"), currency), "-"),
                FormatCurrency(FirstNonEmpty(Value(item, "LineAmount"), Value(item, "GrossAmount"),
                                             Value(item, "NetAmount"), Value(item, "Amount")), currency)))
            .ToList();
    }

    /// <summary>
    /// Picks which summary figures a section shows. Sections not listed in the switch get the
    /// invoice-style set from SubTotal to RemainingCredit.
    /// </summary>
    private List<DesignedRecordTotalViewModel> BuildDesignedTotals(
        string sectionName,
        IReadOnlyDictionary<string, string> row,
        string currency)
    {
        string[] candidates = sectionName switch
        {
            "Payments" => ["Amount", "BankAmount", "CurrencyRate"],
            "BankTransfers" => ["Amount", "CurrencyRate"],
            "BatchPayments" => ["TotalAmount"],
            "Journals" => ["_totalDebits", "_totalCredits"],
            "JournalLines" => ["NetAmount", "GrossAmount", "TaxAmount"],
            "ExpenseClaims" => ["AmountDue", "AmountPaid"],
            _ => ["SubTotal", "TotalTax", "Total", "AmountPaid", "AmountCredited", "AmountDue", "RemainingCredit"],
        };

        // A candidate with no value is skipped, so the list can be shorter than the candidate
        // array or empty.
        List<DesignedRecordTotalViewModel> totals = new();
        foreach (string candidate in candidates)
        {
            // Virtual totals such as "_totalDebits" are computed from the row. Real columns are
            // read unformatted with Value, so no PII masking applies here.
            string raw = IsSupportedRecordVirtualHeader(candidate)
                ? ResolveVirtualCellValue(sectionName, row, candidate)
                : Value(row, candidate);
            if (string.IsNullOrWhiteSpace(raw))
            {
                continue;
            }

            // Rates are left as the raw text and not shown as currency. For example, a Payments
            // row with Amount "100", no BankAmount and CurrencyRate "1.5" gives two totals: Amount
            // formatted as money and CurrencyRate as "1.5".
            bool isRate = candidate.Contains("Rate", StringComparison.OrdinalIgnoreCase);
            string value = isRate ? raw : FormatCurrency(raw, currency);
            // The third argument flags the emphasised totals: Total, AmountDue, RemainingCredit
            // and the two journal sums. Everything else displays as an ordinary line.
            totals.Add(new DesignedRecordTotalViewModel(
                DisplayHeaderLabel(candidate),
                value,
                candidate == "Total" || candidate == "AmountDue" || candidate == "RemainingCredit" || candidate == "_totalDebits" || candidate == "_totalCredits"));
        }

        return totals;
    }

    /// <summary>
    /// Builds relationship rows in a fixed order: attachments, then invoice, contact, user, source
    /// and target. Each one appears only when it has a value.
    /// </summary>
    private List<DesignedRecordRelationshipViewModel> BuildDesignedRelationships(
        string sectionName,
        IReadOnlyDictionary<string, string> row)
    {
        List<DesignedRecordRelationshipViewModel> relationships = new();
        int attachmentCount = CountAttachments(sectionName, row);
        if (attachmentCount > 0)
        {
            // The count is formatted with "N0" and the invariant culture, so 1234 shows as "1,234"
            // whatever the user's locale.
            relationships.Add(new DesignedRecordRelationshipViewModel(
                "Attachments",
                attachmentCount.ToString("N0", System.Globalization.CultureInfo.InvariantCulture)));
        }

        AddRelationship(relationships, "Invoice", ResolveInvoiceNumber(row));
        AddRelationship(relationships, "Contact", ResolveContactName(row));
        AddRelationship(relationships, "User", ResolveUserName(row));
        // Source and Target prefer the transaction ID and fall back to the line-item ID.
        AddRelationship(relationships, "Source", FirstNonEmpty(Value(row, "SourceTransactionID"),
                                                              Value(row, "SourceLineItemID")));
        AddRelationship(relationships, "Target", FirstNonEmpty(Value(row, "TargetTransactionID"),
                                                              Value(row, "TargetLineItemID")));

        return relationships;
    }

    /// <summary>
    /// Skips blank values, which keeps empty relationships out of the list.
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
    /// Reads the base currency from the first row of OrganisationDetails, or else from the first
    /// row of Organisations. If that first OrganisationDetails row exists but has both currency
    /// columns blank, the result is "" and Organisations is not consulted. With neither table the
    /// result is "", which lets FormatDesignedField fall through to "AUD".
    /// </summary>
    private string OrganisationBaseCurrency()
    {
        if (CurrentReportData.Tables.TryGetValue("OrganisationDetails", out GardeVo.QuareVik.Core.TableData details) &&
            details.Rows.Count > 0)
        {
            return FirstNonEmpty(
                Value(details.Rows[0], "BaseCurrency"),
                Value(details.Rows[0], "DefaultCurrency"));
        }

        if (CurrentReportData.Tables.TryGetValue("Organisations", out GardeVo.QuareVik.Core.TableData organisations) &&
            organisations.Rows.Count > 0)
        {
            return FirstNonEmpty(
                Value(organisations.Rows[0], "BaseCurrency"),
                Value(organisations.Rows[0], "DefaultCurrency"));
        }

        return "";
    }

    /// <summary>
    /// Maps a contact row onto the contact detail view model. Identifying and personal fields go
    /// through FormatRecordCell so PII masking applies. Status, currency, website and tax types are
    /// read raw with a "-" default.
    /// </summary>
    private ContactRecordDetailViewModel BuildContactRecordDetail(
        IReadOnlyDictionary<string, string> contact,
        IReadOnlySet<string> piiColumns)
    {
        string name = FirstNonEmpty(FormatRecordCell(contact, "Name", piiColumns), "Unnamed contact");
        // Joins first and last name with a space, skipping blank or "-" parts. A contact with only
        // a last name gets just that name, and one with neither gets "".
        string personName = string.Join(
            " ",
            new[]
                {
                    FormatRecordCell(contact, "FirstName", piiColumns),
                    FormatRecordCell(contact, "LastName", piiColumns),
                }
                .Where(value => !string.IsNullOrWhiteSpace(value) && value != "-"));
        // Every ID form the contact carries is collected once, so the activity counts below match
        // rows whichever ID column those rows use.
        HashSet<string> identityValues = ContactIdentityValues(contact);

        // The four counts scan the Invoices, CreditNotes, BankTransactions and Receipts tables for
        // rows whose ContactId or ContactID is one of the contact's IDs.
        return new ContactRecordDetailViewModel(
            name,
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
            CountRowsByContactId("Invoices", identityValues),
            CountRowsByContactId("CreditNotes", identityValues),
            CountRowsByContactId("BankTransactions", identityValues),
            CountRowsByContactId("Receipts", identityValues),
            FormatDateLabel(FirstNonEmpty(Value(contact, "UpdatedDateUtc"), Value(contact, "UpdatedDateUTC"))));
    }

    /// <summary>
    /// Maps an item row onto the item detail view model. Each price, tax type and account code is
    /// taken from a flat prefixed column, then an alternative column, then a nested SalesDetails or
    /// PurchaseDetails object.
    /// </summary>
    private ItemRecordDetailViewModel BuildItemRecordDetail(
        IReadOnlyDictionary<string, string> item,
        IReadOnlySet<string> piiColumns)
    {
        // Unlike OrganisationBaseCurrency, only OrganisationDetails is checked here. When that
        // table is missing, empty or has no BaseCurrency, the currency is "AUD". The empty
        // dictionary lets Value run when the table has no rows.
        string currency = CurrentReportData.Tables.TryGetValue("OrganisationDetails", out GardeVo.QuareVik.Core.TableData details)
            ? FirstNonEmpty(Value(details.Rows.FirstOrDefault() ?? new Dictionary<string, string>(), "BaseCurrency"), "AUD")
            : "AUD";
        // The account map turns the sales and purchase account codes into labels through
        // AccountLabel.
        Dictionary<string, string> accountMap = BuildAccountCodeNameMap();
        string salesAccountCode = FirstNonEmpty(
            Value(item, "SalesDetailsAccountCode"),
            Value(item, "SalesAccountCode"),
            NestedObjectValue(item, "SalesDetails", "AccountCode"));
        string purchaseAccountCode = FirstNonEmpty(
            Value(item, "PurchaseDetailsAccountCode"),
            Value(item, "PurchaseAccountCode"),
            NestedObjectValue(item, "PurchaseDetails", "AccountCode"));

        // The item name falls back from the masked Name to the raw Code and then to "Unnamed
        // item".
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
    /// Maps an invoice row onto the invoice detail view model. This covers its contact, line items
    /// and up to PageSize related payments. The invoice's own currency wins over the organisation's
    /// base currency, with "AUD" last.
    /// </summary>
    private InvoiceRecordDetailViewModel BuildInvoiceRecordDetail(
        IReadOnlyDictionary<string, string> invoice,
        IReadOnlySet<string> invoicePiiColumns)
    {
        // An empty dictionary stands in for a missing or empty OrganisationDetails table so that
        // Value(org, ...) can still be called.
        IReadOnlyDictionary<string, string> org = CurrentReportData.Tables.TryGetValue("OrganisationDetails", out GardeVo.QuareVik.Core.TableData details)
            ? details.Rows.FirstOrDefault() ?? new Dictionary<string, string>()
            : new Dictionary<string, string>();
        string currency = FirstNonEmpty(Value(invoice, "CurrencyCode"), Value(org, "BaseCurrency"), "AUD");
        string type = Value(invoice, "Type");
        // Type "ACCPAY", matched case-insensitively, switches the heading to "Bill" and the party
        // label to "Supplier". Any other type, including a blank one, gives "Invoice" and
        // "Customer".
        bool isAccounting = string.Equals(type, "ACCPAY", StringComparison.OrdinalIgnoreCase);
        IReadOnlyDictionary<string, string>? contact = ResolveContact(invoice);
        // The contact name first comes from the invoice's own ContactName, masked by the invoice
        // table's PII columns. Next it comes from the resolved contact's Name, masked by the
        // Contacts table's PII columns. The last fallback is "N/A".
        string contactName = FirstNonEmpty(
            FormatInvoiceCell(invoice, "ContactName", invoicePiiColumns),
            FormatContactCell(contact, "Name"),
            "N/A");
        string contactDetail = BuildContactSubtitle(contact);
        Dictionary<string, string> accountMap = BuildAccountCodeNameMap();
        // The invoice's line items are parsed from its InvoiceLineItems column and each one goes
        // through BuildInvoiceLineItem with the same currency and account map.
        List<InvoiceLineItemViewModel> lineItems = ParseInvoiceLineItems(Value(invoice, "InvoiceLineItems"))
            .Select(item => BuildInvoiceLineItem(item, currency, accountMap))
            .ToList();
        // Related payments are capped at PageSize. Each payment amount is shown in the invoice's
        // currency.
        List<InvoiceRelatedPaymentViewModel> payments = RelatedInvoicePayments(invoice)
            .Take(PageSize)
            .Select(payment => new InvoiceRelatedPaymentViewModel(
                FormatDateLabel(Value(payment, "Date")),
                FormatCurrency(Value(payment, "Amount"), currency),
                FirstNonEmpty(Value(payment, "PaymentType"), "-"),
                FirstNonEmpty(Value(payment, "Status"), "-"),
                FirstNonEmpty(Value(payment, "Reference"), "-")))
            .ToList();

        // The displayed number falls back from InvoiceNumber to XeroId to Id, and then to
        // "unknown".
        return new InvoiceRecordDetailViewModel(
            isAccounting ? "Bill" : "Invoice",
            FirstNonEmpty(Value(invoice, "InvoiceNumber"), Value(invoice, "XeroId"), Value(invoice, "Id"), "unknown"),
            FirstNonEmpty(Value(invoice, "Status"), "-"),
            FirstNonEmpty(type, "-"),
            currency,
            isAccounting ? "Supplier" : "Customer",
            contactName,
            contactDetail,
            FormatDateLabel(Value(invoice, "Date")),
            FormatDateLabel(Value(invoice, "DueDate")),
            FormatDateLabel(Value(invoice, "FullyPaidOnDate")),
            FirstNonEmpty(Value(invoice, "Reference"), "-"),
            FirstNonEmpty(Value(invoice, "LineAmountTypes"), "-"),
            FormatCurrency(Value(invoice, "SubTotal"), currency),
            FormatCurrency(Value(invoice, "TotalTax"), currency),
            FormatCurrency(Value(invoice, "Total"), currency),
            FormatCurrencyIfPositive(Value(invoice, "AmountPaid"), currency),
            FormatCurrencyIfPositive(Value(invoice, "AmountCredited"), currency),
            FormatCurrency(Value(invoice, "AmountDue"), currency),
            lineItems,
            payments);
    }

    /// <summary>
    /// Returns "" for a header the row lacks, so callers can chain it into FirstNonEmpty.
    /// </summary>
    private string FormatInvoiceCell(
        IReadOnlyDictionary<string, string> row,
        string header,
        IReadOnlySet<string> piiColumns)
    {
        return row.ContainsKey(header) ? FormatCell(row, header, piiColumns) : "";
    }

    /// <summary>
    /// Like FormatInvoiceCell, but it also turns a whitespace-only formatted result into "".
    /// Callers then see a single empty value.
    /// </summary>
    private string FormatRecordCell(
        IReadOnlyDictionary<string, string> row,
        string header,
        IReadOnlySet<string> piiColumns)
    {
        if (!row.ContainsKey(header))
        {
            return "";
        }

        string value = FormatCell(row, header, piiColumns);
        return string.IsNullOrWhiteSpace(value) ? "" : value;
    }

    /// <summary>
    /// Finds the Contacts row whose XeroId, Id or ContactID equals the invoice's contact ID,
    /// compared ordinally. The result is null when the invoice has no contact ID, when there is no
    /// Contacts table, or when nothing matches.
    /// </summary>
    private IReadOnlyDictionary<string, string>? ResolveContact(IReadOnlyDictionary<string, string> invoice)
    {
        string contactId = FirstNonEmpty(Value(invoice, "ContactId"), Value(invoice, "ContactID"));
        if (string.IsNullOrWhiteSpace(contactId) ||
            !CurrentReportData.Tables.TryGetValue("Contacts", out GardeVo.QuareVik.Core.TableData contacts))
        {
            return null;
        }

        return contacts.Rows.FirstOrDefault(contact =>
            string.Equals(Value(contact, "XeroId"), contactId, StringComparison.Ordinal) ||
            string.Equals(Value(contact, "Id"), contactId, StringComparison.Ordinal) ||
            string.Equals(Value(contact, "ContactID"), contactId, StringComparison.Ordinal));
    }

    /// <summary>
    /// Returns "" for a null contact, a missing header or a blank value. Otherwise it applies the
    /// Contacts table's PII column set, which is rebuilt on every call.
    /// </summary>
    private string FormatContactCell(IReadOnlyDictionary<string, string>? contact, string header)
    {
        if (contact == null || !contact.TryGetValue(header, out string? value) || string.IsNullOrWhiteSpace(value))
        {
            return "";
        }

        HashSet<string> piiColumns = CurrentReportData.Tables.TryGetValue("Contacts", out GardeVo.QuareVik.Core.TableData contacts)
            ? contacts.PiiColumns.ToHashSet(StringComparer.Ordinal)
            : new HashSet<string>(StringComparer.Ordinal);
        // Values in PII columns are replaced by MaskedValue unless IsPiiVisible is set.
        return IsPiiVisible || !piiColumns.Contains(header) ? value : MaskedValue;
    }

    /// <summary>
    /// Joins the email and contact number with " · ". A masked value is not blank, so it still
    /// appears as MaskedValue. When both are empty, a fixed placeholder sentence is returned.
    /// </summary>
    private string BuildContactSubtitle(IReadOnlyDictionary<string, string>? contact)
    {
        var parts = new[]
            {
                FormatContactCell(contact, "EmailAddress"),
                FormatContactCell(contact, "ContactNumber"),
            }
            .Where(part => !string.IsNullOrWhiteSpace(part))
            .ToList();

        return parts.Count > 0 ? string.Join(" · ", parts) : "No contact details in this workspace";
    }

    /// <summary>
    /// Blank IDs are left out and equal IDs collapse in the ordinal set. A contact with no IDs
    /// gives an empty set, and CountRowsByContactId treats that as zero matches.
    /// </summary>
    private static HashSet<string> ContactIdentityValues(IReadOnlyDictionary<string, string> contact)
    {
        return new[]
            {
                Value(contact, "XeroId"),
                Value(contact, "Id"),
                Value(contact, "ContactID"),
                Value(contact, "ContactId"),
            }
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>
    /// Counts the rows of a table that point at the given contact. The result is zero when there
    /// are no IDs or the table is absent.
    /// </summary>
    private int CountRowsByContactId(string tableName, IReadOnlySet<string> contactIds)
    {
        if (contactIds.Count == 0 ||
            !CurrentReportData.Tables.TryGetValue(tableName, out GardeVo.QuareVik.Core.TableData table))
        {
            return 0;
        }

        // A row matches if either its ContactId or its ContactID column is in the set. Blank
        // values were left out of the set, so rows without a contact never match.
        return table.Rows.Count(row =>
            contactIds.Contains(Value(row, "ContactId")) ||
            contactIds.Contains(Value(row, "ContactID")));
    }
}
