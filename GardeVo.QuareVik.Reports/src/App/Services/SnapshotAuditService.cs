/*
 * Builds a two-part audit of how records changed across snapshots: field-level changes and history
 * notes in one list, and supplier bank-account updates in the other, each sorted by snapshot
 * index. Build first maps record ids to timeline keys, then walks each section's versions in
 * order, diffing every version against the one before it. History rows from the timeline and from
 * the current HistoryAndNotes table share one helper, which merges duplicates. When reveal is
 * false, titles, snapshot labels and sensitive values are replaced with generic text or "••••".
 */
using System.Text.RegularExpressions;

using GardeVo.QuareVik.Core;

namespace GardeVo.QuareVik.App.Services;

public sealed record SnapshotAuditReport(
  IReadOnlyList<SnapshotAuditEntry> Changes,
  IReadOnlyList<SnapshotAuditEntry> BankUpdates);

public static partial class SnapshotAuditService
{
  public static SnapshotAuditReport Build(
    ReportData data,
    IReadOnlyDictionary<string, IReadOnlyDictionary<string, IReadOnlyList<RecordVersion>>>? timeline,
    IReadOnlyList<SnapshotObservation> observations,
    bool reveal)
  {
    var changes = new List<SnapshotAuditEntry>();
    const string historySection = "HistoryAndNotes";
    var bankUpdates = new List<SnapshotAuditEntry>();
    var obsByName = observations.ToDictionary(o => o.Label, StringComparer.Ordinal);
    var suppliers = SupplierIds(data);
    var historySeen = new Dictionary<(string Section, string ParentId, string Created, string Details, string User, string Changes, string HistoryId), int>();
    // Maps (table, id) to the timeline key holding that id; null means the id was seen under two
    // different keys, and once null it stays null.
    var aliases = new Dictionary<(string Table, string Id), string?>();
    if (timeline is not null) {
      foreach (var (table, sections) in timeline) {
        // Turns the table name into a singular for id column names, e.g. "Contacts" gives
        // "Contact", so XeroId, Id, ContactID and ContactId are tried.
        var singular = table.EndsWith("ies", StringComparison.Ordinal)
          ? table[..^3] + "y"
          : table.TrimEnd('s');
        foreach (var (key, versions) in sections) {
          foreach (var version in versions) {
            foreach (var idField in new[] { "XeroId", "Id", singular + "ID", singular + "Id" }) {
              if (version.Data.TryGetValue(idField, out var id) && id.Length > 0) {
                var alias = (table, id);
                aliases[alias] = !aliases.TryGetValue(alias, out var existing) || existing == key
                  ? key
                  : null;
              }
            }
          }
        }
      }
    }
    if (timeline is not null)
      foreach (var (section, items) in timeline) {
        if (section is "Attachments" or "GardeVoMetadata") continue;
        foreach (var (key, versions) in items) {
          // History entries are not diffed against earlier versions; each version is added as a
          // history row, and repeats are merged inside AddHistoryRow.
          if (section == historySection) {
            foreach (var version in versions)
              AddHistoryRow(version.Data, obsByName.GetValueOrDefault(version.Snapshot));
            continue;
          }
          // Bank tracking applies only to contacts where at least one version looks like a
          // supplier, either by its own flag or by appearing on a bill-side document.
          var transientContact = section == "Contacts" && versions.Any(IsSupplierRecord);
          RecordVersion? previous = null;
          string? previousBank = null;
          foreach (var version in versions) {
            var row = version.Data;
            var observation = obsByName.GetValueOrDefault(version.Snapshot);
            var title = reveal ? Value(row,
              "InvoiceNumber", "JournalNumber", "Name", "ContactName", "Reference", "Code") : "";
            // Without reveal the title is always empty here, so every masked entry is titled by
            // its section.
            if (title.Length == 0) title = section + " record";
            if (version.ChangeType == "new")
              changes.Add(CreateEntry("New", "", "", ""));
            if (version.ChangeType == "modified" && previous is not null) {
              // Uses ChangedFields when present, otherwise compares every key from both versions;
              // keys starting with '_' are skipped, and a missing key counts as "".
              foreach (var field in (version.ChangedFields.Count > 0
                ? version.ChangedFields
                : previous.Data.Keys.Union(row.Keys)).Where(f => !f.StartsWith('_'))) {
                var before = previous.Data.GetValueOrDefault(field, "");
                var after = row.GetValueOrDefault(field, "");
                if (before == after) continue;
                // Masks a value if its field name looks private or if either value looks like
                // markup or JSON, because such blobs may embed personal data.
                var sensitive = PiiFieldPolicy.IsSensitiveField(section, field) ||
                  data.Tables.GetValueOrDefault(section)?.PiiColumns.Contains(field) == true ||
                  PrivateField().IsMatch(field) ||
                  before.Contains('<') || after.Contains('<') ||
                  before.StartsWith('[') || after.StartsWith('[') ||
                  before.StartsWith('{') || after.StartsWith('{');
                changes.Add(CreateEntry("Modified", field,
                  reveal || !sensitive ? before : "••••",
                  reveal || !sensitive ? after : "••••"));
              }
            }
            if (transientContact) {
              var present = new[] { "BankAccountDetails", "BankAccountNumber" }
                .Where(row.ContainsKey).ToList();
              // Trimmed, non-empty, distinct values from both bank columns; two different values
              // count as a conflict.
              var bank = present.Select(f => row[f].Trim())
                .Where(v => v.Length > 0).Distinct().ToArray();
              // difference is null when neither column exists or they conflict, "" when the
              // columns exist but are blank, and otherwise the single value.
              string? difference = present.Count != 0 && bank.Length <= 1
                ? bank.FirstOrDefault() ?? "" : null;
              // A change is reported only when the prior version also had a non-null value. For
              // example, "" followed by "12-34" gives "Added", and "12-34" followed by "" gives
              // "Removed".
              if (bank.Length > 1) bankUpdates.Add(CreateEntry("Conflicting fields", "Bank account", "", ""));
              else if (difference is not null && previousBank is not null && difference != previousBank)
                bankUpdates.Add(CreateEntry(previousBank.Length == 0 ? "Added" : difference.Length == 0 ? "Removed" : "Changed",
                  "Bank account", DisplayBank(previousBank, reveal), DisplayBank(difference, reveal)));
              // A null here resets the baseline, so the version after a conflict or a missing
              // column produces no bank entry.
              previousBank = difference;
            }
            // Set for every version, including "new" ones, so the next "modified" version has
            // something to diff against.
            previous = version;

            SnapshotAuditEntry CreateEntry(string kind, string field, string before, string after) =>
              new(section, title, DescribeObservation(observation), kind, field, before, after, "", observation?.Index ?? -1) {
                RecordKey = key
              };
          }
        }
      }
    // Rows from the current table are merged with timeline history by identity; the observation
    // comes from the row's _firstSeen or _snapshot label.
    if (data.Tables.TryGetValue("HistoryAndNotes", out var history))
      foreach (var row in history.Rows) AddHistoryRow(row,
        obsByName.GetValueOrDefault(Value(row, "_firstSeen", "_snapshot")));
    // OrderBy is stable, so entries with the same index keep the order they were added in, and
    // unknown observations (-1) come first.
    return new(
      changes.OrderBy(e => e.ObservationIndex).ToList(),
      bankUpdates.OrderBy(e => e.ObservationIndex).ToList());

    string DescribeObservation(SnapshotObservation? obs)
      => obs is null ? "Unknown" : reveal ? obs.Label : $"Snapshot {obs.Index + 1}";
    bool IsSupplierRecord(RecordVersion v) =>
      IsSupplier(v.Data) || suppliers.Contains(ContactId(v.Data));
    void AddHistoryRow(IReadOnlyDictionary<string, string> row, SnapshotObservation? obs) {
      // A row carrying only a rendered HistoryRecord is expanded from its <Tag>value</Tag> cells
      // into a copy, so the lookups below see plain fields.
      if (row.TryGetValue("HistoryRecord", out var rendered) && Value(row, "Changes", "Details", "User", "DateUTC").Length == 0) {
        var decoded = new Dictionary<string, string>(row);
        foreach (Match c in HistoryCell().Matches(rendered)) decoded[c.Groups[1].Value] = System.Net.WebUtility.HtmlDecode(c.Groups[2].Value.Trim());
        row = decoded;
      }
      var parent = Value(row, "ParentSection", "Area");
      var parentId = Value(row, "ParentXeroId", "ParentId", "ParentID");
      var created = Value(row, "DateUTC", "DateUtc", "Date");
      var details = Value(row, "Details", "Note");
      var user = Value(row, "User");
      var changeText = Value(row, "Changes");
      var identity = (parent, parentId, created, details, user, changeText,
        Value(row, "HistoryID", "HistoryId", "XeroId", "Id"));
      // On a duplicate, the entry keeps the earliest known snapshot and nothing new is added.
      if (historySeen.TryGetValue(identity, out var index)) {
        var existing = changes[index];
        if (obs is not null && (existing.ObservationIndex < 0 || obs.Index < existing.ObservationIndex))
          changes[index] = existing with { ObservationIndex = obs.Index, Observation = DescribeObservation(obs) };
        return;
      }
      historySeen.Add(identity, changes.Count);
      changes.Add(new(
        parent,
        reveal ? Value(row, "ParentName") : parent + " record",
        DescribeObservation(obs),
        "Source history",
        "History & Notes", "",
        reveal ? string.Join(" · ", new[] { Value(row, "Changes"), details, user }.Where(v => v.Length > 0)) : "••••",
        created, obs?.Index ?? -1) {
        // Links the note to its parent record through the alias map; an unknown or ambiguous
        // parent id gives "".
        RecordKey = aliases.GetValueOrDefault(
          (parent, parentId)) ?? "",
        SourceReportedEdit = !NonEditActivity().IsMatch(
          changeText.Length > 0 ? changeText : details) &&
          EditActivity().IsMatch(changeText + " " + details)
      });
    }
  }

