/*
 * Immutable display models for record detail screens: an invoice with its line items and payments,
 * a contact, an item, and a generic designed-record layout built from facts, sections, line items,
 * totals and relationships. Each constructor stores already-formatted strings and lists without
 * checking them, and the only logic is in derived properties. The Has* string flags all treat
 * null, empty, whitespace and the literal "-" as absent. The Has* list flags read Count, so every
 * list passed in must be non-null. Contact count labels use the invariant culture, so they look
 * the same under every user locale.
 */
using System.Collections.Generic;
using System.Globalization;
using GardeVo.QuareVik.Core;
using System.ComponentModel;

namespace GardeVo.QuareVik.App.ViewModels;

/// <summary>
/// Holds an invoice's header, contact block, dates, totals and child lists as ready-to-show text.
/// Amounts arrive preformatted and nothing here parses or sums them, so SubTotal, TotalTax and
/// Total are never checked against each other or against LineItems.
/// </summary>
public sealed class InvoiceRecordDetailViewModel
{
    /// <summary>
    /// Arguments are assigned positionally. With 21 parameters, nearly all strings, swapping two
    /// arguments at a call site still compiles and silently shows the wrong value, so callers must
    /// follow this order exactly.
    /// </summary>
    public InvoiceRecordDetailViewModel(string documentLabel, string number, string status, string type, string currency, string contactLabel, string contactName, string contactSubtitle, string issueDate, string dueDate, string paidDate, string reference, string lineAmountTypes, string subTotal, string totalTax, string total, string amountPaid, string amountCredited, string amountDue, IReadOnlyList<InvoiceLineItemViewModel> lineItems, IReadOnlyList<InvoiceRelatedPaymentViewModel> payments)
    {
        DocumentLabel = documentLabel;
        Number = number;
        Status = status;
        Type = type;
        Currency = currency;
        ContactLabel = contactLabel;
        ContactName = contactName;
        ContactSubtitle = contactSubtitle;
        IssueDate = issueDate;
        DueDate = dueDate;
        PaidDate = paidDate;
        Reference = reference;
        LineAmountTypes = lineAmountTypes;
        SubTotal = subTotal;
        TotalTax = totalTax;
        Total = total;
        AmountPaid = amountPaid;
        AmountCredited = amountCredited;
        AmountDue = amountDue;
        LineItems = lineItems;
        Payments = payments;
    }

    public string DocumentLabel { get; }
    public string Number { get; }
    public string Status { get; }
    public string Type { get; }
    public string Currency { get; }
    public string ContactLabel { get; }
    public string ContactName { get; }
    public string ContactSubtitle { get; }
    public string IssueDate { get; }
    public string DueDate { get; }
    public string PaidDate { get; }
    /// <summary>
    /// A PaidDate of "-" gives false here, the same as null or whitespace, so a dash placeholder
    /// counts as no paid date.
    /// </summary>
    public bool HasPaidDate => !string.IsNullOrWhiteSpace(PaidDate) && PaidDate != "-";
    public string Reference { get; }
    public bool HasReference => !string.IsNullOrWhiteSpace(Reference) && Reference != "-";
    public string LineAmountTypes { get; }
    public string SubTotal { get; }
    public string TotalTax { get; }
    public string Total { get; }
    public string AmountPaid { get; }
    /// <summary>
    /// AmountPaid and AmountCredited get absence flags, but AmountDue, Total, SubTotal and TotalTax
    /// have none and are exposed as given.
    /// </summary>
    public bool HasAmountPaid => !string.IsNullOrWhiteSpace(AmountPaid) && AmountPaid != "-";
    public string AmountCredited { get; }
    public bool HasAmountCredited => !string.IsNullOrWhiteSpace(AmountCredited) && AmountCredited != "-";
    public string AmountDue { get; }
    public IReadOnlyList<InvoiceLineItemViewModel> LineItems { get; }
    /// <summary>
    /// An empty list yields false. A null list passed to the constructor makes this throw
    /// NullReferenceException when read, and the same holds for HasPayments.
    /// </summary>
    public bool HasLineItems => LineItems.Count > 0;
    public IReadOnlyList<InvoiceRelatedPaymentViewModel> Payments { get; }
    public bool HasPayments => Payments.Count > 0;
}

/// <summary>
/// One invoice line as display strings. Quantity, UnitAmount, TaxAmount and LineAmount are not
/// multiplied or cross-checked here.
/// </summary>
public sealed class InvoiceLineItemViewModel
{
    public InvoiceLineItemViewModel(string description, string quantity, string unitAmount, string account, string tracking, string taxAmount, string lineAmount)
    {
        Description = description;
        Quantity = quantity;
        UnitAmount = unitAmount;
        Account = account;
        Tracking = tracking;
        TaxAmount = taxAmount;
        LineAmount = lineAmount;
    }

