/*
 * Builds the evidence for a reversal finding. It reads a fixed list of report sections into
 * indexed entities, records timestamped Created, Reversed and Edited events from row fields and
 * HistoryAndNotes rows, and decides which of the two journals reverses the other. It then lists
 * later activity that shares a contact or user with the reversal, plus later documents scored as
 * possible corrections. Every step in Build queries the aliases, entities and events collections
 * filled at its start. The result is a ReversalEvidence holding a summary sentence and activities
 * sorted by time.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using GardeVo.QuareVik.Core;

namespace GardeVo.QuareVik.Reports;

public static class ReversalInvestigation {
    /// <summary>
    /// Row indexes count from zero within each section, so (Section, Index) must line up with the
    /// positions carried by finding.Original and finding.Other.
    /// </summary>
    private static readonly string[] Sections = ["Invoices","PurchaseOrders","CreditNotes","BankTransactions",
        "BankTransfers","Payments","ManualJournals","Journals","Receipts","ExpenseClaims","Overpayments",
        "Prepayments","RepeatingInvoices","Quotes","BatchPayments","LinkedTransactions"];
    /// <summary>
    /// Each row gets exactly one Entity. Record equality over Section, Index and the Row reference
    /// therefore acts as identity in the == checks below.
    /// </summary>
    private sealed record Entity(string Section, int Index, IReadOnlyDictionary<string,string> Row) {
        public string Contact => JournalReversalService.Field(Row, ["ContactId","ContactID"]);
        public string Type => JournalReversalService.Field(Row, ["Type","SourceType"]);
    }
    private sealed record Event(Entity Entity, string Action, DateTimeOffset Time, string User);
    public static ReversalEvidence Build(ReportData data, ReversalFinding finding, string side,
                string scope, CancellationToken token = default,
                ReversalActivity? selectedAnchor = null) {
        // Sorts events by time and turns each into an activity tagged with the given reason.
        List<ReversalActivity> Present(IEnumerable<Event> values, string reason) =>
            values.OrderBy(e => e.Time).Select(e => new ReversalActivity(e.Entity.Section, e.Entity.Index,
                e.Action, e.Time, e.User, reason)).ToList();
        // Keyed by section and upper-cased id. A null value marks an id claimed by two different
        // rows of the same section, so lookups on that id are ignored.
        var aliases = new Dictionary<(string Section,string Id),Entity?>();
        var entities = new Dictionary<(string Section,int Index),Entity>();
        var events = new List<Event>();
        foreach (var section in Sections) {
            int index = 0;
            foreach (var row in JournalReversalService.Rows(data, section)) {
                token.ThrowIfCancellationRequested();
                var entity = new Entity(section, index++, row);
                entities.Add((section, entity.Index), entity);
                // Strips trailing 's' to build id keys; for example, "Invoices" becomes "Invoice",
                // which yields the keys InvoiceID and InvoiceId.
                var type = section.TrimEnd('s');
                foreach (var id in new[]{"XeroId",type+"ID",type+"Id","Id","ID"}.Select(key =>
                    JournalReversalService.Field(row,[key])).Where(id => id.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase)) {
                    var alias = (section, id.ToUpperInvariant());
                    // The ids are already distinct per row, so a failed TryAdd means another row
                    // owns the id.
                    if (!aliases.TryAdd(alias, entity)) aliases[alias] = null;
                }
                // Row timestamps count only when TimeField finds a UTC-marked value; AddEvent then
                // checks the shape and parses it.
                AddEvent(events, entity, "Created", TimeField(row,
                    ["CreatedDateUTC","CreatedDateUtc","CreatedAtUTC","CreatedDate","CreatedAt","CreatedOn"]),
                    JournalReversalService.Field(row,["CreatedBy","CreatedByName","CreatedByUserName","EnteredBy"]));
                AddEvent(events, entity, "Reversed", TimeField(row,
                    ["ReversedDateUTC","ReversedDateUtc","ReversedAtUTC","ReversedAt","ReversalDateUTC"]),
                    JournalReversalService.Field(row,["ReversedBy","ReversalUser","ReversedByUserName"]));
            }
        }
        // A history row attaches through ParentSection, which must match the section spelling
        // exactly, and its upper-cased parent id. Rows with an unknown or ambiguous parent are
        // skipped.
        foreach (var row in JournalReversalService.Rows(data,"HistoryAndNotes")) {
            token.ThrowIfCancellationRequested();
            var section = JournalReversalService.Field(row,["ParentSection"]);
            var id = JournalReversalService.Field(row,["ParentId","ParentID","ParentIdValue"]).ToUpperInvariant();
            if (!aliases.TryGetValue((section,id), out var entity) || entity == null) continue;
            // Only the first word classifies the row; for example, "Reversed by bank rule" gives
            // REVERSED and so a Reversed event. Any unrecognised word counts as Edited. These
            // times bypass TimeField, so they need no UTC marker.
            var text = JournalReversalService.Field(row,["Action","Changes","Details"]).Split(' ', 2)[0].ToUpperInvariant();
            var action = text is "CREATED" or "ENTERED" or "ADDED" or "CREATION" ? "Created" :
                text is "REVERSED" or "REVERSAL" ? "Reversed" : "Edited";
            AddEvent(events, entity, action, JournalReversalService.Field(row,["DateUTC","DateUtc"]),
                JournalReversalService.Field(row,["User"]));
        }
        // The indexer throws if the finding points at a row that was not loaded.
        var left = entities[(finding.Original.Section, finding.Original.Index)];
        var right = finding.Other is null ? null : entities[(finding.Other.Section, finding.Other.Index)];
        var related = events.Where(e => e.Entity == left || e.Entity == right).ToList();
        if (right is null) return new ReversalEvidence("Only one journal is assessable.", Present(related,"Linked journal activity"));
        // "First journal" and "Second journal" are reviewer choices. Any other side value leaves
        // the direction to the evidence below.
        Entity? reversing = side == "First journal" ? left : side == "Second journal" ? right : null;
        if (reversing is null) {
            var votes = new HashSet<Entity>();
            // If a row names the other journal in a reversed-by field, the other journal is
            // reversing. If it names the other journal as its original, the row itself is
            // reversing.
            void Vote(Entity from, Entity target, string targetId) {
                if (RowMatchesAnyKey(from.Row, targetId, "ReversalJournalID", "ReversalJournalId", "ReversedByJournalID", "ReversingJournalID"))
                    votes.Add(target);
                if (RowMatchesAnyKey(from.Row, targetId, "ReversalOf", "ReversesJournalID", "OriginalJournalID", "ReversedJournalID"))
                    votes.Add(from);
            }
            Vote(left, right, finding.Other!.Id); Vote(right, left, finding.Original.Id);
            // Two votes conflict, so the direction stays unresolved and no timing fallback runs.
            if (votes.Count == 1) reversing = votes.Single();
            static DateTimeOffset? FirstTime(IEnumerable<Event> related, Entity obj) =>
                related.Where(e => e.Entity == obj && e.Action != "Edited").Min(e => (DateTimeOffset?)e.Time);
            // With no votes, the journal whose first non-edit event is later counts as reversing;
            // for example, left at 09:00 and right at 10:00 makes right reversing. Equal or
            // missing times leave it ambiguous.
            if (votes.Count == 0) {
                var l = FirstTime(related,left);
                var r = FirstTime(related,right);
                if (l is not null && r is not null && l != r) reversing = l > r ? left : right;
            }
        }
        if (reversing is null) return new ReversalEvidence("Direction is ambiguous. Choose the reversing journal to trace subsequent activity.", Present(related,"Linked journal activity"));
        var original = reversing == left ? right : left;
        // Maps the journal's source type to a section and looks up its source id. An unknown type
        // maps to an empty section, and an ambiguous id maps to null; both yield null.
        Entity? SourceEntity(Entity e) {
            var sourceSection = JournalReversalService.Field(e.Row,["SourceType","SourceJournalType"]).ToUpperInvariant() switch {
                "ACCREC" or "ACCPAY" or "INVOICE" => "Invoices",
                "ACCRECCREDIT" or "ACCPAYCREDIT" or "CREDITNOTE" => "CreditNotes",
                "CASHREC" or "RECEIVE" or "CASHPAID" or "SPEND" => "BankTransactions",
                "PAYMENT" or "ACCRECPAYMENT" or "ACCPAYPAYMENT" => "Payments",
                "MANJOURNAL" or "MANUALJOURNAL" => "ManualJournals",
                "BANKTRANSFER" or "TRANSFER" => "BankTransfers",
                "APPREPAYMENT" or "ARPREPAYMENT" => "Prepayments",
                "APOVERPAYMENT" or "AROVERPAYMENT" => "Overpayments",
                "EXPCLAIM" => "ExpenseClaims",
                _ => "" };
            return aliases.GetValueOrDefault((sourceSection,JournalReversalService.Field(e.Row,["SourceID","SourceId"]).ToUpperInvariant()));
        }
        var sourceInitiator = SourceEntity(original);
        // The business document behind the original journal, or the journal itself when no source
        // resolves.
        var intent = sourceInitiator ?? original;
        var reversingSource = SourceEntity(reversing);
        // Distinct drops identical events, such as a history row that repeats one of the row's own
        // timestamps.
        var created = events.Where(e => e.Entity == reversing && e.Action != "Edited").Distinct().ToList();
        // Falls back to the source document's events. When both journals share that document, only
        // its Reversed events count, because its Created event belongs to the original.
        if (created.Count == 0 && reversingSource != null)
            created = events.Where(e => e.Entity == reversingSource && e.Action != "Edited"
                && (reversingSource != intent || e.Action == "Reversed")).Distinct().ToList();
        // && binds tighter than ||, so this keeps all of the reversing journal's events plus those
        // of its source, unless that source is the original itself.
        var fallback = events
            .Where(e => e.Entity == reversing || e.Entity == reversingSource && e.Entity != original)
            .Distinct().ToList();
        // A reviewer-picked anchor overrides the creation events only when it exactly matches a
        // fallback event that has a user.
        if (selectedAnchor is not null) {
            var exact = fallback.FirstOrDefault(e => e.Entity.Section == selectedAnchor.Section
                && e.Entity.Index == selectedAnchor.RowIndex && e.Action == selectedAnchor.Action
                && e.Time == selectedAnchor.Timestamp && e.User == selectedAnchor.User && e.User.Length > 0);
            if (exact is not null) created = [exact];
        }
        related = fallback.Concat(related).Distinct().ToList();
        // Exactly one distinct time is needed; for example, Created at 10:00 and Reversed at 10:05
        // give two times and stop here.
        var times = created.Select(a => a.Time).Distinct().ToList();
        if (times.Count != 1) return new ReversalEvidence("A unique recorded creation or reversal time is unavailable.", Present(related,"Linked journal activity"));
        var actors = created.Select(a => a.User).Where(s => s.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // The actor stays empty when no user or several users are recorded. That disables
        // user-scope matching and the actor score.
        var actor = actors.Count == 1 ? actors[0] : "";
        var at = times[0];
        var activities = Present(related, "Linked journal activity");
        var correctionByObject = new Dictionary<(string Section, int Index, bool SameInstant), ReversalActivity>();
        // Entities created at or before the reversal time already existed, so they are never
        // offered as replacements.
        var directTargets = events.Where(e => e.Action == "Created" && e.Time <= at)
            .Select(e => e.Entity).ToHashSet();
        // Only events at or after the reversal time are grouped per entity, and journals are
        // traced to their business document.
        foreach (var group in events.Where(e => e.Time >= at).GroupBy(e => e.Entity)) {
            token.ThrowIfCancellationRequested();
            var business = SourceEntity(group.Key) ?? group.Key;
            // Skips the two journals and the documents behind the original and reversing journals.
            if (group.Key == left || group.Key == right || business == intent || business == reversingSource) continue;
            // "Same contact" compares the document's contact with the intent's contact. Any other
            // scope compares the event user with the actor.
            foreach (var e in group.Where(candidate => scope == "Same contact"
                ? intent.Contact.Length > 0 && string.Equals(business.Contact, intent.Contact, StringComparison.OrdinalIgnoreCase)
                : actor.Length > 0 && string.Equals(candidate.User, actor, StringComparison.OrdinalIgnoreCase))) {
                // An event at the exact reversal time cannot be ordered against it, so it gets its
                // own label.
                var type = e.Time == at ? "Same time · order unknown" : scope;
                // Keeps one activity per document and per same-instant flag, and the earliest
                // event wins. A journal creation on an existing document is reported as an edit of
                // that document.
                var key = (business.Section, business.Index, e.Time == at);
                if (!correctionByObject.TryGetValue(key, out var existingAction) || existingAction.Timestamp > e.Time)
                    correctionByObject[key] = new ReversalActivity(business.Section, business.Index,
                        business != group.Key && e.Action == "Created" ? "Edited" : e.Action,
                        e.Time, e.User, type);
            }
            // A replacement must be a business document first created after the reversal, of the
            // same section and type as the intent. Untyped invoice-like rows are excluded.
            var replacement = group.Where(e => e.Time > at && e.Action == "Created").OrderBy(e => e.Time).FirstOrDefault();
            if (replacement is null || group.Key != business || directTargets.Contains(group.Key)
                    || group.Key.Section != intent.Section
                    || !string.Equals(group.Key.Type, intent.Type, StringComparison.OrdinalIgnoreCase)
                    || ((group.Key.Type.Length == 0 && group.Key.Section is ("Invoices" or "CreditNotes" or "BankTransactions" or "RepeatingInvoices"))))
                continue;
            var replacementAmount = JournalReversalService.Field(group.Key.Row,new[]{"Total","Amount","TotalAmount","LineAmount"});
            var intentAmount = JournalReversalService.Field(intent.Row,new[]{"Total","Amount","TotalAmount","LineAmount"});
            var sameAmount = decimal.TryParse(replacementAmount, NumberStyles.Number, CultureInfo.InvariantCulture, out var a)
                && decimal.TryParse(intentAmount, NumberStyles.Number, CultureInfo.InvariantCulture, out var b) && a == b;
            var intentReference = JournalReversalService.Field(intent.Row,["Reference"]);
            var intentCurrency = JournalReversalService.Field(intent.Row,new[]{"CurrencyCode","Currency"});
            var replacementCurrency = JournalReversalService.Field(group.Key.Row,new[]{"CurrencyCode","Currency"});
            // Conflicting currencies rule a candidate out; a missing currency on either side does
            // not.
            if (intentCurrency.Length > 0 && replacementCurrency.Length > 0
                    && !string.Equals(intentCurrency, replacementCurrency, StringComparison.OrdinalIgnoreCase)) continue;
            // Contact, actor and currency raise only the score. Amount, reference, signature and
            // wording also add evidence. For example, base 1 plus same amount 3 plus same
            // reference 3 gives 7 with two evidence items, which qualifies.
            var ev = new List<string>(); int score = 1;
            if (intent.Contact.Length > 0 && string.Equals(intent.Contact, group.Key.Contact, StringComparison.OrdinalIgnoreCase)) { score += 2; }
            if (actor.Length > 0 && string.Equals(actor, replacement.User, StringComparison.OrdinalIgnoreCase)) { score += 1; }
            if (intentCurrency.Length > 0 && replacementCurrency.Length > 0) score++;
            if (sameAmount) { score += 3; ev.Add("same signed amount"); }
            if (intentReference.Length > 0 && string.Equals(intentReference,
                    JournalReversalService.Field(group.Key.Row,["Reference"]),StringComparison.OrdinalIgnoreCase)) {
                                score += 3; ev.Add("same reference");
                            }
            var intentSignature = Signature(intent.Row);
            if (intentSignature != "" && string.Equals(intentSignature,Signature(group.Key.Row),
                    StringComparison.Ordinal)) {
                score += 4; ev.Add("same accounts, tracking, tax and amounts");
            }
            // Matches words such as "corrected", "correction", "replacement", "re-enter" or
            // "reentered" in the description or reference.
            if (Regex.IsMatch(JournalReversalService.Field(group.Key.Row,["Description","Narration"])+" "+
                    JournalReversalService.Field(group.Key.Row,["Reference"]),
                    @"\b(correct(ed|ion)?|replacement|re-?enter(ed)?)\b",
                    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)) {
                score += 2; ev.Add("correction wording");
            }
            if (ev.Count >= 2 && score >= 7)
                activities.Add(new ReversalActivity(group.Key.Section,group.Key.Index,"Possible correction",
                    replacement.Time,replacement.User,"Later creation of the same document type · "+string.Join(", ",ev)));
        }
        // Scoped activities are added last, and the whole list is then sorted by timestamp.
        activities.AddRange(correctionByObject.Values);
        return new ReversalEvidence($"Reversing journal identified by {(side=="Automatic"?"recorded evidence":"reviewer selection")}. Recorded time {at:u}.",
            activities.OrderBy(e => e.Timestamp).ToList());
    }
    /// <summary>
    /// An empty id never matches, so rows with blank key fields cast no vote.
    /// </summary>
    internal static bool RowMatchesAnyKey(IReadOnlyDictionary<string,string> r,string id,params string[] keys) => id.Length>0 && keys.Any(k=>string.Equals(JournalReversalService.Field(r,[k]),id,StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Returns the first value of at least 16 characters that comes from a field named with "utc"
    /// or ends in Z or an offset such as +02:00 or +0200. Otherwise returns an empty string.
    /// </summary>
    private static string TimeField(IReadOnlyDictionary<string,string> row, params string[] fields) {
        foreach (var field in fields) { var v = JournalReversalService.Field(row,[field]);
            if (v.Length >= 16 && (field.EndsWith("utc",StringComparison.OrdinalIgnoreCase) || Regex.IsMatch(v,@"(Z|[+-][0-9]{2}:?[0-9]{2})$",RegexOptions.IgnoreCase)))
                return v; }
        return "";
    }
    /// <summary>
    /// Hashes each line's account, tracking options, tax type and amount, then sorts the hashes so
    /// that line order does not matter. Returns an empty string when there are no lines or any line
    /// lacks an account or a parseable amount.
    /// </summary>
    private static string Signature(IReadOnlyDictionary<string,string> row) {
        var payload = JournalReversalService.Field(row,["JournalLines","ManualJournalLines","ManualJournalLineItems","InvoiceLineItems","CreditNoteLineItems","BankTransactionLineItems","LineItems"]);
        if (payload.Length == 0) return "";
        try { using var document = JsonDocument.Parse(payload); var parts = new List<string>();
            foreach (var item in document.RootElement.EnumerateArray()) {
                // Duplicate property names make ToDictionary throw ArgumentException. A root that
                // is not an array makes EnumerateArray throw InvalidOperationException. Both are
                // caught below.
                var line = item.EnumerateObject().ToDictionary(p=>p.Name,p=>p.Value.ToString());
                var account = JournalReversalService.Field(line,["AccountID","AccountId","AccountCode"]);
                if (account == "" || !decimal.TryParse(JournalReversalService.Field(line,["LineAmount","NetAmount","Amount"]),NumberStyles.Number,CultureInfo.InvariantCulture,out var amount)) return "";
                parts.Add(JournalReversalService.Hash(account, JournalReversalService.Field(line,["TrackingOption1Id","TrackingOption1ID","TrackingOption"]),
                    JournalReversalService.Field(line,["TrackingOption2Id","TrackingOption2ID"]),JournalReversalService.Field(line,["TaxType"]),
                    amount.ToString("F4",CultureInfo.InvariantCulture)));
            }
            return string.Join(",",parts.Order());
        } catch (Exception ex) when (ex is JsonException or InvalidOperationException or ArgumentException) { return ""; }
    }
    private static void AddEvent(List<Event> events, Entity entity, string action, string time, string user) {
        // Needs at least the "yyyy-MM-ddTHH:mm" shape, with 'T' or a space at position 10. Values
        // without an offset are read as UTC, and unparseable values are dropped.
        if (time.Length < 16 || time[10] != 'T' && time[10] != ' ') return;
        if (DateTimeOffset.TryParse(time,CultureInfo.InvariantCulture,DateTimeStyles.AssumeUniversal|DateTimeStyles.AdjustToUniversal,out var tv))
            events.Add(new Event(entity,action,tv,user));
    }
}
