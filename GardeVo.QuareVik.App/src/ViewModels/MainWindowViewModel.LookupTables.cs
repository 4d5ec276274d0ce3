using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Claims;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GardeVo.QuareVik.Export;
using GardeVo.QuareVik.Core.Services;
using GardeVo.QuareVik.Storage.Services;
using Duende.IdentityModel.OidcClient;

namespace GardeVo.QuareVik.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Web defaults write camelCase property names and read them case-insensitively. Indented
    /// output makes the saved-searches file larger but readable by hand.
    /// </summary>
    private static readonly JsonSerializerOptions SavedSearchJsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
    };
    /// <summary>
    /// Null-valued properties are left out, so a reader has to treat an absent property the same as
    /// null. Output is unindented.
    /// </summary>
    private static readonly JsonSerializerOptions ProtectedStandaloneJsonOptions = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = false,
    };
    /// <summary>
    /// Ordinal keys, so "accounts" finds nothing. Accounts and ChartOfAccounts share rank 30, so
    /// their relative order is left to whatever sort uses these ranks. Steps of 10 leave room to
    /// rank a new section between two existing ones.
    /// </summary>
    private static readonly Dictionary<string, int> ExploreSectionOrder = new(StringComparer.Ordinal)
    {
        ["Attachments"] = 10,
        ["BankTransactions"] = 20,
        ["Accounts"] = 30,
        ["ChartOfAccounts"] = 30,
        ["Contacts"] = 40,
        ["CreditNotes"] = 50,
        ["Currencies"] = 60,
        ["HistoryAndNotes"] = 70,
        ["Invoices"] = 80,
        ["JournalLines"] = 90,
        ["Journals"] = 100,
        ["ManualJournals"] = 110,
        ["Payments"] = 120,
        ["PurchaseOrders"] = 130,
        ["Quotes"] = 140,
        ["Receipts"] = 150,
        ["RepeatingInvoices"] = 160,
    };
    /// <summary>
    /// Ordinal, so only these exact spellings count as special.
    /// </summary>
    private static readonly HashSet<string> SpecialExploreTables = new(StringComparer.Ordinal)
    {
        "OrganisationDetails",
        "GardeVoMetadata",
    };
    /// <summary>
    /// 28 names, kept in ordinal alphabetical order. JournalLines, HistoryAndNotes and Attachments
    /// appear in the other section tables but not here.
    /// </summary>
    private static readonly string[] ExpectedXeroSections =
    [
        "Accounts",
        "BankTransactions",
        "BankTransfers",
        "BatchPayments",
        "BrandingThemes",
        "Budgets",
        "ContactGroups",
        "Contacts",
        "CreditNotes",
        "Currencies",
        "Employees",
        "ExpenseClaims",
        "Invoices",
        "Items",
        "Journals",
        "LinkedTransactions",
        "ManualJournals",
        "Organisations",
        "Overpayments",
        "Payments",
        "Prepayments",
        "PurchaseOrders",
        "Quotes",
        "Receipts",
        "RepeatingInvoices",
        "TaxRates",
        "TrackingCategories",
        "XeroUsers",
    ];
    /// <summary>
    /// Ordinal keys. Sections with no entry, such as Items or Currencies, make the indexer throw
    /// KeyNotFoundException, so lookups need TryGetValue or a fallback.
    /// </summary>
    private static readonly Dictionary<string, string[]> DataModeColumns = new(StringComparer.Ordinal)
    {
        ["Accounts"] = new[] { "Code", "Name", "Type", "TaxType", "ReportingCode" },
        ["BankTransactions"] = new[] { "Date", "Description", "Reference", "PaymentRef", "CurrencyCode", "Type", "Status", "_accountNumber", "SubTotal", "TotalTax", "Total", "_attachmentCount" },
        ["Contacts"] = new[] { "Name", "LastName", "_contactType", "_related", "_attachmentCount" },
        ["CreditNotes"] = new[] { "Date", "ContactName", "CreditNoteNumber", "Reference", "Status", "SubTotal", "TotalTax", "Total", "CurrencyCode", "_attachmentCount", "RemainingCredit", "SentToContact" },
        ["Invoices"] = new[] { "InvoiceNumber", "Date", "ContactName", "Type", "Reference", "DueDate", "FullyPaidOnDate", "AmountDue", "Status", "SentToContact", "_attachmentCount", "SubTotal", "TotalTax", "Total" },
        ["Journals"] = new[] { "JournalNumber", "JournalDate", "Reference", "SourceType", "_totalDebits", "_totalCredits" },
        ["JournalLines"] = new[] { "JournalNumber", "AccountCode", "AccountName", "Description", "NetAmount", "GrossAmount", "TaxAmount", "TaxType", "TaxName" },
        ["ManualJournals"] = new[] { "Id", "Status", "Date", "_attachmentCount", "LineAmountTypes", "Narration", "ShowOnCashBasisReports", "UpdatedDateUtc" },
        ["Payments"] = new[] { "Id", "Status", "Date", "_accountNumber", "Amount", "CurrencyRate", "_invoiceNumber", "PaymentType", "Reference", "UpdatedDateUtc" },
        ["PurchaseOrders"] = new[] { "Id", "PurchaseOrderNumber", "Status", "Date", "DeliveryDate", "_poContactName", "Reference", "SubTotal", "TotalTax", "Total", "CurrencyCode", "_attachmentCount", "SentToContact" },
        ["Quotes"] = new[] { "Id", "QuoteNumber", "Status", "Date", "ExpiryDate", "_quoteContactName", "Reference", "Title", "Summary", "SubTotal", "TotalTax", "Total", "CurrencyCode", "_attachmentCount", "SentToContact" },
        ["Receipts"] = new[] { "Id", "ReceiptNumber", "Status", "Date", "_receiptContactName", "_receiptUserName", "Reference", "SubTotal", "TotalTax", "Total", "_attachmentCount", "LineAmountTypes", "CreatedDateUtc", "UpdatedDateUtc" },
        ["RepeatingInvoices"] = new[] { "Id", "Type", "Status", "_riContactName", "Schedule_Period", "Schedule_Unit", "Schedule_DueDate", "Schedule_DueDateType", "Schedule_StartDate", "Schedule_NextScheduledDate", "Schedule_EndDate", "Reference", "SubTotal", "TotalTax", "Total", "CurrencyCode", "_attachmentCount" },
        ["HistoryAndNotes"] = new[] { "DateUTC", "ParentSection", "ParentName", "Changes", "Details", "User" },
        ["Attachments"] = new[] { "FileName", "ParentSection", "ParentDate", "MimeType", "ContentLength", "Url" },
        ["TrackingCategories"] = new[] { "Name", "Status", "TrackingOptions" },
    };
    /// <summary>
    /// Covers all 28 ExpectedXeroSections plus Attachments, HistoryAndNotes and JournalLines. The
    /// order for a section is independent of DataModeColumns: Invoices has Type second here but
    /// Date second there.
    /// </summary>
    private static readonly Dictionary<string, string[]> RecordDetailFieldOrder = new(StringComparer.Ordinal)
    {
        ["Accounts"] = new[] { "Code", "Name", "Type", "Status", "Description", "TaxType", "ReportingCode", "ReportingCodeName", "Class", "SystemAccount", "BankAccountNumber", "CurrencyCode", "EnablePaymentsToAccount", "ShowInExpenseClaims" },
        ["BankTransactions"] = new[] { "Date", "Type", "Status", "Reference", "Description", "ContactName", "BankAccountName", "BankAccountCode", "_accountNumber", "CurrencyCode", "SubTotal", "TotalTax", "Total", "IsReconciled", "PaymentRef", "Url" },
        ["Contacts"] = new[] { "Name", "FirstName", "LastName", "EmailAddress", "ContactNumber", "AccountNumber", "_contactType", "_related", "ContactStatus", "TaxNumber", "BankAccountDetails", "TelephonePhoneNumber", "MobilePhoneNumber", "Website", "PhysicalAddressLine1", "PhysicalAddressLine2", "PhysicalAddressCity", "PhysicalAddressRegion", "PhysicalAddressPostalCode", "PhysicalAddressCountry", "PostalAddressLine1", "PostalAddressLine2", "PostalAddressCity", "PostalAddressRegion", "PostalAddressPostalCode", "PostalAddressCountry" },
        ["CreditNotes"] = new[] { "CreditNoteNumber", "Type", "Status", "Date", "ContactName", "Reference", "CurrencyCode", "SubTotal", "TotalTax", "Total", "RemainingCredit", "FullyPaidOnDate", "SentToContact" },
        ["Invoices"] = new[] { "InvoiceNumber", "Type", "Status", "Date", "DueDate", "FullyPaidOnDate", "ContactName", "Reference", "CurrencyCode", "SubTotal", "TotalTax", "Total", "AmountPaid", "AmountCredited", "AmountDue", "SentToContact", "LineAmountTypes", "Url" },
        ["Items"] = new[] { "Code", "Name", "Description", "IsSold", "IsPurchased", "SalesDetailsUnitPrice", "SalesDetailsAccountCode", "PurchaseDetailsUnitPrice", "PurchaseDetailsAccountCode" },
        ["ManualJournals"] = new[] { "Narration", "Status", "Date", "LineAmountTypes", "ShowOnCashBasisReports", "UpdatedDateUtc", "Url" },
        ["Payments"] = new[] { "Date", "Status", "PaymentType", "Reference", "Amount", "CurrencyRate", "BankAmount", "_invoiceNumber", "_accountNumber", "UpdatedDateUtc" },
        ["Receipts"] = new[] { "ReceiptNumber", "Status", "Date", "Reference", "ContactName", "_receiptUserName", "CurrencyCode", "SubTotal", "TotalTax", "Total", "LineAmountTypes", "CreatedDateUtc", "UpdatedDateUtc" },
        ["TrackingCategories"] = new[] { "Name", "Status", "TrackingOptions" },
        ["XeroUsers"] = new[] { "FirstName", "LastName", "EmailAddress", "OrganisationRole", "UpdatedDateUtc" },
        ["Attachments"] = new[] { "FileName", "ParentSection", "ParentName", "ParentDate", "MimeType", "ContentLength", "Url" },
        ["HistoryAndNotes"] = new[] { "DateUTC", "ParentSection", "ParentName", "Changes", "Details", "User" },
        ["Journals"] = new[] { "JournalNumber", "JournalDate", "Reference", "SourceType", "CreatedDateUTC", "_totalDebits", "_totalCredits" },
        ["JournalLines"] = new[] { "JournalNumber", "JournalDate", "AccountCode", "AccountName", "Description", "NetAmount", "GrossAmount", "TaxAmount", "TaxType", "TaxName", "TrackingOption1Name", "TrackingOption2Name" },
        ["PurchaseOrders"] = new[] { "PurchaseOrderNumber", "Status", "Date", "DeliveryDate", "_poContactName", "Reference", "CurrencyCode", "SubTotal", "TotalTax", "Total", "SentToContact" },
        ["Quotes"] = new[] { "QuoteNumber", "Status", "Date", "ExpiryDate", "_quoteContactName", "Reference", "Title", "Summary", "CurrencyCode", "SubTotal", "TotalTax", "Total", "SentToContact" },
        ["RepeatingInvoices"] = new[] { "Type", "Status", "_riContactName", "Reference", "CurrencyCode", "SubTotal", "TotalTax", "Total", "Schedule_Period", "Schedule_Unit", "Schedule_DueDate", "Schedule_DueDateType", "Schedule_StartDate", "Schedule_NextScheduledDate", "Schedule_EndDate" },
        ["Overpayments"] = new[] { "Type", "Status", "Date", "ContactName", "Reference", "CurrencyCode", "SubTotal", "TotalTax", "Total", "RemainingCredit" },
        ["Prepayments"] = new[] { "Type", "Status", "Date", "ContactName", "Reference", "CurrencyCode", "SubTotal", "TotalTax", "Total", "RemainingCredit" },
        ["BankTransfers"] = new[] { "Date", "FromBankAccountCode", "FromBankAccountName", "ToBankAccountCode", "ToBankAccountName", "Amount", "CurrencyRate", "FromBankTransactionID", "ToBankTransactionID" },
        ["BatchPayments"] = new[] { "Date", "Type", "Status", "Reference", "TotalAmount", "BankAccountNumber", "Details" },
        ["BrandingThemes"] = new[] { "Name", "SortOrder", "CreatedDateUtc" },
        ["Budgets"] = new[] { "Description", "Type", "UpdatedDateUtc" },
        ["ContactGroups"] = new[] { "Name", "Status", "Contacts" },
        ["Currencies"] = new[] { "Code", "Description" },
        ["Employees"] = new[] { "FirstName", "LastName", "Status", "Email", "DateOfBirth", "Gender", "Phone", "Mobile" },
        ["ExpenseClaims"] = new[] { "Status", "Date", "AmountDue", "AmountPaid", "PaymentDueDate", "ReportingDate", "UserName" },
        ["LinkedTransactions"] = new[] { "SourceTransactionID", "SourceLineItemID", "ContactID", "TargetTransactionID", "TargetLineItemID", "Status", "Type", "UpdatedDateUtc" },
        ["Organisations"] = new[] { "Name", "LegalName", "PaysTax", "Version", "OrganisationType", "BaseCurrency", "CountryCode", "CreatedDateUTC", "TimeZone" },
        ["TaxRates"] = new[] { "Name", "TaxType", "Status", "CanApplyToAssets", "CanApplyToEquity", "CanApplyToExpenses", "CanApplyToLiabilities", "CanApplyToRevenue", "DisplayTaxRate", "EffectiveRate" },
    };
    /// <summary>
    /// Ordinal, so every casing needs its own entry: DateUtc, DateUTCString and DateUtcString are
    /// three separate names. DateUTC, which HistoryAndNotes lists as a field, is not in this set.
    /// </summary>
    private static readonly HashSet<string> RecordDetailMetadataFields = new(StringComparer.Ordinal)
    {
        "_snapshot",
        "_firstSeen",
        "_changeType",
        "_versions",
        "BackupId",
        "BackupLibraryId",
        "DateUtc",
        "DateUTCString",
        "DateUtcString",
    };
    /// <summary>
    /// Seven colours, so a positional lookup has to keep its index within 0 to 6.
    /// </summary>
    private static readonly string[] DashboardExpenseColors =
    [
        "#4655F2",
        "#20B8A8",
        "#F59E0B",
        "#A855F7",
        "#0EA5E9",
        "#DC2626",
        "#718096",
    ];
    private static readonly string[] ImportWorkspaceSettingKeys =
    [
        "source.localPath",
        "source.xml",
        "batch.snapshots",
        "batch.observations",
        "batch.timelineSections",
        "batch.timeline",
    ];
    /// <summary>
    /// Maps an ID field name to the section that holds that record. Ordinal, so "ContactId" with a
    /// lower-case d has no entry.
    /// </summary>
    private static readonly Dictionary<string, string> FieldToSectionMap = new(StringComparer.Ordinal)
    {
        ["ContactID"] = "Contacts",
        ["InvoiceID"] = "Invoices",
        ["CreditNoteID"] = "CreditNotes",
        ["BankTransactionID"] = "BankTransactions",
        ["ManualJournalID"] = "ManualJournals",
        ["PaymentID"] = "Payments",
        ["ReceiptID"] = "Receipts",
        ["PurchaseOrderID"] = "PurchaseOrders",
        ["QuoteID"] = "Quotes",
        ["OverpaymentID"] = "Overpayments",
        ["PrepaymentID"] = "Prepayments",
        ["ExpenseClaimID"] = "ExpenseClaims",
        ["EmployeeID"] = "Employees",
        ["BatchPaymentID"] = "BatchPayments",
        ["BankTransferID"] = "BankTransfers",
        ["RepeatingInvoiceID"] = "RepeatingInvoices",
        ["JournalID"] = "Journals",
    };
    /// <summary>
    /// Keyed by audience: business-owner, auditor, legal and tax. Ordinal, so any other audience
    /// value finds no prompt. In each prompt the blank line separates the role from the writing
    /// instructions, and every one asks for 3-6 sentences of plain prose with no invented details.
    /// </summary>
    private static readonly Dictionary<string, string> NarrativeAiSystemPrompts = new(StringComparer.Ordinal)
    {
        ["business-owner"] = "You are a financial analyst writing for a non-specialist business owner. You will receive a list of chronological narrative events from a financial record lifecycle. Each event is a plain-English sentence describing something that happened to the record.\n\nWrite a concise, plain-English summary paragraph (3-6 sentences) that a business owner can read quickly. Use simple language and avoid jargon. Focus on the practical arc of the record: when it was created, key changes, payments received or made, and the final outcome. Do not invent details not present in the events. Do not include headings, bullet points, or markdown - plain prose only.",
        ["auditor"] = "You are a forensic accounting analyst writing for an external auditor. You will receive a list of chronological narrative events from a financial record lifecycle. Each event is a plain-English sentence describing something that happened to the record.\n\nWrite a concise, factual summary paragraph (3-6 sentences) suitable for audit documentation. Highlight any anomalies, unusual modification patterns, timing gaps, voided transactions, or status reversals that would warrant further scrutiny. Be precise about dates and amounts where present. Do not invent details not present in the events. Do not include headings, bullet points, or markdown - plain prose only.",
        ["legal"] = "You are a forensic accounting analyst writing for a legal or insolvency practitioner. You will receive a list of chronological narrative events from a financial record lifecycle. Each event is a plain-English sentence describing something that happened to the record.\n\nWrite a concise, factual summary paragraph (3-6 sentences) suitable for a legal brief or insolvency report. Focus on the chronology of key events, any indications of disputed transactions, unusual transfers, late modifications close to insolvency-relevant dates, or records that were voided or reversed. Use precise, objective language. Do not invent details not present in the events. Do not include headings, bullet points, or markdown - plain prose only.",
        ["tax"] = "You are a tax compliance analyst writing for a tax authority reviewer. You will receive a list of chronological narrative events from a financial record lifecycle. Each event is a plain-English sentence describing something that happened to the record.\n\nWrite a concise, factual summary paragraph (3-6 sentences) relevant to a tax compliance review. Focus on the correct recording of taxable transactions, any amendments or corrections to previously lodged records, payment timing, and final status. Flag any patterns that may affect GST, income recognition, or deductibility. Do not invent details not present in the events. Do not include headings, bullet points, or markdown - plain prose only.",
    };
    /// <summary>
    /// Array order is kept as written, with XeroId before Id. Any lookup that takes the first field
    /// present favours earlier entries. Where a field has both ID and Id spellings, both are
    /// listed.
    /// </summary>
    private static readonly string[] IdentityFields =
    [
        "XeroId",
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
        "LeaveApplicationId",
        "Id",
        "InvoiceID",
        "CreditNoteID",
        "BankTransactionID",
        "ContactID",
        "ManualJournalID",
        "PaymentID",
        "ReceiptID",
        "PurchaseOrderID",
        "QuoteID",
        "OverpaymentID",
        "PrepaymentID",
        "ExpenseClaimID",
        "EmployeeID",
        "BatchPaymentID",
        "BankTransferID",
        "RepeatingInvoiceID",
        "JournalID"
    ];
    /// <summary>
    /// Differs from IdentityFields. It adds number, code and name fields such as InvoiceNumber,
    /// Code and Name, and omits ID fields such as InvoiceID, PaymentID and BankTransactionID.
    /// </summary>
    private static readonly string[] BatchTimelineIdentityFields =
    [
        "XeroId",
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
        "LeaveApplicationId",
        "Id",
        "InvoiceNumber",
        "CreditNoteNumber",
        "ContactID",
        "AccountID",
        "JournalID",
        "Code",
        "Name",
        "BatchPaymentID",
        "ExpenseClaimID",
        "ReceiptID",
        "PurchaseOrderNumber",
        "QuoteNumber",
        "RepeatingInvoiceID",
        "LinkedTransactionID",
        "ManualJournalID"
    ];
    /// <summary>
    /// Ordinal report keys, so a key has to match one of these spellings exactly.
    /// </summary>
    private static readonly HashSet<string> ReportPdfNavigationKeys = new(StringComparer.Ordinal)
    {
        "aged-receivables",
        "aged-payables",
        "sales",
        "balance-sheet",
        "bank-summary",
        "profit-and-loss",
        "trial-balance",
    };
    /// <summary>
    /// One static empty dictionary shared by every instance. Adding to it would colour rows
    /// wherever it is used.
    /// </summary>
    private static readonly Dictionary<string, string> EmptyRowColorValues = new(StringComparer.Ordinal);
    /// <summary>
    /// The spend side gets the red tint #FEF2F2 and the receive side the blue tint #EFF6FF, the
    /// same split as the invoice, credit note and payment tables. Keys are upper-case and ordinal,
    /// so "spend" does not match.
    /// </summary>
    private static readonly Dictionary<string, string> BankTransactionRowColors = new(StringComparer.Ordinal)
    {
        ["SPEND"] = "#FEF2F2",
        ["RECEIVE"] = "#EFF6FF",
    };
    private static readonly Dictionary<string, string> InvoiceRowColors = new(StringComparer.Ordinal)
    {
        ["ACCREC"] = "#EFF6FF",
        ["ACCPAY"] = "#FEF2F2",
    };
    private static readonly Dictionary<string, string> CreditNoteRowColors = new(StringComparer.Ordinal)
    {
        ["ACCRECCREDIT"] = "#EFF6FF",
        ["ACCPAYCREDIT"] = "#FEF2F2",
    };
    private static readonly Dictionary<string, string> PaymentRowColors = new(StringComparer.Ordinal)
    {
        ["ACCRECPAYMENT"] = "#EFF6FF",
        ["ACCPAYPAYMENT"] = "#FEF2F2",
    };
    /// <summary>
    /// One client is shared by every instance, the usual practice with HttpClient. With redirects
    /// off, a 3xx response comes back as it is instead of being followed.
    /// </summary>
    private static readonly HttpClient HelpClient = new(new HttpClientHandler
    {
        AllowAutoRedirect = false,
    });
    /// <summary>
    /// This runs during type initialisation. An exception from LoadBundledPublishedArticles
    /// surfaces as TypeInitializationException, and every later use of the type throws it again.
    /// Static initialisers in different partial files run in an unspecified order, so this call
    /// cannot rely on static fields declared in another file.
    /// </summary>
    private static readonly HelpArticle[] BundledPublishedArticles = LoadBundledPublishedArticles();

    /// <summary>
    /// Each account type has its own wrapper that passes the account to OpenReportDrillDown.
    /// </summary>
    private void OpenBankSummaryAccountDrillDown(BankSummaryAccountViewModel account) =>
        OpenReportDrillDown(account);

    private void OpenTrialBalanceAccountDrillDown(TrialBalanceAccountViewModel account) =>
        OpenReportDrillDown(account);
}
