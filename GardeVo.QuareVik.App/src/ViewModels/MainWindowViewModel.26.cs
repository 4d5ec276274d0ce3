/*
 * Parses, formats and looks up values for the Record Detail pane, filling its per-record state
 * from the tables in CurrentReportData. Selecting a preview row leads RefreshSelectedRecord either
 * to clear that state or to hand the row to PopulateSelectedRecord; the helpers here build titles,
 * headers, attachments, version history and related links. Cross-table lookups find rows in other
 * sections by ordinal comparison of identity columns. Formatting helpers parse raw cell strings
 * with the invariant culture and fall back to the raw text or "-" when parsing fails. Attachment
 * and history lookups read the shared _attachmentMatches, _currentBatchTimeline and
 * _snapshotPositions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using GardeVo.QuareVik.Core;

namespace GardeVo.QuareVik.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Turns a JSON array of objects into rows of string values. Input that is blank, malformed, or
    /// not an array at the root yields an empty list, and array items that are not objects are
    /// skipped. Example: [{"Qty":2.50,"Desc":null}, 7] gives one row with Qty "2.50" and Desc "".
    /// </summary>
    private static IReadOnlyList<IReadOnlyDictionary<string, string>> ParseInvoiceLineItems(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return Array.Empty<IReadOnlyDictionary<string, string>>();
        }

        try
        {
            // Every value is converted to a string inside the loop, so nothing read from the
            // document is used after the using disposes it.
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind != JsonValueKind.Array)
            {
                return Array.Empty<IReadOnlyDictionary<string, string>>();
            }

            var rows = new List<IReadOnlyDictionary<string, string>>();
            foreach (var item in document.RootElement.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                // Ordinal keys keep "Qty" and "qty" as separate columns. If an object repeats a
                // property name, the indexer assignment keeps the last value.
                var row = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (var property in item.EnumerateObject())
                {
                    // Numbers keep their raw JSON text, so 1.50 stays "1.50" rather than becoming
                    // "1.5". Nested objects and arrays are stored as raw JSON text.
                    row[property.Name] = property.Value.ValueKind switch
                    {
                        JsonValueKind.String => property.Value.GetString() ?? "",
                        JsonValueKind.Number => property.Value.GetRawText(),
                        JsonValueKind.True => "true",
                        JsonValueKind.False => "false",
                        JsonValueKind.Null => "",
                        _ => property.Value.GetRawText()
                    };
                }

                rows.Add(row);
            }

            return rows;
        }
        catch (JsonException)
        {
            return Array.Empty<IReadOnlyDictionary<string, string>>();
        }
    }

    private static string FormatDateLabel(string value)
    {
        // AssumeUniversal treats a timestamp with no offset as UTC before it is shown as day,
        // abbreviated month and year. Unparsable text is passed to FirstNonEmpty with "-" as the
        // fallback.
        return DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var date)
            ? date.ToString("d MMM yyyy", CultureInfo.InvariantCulture)
            : FirstNonEmpty(value, "-");
    }

    private static string FormatCurrency(string value, string currency)
    {
        // NumberStyles.Any accepts thousands separators, currency symbols, parentheses and
        // exponents when parsing. The interpolated N2 is formatted with the current culture, so
        // "1234.5" with "EUR" renders as "EUR 1,234.50" under an English culture.
        return decimal.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var amount)
            ? $"{currency} {amount:N2}"
            : FirstNonEmpty(value, "-");
    }

    private static string FormatCurrencyIfPositive(string value, string currency)
    {
        // Zero, negative and unparsable amounts all collapse to "-". Only strictly positive values
        // are shown.
        return decimal.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var amount) && amount > 0m
            ? $"{currency} {amount:N2}"
            : "-";
    }

    private static string FormatQuantity(string value)
    {
        // Unlike the currency helpers, the output is pinned to the invariant culture, so "3"
        // becomes "3.00".
        return decimal.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var quantity)
            ? quantity.ToString("N2", CultureInfo.InvariantCulture)
            : FirstNonEmpty(value, "-");
    }

    /// <summary>
    /// Picks the field labels to show in the Record Detail grid for this row.
    /// Per-section lists live in <see cref="RecordDetailFieldOrder"/>; payroll and asset sections
    /// fall back to the primary-business heuristic; nested-JSON payloads only appear when they
    /// have content. Metadata columns are always hidden.
    /// </summary>
    private static IReadOnlyList<string> RecordDetailHeaders(
        string sectionName,
        TableData table,
        IReadOnlyDictionary<string, string> row)
    {
        // Drop the metadata and unsupported sidecar fields so they never appear in Record Detail.
        var available = table.Headers
            .Where(header => !ShouldHideRecordDetailField(header))
            .ToHashSet(StringComparer.Ordinal);
        // The order of additions sets the display order, and AddUnique keeps each header at the
        // position where it was first added.
        var headers = new List<string>();

        // A section listed in RecordDetailFieldOrder uses that list's order. Virtual headers are
        // admitted even when the table has no such column.
        if (RecordDetailFieldOrder.TryGetValue(sectionName, out var ordered))
        {
            foreach (var header in ordered)
            {
                // Allow names that aren't in the table but are supported virtual columns.
                if (available.Contains(header) || IsSupportedRecordVirtualHeader(header))
                {
                    AddUnique(headers, header);
                }
            }
        }
        else if (IsPayrollOrAssetSection(sectionName))
        {
            // Payroll and asset sections keep the table's own column order for the heuristic
            // fields, and all other columns follow in the catch-all below.
            foreach (var header in table.Headers.Where(header => available.Contains(header) && IsPrimaryBusinessField(header)))
            {
                AddUnique(headers, header);
            }
        }

        // Catch-all: any remaining visible header. Nested payloads only surface when they have content.
        foreach (var header in table.Headers.Where(header => available.Contains(header)))
        {
            // NestedPayloadSummary returns non-blank text for any non-blank value, so the column
            // is dropped only when the cell is blank. For example, "[]" summarises to "0 rows" and
            // stays visible.
            if (IsNestedPayloadHeader(header))
            {
                if (!string.IsNullOrWhiteSpace(NestedPayloadSummary(Value(row, header))))
                {
                    AddUnique(headers, header);
                }

                continue;
            }

            // Headers already placed by the ordered list or the heuristic are not moved.
            AddUnique(headers, header);
        }

        return headers;
    }

    private static void AddUnique(List<string> values, string value)
    {
        // Linear ordinal check, so names differing only in case are kept as separate entries.
        if (!values.Contains(value, StringComparer.Ordinal))
        {
            values.Add(value);
        }
    }

    private static bool ShouldHideRecordDetailField(string header)
    {
        // Metadata membership is checked first, so a name in RecordDetailMetadataFields is hidden
        // even if it also appears in the virtual-header list.
        if (RecordDetailMetadataFields.Contains(header))
        {
            return true;
        }

        // Sidecar columns (start with '_') are hidden unless they are a supported virtual header.
        return header.StartsWith('_') && !IsSupportedRecordVirtualHeader(header);
    }

    /// <summary>
    /// These names are the only '_'-prefixed headers that survive ShouldHideRecordDetailField. The
    /// match is exact and case-sensitive, so "_AttachmentCount" is not accepted.
    /// </summary>
    private static bool IsSupportedRecordVirtualHeader(string header) => header switch
    {
        "_attachmentCount" => true,
        "_receiptUserName" => true,
        "_contactType" => true,
        "_totalDebits" => true,
        "_related" => true,
        "_accountNumber" => true,
        "_invoiceNumber" => true,
        "_poContactName" => true,
        "_riContactName" => true,
        "_totalCredits" => true,
        "_quoteContactName" => true,
        "_receiptContactName" => true,
        _ => false
    };

    private static bool IsPayrollOrAssetSection(string sectionName)
    {
        // Case-insensitive substring test, so "PayrollEmployees" and "FixedAssets" both qualify.
        return sectionName.Contains("Payroll", StringComparison.OrdinalIgnoreCase)
            || sectionName.Contains("Asset", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsPrimaryBusinessField(string header)
    {
        // A loose substring heuristic: "EmployeeID" matches through "Employee" and
        // "UpdatedDateUTC" through "Date". Any header containing one of these words counts.
        return header.Contains("Number", StringComparison.OrdinalIgnoreCase)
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
    }

    private static bool IsNestedPayloadHeader(string header)
    {
        // Case-sensitive suffix test, so "JournalLines" and "LineItems" match but "lineitems" does
        // not.
        return header.EndsWith("LineItems", StringComparison.Ordinal)
            || header.EndsWith("Lines", StringComparison.Ordinal)
            || header.EndsWith("Options", StringComparison.Ordinal)
            || header.EndsWith("Contacts", StringComparison.Ordinal);
    }

    /// <summary>
    /// Returns "" for blank input, and "1 row" or "N rows" for a JSON array. For example, "[{},{}]"
    /// gives "2 rows". Valid non-array JSON and unparsable text are returned unchanged.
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
    /// Each section tries its fields in priority order through FirstNonEmpty. For Contacts, the
    /// joined first and last name is trimmed so a single missing part leaves no stray space, and
    /// both missing gives "". A blank result falls back to a positional label using the one-based
    /// index: sourceIndex 0 gives "&lt;section&gt; row 1".
    /// </summary>
    private string BuildRecordDetailTitle(string sectionName, IReadOnlyDictionary<string, string> row, int sourceIndex)
    {
        // Per-section title priorities — the most recognisable human-meaningful field for that
        // record type, with generic fallbacks.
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
            _ => FirstNonEmpty(
                Value(row, "Name"),
                Value(row, "Description"),
                Value(row, "Reference"),
                Value(row, "Id"),
                Value(row, "XeroId"))
        };

        return !string.IsNullOrWhiteSpace(title)
            ? title
            : $"{SectionDisplayName(sectionName)} row {sourceIndex + 1:N0}";
    }

    private int CountAttachments(string sectionName, IReadOnlyDictionary<string, string> row)
    {
        // Without an Attachments table, every record counts zero.
        if (!CurrentReportData.Tables.TryGetValue("Attachments", out var attachments))
        {
            return 0;
        }

        // XeroId is used only when Id is blank.
        var id = FirstNonEmpty(Value(row, "Id"), Value(row, "XeroId"));
        if (string.IsNullOrWhiteSpace(id))
        {
            return 0;
        }

        // Counts only attachment rows whose ParentSection equals the section name and whose
        // ParentId equals the id, both compared ordinally.
        return attachments.Rows.Count(attachment =>
            string.Equals(Value(attachment, "ParentSection"), sectionName, StringComparison.Ordinal)
            && string.Equals(Value(attachment, "ParentId"), id, StringComparison.Ordinal));
    }

    private static string ResolveContactType(IReadOnlyDictionary<string, string> row)
    {
        // Only a case-insensitive "true" counts as set, so blank or "1" reads as false. Both flags
        // set gives "Customer & Supplier", and neither gives "(General Contact)".
        var isCustomer = string.Equals(Value(row, "IsCustomer"), "true", StringComparison.OrdinalIgnoreCase);
        var isSupplier = string.Equals(Value(row, "IsSupplier"), "true", StringComparison.OrdinalIgnoreCase);
        return isCustomer switch
        {
            true when isSupplier => "Customer & Supplier",
            true => "Customer",
            _ when isSupplier => "Supplier",
            _ => "(General Contact)"
        };
    }

    private string ResolveContactRelatedSummary(IReadOnlyDictionary<string, string> row)
    {
        // The first non-blank of the four id columns is used, with XeroId tried first.
        var contactId = FirstNonEmpty(Value(row, "XeroId"), Value(row, "Id"), Value(row, "ContactID"), Value(row, "ContactId"));
        if (string.IsNullOrWhiteSpace(contactId))
        {
            return "";
        }

        var parts = new List<string>();
        // The order of these calls fixes the order of the output, for example "3 Inv, 1 Pay".
        // Sections with no matches or no table are omitted, so the result can be "".
        AddContactRelatedCount(parts, "Invoices", contactId, "Inv");
        AddContactRelatedCount(parts, "CreditNotes", contactId, "CN");
        AddContactRelatedCount(parts, "BankTransactions", contactId, "BT");
        AddContactRelatedCount(parts, "Receipts", contactId, "Rec");
        AddContactRelatedCount(parts, "Payments", contactId, "Pay");
        AddContactRelatedCount(parts, "PurchaseOrders", contactId, "PO");
        AddContactRelatedCount(parts, "Quotes", contactId, "Qte");
        return string.Join(", ", parts);
    }

    private void AddContactRelatedCount(List<string> parts, string sectionName, string contactId, string label)
    {
        if (!CurrentReportData.Tables.TryGetValue(sectionName, out var table))
        {
            return;
        }

        // A row is counted once even if both its ContactID and ContactId equal the id.
        var count = table.Rows.Count(row =>
            string.Equals(Value(row, "ContactID"), contactId, StringComparison.Ordinal)
            || string.Equals(Value(row, "ContactId"), contactId, StringComparison.Ordinal));
        if (count > 0)
        {
            parts.Add($"{count:N0} {label}");
        }
    }

    private string ResolveAccountNumber(IReadOnlyDictionary<string, string> row)
    {
        // Bank account ids are preferred over plain account ids. The matched Accounts row then
        // yields its BankAccountNumber, or failing that its Code, or its Name.
        var id = FirstNonEmpty(Value(row, "BankAccountID"), Value(row, "BankAccountId"), Value(row, "AccountID"), Value(row, "AccountId"));
        return FindTableValue("Accounts", id, "BankAccountNumber", "Code", "Name");
    }

    private string ResolveInvoiceNumber(IReadOnlyDictionary<string, string> row)
    {
        var id = FirstNonEmpty(Value(row, "InvoiceID"), Value(row, "InvoiceId"));
        return FindTableValue("Invoices", id, "InvoiceNumber");
    }

    private string ResolveContactName(IReadOnlyDictionary<string, string> row)
    {
        var id = FirstNonEmpty(Value(row, "ContactID"), Value(row, "ContactId"));
        return FindTableValue("Contacts", id, "Name", "LastName");
    }

    private string ResolveUserName(IReadOnlyDictionary<string, string> row)
    {
        var id = FirstNonEmpty(Value(row, "UserID"), Value(row, "UserId"));
        // Returns Name, else FirstName alone, else LastName. The two name parts are not combined.
        return FindTableValue("XeroUsers", id, "Name", "FirstName", "LastName");
    }

    private string ResolveJournalTotal(IReadOnlyDictionary<string, string> row, bool debit)
    {
        if (!CurrentReportData.Tables.TryGetValue("JournalLines", out var lines))
        {
            // A missing table or a blank journal number reads as a zero total rather than an empty
            // string.
            return "0.00";
        }

        var journalNumber = Value(row, "JournalNumber");
        if (string.IsNullOrWhiteSpace(journalNumber))
        {
            return "0.00";
        }

        decimal total = 0;
        foreach (var line in lines.Rows.Where(line => string.Equals(Value(line, "JournalNumber"), journalNumber, StringComparison.Ordinal)))
        {
            if (!decimal.TryParse(Value(line, "NetAmount"), NumberStyles.Number, CultureInfo.InvariantCulture, out var amount))
            {
                continue;
            }

            if (debit && amount > 0m)
            {
                total += amount;
            }

            if (!debit && amount < 0m)
            {
                total += Math.Abs(amount);
            }
        }

        return total.ToString("N2", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Finds the first row, in table order, where any IdentityFields column equals the identity
    /// ordinally, then returns that row's first non-empty display field. A blank id, a missing
    /// table or no matching row returns "".
    /// </summary>
    private string FindTableValue(string sectionName, string identityValue, params string[] displayFields)
    {
        if (string.IsNullOrWhiteSpace(identityValue) || !CurrentReportData.Tables.TryGetValue(sectionName, out var table))
        {
            return "";
        }

        var row = table.Rows.FirstOrDefault(candidate => IdentityFields.Any(field => string.Equals(Value(candidate, field), identityValue, StringComparison.Ordinal)));
        return row is null
            ? ""
            : FirstNonEmpty(displayFields.Select(field => Value(row, field)).ToArray());
    }

    /// <summary>
    /// Re-derives the Record Detail state from whichever preview row is currently flagged
    /// IsSelected, or resets it when no row is selected.
    /// </summary>
    private void RefreshSelectedRecord()
    {
        // Only the first flagged row is used if several are flagged.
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
    /// Clears every per-record artefact (related links, version history strip, dedicated-view
    /// models, popup visibilities, attachment list) so the right pane reads as "no record
    /// selected".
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
    /// Populates <see cref="SelectedRecordAttachments"/> from the Attachments table by matching
    /// (ParentSection, ParentId) against the source row's id fields.
    /// </summary>
    private void PopulateSelectedRecordAttachments(string sectionName, IReadOnlyDictionary<string, string> record)
    {
        // Cleared first, so each call rebuilds the list from scratch.
        SelectedRecordAttachments.Clear();

        if (!CurrentReportData.Tables.TryGetValue("Attachments", out var attachments))
        {
            // Subscribers are notified even on this early return so bindings see the emptied list.
            NotifySelectedRecordAttachmentsChanged();
            return;
        }

        // Match across all known identity columns of the record.
        var ids = BatchTimelineIdentityFields
            .Select(field => Value(record, field))
            .Append(SelectedRecordId(record))
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .ToHashSet(StringComparer.Ordinal);

        foreach (var attachment in attachments.Rows)
        {
            // An attachment with a blank ParentSection is treated as belonging to the current
            // section, so it matches on parent id alone.
            var parentSection = FirstNonEmpty(Value(attachment, "ParentSection"), sectionName);
            var parentId = FirstNonEmpty(Value(attachment, "ParentId"), Value(attachment, "ParentID"));
            if (!string.Equals(parentSection, sectionName, StringComparison.Ordinal) || !ids.Contains(parentId))
            {
                continue;
            }

            var xeroId = FirstNonEmpty(Value(attachment, "XeroId"), Value(attachment, "AttachmentID"), Value(attachment, "AttachmentId"), Value(attachment, "Id"));
            // The local path is left empty when the attachment has no id or _attachmentMatches
            // holds no file for it.
            var localPath = !string.IsNullOrWhiteSpace(xeroId) && _attachmentMatches.TryGetValue(xeroId, out var candidate)
                ? candidate
                : "";

            var sizeText = FirstNonEmpty(Value(attachment, "ContentLength"), Value(attachment, "Size"));
            // A failed parse leaves sizeBytes at 0, which FormatAttachmentSize shows as "Size
            // unavailable".
            long.TryParse(sizeText, NumberStyles.Any, CultureInfo.InvariantCulture, out var sizeBytes);

            // The display name falls back to "attachment" when both FileName and Name are blank.
            SelectedRecordAttachments.Add(new RecordAttachmentViewModel(
                FirstNonEmpty(Value(attachment, "FileName"), Value(attachment, "Name"), "attachment"),
                FirstNonEmpty(Value(attachment, "MimeType"), Value(attachment, "ContentType")),
                FormatAttachmentSize(sizeBytes),
                xeroId,
                localPath,
                Value(attachment, "Url")));
        }

        NotifySelectedRecordAttachmentsChanged();
    }

    private void NotifySelectedRecordAttachmentsChanged()
    {
        OnPropertyChanged(nameof(HasSelectedRecordAttachments));
        OnPropertyChanged(nameof(SelectedRecordAttachmentCountLabel));
    }

    /// <summary>
    /// Human-readable byte size for the Attachments popup. Falls back to "Size unavailable"
    /// when no positive size is known.
    /// </summary>
    private static string FormatAttachmentSize(long bytes)
    {
        if (bytes <= 0)
        {
            return "Size unavailable";
        }

        // Divides by 1024 until the value drops below 1024 or the largest unit is reached, then
        // keeps at most one decimal. For example, 1536 gives "1.5 KB", 1023 gives "1023 B", and
        // sizes beyond the GB range stay in GB.
        string[] units = ["B", "KB", "MB", "GB"];
        var size = (double)bytes;
        var unitIndex = 0;
        while (size >= 1024 && unitIndex < units.Length - 1)
        {
            size /= 1024;
            unitIndex++;
        }
        return $"{size:0.#} {units[unitIndex]}";
    }

    /// <summary>
    /// Looks up the timeline bucket for the source row's key and builds the
    /// version-history strip (one entry per snapshot, each compared with the previous one).
    /// </summary>
    private void PopulateSelectedRecordVersionHistory(string sectionName, IReadOnlyDictionary<string, string> row)
    {
        // The flags are reset before the early returns, so a record without history shows the
        // default summary.
        HasSelectedRecordVersionHistory = false;
        SelectedRecordVersionHistorySummary = "No version history for this record.";

        if (_currentBatchTimeline is null
            || !_currentBatchTimeline.TryGetValue(sectionName, out var bySection))
        {
            return;
        }

        var identityValue = BatchTimelineRecordKey(row);
        // A missing key, or only one recorded version, leaves the strip hidden because there is
        // nothing to compare.
        if (identityValue is null || !bySection.TryGetValue(identityValue, out var history) || history.Count <= 1)
        {
            return;
        }

        // Sorts by snapshot position. Snapshots absent from _snapshotPositions get -1 and sort
        // first, and OrderBy is stable, so ties keep their stored order.
        var ordered = history
            .OrderBy(version => _snapshotPositions.GetValueOrDefault(version.Snapshot, -1))
            .ToList();

        for (var i = 0; i < ordered.Count; i++)
        {
            // Each entry is paired with its predecessor, and the first with null. While PII is
            // hidden, non-empty values of sensitive fields or PII columns render as "••••", and
            // empty values stay empty.
            SelectedRecordVersionHistory.Add(new RecordVersionHistoryViewModel(
                ordered[i],
                i == 0 ? null : ordered[i - 1],
                (field, value) => !IsPiiVisible
                    && (PiiFieldPolicy.IsSensitiveField(sectionName, field) || CurrentReportData.Tables[sectionName].PiiColumns.Contains(field))
                    && value.Length > 0
                        ? "••••"
                        : value));
        }

        HasSelectedRecordVersionHistory = true;
        // Uses the first and last snapshots after sorting, for example "3 versions from A to C".
        SelectedRecordVersionHistorySummary = $"{ordered.Count:N0} versions from {ordered[0].Snapshot} to {ordered[^1].Snapshot}.";
    }

    /// <summary>
    /// Identity key for the timeline bucket this record lives in — the first non-empty value of the
    /// batch-timeline identity fields, otherwise a key built from up to five non-empty values.
    /// Null when the row has no usable values, in which case the timeline strip stays hidden.
    /// </summary>
    private static string? BatchTimelineRecordKey(IReadOnlyDictionary<string, string> row)
    {
        // The field name is part of the key, so the same value in different id columns gives
        // different buckets, for example "Id:42" and "XeroId:42".
        foreach (var field in BatchTimelineIdentityFields)
        {
            var value = Value(row, field);
            if (!string.IsNullOrWhiteSpace(value))
            {
                return field + ":" + value;
            }
        }

        // No id column: fall back to the first non-empty values of the non-'_'-prefixed columns.
        var fallbackValues = row.Where(pair => !pair.Key.StartsWith('_')).Select(pair => pair.Value)
            .Where(value => !string.IsNullOrWhiteSpace(value) && !value.StartsWith('_')).Take(5).ToList();
        // Values starting with '_' are skipped along with '_'-prefixed keys, and at most five
        // values are joined with '\0'. For example, values "A" and "B" give "hash:A\0B".
        return fallbackValues.Count == 0 ? null : "hash:" + string.Join('\0', fallbackValues);
    }

    /// <summary>
    /// Builds the Related Records link set for the current row by:
    ///   1. Reading the optional ParentSection / ParentId fields.
    ///   2. Scanning FieldToSectionMap for any field whose value identifies a row in another
    ///      section (ContactID → Contacts, InvoiceID → Invoices, etc.).
    /// </summary>
    private void PopulateRelatedRecordLinks(IReadOnlyDictionary<string, string> row)
    {
        // Both keys must exist with exactly this casing and be non-blank. Nothing here clears
        // RelatedRecordLinks; links accumulate onto whatever the collection already holds.
        if (row.TryGetValue("ParentSection", out var parentSection) &&
            row.TryGetValue("ParentId", out var parentId) &&
            !string.IsNullOrWhiteSpace(parentSection) &&
            !string.IsNullOrWhiteSpace(parentId))
        {
            AddRelatedRecordLink("Parent record", parentSection, parentId);
        }

        // The parent link is added first, so a mapped field that points at the same row is dropped
        // by the duplicate check and the "Parent record" label stays.
        foreach (var (field, sectionName) in FieldToSectionMap)
        {
            if (row.TryGetValue(field, out var identityValue) && !string.IsNullOrWhiteSpace(identityValue))
            {
                AddRelatedRecordLink(field, sectionName, identityValue);
            }
        }
    }

    private void AddRelatedRecordLink(string label, string sectionName, string identityValue)
    {
        if (!CurrentReportData.Tables.TryGetValue(sectionName, out var table))
        {
            return;
        }

        // Only the first row whose identity matches is considered. If that row is already linked,
        // the method returns without searching further, so one section and row pair gets at most
        // one link.
        for (var rowIndex = 0; rowIndex < table.Rows.Count; rowIndex++)
        {
            var candidate = table.Rows[rowIndex];
            if (!IdentityFields.Any(field => candidate.TryGetValue(field, out var value) && string.Equals(value, identityValue, StringComparison.Ordinal)))
            {
                continue;
            }

            if (RelatedRecordLinks.Any(link => link.SectionName == sectionName && link.RowIndex == rowIndex))
            {
                return;
            }

            // Stores the row's position in table.Rows together with a one-line summary of the
            // matched row.
            RelatedRecordLinks.Add(new RelatedRecordLinkViewModel(label, sectionName, rowIndex, BuildRecordSummary(candidate)));
            return;
        }
    }

    private static string BuildRecordSummary(IReadOnlyDictionary<string, string> row)
    {
        // Preference order is "human label first, identity fallback last".
        foreach (var field in new[] { "Name", "ContactName", "InvoiceNumber", "CreditNoteNumber", "ReceiptNumber", "Code", "Description" })
        {
            if (row.TryGetValue(field, out var value) && !string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
        }

        foreach (var field in IdentityFields)
        {
            if (row.TryGetValue(field, out var value) && !string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
        }

        return "Related record";
    }

    private string ResolveAttachmentPath(IReadOnlyDictionary<string, string> row)
    {
        // A null _selectedSection also returns "" because its name cannot equal "Attachments".
        if (_selectedSection?.Name != "Attachments")
        {
            return "";
        }

        // Tries the id columns in this order. An id with no entry in _attachmentMatches moves on
        // to the next column instead of stopping.
        foreach (var field in new[] { "XeroId", "Id", "AttachmentID", "AttachmentId" })
        {
            if (row.TryGetValue(field, out var id)
                && _attachmentMatches.TryGetValue(id, out var localPath))
            {
                return localPath;
            }
        }

        return "";
    }
}
