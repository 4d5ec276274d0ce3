/*
 * Finds four kinds of broken links between accounting records (payments, invoices, bills and
 * credit notes) in a loaded ReportData and builds a filtered report from them. Build runs Detect,
 * which merges the results of the per-kind detectors and sorts them. It then attaches journals
 * dated near each fracture, counts every type, and applies the type and text filters. The
 * detectors share the same helpers: FirstValue reads loosely named columns, and both invoice ids
 * and contact ids are lowercased before any lookup, so id matching ignores case.
 */
using System.Text.Json;

using GardeVo.QuareVik.Core;

namespace GardeVo.QuareVik.App.Services;

/// <summary>
/// Stateless: every call rebuilds its lookup sets and contact map from the ReportData it is given.
/// </summary>
public sealed class ChainFractureService
{
    /// <summary>
    /// The order of this list sets the sort order of fractures in Detect and gives the keys of the
    /// per-type counts. LabelFor throws for any type string missing from this list.
    /// </summary>
    public static readonly IReadOnlyList<ChainFractureTypeInfo> TypeInfos =
    [
        new("payment-without-invoice", "Payment Without Invoice"),
        new("invoice-without-recognition", "Invoice Without Revenue Recognition"),
        new("bill-without-recognition", "Bill Without GL Posting"),
        new("credit-without-linkage", "Credit Without Original Linkage"),
    ];

    /// <summary>
    /// An empty selectedTypes means no type filter. The total and the per-type counts are always
    /// taken before filtering, so they do not change as the filters change.
    /// </summary>
    public ChainFractureReport Build(ReportData reportData, IReadOnlySet<string> selectedTypes, string searchText)
    {
        ArgumentNullException.ThrowIfNull(reportData);

        var detected = Detect(reportData);
        var enrichedFractures = AddNearbyJournals(detected, reportData);
        // Every listed type gets a key, with a count of 0 when nothing of that type was found.
        var typeCounts = TypeInfos.ToDictionary(type => type.Type, type => enrichedFractures.Count(fracture => string.Equals(fracture.Type, type.Type, StringComparison.Ordinal)), StringComparer.Ordinal);

        IEnumerable<ChainFracture> rows = enrichedFractures;
        if (selectedTypes.Count > 0)
        {
            rows = rows.Where(fracture => selectedTypes.Contains(fracture.Type));
        }

        // The search is a case-insensitive substring match across five fields, and a
        // whitespace-only query applies no filter.
        var query = searchText.Trim();
        if (!string.IsNullOrWhiteSpace(query))
        {
            rows = rows.Where(fracture =>
                Contains(fracture.TypeLabel, query) ||
                Contains(fracture.Section, query) ||
                Contains(fracture.DocumentNumber, query) ||
                Contains(fracture.ContactName, query) ||
                Contains(fracture.Description, query));
        }

        return new ChainFractureReport(
            enrichedFractures.Count,
            rows.ToList(),
            typeCounts,
            HasRows(reportData, "Invoices"),
            HasRows(reportData, "Payments"),
            HasRows(reportData, "CreditNotes"),
            HasRows(reportData, "Journals"));
    }

