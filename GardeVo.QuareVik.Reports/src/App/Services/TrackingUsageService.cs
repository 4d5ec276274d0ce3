using GardeVo.QuareVik.Core;
using static GardeVo.QuareVik.App.Services.ReportRows;

namespace GardeVo.QuareVik.App.Services;

/// <summary>
/// Gathers the tracking options set on source-document line items (the TrackingOption1/2 columns
/// inside the line-item JSON) and resolves their ids against the TrackingCategories catalog.
/// Journals are left out, since their lines repeat the source documents'.
/// </summary>
public sealed class TrackingUsageService
{
    private static readonly IReadOnlyList<string> Sections =
    [
        "Invoices", "CreditNotes", "BankTransactions", "ManualJournals", "Receipts", "PurchaseOrders",
        "Quotes", "Overpayments", "Prepayments", "RepeatingInvoices"
    ];

    /// <summary>
    /// Totals, slot and line counts and CategoryCounts (groups per category) cover the whole
    /// backup; only Groups is narrowed by the category set (empty means all) and search text.
    /// </summary>
    public TrackingUsageReport Build(ReportData reportData, string searchText, IReadOnlySet<string> selectedCategories)
    {
        var catalog = ReadCatalog(reportData);
        var accounts = GeneralLedgerService.ReadAccounts(reportData);
        var slots = new List<(string Key, string? Id, string Name, TrackingLineItem Item)>();
        var trackedLines = new List<TrackingLineItem>();

        foreach (var section in Sections)
        {
            foreach (var (row, index) in Rows(reportData, section))
            {
                var parent = FirstNonEmpty(
                    Value(row, "InvoiceNumber", "CreditNoteNumber", "PurchaseOrderNumber", "QuoteNumber", "ReceiptNumber", "Reference", "Narration"),
                    ShortId(RecordId(row)));
                var lineItems = ParseObjects(Value(row, "LineItems", "InvoiceLineItems", "CreditNoteLineItems", "BankTransactionLineItems",
                    "ManualJournalLineItems", "ManualJournalLines", "ReceiptLineItems", "PurchaseOrderLineItems", "QuoteLineItems",
                    "OverpaymentLineItems", "PrepaymentLineItems", "RepeatingInvoiceLineItems"));
                foreach (var line in lineItems)
                {
                    var code = Value(line, "AccountCode");
                    var item = new TrackingLineItem(
                        section,
                        index,
                        parent,
                        Value(row, "Date"),
                        Value(line, "Description"),
                        code,
                        accounts.TryGetValue(code, out var account) ? account.Name : Value(line, "AccountName"),
                        ParseDecimal(Value(line, "LineAmount", "Amount")),
                        Value(line, "TrackingOption1Id", "TrackingOption1ID"),
                        Value(line, "TrackingOption1Name", "TrackingOption1"),
                        Value(line, "TrackingOption2Id", "TrackingOption2ID"),
                        Value(line, "TrackingOption2Name", "TrackingOption2"));
                    var count = slots.Count;
                    AddSlot(slots, item, item.Option1Id, item.Option1Name);
                    AddSlot(slots, item, item.Option2Id, item.Option2Name);
                    if (slots.Count > count)
                    {
                        trackedLines.Add(item);
                    }
                }
            }
        }

        var groups = slots
            .GroupBy(slot => slot.Key, StringComparer.Ordinal)
            .Select(group => ToGroup(group.First().Id, group.Select(slot => slot.Name), group.Select(slot => slot.Item).ToList(), catalog))
            .OrderByDescending(group => group.Items.Count)
            .ThenBy(group => group.OptionName, StringComparer.Ordinal)
            .ToList();

        var query = searchText.Trim();
        return new TrackingUsageReport(
            groups
                .Where(group => selectedCategories.Count == 0 || selectedCategories.Contains(group.CategoryName))
                .Where(group => query.Length == 0 ||
                                Contains(group.OptionName, query) || Contains(group.CategoryName, query) || Contains(group.OptionId, query) ||
                                group.ObservedNames.Any(name => Contains(name, query)) ||
                                group.Items.Any(item => Contains(item.ParentLabel, query) || Contains(item.Description, query) ||
                                                        Contains(item.AccountCode, query) || Contains(item.AccountName, query)))
                .ToList(),
            groups.Count,
            slots.Count,
            trackedLines.Sum(item => item.LineAmount),
            groups.GroupBy(group => group.CategoryName, StringComparer.Ordinal).ToDictionary(group => group.Key, group => group.Count(), StringComparer.Ordinal),
            trackedLines.Count);
    }

    /// <summary>
    /// A slot is set when it has an option id other than "0" or, lacking one, an option name. Slots
    /// are grouped by option id, and slots with only a name by that name.
    /// </summary>
    private static void AddSlot(List<(string Key, string? Id, string Name, TrackingLineItem Item)> slots, TrackingLineItem item, string id, string name)
    {
        var hasId = id.Length > 0 && id != "0";
        if (hasId || name.Length > 0)
        {
            slots.Add((hasId ? "id:" + id : "name:" + name, hasId ? id : null, name, item));
        }
    }

    /// <summary>
    /// The category is the catalog's, unless the option needs review: "Unmapped" when no catalog
    /// category lists its id (or it has none), "Ambiguous" when several do, and "Inconsistent" when
    /// the lines and the catalog use more than one name for it.
    /// </summary>
    private static TrackingUsageGroup ToGroup(
        string? optionId,
        IEnumerable<string> names,
        IReadOnlyList<TrackingLineItem> items,
        IReadOnlyList<TrackingCategoryMeta> catalog)
    {
        var observed = names.Where(name => name.Length > 0).Distinct(StringComparer.Ordinal).ToList();
        var matches = optionId is null
            ? []
            : catalog
                .SelectMany(category => category.Options
                    .Where(option => option.XeroId == optionId)
                    .Select(option => (Category: category.Name, Option: option.Name)))
                .ToList();
        var catalogName = matches.Count == 1 ? matches[0].Option : "";
        var category = matches.Select(match => match.Category).Distinct(StringComparer.Ordinal).Count() switch
        {
            0 => "Unmapped",
            > 1 => "Ambiguous",
            _ => observed.Append(catalogName).Where(name => name.Length > 0).Distinct(StringComparer.Ordinal).Count() > 1
                ? "Inconsistent"
                : matches[0].Category
        };

        return new TrackingUsageGroup(
            optionId,
            FirstNonEmpty(catalogName, observed.FirstOrDefault() ?? ""),
            category,
            observed,
            items,
            items.Sum(item => item.LineAmount));
    }

    private static IReadOnlyList<TrackingCategoryMeta> ReadCatalog(ReportData reportData)
    {
        return Rows(reportData, "TrackingCategories")
            .Select(item => new TrackingCategoryMeta(
                Value(item.Row, "Id"),
                Value(item.Row, "XeroId", "TrackingCategoryID", "TrackingCategoryId"),
                Value(item.Row, "Name"),
                Value(item.Row, "Status"),
                ParseObjects(Value(item.Row, "TrackingOptions", "Options"))
                    .Select(option => new TrackingOptionMeta(
                        Value(option, "Name"),
                        Value(option, "XeroId", "TrackingOptionID", "TrackingOptionId", "Id"),
                        Value(option, "Status")))
                    .ToList()))
            .ToList();
    }
}