    public string Description { get; }
    public string Quantity { get; }
    public string UnitAmount { get; }
    public string Account { get; }
    public string Tracking { get; }
    public string TaxAmount { get; }
    public string LineAmount { get; }
}

/// <summary>
/// One payment row under an invoice. None of its five strings has an absence flag, so blanks or
/// dashes pass through unchanged.
/// </summary>
public sealed class InvoiceRelatedPaymentViewModel
{
    public InvoiceRelatedPaymentViewModel(string date, string amount, string type, string status, string reference)
    {
        Date = date;
        Amount = amount;
        Type = type;
        Status = status;
        Reference = reference;
    }

    public string Date { get; }
    public string Amount { get; }
    public string Type { get; }
    public string Status { get; }
    public string Reference { get; }
}

/// <summary>
/// Contact detail. Most text fields pair with a Has flag that uses the blank-or-"-" rule, but Name
/// has none. IsCustomer and IsSupplier are independent, so a contact may be both or neither.
/// </summary>
public sealed class ContactRecordDetailViewModel
{
    /// <summary>
    /// Twenty-three positional parameters, many of the same type. The four counts are ints and are
    /// stored without range checks, so negative values are kept as given.
    /// </summary>
    public ContactRecordDetailViewModel(string name, string fullName, string status, bool isCustomer, bool isSupplier, string currency, string email, string contactNumber, string phone, string mobile, string website, string accountNumber, string taxNumber, string bankAccountDetails, string accountsReceivableTaxType, string accountsPayableTaxType, IReadOnlyList<string> physicalAddressLines, IReadOnlyList<string> postalAddressLines, int invoiceCount, int creditNoteCount, int bankTransactionCount, int receiptCount, string updated)
    {
        Name = name;
        FullName = fullName;
        Status = status;
        IsCustomer = isCustomer;
        IsSupplier = isSupplier;
        Currency = currency;
        Email = email;
        ContactNumber = contactNumber;
        Phone = phone;
        Mobile = mobile;
        Website = website;
        AccountNumber = accountNumber;
        TaxNumber = taxNumber;
        BankAccountDetails = bankAccountDetails;
        AccountsReceivableTaxType = accountsReceivableTaxType;
        AccountsPayableTaxType = accountsPayableTaxType;
        PhysicalAddressLines = physicalAddressLines;
        PostalAddressLines = postalAddressLines;
        InvoiceCount = invoiceCount;
        CreditNoteCount = creditNoteCount;
        BankTransactionCount = bankTransactionCount;
        ReceiptCount = receiptCount;
        Updated = updated;
    }

    public string Name { get; }
    public string FullName { get; }
    public bool HasFullName => !string.IsNullOrWhiteSpace(FullName) && FullName != "-";
    public string Status { get; }
    public bool HasStatus => !string.IsNullOrWhiteSpace(Status) && Status != "-";
    public bool IsCustomer { get; }
    public bool IsSupplier { get; }
    public string Currency { get; }
    public bool HasCurrency => !string.IsNullOrWhiteSpace(Currency) && Currency != "-";
    public string Email { get; }
    public bool HasEmail => !string.IsNullOrWhiteSpace(Email) && Email != "-";
    public string ContactNumber { get; }
    public bool HasContactNumber => !string.IsNullOrWhiteSpace(ContactNumber) && ContactNumber != "-";
    public string Phone { get; }
    public bool HasPhone => !string.IsNullOrWhiteSpace(Phone) && Phone != "-";
    public string Mobile { get; }
    public bool HasMobile => !string.IsNullOrWhiteSpace(Mobile) && Mobile != "-";
    public string Website { get; }
    public bool HasWebsite => !string.IsNullOrWhiteSpace(Website) && Website != "-";
    public string AccountNumber { get; }
    public bool HasAccountNumber => !string.IsNullOrWhiteSpace(AccountNumber) && AccountNumber != "-";
    public string TaxNumber { get; }
    public bool HasTaxNumber => !string.IsNullOrWhiteSpace(TaxNumber) && TaxNumber != "-";
    public string BankAccountDetails { get; }
    public bool HasBankAccountDetails => !string.IsNullOrWhiteSpace(BankAccountDetails) && BankAccountDetails != "-";
    public string AccountsReceivableTaxType { get; }
    public bool HasAccountsReceivableTaxType => !string.IsNullOrWhiteSpace(AccountsReceivableTaxType) && AccountsReceivableTaxType != "-";
    public string AccountsPayableTaxType { get; }
    public bool HasAccountsPayableTaxType => !string.IsNullOrWhiteSpace(AccountsPayableTaxType) && AccountsPayableTaxType != "-";
    public IReadOnlyList<string> PhysicalAddressLines { get; }
    /// <summary>
    /// Absent addresses are signalled only by an empty list, not by "-". A list holding a single
    /// "-" line still reports true.
    /// </summary>
    public bool HasPhysicalAddress => PhysicalAddressLines.Count > 0;
    public IReadOnlyList<string> PostalAddressLines { get; }
    public bool HasPostalAddress => PostalAddressLines.Count > 0;
    public int InvoiceCount { get; }
    /// <summary>
    /// N0 with the invariant culture gives comma group separators and no decimals whatever the
    /// current culture is: 1234 becomes "1,234", 0 becomes "0" and -5 becomes "-5". The three other
    /// count labels below follow the same rule.
    /// </summary>
    public string InvoiceCountLabel => InvoiceCount.ToString("N0", CultureInfo.InvariantCulture);
    public int CreditNoteCount { get; }
    public string CreditNoteCountLabel => CreditNoteCount.ToString("N0", CultureInfo.InvariantCulture);
    public int BankTransactionCount { get; }
    public string BankTransactionCountLabel => BankTransactionCount.ToString("N0", CultureInfo.InvariantCulture);
    public int ReceiptCount { get; }
    public string ReceiptCountLabel => ReceiptCount.ToString("N0", CultureInfo.InvariantCulture);
    public string Updated { get; }
    public bool HasUpdated => !string.IsNullOrWhiteSpace(Updated) && Updated != "-";
}