    /// <summary>
    /// Fractures are grouped in TypeInfos order. Within a type, dates are compared as ordinal
    /// strings in descending order, which puts the newest first when the dates share a
    /// year-month-day text form.
    /// </summary>
    private static IReadOnlyList<ChainFracture> Detect(ReportData reportData)
    {
        var fractures = new List<ChainFracture>();
        fractures.AddRange(DetectPaymentsWithoutInvoice(reportData));
        // The same detector runs twice over the Invoices table. It selects receivable rows for
        // invoices and payable rows for bills.
        fractures.AddRange(DetectInvoicesWithoutRecognition(reportData, "ACCREC", "invoice-without-recognition", "Invoices"));
        fractures.AddRange(DetectInvoicesWithoutRecognition(reportData, "ACCPAY", "bill-without-recognition", "Bills"));
        fractures.AddRange(DetectCreditsWithoutLinkage(reportData));

        var typeOrder = TypeInfos.Select((type, index) => new { type.Type, Index = index }).ToDictionary(item => item.Type, item => item.Index, StringComparer.Ordinal);
        return fractures
            .OrderBy(fracture => typeOrder[fracture.Type])
            .ThenByDescending(fracture => fracture.Date, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Runs as an iterator, so the table lookups happen only when Detect enumerates it. It yields
    /// nothing when there is no Payments table.
    /// </summary>
    private static IEnumerable<ChainFracture> DetectPaymentsWithoutInvoice(ReportData reportData)
    {
        if (!reportData.Tables.TryGetValue("Payments", out var payments))
        {
            yield break;
        }

        var invoiceIds = CollectIds(reportData, "Invoices");
        var contactMap = BuildContactMap(reportData);
        for (var index = 0; index < payments.Rows.Count; index++)
        {
            var row = payments.Rows[index];
            // Uppercasing makes the deleted and voided check ignore case.
            var status = FirstValue(row, "Status").ToUpperInvariant();
            if (status is "DELETED" or "VOIDED")
            {
                continue;
            }

            // The id is lowercased to match the lowercased set from CollectIds. A payment whose
            // invoice exists is not a fracture.
            var invoiceId = FirstValue(row, "InvoiceId", "InvoiceID").ToLowerInvariant().Trim();
            if (!string.IsNullOrWhiteSpace(invoiceId) && invoiceIds.Contains(invoiceId))
            {
                continue;
            }

            var paymentId = FirstValue(row, "XeroId", "Id", "PaymentID", "PaymentId");
            yield return new ChainFracture(
                "payment-without-invoice",
                LabelFor("payment-without-invoice"),
                "Payments",
                "Payments",
                index,
                FirstNonEmpty(FirstValue(row, "Reference"), "Pay " + ShortId(paymentId)),
                ResolveContact(row, contactMap),
                ParseAmount(row),
                SliceDate(FirstValue(row, "Date")),
                FirstValue(row, "Status"),
                string.IsNullOrWhiteSpace(invoiceId)
                    ? "This payment has no InvoiceId field - it is not linked to any invoice."
                    : "Invoice ID \"" + ShortId(invoiceId) + "...\" is referenced by this payment but does not exist in the Invoices table.",
                []);
        }
    }

    /// <summary>
    /// invoiceType is compared case-insensitively against each row's Type column. sectionLabel is
    /// only the display section; the source table is always "Invoices".
    /// </summary>
    private static IEnumerable<ChainFracture> DetectInvoicesWithoutRecognition(ReportData reportData, string invoiceType, string fractureType, string sectionLabel)
    {
        if (!reportData.Tables.TryGetValue("Invoices", out var invoices))
        {
            yield break;
        }

        // Holds the lowercased SourceId of every journal. If there is no Journals table, the set
        // stays empty and every eligible invoice is reported.
        var journalSourceIds = new HashSet<string>(StringComparer.Ordinal);
        if (reportData.Tables.TryGetValue("Journals", out var journals))
        {
            foreach (var row in journals.Rows)
            {
                var sourceId = FirstValue(row, "SourceId", "SourceID").ToLowerInvariant();
                if (!string.IsNullOrWhiteSpace(sourceId))
                {
                    journalSourceIds.Add(sourceId);
                }
            }
        }

        var contactMap = BuildContactMap(reportData);
        for (var index = 0; index < invoices.Rows.Count; index++)
        {
            var row = invoices.Rows[index];
            if (!string.Equals(FirstValue(row, "Type"), invoiceType, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var status = FirstValue(row, "Status").ToUpperInvariant();
            // Only PAID and AUTHORISED documents are expected to have a ledger posting, so any
            // other status is skipped.
            if (status is not ("PAID" or "AUTHORISED"))
            {
                continue;
            }

            var invoiceId = FirstValue(row, "XeroId", "Id", "InvoiceID", "InvoiceId");
            // Rows with no usable id are skipped, because they cannot be matched against journals.
            if (string.IsNullOrWhiteSpace(invoiceId) || journalSourceIds.Contains(invoiceId.ToLowerInvariant()))
            {
                continue;
            }

            var number = FirstNonEmpty(FirstValue(row, "InvoiceNumber"), FirstValue(row, "Reference"), ShortId(invoiceId));
            // This comparison is exact, so it relies on callers passing the uppercase codes used
            // in Detect.
            var description = invoiceType == "ACCREC"
                ? $"Invoice {number} ({status}) has no General Ledger journal with a matching SourceId. Revenue was not posted to the ledger."
                : $"Bill {number} ({status}) has no General Ledger journal with a matching SourceId. The Accounts Payable entry was not posted to the ledger.";

            yield return new ChainFracture(
                fractureType,
                LabelFor(fractureType),
                sectionLabel,
                "Invoices",
                index,
                number,
                ResolveContact(row, contactMap),
                ParseAmount(row),
                SliceDate(FirstValue(row, "Date")),
                FirstValue(row, "Status"),
                description,
                []);
        }
    }

    /// <summary>
    /// Reports a non-deleted, non-voided credit note when it has no allocations or when every
    /// allocation points to an invoice missing from this dataset.
    /// </summary>
    private static IEnumerable<ChainFracture> DetectCreditsWithoutLinkage(ReportData reportData)
    {
        if (!reportData.Tables.TryGetValue("CreditNotes", out var credits))
        {
            yield break;
        }

        var invoiceIds = CollectIds(reportData, "Invoices");
        var contactMap = BuildContactMap(reportData);
        for (var index = 0; index < credits.Rows.Count; index++)
        {
            var row = credits.Rows[index];
            var status = FirstValue(row, "Status").ToUpperInvariant();
            if (status is "DELETED" or "VOIDED")
            {
                continue;
            }

            var allocations = ParseAllocations(FirstValue(row, "Allocations", "CreditNoteAllocations"));
            // An allocation with a blank invoice id counts as dangling.
            var danglingInvoiceIds = allocations
                .Select(allocation => FirstValue(allocation, "InvoiceID", "InvoiceId").ToLowerInvariant())
                .Where(invoiceId => string.IsNullOrWhiteSpace(invoiceId) || !invoiceIds.Contains(invoiceId))
                .ToList();
            // A single resolvable allocation clears the credit. For example, 3 allocations with 1
            // known invoice give 2 dangling, which is not equal to 3, so the credit is skipped.
            // With 0 known, 3 equals 3 and the credit is reported.
            if (allocations.Count > 0 && danglingInvoiceIds.Count != allocations.Count)
            {
                continue;
            }

            var creditId = FirstValue(row, "XeroId", "Id", "CreditNoteID", "CreditNoteId");
            var creditNumber = FirstNonEmpty(FirstValue(row, "CreditNoteNumber"), FirstValue(row, "Reference"), ShortId(creditId));
            // Falls back to Total when there is no RemainingCredit. Unlike ParseAmount, the value
            // is not made absolute, so only a positive amount produces the "still remaining"
            // wording.
            var remaining = ParseDecimal(FirstValue(row, "RemainingCredit", "Total"));
            var description = allocations.Count == 0
                ? (remaining > 0
                    ? "Credit note has no invoice allocations and still has " + remaining.ToString("N2", System.Globalization.CultureInfo.InvariantCulture) + " remaining - it has never been applied to an invoice."
                    : "Credit note has no invoice allocations recorded in this dataset.")
                : $"Credit note references {allocations.Count:N0} invoice allocation(s) but none of the linked invoices exist in this dataset.";

            yield return new ChainFracture(
                "credit-without-linkage",
                LabelFor("credit-without-linkage"),
                "CreditNotes",
                "CreditNotes",
                index,
                creditNumber,
                ResolveContact(row, contactMap),
                ParseAmount(row),
                SliceDate(FirstValue(row, "Date")),
                FirstValue(row, "Status"),
                description,
                []);
        }
    }

    /// <summary>
    /// Returns the input list unchanged when there are no journal rows. Otherwise it builds a new
    /// list, using record copies for the types that get nearby journals.
    /// </summary>
    private static IReadOnlyList<ChainFracture> AddNearbyJournals(IReadOnlyList<ChainFracture> fractures, ReportData reportData)
    {
        if (!reportData.Tables.TryGetValue("Journals", out var journals) || journals.Rows.Count == 0)
        {
            return fractures;
        }

        var contactMap = BuildContactMap(reportData);
        return fractures
            .Select(fracture => IsNearbyJournalFracture(fracture.Type)
                ? fracture with { NearbyJournals = FindNearbyJournals(fracture.Date, journals, contactMap) }
                : fracture)
            .ToList();
    }

    /// <summary>
    /// Credit-linkage fractures are left out here, so their NearbyJournals list stays empty.
    /// </summary>
    private static bool IsNearbyJournalFracture(string type)
    {
        return type is "bill-without-recognition" or "invoice-without-recognition" or "payment-without-invoice";
    }

    /// <summary>
    /// Returns journals dated within seven days either side of the fracture's date, nearest first.
    /// An unparseable fracture date yields no journals at all.
    /// </summary>
    private static IReadOnlyList<NearbyJournal> FindNearbyJournals(string transactionDate, TableData journals, IReadOnlyDictionary<string, string> contactMap)
    {
        if (string.IsNullOrWhiteSpace(transactionDate) || !DateTime.TryParse(transactionDate, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeLocal, out var anchor))
        {
            return [];
        }

        // Both dates are cut to midnight, so the gap is a whole number of days and the int cast
        // below is exact.
        var anchorDate = anchor.Date;
        var results = new List<NearbyJournal>();
        for (var index = 0; index < journals.Rows.Count; index++)
        {
            var row = journals.Rows[index];
            var raw = SliceDate(FirstValue(row, "JournalDate", "Date"));
            if (string.IsNullOrWhiteSpace(raw) || !DateTime.TryParse(raw, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeLocal, out var date))
            {
                continue;
            }

            // A journal seven days away has a gap of 7 and is kept. One eight days away has a gap
            // of 8 and is dropped.
            var dayGap = Math.Abs((date.Date - anchorDate).TotalDays);
            if (dayGap > 7)
            {
                continue;
            }

            var contactId = FirstValue(row, "ContactId", "ContactID").ToLowerInvariant();
            var contactName = !string.IsNullOrWhiteSpace(contactId) && contactMap.TryGetValue(contactId, out var mapped)
                ? mapped
                : FirstValue(row, "ContactName");
            // When the journal has no id, a composite key is built from its date, type and
            // reference instead.
            var journalId = FirstNonEmpty(
                FirstValue(row, "JournalID", "JournalId", "XeroId", "Id"),
                raw + "-" + FirstValue(row, "SourceType", "JournalType") + "-" + FirstValue(row, "Reference", "Narration"));
            results.Add(new NearbyJournal(
                journalId,
                index,
                raw,
                FirstValue(row, "SourceType", "JournalType"),
                FirstValue(row, "JournalNumber", "Reference"),
                FirstValue(row, "Narration", "Description", "SourceType"),
                ParseOptionalDecimal(FirstValue(row, "NetAmount", "GrossAmount", "Amount")),
                contactName,
                (int)dayGap));
        }

        return results
            .OrderBy(journal => journal.DayGap)
            .ThenBy(journal => journal.Date, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Collects lowercased ids so lookups ignore case. Blank ids are left out, and a missing
    /// section gives an empty set.
    /// </summary>
    private static HashSet<string> CollectIds(ReportData reportData, string section)
    {
        var ids = new HashSet<string>(StringComparer.Ordinal);
        if (!reportData.Tables.TryGetValue(section, out var table))
        {
            return ids;
        }

        foreach (var row in table.Rows)
        {
            var id = FirstValue(row, "XeroId", "Id", "InvoiceID", "InvoiceId").ToLowerInvariant();
            if (!string.IsNullOrWhiteSpace(id))
            {
                ids.Add(id);
            }
        }

        return ids;
    }

    /// <summary>
    /// Maps each lowercased contact id to "Name LastName", with blank parts dropped. A later row
    /// with the same id overwrites an earlier one, and contacts with no id or no name are omitted.
    /// </summary>
    private static IReadOnlyDictionary<string, string> BuildContactMap(ReportData reportData)
    {
        var contacts = new Dictionary<string, string>(StringComparer.Ordinal);
        if (!reportData.Tables.TryGetValue("Contacts", out var table))
        {
            return contacts;
        }

        foreach (var row in table.Rows)
        {
            var id = FirstValue(row, "XeroId", "Id", "ContactID", "ContactId").ToLowerInvariant();
            var name = FirstNonEmpty(string.Join(" ", new[] { FirstValue(row, "Name"), FirstValue(row, "LastName") }.Where(part => !string.IsNullOrWhiteSpace(part))), FirstValue(row, "Name"));
            if (!string.IsNullOrWhiteSpace(id) && !string.IsNullOrWhiteSpace(name))
            {
                contacts[id] = name;
            }
        }

        return contacts;
    }

    /// <summary>
    /// Prefers the name found through the contact id, and otherwise uses the row's own ContactName.
    /// The result may be empty.
    /// </summary>
    private static string ResolveContact(IReadOnlyDictionary<string, string> row, IReadOnlyDictionary<string, string> contactMap)
    {
        var fromLookup = FirstValue(row, "ContactId", "ContactID").ToLowerInvariant();
        return !string.IsNullOrWhiteSpace(fromLookup) && contactMap.TryGetValue(fromLookup, out var name)
            ? name
            : FirstValue(row, "ContactName");
    }

    /// <summary>
    /// Reads a JSON array of objects into string dictionaries, keeping only object elements. Each
    /// property value is turned into text through JsonElement.ToString.
    /// </summary>
    private static IReadOnlyList<IReadOnlyDictionary<string, string>> ParseAllocations(string raw)
    {
        // These literal forms mean "no allocations" and are answered without parsing.
        if (string.IsNullOrWhiteSpace(raw) || raw == "[]" || raw == "null")
        {
            return [];
        }

        try
        {
            using var document = JsonDocument.Parse(raw);
            if (document.RootElement.ValueKind != JsonValueKind.Array)
            {
                return [];
            }

            return document.RootElement
                .EnumerateArray()
                .Where(element => element.ValueKind == JsonValueKind.Object)
                .Select(element => element.EnumerateObject().ToDictionary(property => property.Name, property => property.Value.ToString(), StringComparer.Ordinal))
                .Cast<IReadOnlyDictionary<string, string>>()
                .ToList();
        }
        catch (JsonException)
        {
            return [];
        }
    }

    private static bool HasRows(ReportData reportData, string section)
    {
        return reportData.Tables.TryGetValue(section, out var table) && table.RowCount > 0;
    }

    /// <summary>
    /// Throws InvalidOperationException, through LINQ First, when the type is missing from
    /// TypeInfos.
    /// </summary>
    private static string LabelFor(string type)
    {
        return TypeInfos.First(info => info.Type == type).Label;
    }

    /// <summary>
    /// Returns the value of the first listed column that holds non-whitespace text, or an empty
    /// string. It never returns null, so callers can chain string methods directly on the result.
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
        return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? "";
    }

    private static bool Contains(string value, string query)
    {
        return value.Contains(query, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Keeps at most the first eight characters; shorter values are returned whole.
    /// </summary>
    private static string ShortId(string value)
    {
        return value.Length > 8 ? value[..8] : value;
    }

    /// <summary>
    /// Keeps the text before the first 'T', which drops the time part of a timestamp. A value with
    /// no 'T' is returned whole.
    /// </summary>
    private static string SliceDate(string value)
    {
        return value.Split('T', 2)[0];
    }

    /// <summary>
    /// Amounts are shown as magnitudes, so "-150.00" becomes 150.00. Unparseable text becomes 0.
    /// </summary>
    private static decimal ParseAmount(IReadOnlyDictionary<string, string> row)
    {
        return Math.Abs(ParseDecimal(FirstValue(row, "Total", "Amount", "SubTotal")));
    }

    /// <summary>
    /// NumberStyles.Any with the invariant culture accepts group separators, so "1,234.50" becomes
    /// 1234.50. A failed parse gives 0.
    /// </summary>
    private static decimal ParseDecimal(string value)
    {
        return decimal.TryParse(value, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : 0m;
    }

    /// <summary>
    /// Returns null instead of 0 on failure, so a journal with no readable amount is kept apart
    /// from one whose amount really is zero.
    /// </summary>
    private static decimal? ParseOptionalDecimal(string value)
    {
        return decimal.TryParse(value, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : null;
    }
}

/// <summary>
/// Pairs a fracture type key with its display label, as used in TypeInfos.
/// </summary>
public sealed record ChainFractureTypeInfo(string Type, string Label);