  /// <summary>
  /// Matches substrings in any case, so "ContactName" and "Username" are both treated as private.
  /// </summary>
  [GeneratedRegex("name|email|phone|address|bankaccount|taxnumber|contactnumber|user|description|details|note|reference|contactperson|journallines|lineitems|tracking|url|token|narration", RegexOptions.IgnoreCase)]
  private static partial Regex PrivateField();
  /// <summary>
  /// The backreference requires the closing tag to match the opening one, and the value may not
  /// contain angle brackets.
  /// </summary>
  [GeneratedRegex("<([A-Za-z][A-Za-z0-9]*)>([^<>]*)</\\1>")]
  private static partial Regex HistoryCell();
  [GeneratedRegex(@"\b(email(?:ed|ing)?|sent|payments?|paid|comments?|notes?|viewed|printed)\b", RegexOptions.IgnoreCase)]
  private static partial Regex NonEditActivity();
  [GeneratedRegex(@"\b(edit(?:ed|ing)?|updat(?:ed|e|ing)|modif(?:ied|y)|changed|amended|authori[sz]ed|voided)\b",
    RegexOptions.IgnoreCase)]
  private static partial Regex EditActivity();

  private static bool IsSupplier(IReadOnlyDictionary<string, string> row) =>
    Value(row, "IsSupplier").ToLowerInvariant() is "true" or "yes" or "1";