/// <summary>
/// Item detail with separate sales and purchase sides. IsSold and IsPurchased are stored as given,
/// and the price, tax rate and account strings for a side are not cleared when its flag is false.
/// </summary>
public sealed class ItemRecordDetailViewModel
{
    public ItemRecordDetailViewModel(string code, string name, string description, string purchaseDescription, bool isSold, bool isPurchased, bool isTrackedAsInventory, string salesUnitPrice, string salesTaxRate, string salesAccount, string purchaseUnitPrice, string purchaseTaxRate, string purchaseAccount, string updated)
    {
        Code = code;
        Name = name;
        Description = description;
        PurchaseDescription = purchaseDescription;
        IsSold = isSold;
        IsPurchased = isPurchased;
        IsTrackedAsInventory = isTrackedAsInventory;
        SalesUnitPrice = salesUnitPrice;
        SalesTaxRate = salesTaxRate;
        SalesAccount = salesAccount;
        PurchaseUnitPrice = purchaseUnitPrice;
        PurchaseTaxRate = purchaseTaxRate;
        PurchaseAccount = purchaseAccount;
        Updated = updated;
    }

    public string Code { get; }
    public string Name { get; }
    public string Description { get; }
    /// <summary>
    /// Description and PurchaseDescription are the only item texts with absence flags, and they use
    /// the same blank-or-"-" rule as the other models.
    /// </summary>
    public bool HasDescription => !string.IsNullOrWhiteSpace(Description) && Description != "-";
    public string PurchaseDescription { get; }
    public bool HasPurchaseDescription => !string.IsNullOrWhiteSpace(PurchaseDescription) && PurchaseDescription != "-";
    public bool IsSold { get; }
    public bool IsPurchased { get; }
    public bool IsTrackedAsInventory { get; }
    public string SalesUnitPrice { get; }
    public string SalesTaxRate { get; }
    public string SalesAccount { get; }
    public string PurchaseUnitPrice { get; }
    public string PurchaseTaxRate { get; }
    public string PurchaseAccount { get; }
    public string Updated { get; }
    public bool HasUpdated => !string.IsNullOrWhiteSpace(Updated) && Updated != "-";
}

/// <summary>
/// Generic detail layout. A title block and a primary amount sit above ordered lists of hero facts,
/// titled field sections, line items, totals and relationships. Each list has a Count-based Has
/// flag, so an empty list is the way to omit a block.
/// </summary>
public sealed class DesignedRecordDetailViewModel
{
    /// <summary>
    /// Every argument is stored as passed, with no copying or null checks. The lists keep the
    /// caller's order, which is the order they are exposed in.
    /// </summary>
    public DesignedRecordDetailViewModel(
        string sectionName,
        string kindLabel,
        string title,
        string subtitle,
        string status,
        string type,
        string currency,
        string primaryAmountLabel,
        string primaryAmount,
        IReadOnlyList<DesignedRecordFactViewModel> heroFacts,
        IReadOnlyList<DesignedRecordSectionViewModel> sections,
        IReadOnlyList<DesignedRecordLineItemViewModel> lineItems,
        IReadOnlyList<DesignedRecordTotalViewModel> totals,
        IReadOnlyList<DesignedRecordRelationshipViewModel> relationships)
    {
        SectionName = sectionName;
        KindLabel = kindLabel;
        Title = title;
        Subtitle = subtitle;
        Status = status;
        Type = type;
        Currency = currency;
        PrimaryAmountLabel = primaryAmountLabel;
        PrimaryAmount = primaryAmount;
        HeroFacts = heroFacts;
        Sections = sections;
        LineItems = lineItems;
        Totals = totals;
        Relationships = relationships;
    }

