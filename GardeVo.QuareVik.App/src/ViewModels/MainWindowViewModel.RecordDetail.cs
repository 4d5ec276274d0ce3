/*
 * Supports the record-detail side of the main window. It filters table rows by text, works out
 * which fields of a previewed row changed, formats cell text with PII masking and length limits,
 * and builds the selected record's detail panel. Every cell read goes through
 * ResolveTableCellValue: outside forensic mode it cuts date columns down to their date part, and
 * when a header is missing from the row it falls back to computed underscore-prefixed columns for
 * the selected section. PopulateSelectedRecord is the selection entry point. It fills the bound
 * collections and then chooses an invoice, contact or item view, or else the generic designed view
 * built from per-section field lists.
 */
using System.Data;
using System.Globalization;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using GardeVo.QuareVik.App.Services;
using GardeVo.QuareVik.Core;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Duende.IdentityModel.OidcClient;
using Duende.IdentityModel.OidcClient.Browser;
using GardeVo.QuareVik.Export;
using GardeVo.QuareVik.Import;
using GardeVo.QuareVik.Reports;
using GardeVo.QuareVik.Storage;

namespace GardeVo.QuareVik.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Returns true when the filter occurs, ignoring case, in the resolved value of any header the
    /// user can currently see. PII headers are skipped while PII is hidden, so a search cannot
    /// match, and so reveal, masked data. An empty header list gives false. An empty filter matches
    /// any row with at least one visible header, because Contains with an empty string is true.
    /// </summary>
    private bool RowMatchesAnyDisplayedField(IReadOnlyDictionary<string, string> row, IReadOnlyList<string> headers, IReadOnlySet<string> piiColumns, string filter)
    {
        return headers.Any(header => (IsPiiVisible || !piiColumns.Contains(header)) &&
            ResolveTableCellValue(row, header).Contains(filter, StringComparison.OrdinalIgnoreCase));
    }

    private bool RowMatchesAnySearchField(
        IReadOnlyDictionary<string, string> row,
        IReadOnlyList<string> searchHeaders,
        IReadOnlyList<string> fallbackHeaders,
        IReadOnlySet<string> piiColumns,
        string filter)
    {
        // An empty dedicated search list means the caller's fallback headers, typically the
        // displayed ones, are searched instead of nothing.
        var headers = searchHeaders.Count > 0 ? searchHeaders : fallbackHeaders;
        return RowMatchesAnyDisplayedField(row, headers, piiColumns, filter);
    }

    /// <summary>
    /// Single-column form of the same rule. A hidden PII column never matches, even if its raw text
    /// contains the filter.
    /// </summary>
    private bool ColumnMatchesFilter(IReadOnlyDictionary<string, string> row, string header, IReadOnlySet<string> piiColumns, string filter)
    {
        if (!IsPiiVisible && piiColumns.Contains(header))
        {
            return false;
        }

        var value = ResolveTableCellValue(row, header);
        return value.Contains(filter, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Gives the set of field names to highlight as changed for a preview row. A row tagged
    /// "modified" in snapshot-compare mode is diffed directly between the two chosen snapshots.
    /// Otherwise the batch timeline is used, and only rows whose _changeType is "modified" get a
    /// set. Every other case returns an empty set, so callers never receive null.
    /// </summary>
    private IReadOnlySet<string> ChangedFieldsForPreviewRow(string sectionName, IReadOnlyDictionary<string, string> row)
    {
        if (IsSnapshotCompareMode &&
            row.TryGetValue("_snapshotCompare", out var snapshotCompareChangeType) &&
            string.Equals(snapshotCompareChangeType, "modified", StringComparison.Ordinal))
        {
            return ChangedFieldsForSnapshotCompareRow(sectionName, row);
        }

        // Any missing piece yields no highlights rather than an error: no timeline loaded, no
        // change tag, a tag other than "modified", or a section absent from the timeline.
        if (_currentBatchTimeline is null ||
            !row.TryGetValue("_changeType", out var changeType) ||
            !string.Equals(changeType, "modified", StringComparison.Ordinal) ||
            !_currentBatchTimeline.TryGetValue(sectionName, out var sectionTimeline))
        {
            return new HashSet<string>(StringComparer.Ordinal);
        }

        var key = BatchTimelineRecordKey(row);
        // A blank record key cannot be looked up, so the row is treated as having no known
        // changes.
        if (string.IsNullOrWhiteSpace(key) || !sectionTimeline.TryGetValue(key, out var versions))
        {
            return new HashSet<string>(StringComparer.Ordinal);
        }

        // Versions are ordered by Snapshot string, greatest first in ordinal order, and the first
        // "modified" one supplies the fields. For example, versions s2 (added) and s1 (modified
        // with Amount) give {Amount}, because the added entry is passed over. If no version is
        // "modified", the null-conditional chain falls through to an empty set.
        return versions
            .OrderByDescending(version => version.Snapshot, StringComparer.Ordinal)
            .FirstOrDefault(version => string.Equals(version.ChangeType, "modified", StringComparison.Ordinal))
            ?.ChangedFields
            .ToHashSet(StringComparer.Ordinal)
            ?? new HashSet<string>(StringComparer.Ordinal);
    }

    /// <summary>
    /// Finds the record's row in each compared snapshot within the same section table, matching on
    /// CompareRecordKey and the _snapshot column. Only the first match per snapshot is used. If
    /// either side is missing, for instance a record that exists in only one snapshot, nothing is
    /// highlighted.
    /// </summary>
    private IReadOnlySet<string> ChangedFieldsForSnapshotCompareRow(string sectionName, IReadOnlyDictionary<string, string> row)
    {
        if (!CurrentReportData.Tables.TryGetValue(sectionName, out var table))
        {
            return new HashSet<string>(StringComparer.Ordinal);
        }

        var key = CompareRecordKey(row);
        var rowA = table.Rows.FirstOrDefault(candidate =>
            string.Equals(CompareRecordKey(candidate), key, StringComparison.Ordinal) &&
            string.Equals(Value(candidate, "_snapshot"), SelectedSnapshotCompareA, StringComparison.Ordinal));
        var rowB = table.Rows.FirstOrDefault(candidate =>
            string.Equals(CompareRecordKey(candidate), key, StringComparison.Ordinal) &&
            string.Equals(Value(candidate, "_snapshot"), SelectedSnapshotCompareB, StringComparison.Ordinal));

        if (rowA is null || rowB is null)
        {
            return new HashSet<string>(StringComparer.Ordinal);
        }

        // Underscore headers are internal or computed and are left out of the diff. Raw Value is
        // compared rather than the resolved cell, so differences hidden by date trimming still
        // count as changes.
        return table.Headers
            .Where(header => !header.StartsWith('_') &&
                !string.Equals(Value(rowA, header), Value(rowB, header), StringComparison.Ordinal))
            .ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>
    /// Produces the display text for one cell. Masking is checked before the value is resolved, so
    /// hidden PII is never read or summarised. Nested payload columns are shown as a summary. Text
    /// longer than 160 characters is cut to 157 characters plus "...", so a 200-character value
    /// becomes exactly 160 characters.
    /// </summary>
    private string FormatCell(IReadOnlyDictionary<string, string> row, string header, IReadOnlySet<string> piiColumns)
    {
        if (!IsPiiVisible && piiColumns.Contains(header))
        {
            return MaskedValue;
        }

        var value = ResolveTableCellValue(row, header);

        // Whitespace-only values come back as empty. PopulateSelectedRecord relies on this to drop
        // blank fields from the detail list.
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        if (IsNestedPayloadHeader(header))
        {
            var summary = NestedPayloadSummary(value);
            return summary.Length <= 160 ? summary : $"{summary[..157]}...";
        }

        return value.Length <= 160 ? value : $"{value[..157]}...";
    }

    /// <summary>
    /// Backfills columns that are computed during reporting (e.g. journal totals) but may be missing from historical CSV archives.
    /// </summary>
    private string ResolveTableCellValue(IReadOnlyDictionary<string, string> row, string header)
    {
        // Any header containing "Date", such as UpdatedDateUtc, keeps only the text before the
        // first 'T' unless forensic mode is on. A value shaped like YYYY-MM-DDThh:mm:ss shows as
        // YYYY-MM-DD. A value with no 'T' is returned unchanged.
        if (row.TryGetValue(header, out var value))
        {
            return !IsForensicMode && header.Contains("Date", StringComparison.OrdinalIgnoreCase)
                ? value.Split('T')[0]
                : value;
        }

        // Computed columns are resolved only when the row lacks the header and a section is
        // selected. Without a selection the cell is blank.
        if (_selectedSection is not null)
        {
            return ResolveVirtualCellValue(_selectedSection.Name, row, header);
        }

        return string.Empty;
    }

    private string ResolveVirtualCellValue(string sectionName, IReadOnlyDictionary<string, string> row, string header)
    {
        // Maps each computed header to its resolver. The four section-specific contact-name
        // headers all use the same lookup. Any header not listed resolves to an empty string,
        // which the display then treats as blank.
        return header switch
        {
            "_attachmentCount" => CountAttachments(sectionName, row).ToString("N0", CultureInfo.InvariantCulture),
            "_receiptUserName" => ResolveUserName(row),
            "_contactType" => ResolveContactType(row),
            "_totalDebits" => ResolveJournalTotal(row, debit: true),
            "_accountNumber" => ResolveAccountNumber(row),
            "_invoiceNumber" => ResolveInvoiceNumber(row),
            "_poContactName" => ResolveContactName(row),
            "_quoteContactName" => ResolveContactName(row),
            "_receiptContactName" => ResolveContactName(row),
            "_riContactName" => ResolveContactName(row),
            "_related" => ResolveContactRelatedSummary(row),
            "_totalCredits" => ResolveJournalTotal(row, debit: false),
            _ => string.Empty
        };
    }

    /// <summary>
    /// Rebuilds all selected-record state for one row. The three collections are cleared first, so
    /// stale entries disappear even when the method exits early through ResetSelectedRecord.
    /// </summary>
    private void PopulateSelectedRecord(int sourceIndex, IReadOnlyDictionary<string, string> row)
    {
        SelectedRecordFields.Clear();
        RelatedRecordLinks.Clear();
        SelectedRecordVersionHistory.Clear();

        // With no selected section, or no table for it in the current report data, there is
        // nothing to describe and the selection is reset.
        if (_selectedSection is null || !CurrentReportData.Tables.TryGetValue(_selectedSection.Name, out var table))
        {
            ResetSelectedRecord();
            return;
        }

        // The PII column list is turned into a set once and shared by every formatting call below.
        var piiColumns = table.PiiColumns.ToHashSet(StringComparer.Ordinal);
        foreach (var header in RecordDetailHeaders(_selectedSection.Name, table, row))
        {
            var value = FormatCell(row, header, piiColumns);
            // Fields that format to blank are omitted, so the field count in the summary counts
            // only fields that are shown.
            if (string.IsNullOrWhiteSpace(value))
            {
                continue;
            }

            SelectedRecordFields.Add(new RecordFieldViewModel(header, value, piiColumns.Contains(header), DisplayHeaderLabel(header)));
        }

        // The source row and section name are kept so that later actions can refer back to the
        // raw, unformatted record.
        _selectedRecordSourceRow = row;
        _selectedRecordSectionName = _selectedSection.Name;
        HasSelectedRecord = true;
        SelectedRecordTitle = BuildRecordDetailTitle(_selectedSection.Name, row, sourceIndex);
        SelectedRecordSummary = $"{SectionDisplayName(_selectedSection.Name)} · {SelectedRecordFields.Count:N0} fields. PII state: {PiiStateLabel}.";
        SelectedInvoiceDetail = string.Equals(_selectedSection.Name, "Invoices", StringComparison.Ordinal)
            ? BuildInvoiceRecordDetail(row, piiColumns)
            : null;
        SelectedContactDetail = string.Equals(_selectedSection.Name, "Contacts", StringComparison.Ordinal)
            ? BuildContactRecordDetail(row, piiColumns)
            : null;
        SelectedItemDetail = string.Equals(_selectedSection.Name, "Items", StringComparison.Ordinal)
            ? BuildItemRecordDetail(row, piiColumns)
            : null;
        // This check runs after the three assignments above, so moving it earlier would read stale
        // state. The generic designed view is built only when no invoice, contact or item view was
        // produced.
        SelectedDesignedRecordDetail = HasSelectedInvoiceDetail || HasSelectedContactDetail || HasSelectedItemDetail
            ? null
            : BuildDesignedRecordDetail(_selectedSection.Name, row, piiColumns);
        PopulateSelectedRecordAttachments(_selectedSection.Name, row);
        SelectedAttachmentPath = ResolveAttachmentPath(row);
        PopulateRelatedRecordLinks(row);
        PopulateSelectedRecordVersionHistory(_selectedSection.Name, row);
    }

    /// <summary>
    /// Builds the generic detail view from per-section field lists. The currency chain ends in a
    /// fixed code, so a currency is always present. The account code-to-name map is built once and
    /// passed to every builder that labels accounts.
    /// </summary>
    private DesignedRecordDetailViewModel BuildDesignedRecordDetail(
        string sectionName,
        IReadOnlyDictionary<string, string> row,
        IReadOnlySet<string> piiColumns)
    {
        var currency = FirstNonEmpty(Value(row, "CurrencyCode"), Value(row, "Currency"), Value(row, "BaseCurrency"), OrganisationBaseCurrency(), "AUD");
        // Index 0 is passed as the source index here; PopulateSelectedRecord passes the real index
        // for its own title.
        var title = BuildRecordDetailTitle(sectionName, row, 0);
        var recordType = DesignedRecordType(sectionName, row);
        var status = FirstNonEmpty(Value(row, "Status"), Value(row, "ContactStatus"), Value(row, "OrganisationStatus"), Value(row, "TaxRateStatus"), "-");
        var subtitle = DesignedRecordSubtitle(sectionName, row, piiColumns);
        var primaryAmount = DesignedPrimaryAmount(sectionName, row, currency);
        var accountMap = BuildAccountCodeNameMap();
        var heroFacts = BuildDesignedHeroFacts(sectionName, row, piiColumns, accountMap);
        var sections = BuildDesignedSections(sectionName, row, piiColumns, accountMap);
        var lineItems = BuildDesignedLineItems(sectionName, row, currency, accountMap);
        var totals = BuildDesignedTotals(sectionName, row, currency);
        var relationships = BuildDesignedRelationships(sectionName, row);

        // If no title can be derived, the section's display name is used so the header is never
        // empty.
        return new DesignedRecordDetailViewModel(
            sectionName: sectionName,
            kindLabel: SectionDisplayName(sectionName),
            title: FirstNonEmpty(title, SectionDisplayName(sectionName)),
            subtitle: subtitle,
            status: status,
            type: recordType,
            currency: currency,
            primaryAmountLabel: primaryAmount.Label,
            primaryAmount: primaryAmount.Value,
            heroFacts: heroFacts,
            sections: sections,
            lineItems: lineItems,
            totals: totals,
            relationships: relationships);
    }

    /// <summary>
    /// A type taken from the row's own columns wins. Otherwise a readable label is chosen from the
    /// section name, and unlisted sections fall back to the section display name.
    /// </summary>
    private string DesignedRecordType(string sectionName, IReadOnlyDictionary<string, string> row)
    {
        var value = FirstNonEmpty(Value(row, "Type"), Value(row, "PaymentType"), Value(row, "SourceType"), Value(row, "Class"));
        if (!string.IsNullOrWhiteSpace(value))
        {
            return value;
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

    private string DesignedRecordSubtitle(string sectionName, IReadOnlyDictionary<string, string> row, IReadOnlySet<string> piiColumns)
    {
        // The section's PII set is applied, so the party name is masked while PII is hidden.
        var party = FirstNonEmpty(
            FormatDesignedField(sectionName, row, "ContactName", piiColumns),
            ResolveContactName(row),
            Value(row, "UserName"),
            ResolveUserName(row));
        // MaskedContactName is applied whenever ContactName or UserName is listed as PII for the
        // section, whichever of the four sources actually supplied the party.
        if (piiColumns.Contains("ContactName") || piiColumns.Contains("UserName"))
        {
            party = MaskedContactName(party);
        }
        var reference = FirstNonEmpty(Value(row, "Reference"), Value(row, "PaymentRef"), Value(row, "Narration"), Value(row, "Summary"), Value(row, "Description"));
        var date = FirstNonEmpty(Value(row, "Date"), Value(row, "JournalDate"), Value(row, "CreatedDateUTC"), Value(row, "CreatedDateUtc"), Value(row, "UpdatedDateUtc"));

        // Each section picks its own subtitle source. For Accounts with Code "200" and an empty
        // Type and Description, the interpolated "200 · " is trimmed of spaces and '·' to give
        // "200". Payments prefer the invoice number over the party name.
        return sectionName switch
        {
            "Accounts" => FirstNonEmpty(Value(row, "Description"), $"{Value(row, "Code")} · {Value(row, "Type")}".Trim(' ', '·')),
            "CreditNotes" => string.Equals(Value(row, "Type"), "ACCPAYCREDIT", StringComparison.OrdinalIgnoreCase)
                ? FirstNonEmpty(party, "Supplier credit note")
                : FirstNonEmpty(party, "Customer credit note"),
            "RepeatingInvoices" => FirstNonEmpty(party, "Recurring sales or bill template"),
            "Receipts" or "Prepayments" or "Quotes" or "PurchaseOrders" or "BankTransactions" or "Overpayments" => FirstNonEmpty(party, reference),
            "Payments" => FirstNonEmpty(ResolveInvoiceNumber(row), party, reference),
            "Journals" or "ManualJournals" or "JournalLines" => FirstNonEmpty(reference, date),
            "TrackingCategories" => "Tracking category and options",
            "TaxRates" => "Tax configuration and applicability",
            "HistoryAndNotes" => FirstNonEmpty(Value(row, "ParentSection"), "History event"),
            "Attachments" => FirstNonEmpty(Value(row, "ParentName"), Value(row, "ParentSection")),
            _ => FirstNonEmpty(party, reference, date, SectionDisplayName(sectionName))
        };
    }

    /// <summary>
    /// Chooses the headline figure and its label. Remaining credit comes first for credit-type
    /// sections, and the journal debit total first for Journals. After that the first non-blank
    /// candidate column wins. Rate columns are returned as stored, without currency formatting. If
    /// nothing matches, a few sections show a code or options summary, and every other section gets
    /// an empty pair.
    /// </summary>
    private (string Label, string Value) DesignedPrimaryAmount(string sectionName, IReadOnlyDictionary<string, string> row, string currency)
    {
        if (sectionName is "CreditNotes" or "Overpayments" or "Prepayments")
        {
            var remaining = Value(row, "RemainingCredit");
            if (!string.IsNullOrWhiteSpace(remaining))
            {
                return (DisplayHeaderLabel("RemainingCredit"), FormatCurrency(remaining, currency));
            }
        }

        if (sectionName == "Journals")
        {
            var debits = ResolveVirtualCellValue(sectionName, row, "_totalDebits");
            if (!string.IsNullOrWhiteSpace(debits))
            {
                return (DisplayHeaderLabel("_totalDebits"), FormatCurrency(debits, currency));
            }
        }

        // List order sets priority. A row with both Total and Amount shows Total. RemainingCredit
        // appears again here for sections that are not credit-type.
        foreach (var candidate in new[] { "Total", "TotalAmount", "Amount", "BankAmount", "AmountDue", "RemainingCredit", "GrossAmount", "NetAmount", "EffectiveRate", "DisplayTaxRate" })
        {
            var value = Value(row, candidate);
            if (!string.IsNullOrWhiteSpace(value))
            {
                var label = DisplayHeaderLabel(candidate);
                if (candidate.Contains("Rate", StringComparison.OrdinalIgnoreCase))
                {
                    return (label, value);
                }

                return (label, FormatCurrency(value, currency));
            }
        }

        return sectionName switch
        {
            "Accounts" => ("Account Code", FirstNonEmpty(Value(row, "Code"), "-")),
            "Currencies" => ("Currency", FirstNonEmpty(Value(row, "Code"), "-")),
            "TrackingCategories" => ("Options", NestedPayloadSummary(FirstNonEmpty(Value(row, "TrackingOptions"), Value(row, "Options")))),
            _ => (string.Empty, string.Empty)
        };
    }

    /// <summary>
    /// Picks up to five headline facts per section. Computed headers such as _totalDebits are
    /// included and resolved like any other field. Facts that BuildDesignedFact returns as null are
    /// dropped, so the hero strip can show fewer items than listed.
    /// </summary>
    private List<DesignedRecordFactViewModel> BuildDesignedHeroFacts(string sectionName, IReadOnlyDictionary<string, string> row, IReadOnlySet<string> piiColumns, IReadOnlyDictionary<string, string> accountMap)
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
    /// Adds the five groups in a fixed order: Document, Party, Accounting, Schedule, Dates. If none
    /// of them added a section, a single Details group is made from the section's preferred field
    /// order, or else the row's own keys, limited to the first 12.
    /// </summary>
    private List<DesignedRecordSectionViewModel> BuildDesignedSections(string sectionName, IReadOnlyDictionary<string, string> row, IReadOnlySet<string> piiColumns, IReadOnlyDictionary<string, string> accountMap)
    {
        var sections = new List<DesignedRecordSectionViewModel>();
        AddDesignedSection(sections, "Document", sectionName, row, piiColumns, accountMap, DesignedDocumentFields(sectionName));
        AddDesignedSection(sections, "Party", sectionName, row, piiColumns, accountMap, DesignedPartyFields(sectionName));
        AddDesignedSection(sections, "Accounting", sectionName, row, piiColumns, accountMap, DesignedAccountingFields(sectionName));
        AddDesignedSection(sections, "Schedule", sectionName, row, piiColumns, accountMap, DesignedScheduleFields(sectionName));
        AddDesignedSection(sections, "Dates", sectionName, row, piiColumns, accountMap, DesignedDateFields(sectionName));

        if (sections.Count == 0)
        {
            var fields = RecordDetailFieldOrder.TryGetValue(sectionName, out var ordered)
                ? ordered
                : row.Keys.ToArray();
            AddDesignedSection(sections, "Details", sectionName, row, piiColumns, accountMap, fields.Take(12).ToArray());
        }

        return sections;
    }

    /// <summary>
    /// Document fields for each section. Sections not listed get an empty array, which leaves the
    /// Document group with no fields.
    /// </summary>
    private static string[] DesignedDocumentFields(string sectionName)
    {
        return sectionName switch
        {
            "CreditNotes" => new[] { "CreditNoteNumber", "Type", "Status", "Reference" },
            "PurchaseOrders" => new[] { "PurchaseOrderNumber", "Status", "Reference", "SentToContact" },
            "Quotes" => new[] { "QuoteNumber", "Status", "Title", "Summary", "Reference", "SentToContact" },
            "Receipts" => new[] { "ReceiptNumber", "Status", "Reference" },
            "RepeatingInvoices" => new[] { "Type", "Status", "Reference", "LineAmountTypes" },
            "BankTransactions" => new[] { "Type", "Status", "Reference", "Description", "PaymentRef", "IsReconciled" },
            "ManualJournals" => new[] { "Narration", "Status", "LineAmountTypes", "ShowOnCashBasisReports" },
            "Journals" => new[] { "JournalNumber", "Reference", "SourceType" },
            "JournalLines" => new[] { "JournalNumber", "Description" },
            "Payments" => new[] { "PaymentType", "Status", "Reference" },
            "Prepayments" or "Overpayments" => new[] { "Type", "Status", "Reference" },
            "ExpenseClaims" => new[] { "Status", "UserName" },
            "LinkedTransactions" => new[] { "Type", "Status", "SourceTransactionID", "TargetTransactionID" },
            "Attachments" => new[] { "FileName", "MimeType", "ContentLength", "Url" },
            "HistoryAndNotes" => new[] { "Changes", "Details", "User" },
            "Accounts" => new[] { "Code", "Name", "Type", "Status", "Description" },
            "BrandingThemes" => new[] { "Name", "SortOrder" },
            "Budgets" => new[] { "Description", "Type" },
            "ContactGroups" => new[] { "Name", "Status", "Contacts" },
            "Currencies" => new[] { "Code", "Description" },
            "Employees" => new[] { "FirstName", "LastName", "Status", "Email", "Phone", "Mobile" },
            "Organisations" => new[] { "Name", "LegalName", "OrganisationType", "OrganisationStatus", "Version" },
            "TaxRates" => new[] { "Name", "TaxType", "Status", "DisplayTaxRate", "EffectiveRate" },
            "TrackingCategories" => new[] { "Name", "Status", "TrackingOptions" },
            "XeroUsers" => new[] { "FirstName", "LastName", "EmailAddress", "OrganisationRole" },
            _ => Array.Empty<string>()
        };
    }

    /// <summary>
    /// Party fields for each section. Several entries are computed headers, such as _poContactName
    /// and _invoiceNumber, so the party group shows resolved names next to the raw ID columns.
    /// Unlisted sections return an empty array.
    /// </summary>
    private static string[] DesignedPartyFields(string sectionName)
    {
        return sectionName switch
        {
            "BankTransactions" or "CreditNotes" or "Prepayments" or "Overpayments" => new[] { "ContactName", "ContactID" },
            "PurchaseOrders" => new[] { "_poContactName", "ContactID" },
            "Quotes" => new[] { "_quoteContactName", "ContactID" },
            "Receipts" => new[] { "_receiptContactName", "_receiptUserName", "ContactID", "UserID" },
            "RepeatingInvoices" => new[] { "_riContactName", "ContactID" },
            "Payments" => new[] { "_invoiceNumber", "_accountNumber", "InvoiceID", "AccountID" },
            "ExpenseClaims" => new[] { "UserName", "UserID" },
            "Attachments" => new[] { "ParentSection", "ParentName", "ParentDate", "ParentId" },
            "HistoryAndNotes" => new[] { "ParentSection", "ParentName", "ParentDate", "ParentId" },
            _ => Array.Empty<string>()
        };
    }
}