  private static string ContactId(IReadOnlyDictionary<string, string> row) =>
    Value(row, "ContactId", "ContactID", "XeroId", "XeroID", "Id", "ID");

  /// <summary>
  /// Collects contact ids from bill-side documents, comparing them without regard to case. Invoices
  /// count only when their Type is ACCPAY.
  /// </summary>
  private static HashSet<string> SupplierIds(ReportData data) {
    var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    foreach (var tableName in new[] { "Invoices", "Bills", "PurchaseOrders", "RepeatingInvoices" })
      if (data.Tables.TryGetValue(tableName, out var table))
        foreach (var row in table.Rows)
          if (tableName != "Invoices" || Value(row, "Type").Equals("ACCPAY", StringComparison.OrdinalIgnoreCase))
            ids.Add(Value(row, "ContactId", "ContactID", "ContactXeroId", "ContactXeroID"));
    // Drops the empty id that rows without a contact column add.
    ids.Remove("");
    return ids;
  }

  private static string DisplayBank(string bank, bool reveal) =>
    bank.Length == 0 ? "None" : reveal ? bank : "••••";

  /// <summary>
  /// Returns the first field whose trimmed value is non-empty, in the order given, or "" when none
  /// is.
  /// </summary>
  private static string Value(
    IReadOnlyDictionary<string, string> row,
    params string[] fields) =>
    fields.Select(f => row.GetValueOrDefault(f)?.Trim()).FirstOrDefault(v => !string.IsNullOrEmpty(v)) ?? "";
}
