using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GardeVo.QuareVik.Core;

namespace GardeVo.QuareVik.App.Services;

/// <summary>
/// TotalUnfiltered is the event count before filtering, and ByType maps event types to counts.
/// </summary>
public sealed record NarrativeTimelineReport(
    IReadOnlyList<NarrativeTimelineEvent> Events,
    int TotalUnfiltered,
    IReadOnlyDictionary<string, int> ByType,
    bool HasSnapshots);

/// <summary>
/// Haystack is a string alongside the display fields, and Tokens maps names to values.
/// </summary>
public sealed record NarrativeTimelineEvent(
    string Id,
    string Timestamp,
    DateTimeOffset Date,
    string Section,
    string RecordId,
    int RowIndex,
    string Identifier,
    string ContactName,
    string EventType,
    string EventTypeLabel,
    string Sentence,
    string Source,
    string Haystack,
    IReadOnlyDictionary<string, string> Tokens);

public sealed record NarrativeEventTypeInfo(string Type, string Label);

/// <summary>
/// Tells the story of the backup's transactions as dated, plain-English events. A sentence names a
/// contact by a "[C:…]" token and a user by a "[U:…]" token, and each event's Tokens map them back
/// to the names, so MaskSentence can show or hide them.
/// </summary>
public sealed class NarrativeTimelineService
{
    public static readonly IReadOnlyList<NarrativeEventTypeInfo> EventTypes =
    [
        new("created", "Created"),
        new("modified", "Modified"),
        new("status-changed", "Status Changed"),
        new("payment-applied", "Payment Applied"),
        new("voided", "Voided"),
        new("history-note", "History Note"),
    ];

    private const string Hidden = "••••••";