    public string SectionName { get; }
    public string KindLabel { get; }
    public string Title { get; }
    public string Subtitle { get; }
    public bool HasSubtitle => !string.IsNullOrWhiteSpace(Subtitle) && Subtitle != "-";
    public string Status { get; }
    public bool HasStatus => !string.IsNullOrWhiteSpace(Status) && Status != "-";
    public string Type { get; }
    public bool HasType => !string.IsNullOrWhiteSpace(Type) && Type != "-";
    public string Currency { get; }
    public bool HasCurrency => !string.IsNullOrWhiteSpace(Currency) && Currency != "-";
    public string PrimaryAmountLabel { get; }
    public string PrimaryAmount { get; }
    /// <summary>
    /// Only the amount is tested. PrimaryAmountLabel has no flag, so a label supplied with a "-"
    /// amount still reports false here.
    /// </summary>
    public bool HasPrimaryAmount => !string.IsNullOrWhiteSpace(PrimaryAmount) && PrimaryAmount != "-";
    public IReadOnlyList<DesignedRecordFactViewModel> HeroFacts { get; }
    /// <summary>
    /// Like the other list flags in this class, this throws if a null list was given.
    /// </summary>
    public bool HasHeroFacts => HeroFacts.Count > 0;
    public IReadOnlyList<DesignedRecordSectionViewModel> Sections { get; }
    public bool HasSections => Sections.Count > 0;
    public IReadOnlyList<DesignedRecordLineItemViewModel> LineItems { get; }
    public bool HasLineItems => LineItems.Count > 0;
    public IReadOnlyList<DesignedRecordTotalViewModel> Totals { get; }
    public bool HasTotals => Totals.Count > 0;
    public IReadOnlyList<DesignedRecordRelationshipViewModel> Relationships { get; }
    public bool HasRelationships => Relationships.Count > 0;
}

/// <summary>
/// Label/value pair used both for HeroFacts and for the Fields of each section.
/// </summary>
public sealed class DesignedRecordFactViewModel
{
    public DesignedRecordFactViewModel(string label, string value)
    {
        Label = label;
        Value = value;
    }

    public string Label { get; }
    public string Value { get; }
}

/// <summary>
/// Titled group of facts. It has no flag of its own, so a section with an empty Fields list is
/// still counted by HasSections.
/// </summary>
public sealed class DesignedRecordSectionViewModel
{
    public DesignedRecordSectionViewModel(string title, IReadOnlyList<DesignedRecordFactViewModel> fields)
    {
        Title = title;
        Fields = fields;
    }

    public string Title { get; }
    public IReadOnlyList<DesignedRecordFactViewModel> Fields { get; }
}

/// <summary>
/// Generic line row. It has a single Tax column and no tracking column, unlike the invoice-specific
/// line model.
/// </summary>
public sealed class DesignedRecordLineItemViewModel
{
    public DesignedRecordLineItemViewModel(string description, string quantity, string unitAmount, string account, string tax, string amount)
    {
        Description = description;
        Quantity = quantity;
        UnitAmount = unitAmount;
        Account = account;
        Tax = tax;
        Amount = amount;
    }

    public string Description { get; }
    public string Quantity { get; }
    public string UnitAmount { get; }
    public string Account { get; }
    public string Tax { get; }
    public string Amount { get; }
}

public sealed class DesignedRecordTotalViewModel
{
    /// <summary>
    /// Emphasis is off unless the caller asks for it. Nothing here limits how many totals in a list
    /// carry the flag.
    /// </summary>
    public DesignedRecordTotalViewModel(string label, string amount, bool isEmphasis = false)
    {
        Label = label;
        Amount = amount;
        IsEmphasis = isEmphasis;
    }

    public string Label { get; }
    public string Amount { get; }
    public bool IsEmphasis { get; }
}

/// <summary>
/// Same label/value shape as a fact but a separate type, so relationship rows cannot be mixed into
/// fact lists.
/// </summary>
public sealed class DesignedRecordRelationshipViewModel
{
    public DesignedRecordRelationshipViewModel(string label, string value)
    {
        Label = label;
        Value = value;
    }

    public string Label { get; }
    public string Value { get; }
}

/// <summary>
/// Pairs a label and summary with a section name and an integer row index. The index is stored
/// without a range check.
/// </summary>
public sealed class RelatedRecordLinkViewModel
{
    public RelatedRecordLinkViewModel(string label, string sectionName, int rowIndex, string summary)
    {
        Label = label;
        SectionName = sectionName;
        RowIndex = rowIndex;
        Summary = summary;
    }

    public string Label { get; }
    public string SectionName { get; }
    public int RowIndex { get; }
    public string Summary { get; }
}
