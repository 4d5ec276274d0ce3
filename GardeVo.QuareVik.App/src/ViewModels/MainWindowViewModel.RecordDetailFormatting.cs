/*
 * Turns rows of the loaded report into display text for the selected-record detail view: address
 * blocks, account labels, money, quantity and date labels, invoice line items, titles and
 * attachment lists. Many helpers look up other tables in CurrentReportData, such as Accounts,
 * Payments, Attachments, JournalLines and Contacts, by matching id columns with ordinal
 * comparison. When a table is absent they return an empty or default result instead of failing.
 * JSON stored inside string cells is read with System.Text.Json and reduced to strings, and
 * malformed JSON falls back to empty or raw text. RecordDetailHeaders decides which fields show
 * and in what order, while ResetSelectedRecord and PopulateSelectedRecordAttachments clear or
 * rebuild the bound selection state.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using GardeVo.QuareVik.Core;
using GardeVo.QuareVik.Export;
using GardeVo.QuareVik.Import;
using GardeVo.QuareVik.Reports;
using GardeVo.QuareVik.Storage;
using System.Text.Json;

namespace GardeVo.QuareVik.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Builds an address block from the street columns (prefix plus AttentionTo and Line1 to
    /// Line4), then one city line, then the country. Only the street columns are checked against
    /// piiColumns and replaced by MaskedValue. Example: Line1 " 1 Main St " and City "Springfield"
    /// with no Region or PostalCode give ["1 Main St", "Springfield"].
    /// </summary>
    private static IReadOnlyList<string> AddressLines(
        IReadOnlyDictionary<string, string> row,
        string prefix,
        IReadOnlySet<string> piiColumns)
    {
        // Missing or blank columns become "" and are filtered out, so the list never holds empty
        // lines and keeps the array order. The PII check runs only on values that are present and
        // non-blank.
        var lines = new[]
            {
                prefix + "AttentionTo",
                prefix + "Line1",
                prefix + "Line2",
                prefix + "Line3",
                prefix + "Line4"
            }
            .Select(field => row.TryGetValue(field, out var value)
                && !string.IsNullOrWhiteSpace(value)
                    ? (piiColumns.Contains(field) ? MaskedValue : value.Trim())
                    : "")
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .ToList();

        // Blank parts are dropped before the join, so a missing Region leaves no doubled ", "
        // separator.
        var cityLine = string.Join(", ", new[]
        {
            Value(row, prefix + "City"),
            Value(row, prefix + "Region"),
            Value(row, prefix + "PostalCode"),
        }.Where(value => !string.IsNullOrWhiteSpace(value)));
        if (!string.IsNullOrWhiteSpace(cityLine))
        {
            lines.Add(cityLine);
        }

        var country = Value(row, prefix + "Country");
        if (!string.IsNullOrWhiteSpace(country))
        {
            lines.Add(country);
        }

        return lines;
    }

    /// <summary>
    /// Maps account Code to Name from the Accounts table. Keys are ordinal (case-sensitive), blank
    /// codes are skipped, and the first row for a code wins over later duplicates. The map is built
    /// fresh on every call, and it is empty when there is no Accounts table.
    /// </summary>
    private Dictionary<string, string> BuildAccountCodeNameMap()
    {
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        if (!CurrentReportData.Tables.TryGetValue("Accounts", out var table))
        {
            return map;
        }

        foreach (var row in table.Rows)
        {
            var code = Value(row, "Code");
            if (!string.IsNullOrWhiteSpace(code) && !map.ContainsKey(code))
            {
                map[code] = Value(row, "Name");
            }
        }

        return map;
    }

    /// <summary>
    /// Returns "-" for a blank code, "code · name" when the map holds a non-blank name, and
    /// otherwise the bare code; "200" mapped to "Sales" gives "200 · Sales". BuildInvoiceLineItem
    /// repeats the same rules inline.
    /// </summary>
    private static string AccountLabel(string accountCode, IReadOnlyDictionary<string, string> accountMap)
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
    /// Case-insensitive match against "true", "yes" or "1". Any other text, including "0", "no" and
    /// empty, is false.
    /// </summary>
    private static bool IsTruthy(string value) =>
        string.Equals(value, "true", StringComparison.OrdinalIgnoreCase)
        || string.Equals(value, "yes", StringComparison.OrdinalIgnoreCase)
        || string.Equals(value, "1", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Reads a cell that holds a JSON object and returns one child property as text. Strings are
    /// unwrapped, numbers keep their raw JSON text ("1.50" stays "1.50"), and booleans become
    /// lowercase words. A null, array or object child gives "", as do a missing property, a
    /// non-object root, a blank cell and malformed JSON.
    /// </summary>
    private static string NestedObjectValue(
        IReadOnlyDictionary<string, string> row,
        string objectField,
        string childField)
    {
        var raw = Value(row, objectField);
        if (string.IsNullOrWhiteSpace(raw))
        {
            return "";
        }

        try
        {
            // The JsonElement values are only usable while the document is undisposed, so each
            // child is turned into a string inside this using scope.
            using var document = System.Text.Json.JsonDocument.Parse(raw);
            if (document.RootElement.ValueKind != System.Text.Json.JsonValueKind.Object
                || !document.RootElement.TryGetProperty(childField, out var child))
            {
                return "";
            }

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
    /// Builds one display row for an invoice line item. Tracking joins, for each of the two
    /// tracking categories, the option name or else the raw option, separated by " · ", and shows
    /// "-" when both are empty. Unit, tax and line amounts all use the invoice currency through
    /// FormatCurrency, so an amount that does not parse is shown as its raw text.
    /// </summary>
    private InvoiceLineItemViewModel BuildInvoiceLineItem(
        IReadOnlyDictionary<string, string> item,
        string currency,
        IReadOnlyDictionary<string, string> accountMap)
    {
        var accountCode = Value(item, "AccountCode");
        var accountLabel = string.IsNullOrWhiteSpace(accountCode)
            ? "-"
            : accountMap.TryGetValue(accountCode, out var accountName) && !string.IsNullOrWhiteSpace(accountName)
                ? $"{accountCode} · {accountName}"
                : accountCode;
        var tracking = string.Join(" · ", new[]
        {
            FirstNonEmpty(
                Value(item, "TrackingOption1Name"),
                Value(item, "TrackingOption1")),
            FirstNonEmpty(
                Value(item, "TrackingOption2Name"),
                Value(item, "TrackingOption2"))
        }.Where(value => !string.IsNullOrWhiteSpace(value)));

        return new InvoiceLineItemViewModel(
            FirstNonEmpty(Value(item, "Description"), "-"),
            FormatQuantity(Value(item, "Quantity")),
            FormatCurrency(Value(item, "UnitAmount"), currency),
            accountLabel,
            string.IsNullOrWhiteSpace(tracking) ? "-" : tracking,
            FormatCurrency(Value(item, "TaxAmount"), currency),
            FormatCurrency(Value(item, "LineAmount"), currency));
    }

    /// <summary>
    /// Returns the Payments rows whose InvoiceID or InvoiceId equals any of the invoice's four
    /// possible id columns. Blank ids are left out of the set, so a payment with an empty invoice
    /// reference never matches, and an invoice with no ids matches nothing. The result is a
    /// deferred Where and scans the table again each time it is enumerated.
    /// </summary>
    private IEnumerable<IReadOnlyDictionary<string, string>> RelatedInvoicePayments(
        IReadOnlyDictionary<string, string> invoice)
    {
        if (!CurrentReportData.Tables.TryGetValue("Payments", out var payments))
        {
            return [];
        }

        var invoiceIds = new[]
        {
            Value(invoice, "XeroId"),
            Value(invoice, "Id"),
            Value(invoice, "InvoiceID"),
            Value(invoice, "InvoiceId")
        }.Where(value => !string.IsNullOrWhiteSpace(value)).ToHashSet(StringComparer.Ordinal);

        return payments.Rows.Where(payment =>
            invoiceIds.Contains(Value(payment, "InvoiceID"))
            || invoiceIds.Contains(Value(payment, "InvoiceId")));
    }

    /// <summary>
    /// Parses a JSON array of line-item objects into ordinal string dictionaries. A blank input, a
    /// non-array root or malformed JSON yields an empty list, and array elements that are not
    /// objects are skipped. Scalars convert as in NestedObjectValue, except that null becomes ""
    /// and a nested array or object keeps its raw JSON text.
    /// </summary>
    private static IReadOnlyList<IReadOnlyDictionary<string, string>> ParseInvoiceLineItems(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return [];
        }

        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(json);
            if (document.RootElement.ValueKind != System.Text.Json.JsonValueKind.Array)
            {
                return [];
            }

            var items = new List<IReadOnlyDictionary<string, string>>();
            foreach (var item in document.RootElement.EnumerateArray())
            {
                if (item.ValueKind != System.Text.Json.JsonValueKind.Object)
                {
                    continue;
                }

                // Keys are case-sensitive. If a property name repeats inside one object, the
                // indexer assignment keeps the last value.
                var values = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (var property in item.EnumerateObject())
                {
                    values[property.Name] = property.Value.ValueKind switch
                    {
                        System.Text.Json.JsonValueKind.String => property.Value.GetString() ?? "",
                        System.Text.Json.JsonValueKind.Number => property.Value.GetRawText(),
                        System.Text.Json.JsonValueKind.True => "true",
                        System.Text.Json.JsonValueKind.False => "false",
                        System.Text.Json.JsonValueKind.Null => "",
                        _ => property.Value.GetRawText()
                    };
                }

                items.Add(values);
            }

            return items;
        }
        catch (System.Text.Json.JsonException)
        {
            return [];
        }
    }

    /// <summary>
    /// Parses with the invariant culture and treats text without an offset as UTC, then prints day,
    /// abbreviated month and four-digit year. The value is not converted to local time, so the day
    /// shown is the day that was parsed. Text that does not parse is returned as is, with
    /// FirstNonEmpty supplying "-" as the fallback.
    /// </summary>
    private static string FormatDateLabel(string value)
    {
        if (!DateTimeOffset.TryParse(
            value,
            global::System.Globalization.CultureInfo.InvariantCulture,
            global::System.Globalization.DateTimeStyles.AssumeUniversal,
            out var parsed))
        {
            return FirstNonEmpty(value, "-");
        }

        return parsed.ToString("d MMM yyyy", global::System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// NumberStyles.Any also accepts group separators, parentheses, currency symbols and exponents.
    /// The N2 in the interpolation takes no culture, so grouping follows the current culture; under
    /// an English culture, "1234.5" with "NZD" becomes "NZD 1,234.50".
    /// </summary>
    private static string FormatCurrency(string value, string currency)
    {
        if (!decimal.TryParse(value, global::System.Globalization.NumberStyles.Any, global::System.Globalization.CultureInfo.InvariantCulture, out var amount))
        {
            return FirstNonEmpty(value, "-");
        }

        return $"{currency} {amount:N2}";
    }

    /// <summary>
    /// Parses the same way, but zero, negative and unparsable values all become "-", so only
    /// amounts above zero are shown with the currency.
    /// </summary>
    private static string FormatCurrencyIfPositive(string value, string currency)
    {
        if (!decimal.TryParse(value, global::System.Globalization.NumberStyles.Any, global::System.Globalization.CultureInfo.InvariantCulture, out var amount)
            || amount <= 0m)
        {
            return "-";
        }

        return $"{currency} {amount:N2}";
    }

    /// <summary>
    /// Always prints two decimals with invariant grouping: "3" becomes "3.00" and "1234.5" becomes
    /// "1,234.50".
    /// </summary>
    private static string FormatQuantity(string value)
    {
        if (!decimal.TryParse(value, global::System.Globalization.NumberStyles.Any, global::System.Globalization.CultureInfo.InvariantCulture, out var quantity))
        {
            return FirstNonEmpty(value, "-");
        }

        return quantity.ToString("N2", global::System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Hidden fields are removed first. A section with a configured order lists those headers
    /// first, along with supported virtual headers even when the table lacks them; payroll and
    /// asset sections without a configured order list their business-looking headers first. Every
    /// remaining visible header is then appended in table order, and AddUnique keeps each header at
    /// its first position. Only this last pass drops nested-payload columns whose summary is blank,
    /// so a payload header named in the configured order always appears.
    /// </summary>
    private static IReadOnlyList<string> RecordDetailHeaders(
        string sectionName,
        TableData table,
        IReadOnlyDictionary<string, string> row)
    {
        var available = table.Headers
            .Where(header => !ShouldHideRecordDetailField(header))
            .ToHashSet(StringComparer.Ordinal);
        var ordered = new List<string>();

        if (RecordDetailFieldOrder.TryGetValue(sectionName, out var preferred))
        {
            foreach (var header in preferred)
            {
                if (available.Contains(header) || IsSupportedRecordVirtualHeader(header))
                {
                    AddUnique(ordered, header);
                }
            }
        }
        else if (IsPayrollOrAssetSection(sectionName))
        {
            foreach (var header in table.Headers.Where(header =>
                available.Contains(header)
                && IsPrimaryBusinessField(header)))
            {
                AddUnique(ordered, header);
            }
        }

        foreach (var header in table.Headers.Where(header => available.Contains(header)))
        {
            if (IsNestedPayloadHeader(header))
            {
                if (!string.IsNullOrWhiteSpace(NestedPayloadSummary(Value(row, header))))
                {
                    AddUnique(ordered, header);
                }
            }
            else
            {
                AddUnique(ordered, header);
            }
        }

        return ordered;
    }

    /// <summary>
    /// Ordinal linear check. A value already present keeps its earlier position and is not added
    /// again.
    /// </summary>
    private static void AddUnique(List<string> values, string value)
    {
        if (!values.Contains(value, StringComparer.Ordinal))
        {
            values.Add(value);
        }
    }

    /// <summary>
    /// Hides the configured metadata fields and every header that starts with an underscore, unless
    /// it is one of the supported virtual headers.
    /// </summary>
    private static bool ShouldHideRecordDetailField(string header) =>
        RecordDetailMetadataFields.Contains(header)
        || (header.StartsWith('_') && !IsSupportedRecordVirtualHeader(header));

    /// <summary>
    /// Exact, case-sensitive match against these twelve virtual header names.
    /// </summary>
    private static bool IsSupportedRecordVirtualHeader(string header) =>
        header is "_attachmentCount" or "_related" or "_accountNumber" or "_invoiceNumber"
            or "_contactType" or "_totalDebits" or "_totalCredits" or "_receiptUserName"
            or "_poContactName" or "_quoteContactName" or "_receiptContactName" or "_riContactName";

    /// <summary>
    /// Case-insensitive substring test, so any section name containing "payroll" or "asset" in any
    /// case qualifies.
    /// </summary>
    private static bool IsPayrollOrAssetSection(string sectionName) =>
        sectionName.Contains("Payroll", StringComparison.OrdinalIgnoreCase)
        || sectionName.Contains("Asset", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A broad case-insensitive substring test. "FileName" matches through "Name" and "AccountID"
    /// matches through "Account".
    /// </summary>
    private static bool IsPrimaryBusinessField(string header) =>
        header.Contains("Number", StringComparison.OrdinalIgnoreCase)
        || header.Contains("Name", StringComparison.OrdinalIgnoreCase)
        || header.Contains("Status", StringComparison.OrdinalIgnoreCase)
        || header.Contains("Type", StringComparison.OrdinalIgnoreCase)
        || header.Contains("Date", StringComparison.OrdinalIgnoreCase)
        || header.Contains("Employee", StringComparison.OrdinalIgnoreCase)
        || header.Contains("Asset", StringComparison.OrdinalIgnoreCase)
        || header.Contains("Description", StringComparison.OrdinalIgnoreCase)
        || header.Contains("Amount", StringComparison.OrdinalIgnoreCase)
        || header.Contains("Rate", StringComparison.OrdinalIgnoreCase)
        || header.Contains("Account", StringComparison.OrdinalIgnoreCase)
        || header.Contains("Reference", StringComparison.OrdinalIgnoreCase)
        || header.Contains("Currency", StringComparison.OrdinalIgnoreCase)
        || header.Contains("Total", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Ordinal, case-sensitive suffix test: "JournalLines" matches through "Lines", but "lineitems"
    /// in lowercase does not.
    /// </summary>
    private static bool IsNestedPayloadHeader(string header) =>
        header.EndsWith("LineItems", StringComparison.Ordinal)
        || header.EndsWith("Lines", StringComparison.Ordinal)
        || header.EndsWith("Options", StringComparison.Ordinal)
        || header.EndsWith("Contacts", StringComparison.Ordinal);

    /// <summary>
    /// A JSON array becomes a count, "1 row" for one element and otherwise N0 with current-culture
    /// grouping (1200 gives "1,200 rows"). Any other non-blank text, valid JSON or not, is returned
    /// unchanged. Only blank input yields "", so RecordDetailHeaders drops only blank payload
    /// cells, and "[]" still shows as "0 rows".
    /// </summary>
    private static string NestedPayloadSummary(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "";
        }

        try
        {
            using var document = JsonDocument.Parse(value);
            if (document.RootElement.ValueKind == JsonValueKind.Array)
            {
                var count = document.RootElement.GetArrayLength();
                return count == 1 ? "1 row" : $"{count:N0} rows";
            }
        }
        catch (JsonException)
        {
            return value;
        }

        return value;
    }

    /// <summary>
    /// Picks each section's title from candidate fields in priority order. Contacts fall back to
    /// the first and last names joined and trimmed, and Payments and RepeatingInvoices resolve
    /// names from other tables. When every candidate is blank, the title becomes the section
    /// display name plus a 1-based row number, so sourceIndex 0 gives "row 1".
    /// </summary>
    private string BuildRecordDetailTitle(
        string sectionName,
        IReadOnlyDictionary<string, string> row,
        int sourceIndex)
    {
        var title = sectionName switch
        {
            "Accounts" => FirstNonEmpty(Value(row, "Name"), Value(row, "Code")),
            "BankTransactions" => FirstNonEmpty(Value(row, "Description"), Value(row, "Reference"), Value(row, "PaymentRef")),
            "Contacts" => FirstNonEmpty(Value(row, "Name"), $"{Value(row, "FirstName")} {Value(row, "LastName")}".Trim()),
            "CreditNotes" => FirstNonEmpty(Value(row, "CreditNoteNumber"), Value(row, "Reference")),
            "Invoices" => FirstNonEmpty(Value(row, "InvoiceNumber"), Value(row, "Reference")),
            "Journals" => FirstNonEmpty(Value(row, "JournalNumber"), Value(row, "Reference")),
            "JournalLines" => FirstNonEmpty(Value(row, "Description"), Value(row, "AccountName"), Value(row, "JournalNumber")),
            "ManualJournals" => FirstNonEmpty(Value(row, "Narration"), Value(row, "Date")),
            "Payments" => FirstNonEmpty(Value(row, "Reference"), ResolveInvoiceNumber(row), Value(row, "Amount")),
            "PurchaseOrders" => FirstNonEmpty(Value(row, "PurchaseOrderNumber"), Value(row, "Reference")),
            "Quotes" => FirstNonEmpty(Value(row, "QuoteNumber"), Value(row, "Title"), Value(row, "Reference")),
            "Receipts" => FirstNonEmpty(Value(row, "ReceiptNumber"), Value(row, "Reference")),
            "RepeatingInvoices" => FirstNonEmpty(ResolveContactName(row), Value(row, "Reference")),
            "HistoryAndNotes" => FirstNonEmpty(Value(row, "Details"), Value(row, "Changes")),
            "Attachments" => FirstNonEmpty(Value(row, "FileName"), Value(row, "ParentName")),
            _ => FirstNonEmpty(Value(row, "Name"), Value(row, "Description"), Value(row, "Reference"), Value(row, "Id"), Value(row, "XeroId"))
        };

        return string.IsNullOrWhiteSpace(title)
            ? $"{SectionDisplayName(sectionName)} row {sourceIndex + 1:N0}"
            : title;
    }

    /// <summary>
    /// Counts Attachments rows whose ParentSection equals this section and whose ParentId equals
    /// the row's Id, or XeroId when Id is blank. Both checks are exact and ordinal, and an
    /// attachment with a blank ParentSection never counts here. A missing table or a blank id gives
    /// 0.
    /// </summary>
    private int CountAttachments(string sectionName, IReadOnlyDictionary<string, string> row)
    {
        if (!CurrentReportData.Tables.TryGetValue("Attachments", out var attachments))
        {
            return 0;
        }

        var id = FirstNonEmpty(Value(row, "Id"), Value(row, "XeroId"));
        if (string.IsNullOrWhiteSpace(id))
        {
            return 0;
        }

        return attachments.Rows.Count(attachment =>
            string.Equals(Value(attachment, "ParentSection"), sectionName, StringComparison.Ordinal)
            && string.Equals(Value(attachment, "ParentId"), id, StringComparison.Ordinal));
    }

    /// <summary>
    /// Only the exact word "true", in any case, counts, so "yes" or "1" here leaves a contact as
    /// "(General Contact)".
    /// </summary>
    private static string ResolveContactType(IReadOnlyDictionary<string, string> row)
    {
        var isCustomer = string.Equals(Value(row, "IsCustomer"), "true", StringComparison.OrdinalIgnoreCase);
        var isSupplier = string.Equals(Value(row, "IsSupplier"), "true", StringComparison.OrdinalIgnoreCase);
        return isCustomer && isSupplier
            ? "Customer & Supplier"
            : isCustomer
                ? "Customer"
                : isSupplier
                    ? "Supplier"
                    : "(General Contact)";
    }

    /// <summary>
    /// Builds a summary such as "3 Inv, 1 CN" from rows in seven sections that reference this
    /// contact's id. The order of sections is fixed, and a section with no matches or no table is
    /// left out. A blank id gives "".
    /// </summary>
    private string ResolveContactRelatedSummary(IReadOnlyDictionary<string, string> row)
    {
        var contactId = FirstNonEmpty(Value(row, "XeroId"), Value(row, "Id"), Value(row, "ContactID"), Value(row, "ContactId"));
        if (string.IsNullOrWhiteSpace(contactId))
        {
            return "";
        }

        var parts = new List<string>();
        AddContactRelatedCount(parts, "Invoices", contactId, "Inv");
        AddContactRelatedCount(parts, "CreditNotes", contactId, "CN");
        AddContactRelatedCount(parts, "BankTransactions", contactId, "BT");
        AddContactRelatedCount(parts, "Receipts", contactId, "Rec");
        AddContactRelatedCount(parts, "Payments", contactId, "Pay");
        AddContactRelatedCount(parts, "PurchaseOrders", contactId, "PO");
        AddContactRelatedCount(parts, "Quotes", contactId, "Qte");
        return string.Join(", ", parts);
    }

    /// <summary>
    /// Scans the whole table on each call, matching either spelling of the contact id column.
    /// </summary>
    private void AddContactRelatedCount(List<string> parts, string sectionName, string contactId, string label)
    {
        if (!CurrentReportData.Tables.TryGetValue(sectionName, out var table))
        {
            return;
        }

        var count = table.Rows.Count(row =>
            string.Equals(Value(row, "ContactID"), contactId, StringComparison.Ordinal)
            || string.Equals(Value(row, "ContactId"), contactId, StringComparison.Ordinal));
        if (count > 0)
        {
            parts.Add($"{count:N0} {label}");
        }
    }

    /// <summary>
    /// Finds the Accounts row that matches the bank or account id and shows its BankAccountNumber,
    /// else its Code, else its Name.
    /// </summary>
    private string ResolveAccountNumber(IReadOnlyDictionary<string, string> row)
    {
        var identity = FirstNonEmpty(Value(row, "BankAccountID"), Value(row, "BankAccountId"), Value(row, "AccountID"), Value(row, "AccountId"));
        return FindTableValue("Accounts", identity, "BankAccountNumber", "Code", "Name");
    }

    private string ResolveInvoiceNumber(IReadOnlyDictionary<string, string> row)
    {
        var identity = FirstNonEmpty(Value(row, "InvoiceID"), Value(row, "InvoiceId"));
        return FindTableValue("Invoices", identity, "InvoiceNumber");
    }

    private string ResolveContactName(IReadOnlyDictionary<string, string> row)
    {
        var identity = FirstNonEmpty(Value(row, "ContactID"), Value(row, "ContactId"));
        return FindTableValue("Contacts", identity, "Name", "LastName");
    }

    /// <summary>
    /// Shows Name, else FirstName, else LastName from XeroUsers; the first and last names are never
    /// combined.
    /// </summary>
    private string ResolveUserName(IReadOnlyDictionary<string, string> row)
    {
        var identity = FirstNonEmpty(Value(row, "UserID"), Value(row, "UserId"));
        return FindTableValue("XeroUsers", identity, "Name", "FirstName", "LastName");
    }

    /// <summary>
    /// Sums NetAmount over the JournalLines rows that share this JournalNumber: positive amounts
    /// count as debits and the absolute values of negative ones as credits. Lines of 100, -40 and
    /// -60 give a debit of "100.00" and a credit of "100.00". Amounts that do not parse are
    /// skipped, and a missing table or a blank journal number gives "0.00".
    /// </summary>
    private string ResolveJournalTotal(IReadOnlyDictionary<string, string> row, bool debit)
    {
        if (!CurrentReportData.Tables.TryGetValue("JournalLines", out var lines))
        {
            return "0.00";
        }

        var journalNumber = Value(row, "JournalNumber");
        if (string.IsNullOrWhiteSpace(journalNumber))
        {
            return "0.00";
        }

        decimal total = 0m;
        foreach (var line in lines.Rows.Where(line => string.Equals(Value(line, "JournalNumber"), journalNumber, StringComparison.Ordinal)))
        {
            // NumberStyles.Number rejects parentheses and currency symbols, which FormatCurrency
            // accepts, so such values are skipped here.
            if (!decimal.TryParse(Value(line, "NetAmount"), global::System.Globalization.NumberStyles.Number, global::System.Globalization.CultureInfo.InvariantCulture, out var amount))
            {
                continue;
            }

            if (debit && amount > 0m)
            {
                total += amount;
            }
            else if (!debit && amount < 0m)
            {
                total += Math.Abs(amount);
            }
        }

        return total.ToString("N2", global::System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Returns the first non-empty display field of the first row where any IdentityFields column
    /// equals identityValue, compared ordinally. A blank id, a missing table or no match gives "".
    /// Each call is a linear scan of the table.
    /// </summary>
    private string FindTableValue(string sectionName, string identityValue, params string[] displayFields)
    {
        if (string.IsNullOrWhiteSpace(identityValue)
            || !CurrentReportData.Tables.TryGetValue(sectionName, out var table))
        {
            return "";
        }

        var row = table.Rows.FirstOrDefault(candidate =>
            IdentityFields.Any(field => string.Equals(Value(candidate, field), identityValue, StringComparison.Ordinal)));
        if (row is null)
        {
            return "";
        }

        return FirstNonEmpty(displayFields.Select(field => Value(row, field)).ToArray());
    }

    /// <summary>
    /// Rebuilds the detail pane from the preview row marked IsSelected, or clears it when no row is
    /// marked. The flag is set again after population, so that row stays marked selected.
    /// </summary>
    private void RefreshSelectedRecord()
    {
        var selected = PreviewRows.FirstOrDefault(row => row.IsSelected);
        if (selected is null)
        {
            ResetSelectedRecord();
            return;
        }

        PopulateSelectedRecord(selected.SourceIndex, selected.SourceRow);
        selected.IsSelected = true;
    }

    /// <summary>
    /// Returns every piece of selection state to the empty-state text. The two attachment
    /// properties are not assigned here, so they are notified by hand after the collection is
    /// cleared.
    /// </summary>
    private void ResetSelectedRecord()
    {
        SelectedRecordFields.Clear();
        SelectedRecordAttachments.Clear();
        OnPropertyChanged(nameof(HasSelectedRecordAttachments));
        OnPropertyChanged(nameof(SelectedRecordAttachmentCountLabel));
        RelatedRecordLinks.Clear();
        SelectedRecordVersionHistory.Clear();
        SelectedInvoiceDetail = null;
        SelectedContactDetail = null;
        SelectedItemDetail = null;
        SelectedDesignedRecordDetail = null;
        IsRecordNarrativePopupVisible = false;
        IsRecordAttachmentsPopupVisible = false;
        _selectedRecordSourceRow = null;
        _selectedRecordSectionName = "";
        SelectedAttachmentPath = "";
        HasSelectedRecord = false;
        HasSelectedRecordVersionHistory = false;
        SelectedRecordVersionHistorySummary = "No version history for this record.";
        SelectedRecordTitle = "No record selected";
        SelectedRecordSummary = "Select a row to inspect its fields.";
    }

    /// <summary>
    /// Rebuilds the attachment list for the record. An attachment matches when its ParentId or
    /// ParentID is one of the record's id values and its section equals sectionName; an attachment
    /// with a blank ParentSection counts as belonging to the current section. The local file path
    /// comes from _attachmentMatches, keyed by the attachment id. Notification is raised on both
    /// paths, so bound labels refresh even when there is no Attachments table.
    /// </summary>
    private void PopulateSelectedRecordAttachments(
        string sectionName,
        IReadOnlyDictionary<string, string> record)
    {
        SelectedRecordAttachments.Clear();
        if (!CurrentReportData.Tables.TryGetValue("Attachments", out var attachmentTable))
        {
            NotifySelectedRecordAttachmentsChanged();
            return;
        }

        // Blank ids are removed from the set, so an attachment with an empty parent id cannot
        // match.
        var parentIds = BatchTimelineIdentityFields
            .Select(field => Value(record, field))
            .Append(SelectedRecordId(record))
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .ToHashSet(StringComparer.Ordinal);

        foreach (var attachment in attachmentTable.Rows)
        {
            var parentSection = FirstNonEmpty(
                Value(attachment, "ParentSection"),
                sectionName);
            var parentId = FirstNonEmpty(
                Value(attachment, "ParentId"),
                Value(attachment, "ParentID"));
            if (!string.Equals(parentSection, sectionName, StringComparison.Ordinal)
                || !parentIds.Contains(parentId))
            {
                continue;
            }

            var attachmentId = FirstNonEmpty(
                Value(attachment, "XeroId"),
                Value(attachment, "AttachmentID"),
                Value(attachment, "AttachmentId"),
                Value(attachment, "Id"));
            var localPath = !string.IsNullOrWhiteSpace(attachmentId)
                && _attachmentMatches.TryGetValue(attachmentId, out var matchedPath)
                ? matchedPath
                : "";
            // When neither size column parses, TryParse leaves size at 0, and that 0 is what
            // reaches FormatAttachmentSize.
            long.TryParse(
                FirstNonEmpty(Value(attachment, "ContentLength"), Value(attachment, "Size")),
                global::System.Globalization.NumberStyles.Any,
                global::System.Globalization.CultureInfo.InvariantCulture,
                out var size);
            SelectedRecordAttachments.Add(new RecordAttachmentViewModel(
                FirstNonEmpty(Value(attachment, "FileName"), Value(attachment, "Name"), "attachment"),
                FirstNonEmpty(Value(attachment, "MimeType"), Value(attachment, "ContentType")),
                FormatAttachmentSize(size),
                attachmentId,
                localPath,
                Value(attachment, "Url")));
        }

        NotifySelectedRecordAttachmentsChanged();
    }
}