    private static readonly IReadOnlyDictionary<string, string> Nouns = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["Invoices"] = "Invoice",
        ["CreditNotes"] = "Credit note",
        ["BankTransactions"] = "Bank transaction",
        ["ManualJournals"] = "Manual journal",
        ["PurchaseOrders"] = "Purchase order",
        ["Quotes"] = "Quote",
    };

    /// <summary>
    /// With showPii each token becomes its name. Without it, tokens, the names they stand for and
    /// contactName are all replaced by bullets wherever they appear; a token missing from tokens is
    /// left as it is either way.
    /// </summary>
    public static string MaskSentence(string sentence, string contactName, IReadOnlyDictionary<string, string> tokens, bool showPii)
    {
        foreach (var (token, name) in tokens)
        {
            sentence = sentence.Replace(token, showPii ? name : Hidden, StringComparison.Ordinal);
            if (!showPii && !string.IsNullOrWhiteSpace(name))
            {
                sentence = sentence.Replace(name, Hidden, StringComparison.OrdinalIgnoreCase);
            }
        }

        return showPii || string.IsNullOrWhiteSpace(contactName)
            ? sentence
            : sentence.Replace(contactName, Hidden, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Events come from record dates ("record"), from snapshot steps of the batch timeline
    /// ("snapshot") and from HistoryAndNotes ("history"); an event whose date does not parse is
    /// left out. Blank or null filters filter nothing; the focus applies only when both its section
    /// and record id are given; the date bounds are whole days. TotalUnfiltered counts every event,
    /// ByType the filtered ones.
    /// </summary>
    public NarrativeTimelineReport Build(
        ReportData reportData,
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, IReadOnlyList<RecordVersion>>>? timeline,
        string searchText,
        IReadOnlySet<string> selectedTypes,
        string focusSection,
        string focusRecordId,
        IReadOnlySet<string>? selectedSections,
        string contactName,
        DateTimeOffset? dateFrom,
        DateTimeOffset? dateTo,
        IReadOnlyList<SnapshotObservation>? observations = null)
    {
        var contacts = ReportRows.ContactNames(reportData);
        var records = Nouns.Keys
            .SelectMany(section => ReportRows.Rows(reportData, section).Select(item => new Record(section, item.Row, item.Index, contacts)))
            .Where(record => record.Id.Length > 0)
            .GroupBy(record => (record.Section, record.Id))
            .ToDictionary(group => group.Key, group => group.First());
        var events = new List<NarrativeTimelineEvent>();

        foreach (var record in records.Values)
        {
            var total = ReportRows.Value(record.Row, "Total", "Amount");
            Add(events, record, "created", "record", ReportRows.Value(record.Row, "Date"),
                $"{record.Subject} was created{(total.Length > 0 ? " for " + ReportRows.Money(ReportRows.ParseDecimal(total)) : "")}.");

            var versions = ReportRows.Versions(timeline, record.Section, record.Id);
            if (versions.Count < 2)
            {
                // Without snapshot history only the last update is known, and only a later day
                // than the record's date counts as a change.
                var updated = ReportRows.Value(record.Row, "UpdatedDateUTC", "UpdatedDateUtc");
                if (ReportRows.ParseDate(updated) > ReportRows.ParseDate(ReportRows.Value(record.Row, "Date")))
                {
                    var voided = ReportRows.Value(record.Row, "Status").ToUpperInvariant() is "VOIDED" or "DELETED";
                    Add(events, record, voided ? "voided" : "modified", "record", updated,
                        voided ? $"{record.Label} was voided." : $"{record.Label} was last modified.");
                }

                continue;
            }

            foreach (var (before, after) in versions.Zip(versions.Skip(1)))
            {
                var changed = (after.ChangedFields.Count > 0 ? after.ChangedFields : before.Data.Keys.Union(after.Data.Keys))
                    .Where(field => !field.StartsWith('_') && before.Data.GetValueOrDefault(field, "") != after.Data.GetValueOrDefault(field, ""))
                    .ToList();
                if (changed.Count == 0)
                {
                    continue;
                }

                var from = before.Data.GetValueOrDefault("Status", "");
                var to = after.Data.GetValueOrDefault("Status", "");
                // A step is dated by the record's own update time, else by its snapshot's date.
                var date = ReportRows.FirstNonEmpty(
                    ReportRows.Value(after.Data, "UpdatedDateUTC", "UpdatedDateUtc"),
                    observations?.FirstOrDefault(observation => observation.Label == after.Snapshot)?.Date ?? "");

                if (!changed.Contains("Status"))
                {
                    Add(events, record, "modified", "snapshot", date, $"{record.Label} was modified: {string.Join(", ", changed)}.");
                }
                else if (to.ToUpperInvariant() is "VOIDED" or "DELETED")
                {
                    Add(events, record, "voided", "snapshot", date, $"{record.Label} was voided (was {from}).");
                }
                else
                {
                    Add(events, record, "status-changed", "snapshot", date, $"{record.Label} status changed from {from} to {to}.");
                }
            }
        }

        foreach (var (row, index) in ReportRows.Rows(reportData, "Payments"))
        {
            if (ReportRows.Value(row, "Status").ToUpperInvariant() is "DELETED" or "VOIDED")
            {
                continue;
            }

            // A payment is told on the invoice it pays; one whose invoice is not in the backup
            // stays on its own row.
            var reference = ReportRows.Value(row, "Reference");
            var amount = ReportRows.Money(ReportRows.ParseDecimal(ReportRows.Value(row, "Amount")));
            var sentence = records.TryGetValue(("Invoices", ReportRows.Value(row, "InvoiceID", "InvoiceId")), out var invoice)
                ? $"Payment of {amount} applied to {invoice.Subject}"
                : $"Payment of {amount} was applied";
            Add(events, invoice ?? new Record("Payments", row, index, contacts), "payment-applied", "record", ReportRows.Value(row, "Date"),
                sentence + (reference.Length > 0 ? $" ({reference})." : "."));
        }

        foreach (var (row, _) in ReportRows.Rows(reportData, "HistoryAndNotes"))
        {
            var section = ReportRows.Value(row, "ParentSection");
            var parentId = ReportRows.Value(row, "ParentId", "ParentID");
            // A note whose parent is not in the backup keeps RowIndex -1, so it opens no row.
            var record = records.GetValueOrDefault((section, parentId))
                ?? new Record(section, new Dictionary<string, string> { ["XeroId"] = parentId }, -1, contacts);
            var user = ReportRows.Value(row, "User");
            var note = ReportRows.FirstNonEmpty(ReportRows.Value(row, "Details"), ReportRows.Value(row, "Changes"));
            if (record.ContactName.Length > 0)
            {
                note = note.Replace(record.ContactName, record.ContactToken, StringComparison.OrdinalIgnoreCase);
            }

            var tokens = new Dictionary<string, string>(record.Tokens, StringComparer.Ordinal);
            var userToken = Token("U", Hash(user));
            if (user.Length > 0)
            {
                tokens[userToken] = user;
            }

            Add(events, record with { Tokens = tokens }, "history-note", "history", ReportRows.Value(row, "DateUTC", "DateUtc", "Date"),
                $"History note on {record.Label}{(user.Length > 0 ? " by " + userToken : "")}: {note}");
        }

        var all = events
            .OrderBy(timelineEvent => timelineEvent.Date)
            .ThenBy(timelineEvent => EventTypes.Select(info => info.Type).ToList().IndexOf(timelineEvent.EventType))
            .Select((timelineEvent, index) => timelineEvent with { Id = $"evt-{index + 1}" })
            .ToList();
        var query = searchText.Trim();
        var filtered = all
            .Where(timelineEvent =>
                (focusSection.Length == 0 || focusRecordId.Length == 0 ||
                 (timelineEvent.Section == focusSection && timelineEvent.RecordId == focusRecordId)) &&
                (selectedTypes.Count == 0 || selectedTypes.Contains(timelineEvent.EventType)) &&
                (selectedSections is null || selectedSections.Count == 0 || selectedSections.Contains(timelineEvent.Section)) &&
                (contactName.Length == 0 || timelineEvent.ContactName == contactName) &&
                (dateFrom is null || timelineEvent.Date.Date >= dateFrom.Value.Date) &&
                (dateTo is null || timelineEvent.Date.Date <= dateTo.Value.Date) &&
                (query.Length == 0 || ReportRows.Contains(timelineEvent.Haystack, query)))
            .ToList();

        return new NarrativeTimelineReport(
            filtered,
            all.Count,
            EventTypes.ToDictionary(info => info.Type, info => filtered.Count(timelineEvent => timelineEvent.EventType == info.Type), StringComparer.Ordinal),
            observations?.Count > 1 || timeline?.Values.Any(section => section.Values.Any(versions => versions.Count > 1)) == true);
    }

    private static void Add(List<NarrativeTimelineEvent> events, Record record, string type, string source, string timestamp, string sentence)
    {
        if (!DateTimeOffset.TryParse(timestamp, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var date))
        {
            return;
        }

        var label = EventTypes.First(info => info.Type == type).Label;
        events.Add(new NarrativeTimelineEvent(
            "",
            timestamp,
            date,
            record.Section,
            record.Id,
            record.RowIndex,
            record.Identifier,
            record.ContactName,
            type,
            label,
            sentence,
            source,
            string.Join(" ", record.Section, record.Identifier, record.ContactName, label, MaskSentence(sentence, "", record.Tokens, true)).ToLowerInvariant(),
            record.Tokens));
    }

    private static string Token(string kind, string key) => $"[{kind}:{key}]";

    private static string Hash(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)))[..8];

    /// <summary>
    /// A transaction row with what its sentences need. A bill is an ACCPAY invoice. A contact's
    /// token is keyed by its contact id, and a contact without one, like a user, by a short hash of
    /// the name, so no token spells out a name.
    /// </summary>
    private sealed record Record
    {
        public Record(string section, IReadOnlyDictionary<string, string> row, int rowIndex, IReadOnlyDictionary<string, string> contacts)
        {
            Section = section;
            Row = row;
            RowIndex = rowIndex;
            Id = ReportRows.RecordId(row);
            Identifier = ReportRows.FirstNonEmpty(
                ReportRows.Value(row, "InvoiceNumber", "CreditNoteNumber", "PurchaseOrderNumber", "QuoteNumber", "Reference", "Narration"),
                ReportRows.ShortId(Id));
            var noun = section == "Invoices" && ReportRows.Value(row, "Type") == "ACCPAY" ? "Bill" : Nouns.GetValueOrDefault(section, section);
            Label = $"{noun} {Identifier}".Trim();
            ContactName = ReportRows.ContactName(row, contacts);
            ContactToken = Token("C", ReportRows.FirstNonEmpty(ReportRows.Value(row, "ContactID", "ContactId"), Hash(ContactName)));
            Tokens = ContactName.Length > 0
                ? new Dictionary<string, string>(StringComparer.Ordinal) { [ContactToken] = ContactName }
                : new Dictionary<string, string>(StringComparer.Ordinal);
            Subject = ContactName.Length > 0 ? $"{Label} for {ContactToken}" : Label;
        }

        public string Section { get; }
        public IReadOnlyDictionary<string, string> Row { get; }
        public int RowIndex { get; }
        public string Id { get; }
        public string Identifier { get; }
        public string Label { get; }
        public string ContactName { get; }
        public string ContactToken { get; }
        public string Subject { get; }
        public IReadOnlyDictionary<string, string> Tokens { get; init; }
    }
}
