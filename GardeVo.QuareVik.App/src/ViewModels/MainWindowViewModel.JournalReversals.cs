/*
 * Filters, sorts and pages journal reversal findings, and loads investigation evidence for the
 * selected finding in the background. It also records reviewer dispositions and pattern
 * suppressions, exports the visible list to CSV, and prepares the snapshot audit choices.
 * FilterReversals builds ReversalItems from _findings and _reviews, and UpdateReviewAsync replaces
 * _reviews and then runs it again. LoadReversalEvidenceAsync cancels any earlier load through
 * _evidenceLoad, so only the latest selection fills the activity list that ApplyActivityPage
 * slices into pages. Review writes are serialized by _reviewWrites and go either to session state
 * keyed by the report data or to the encrypted workspace store.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Threading;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GardeVo.QuareVik.App.Services;
using GardeVo.QuareVik.Core;
using GardeVo.QuareVik.Export;
using GardeVo.QuareVik.Import;
using GardeVo.QuareVik.Reports;
using GardeVo.QuareVik.Storage;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Duende.IdentityModel.OidcClient;

namespace GardeVo.QuareVik.App.ViewModels;

public partial class MainWindowViewModel
{
    /// <summary>
    /// Each finding becomes an item with a two-journal label, its stored disposition ("Unreviewed"
    /// when none) and whether its pattern is suppressed. An item is kept only when every filter
    /// passes, and an "All", "All sources" or "All journals" value switches that filter off.
    /// </summary>
    private void FilterReversals()
    {
        // The selected finding's key is remembered so the same finding stays selected after the
        // list is replaced; if the filters now hide it, the selection becomes null.
        var previous = SelectedReversal?.Finding.Key;
        var items = _findings.Select(f => new ReversalListItem(
            f,
            $"{JournalLabel(f.Original)}  /  {JournalLabel(f.Other)}",
            _reviews.Reviews.GetValueOrDefault(f.Key)?.Disposition ?? "Unreviewed",
            _reviews.Patterns.Contains(f.Pattern))).Where(r =>
            (ReversalCategory == "All" || r.Finding.Category == ReversalCategory) &&
            (ReversalState == "All" || r.Suppressed == (ReversalState == "Suppressed")) &&
            (!UnresolvedReversalsOnly || r.Review is "Unreviewed" or "Needs follow-up") &&
            (ReversalSource == "All sources" || ReversalSource == r.Finding.Original.Source) &&
            (ReversalJournalKind == "All journals" || ReversalJournalKind == r.Finding.Original.Section) &&
            (!ReversalFrom.HasValue || JournalCalendarDate.Parse(r.Finding.Original.Date) >= ReversalFrom.Value.Date) &&
            (!ReversalTo.HasValue || JournalCalendarDate.Parse(r.Finding.Original.Date) <= ReversalTo.Value.Date) &&
            ReversalMatchesSearch(r));
        // Any unrecognised ReversalOrder value falls to the default, which is newest original
        // journal date first.
        var ordered = ReversalOrder switch
        {
            "Oldest first" => items.OrderBy(r => JournalCalendarDate.Parse(r.Finding.Original.Date)),
            "Largest turnover" => items.OrderByDescending(r => r.Finding.Turnover),
            "Category" => items.OrderBy(r => r.Finding.Category),
            _ => items.OrderByDescending(r => JournalCalendarDate.Parse(r.Finding.Original.Date))
        };
        // The query is materialised once, so the items, the restored selection and the count all
        // come from the same filtering and parsing pass.
        var list = ordered.ToList();
        ReversalItems = list;
        SelectedReversal = list.FirstOrDefault(r => r.Finding.Key == previous);
        // The second count is all findings before filtering, for example "12 of 340 findings".
        ReversalSummary = $"{list.Count:N0} of {_findings.Count:N0} findings";
    }

    /// <summary>
    /// A blank query matches everything. Otherwise non-personal text (label, review, category,
    /// reason) is searched case-insensitively first. Journal IDs and the Reference, Narration and
    /// Description fields are searched only while PII is visible, so a search cannot match on
    /// hidden values.
    /// </summary>
    private bool ReversalMatchesSearch(ReversalListItem item)
    {
        var query = ReversalSearch.Trim();
        if (query.Length == 0 || $"{item.Label} {item.Review} {item.Finding.Category} {item.Finding.Reason}".Contains(query, StringComparison.OrdinalIgnoreCase))
            return true;
        // OfType drops a missing second journal, so a finding without Other is searched on its
        // original journal alone.
        return IsPiiVisible && new[] { item.Finding.Original, item.Finding.Other }
            .OfType<AuditJournal>()
            .Any(j => new[] { j.Id, j.Record.GetValueOrDefault("Reference"), j.Record.GetValueOrDefault("Narration"), j.Record.GetValueOrDefault("Description") }
                .Any(v => v?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false));
    }

    /// <summary>
    /// Builds a header line (label, displayed date, source, plus reference and narration or
    /// description when PII is visible), followed by one line per journal line.
    /// </summary>
    private string DescribeJournal(AuditJournal journal)
    {
        var accounts = journal.Lines.Select(line =>
        {
            var account = line.GetValueOrDefault("AccountCode") ?? line.GetValueOrDefault("AccountID") ?? "Unknown account";
            // The amount falls back from NetAmount to LineAmount to Amount, and then to a
            // debit/credit pair with a dash for each missing side. For example, a line with only
            // Debit "50" shows "debit 50 / credit —".
            var amount = line.GetValueOrDefault("NetAmount") ?? line.GetValueOrDefault("LineAmount") ?? line.GetValueOrDefault("Amount") ??
                $"debit {line.GetValueOrDefault("Debit") ?? "—"} / credit {line.GetValueOrDefault("Credit") ?? "—"}";
            var tax = line.GetValueOrDefault("TaxAmount");
            return account + "   " + amount + (string.IsNullOrEmpty(tax) ? "" : "   tax " + tax);
        });
        var detail = $"{JournalLabel(journal)}   {JournalCalendarDate.Display(journal.Date)}   {journal.Source}";
        if (IsPiiVisible) detail += "   " + string.Join(" · ", new[] { journal.Record.GetValueOrDefault("Reference"), journal.Record.GetValueOrDefault("Narration") ?? journal.Record.GetValueOrDefault("Description") }.Where(s => !string.IsNullOrEmpty(s)));
        // TrimEnd removes the trailing spaces left when the source is empty or when PII is visible
        // but no reference or narration exists.
        return detail.TrimEnd() + "\n" + string.Join("\n", accounts);
    }

    private async Task LoadReversalEvidenceAsync()
    {
        // Any earlier load is cancelled, and this load's source is stored so that a later call can
        // cancel it in turn.
        _evidenceLoad?.Cancel();
        using var operation = new CancellationTokenSource();
        _evidenceLoad = operation;
        var token = operation.Token;
        // Evidence from the previous finding is cleared before the await, so it is never shown
        // against a new selection while loading.
        _allReversalActivities = Array.Empty<ReversalActivityItem>();
        _activityPage = 0;
        ApplyActivityPage();
        SelectedReversalActivity = null;
        ReversalEvidenceSummary = "";
        try
        {
            // With no selection the method returns with everything empty, and the finally block
            // still releases _evidenceLoad.
            if (SelectedReversal is not { } finding) return;
            // Inputs are read on the UI thread before Task.Run, so the background build works on
            // fixed values even if the properties change meanwhile.
            var data = CurrentReportData;
            var side = ReversalSide;
            var scope = ReversalScope;
            var anchor = _reviewerAnchor;
            var evidence = await Task.Run(() => ReversalInvestigation.Build(data, finding.Finding, side, scope, token, anchor), token);
            // If a newer load cancelled this one after Build finished, this result is dropped
            // instead of overwriting the newer one.
            token.ThrowIfCancellationRequested();
            ReversalEvidenceSummary = evidence.Summary;
            // The "u" timestamp format is used, and the row number is shown 1-based (RowIndex 0
            // shows "#1"). The user is appended only when PII is visible and the user is
            // non-empty.
            _allReversalActivities = evidence.Activities.Select(e => new ReversalActivityItem(e,
                $"{e.Timestamp:u}  {e.Section} #{e.RowIndex + 1}  ·  {e.Action}  ·  {e.Evidence}" +
                (IsPiiVisible && e.User.Length > 0 ? "  ·  " + e.User : ""))).ToList();
            ApplyActivityPage();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // Errors from a load that was already cancelled are ignored, so a superseded load
            // never replaces the newer summary.
            if (!token.IsCancellationRequested)
                ReversalEvidenceSummary = "Could not load investigation. " + ex.Message;
        }
        finally
        {
            // The field is cleared only if it still holds this operation; a newer load may have
            // replaced it, and clearing it would leave that newer load uncancellable.
            if (ReferenceEquals(_evidenceLoad, operation))
                _evidenceLoad = null;
        }
    }

    /// <summary>
    /// Uses ceiling division with at least one page. For example, 45 entries give (45 + 19) / 20 =
    /// 3 pages and 0 entries give 1 page. The clamp keeps paging past either end on the first or
    /// last page.
    /// </summary>
    private void ApplyActivityPage()
    {
        const int size = 20;
        var pageCount = Math.Max(1, (_allReversalActivities.Count + size - 1) / size);
        _activityPage = Math.Clamp(_activityPage, 0, pageCount - 1);
        ReversalActivities = _allReversalActivities.Skip(_activityPage * size).Take(size).ToList();
        SelectedReversalActivity = null;
        ReversalPageSummary = $"{_allReversalActivities.Count:N0} entries · page {_activityPage + 1} of {pageCount}";
    }

    /// <summary>
    /// Next and Previous only move the index; ApplyActivityPage clamps it back into range.
    /// </summary>
    [RelayCommand]
    private void NextReversalActivities() { _activityPage++; ApplyActivityPage(); }

    [RelayCommand]
    private void PreviousReversalActivities() { _activityPage--; ApplyActivityPage(); }

    /// <summary>
    /// Only an activity whose Evidence is "Linked journal activity" can become the reviewer anchor.
    /// The reload passes that anchor into ReversalInvestigation.Build, and its failures are handled
    /// inside the load.
    /// </summary>
    [RelayCommand]
    private void UseReversalActivity()
    {
        if (SelectedReversalActivity?.Activity is not { Evidence: "Linked journal activity" } anchor) return;
        _reviewerAnchor = anchor;
        _ = LoadReversalEvidenceAsync();
    }

    /// <summary>
    /// "first" opens the original journal and any other value opens the second one; nothing happens
    /// when that journal is null.
    /// </summary>
    [RelayCommand]
    private void OpenReversalJournal(string side)
    {
        if ((side == "first" ? SelectedReversal?.Finding.Original : SelectedReversal?.Finding.Other) is { } journal)
            OpenRecord(journal.Section, journal.Index, "Journal reversals");
    }

    [RelayCommand]
    private void OpenReversalActivity()
    {
        if (SelectedReversalActivity?.Activity is { } evidence)
            OpenRecord(evidence.Section, evidence.RowIndex, "Reversal investigation");
    }

    /// <summary>
    /// Saving writes the disposition and note, and toggling flips the pattern's suppression; both
    /// share UpdateReviewAsync.
    /// </summary>
    [RelayCommand]
    private Task SaveReversalReviewAsync() => UpdateReviewAsync(false);
    [RelayCommand]
    private Task ToggleReversalSuppressionAsync() => UpdateReviewAsync(true);

    /// <summary>
    /// Permission is checked on entry and again after waiting on _reviewWrites, along with the
    /// report data and review key. This way a queued write is dropped if the permission was
    /// withdrawn or the report was replaced meanwhile.
    /// </summary>
    private async Task UpdateReviewAsync(bool suppression)
    {
        if (!EnsureProtectedPermission(_protectedPackagePermissions.AllowReviewAnnotations, "Reversal review annotations")) return;
        if (SelectedReversal is not { } selected || _reviewKey.Length == 0) return;
        var data = CurrentReportData;
        var path = _currentWorkspaceDatabasePath;
        var password = _currentWorkspacePassphrase;
        var key = _reviewKey;
        // While PII is hidden the note box is not used and the stored note is kept, so saving a
        // disposition does not erase it.
        var review = new ReviewEntry(ReversalReview, IsPiiVisible ? ReversalReviewNote : _reviews.Reviews.GetValueOrDefault(selected.Finding.Key)?.Note ?? "");
        await _reviewWrites.WaitAsync();
        try
        {
            if (!ReferenceEquals(data, CurrentReportData) || key != _reviewKey || !EnsureProtectedPermission(_protectedPackagePermissions.AllowReviewAnnotations, "Reversal review annotations")) return;
            var updated = _reviews;
            // Without a workspace path or passphrase, the current _reviews is changed in place and
            // stored for the session under the report data object and review key.
            if (path is null || password is null)
            {
                void Apply(ReviewState state)
                {
                    if (suppression)
                    {
                        if (state.Patterns.Contains(selected.Finding.Pattern)) state.Patterns.Remove(selected.Finding.Pattern);
                        else state.Patterns.Add(selected.Finding.Pattern);
                    }
                    else
                    {
                        // "Unreviewed" with an empty note removes the entry rather than storing a
                        // default one.
                        if (review.Disposition == "Unreviewed" && review.Note.Length == 0) state.Reviews.Remove(selected.Finding.Key);
                        else state.Reviews[selected.Finding.Key] = review;
                    }
                }
                Apply(updated);
                _sessionReviews.GetOrCreateValue(data)[key] = updated;
            }
            else
            {
                // For a workspace, the state is reread from the store instead of taken from
                // _reviews. The same change is applied and the whole state is written back as
                // JSON. A missing or null setting starts from empty collections.
                await using var store = await EncryptedWorkspaceStore.OpenAsync(path, password);
                var serializedState = await store.GetSettingAsync(key);
                updated = serializedState is null
                    ? new ReviewState(new(), new())
                    : JsonSerializer.Deserialize<ReviewState>(serializedState) ?? new ReviewState(new(), new());
                if (suppression)
                {
                    if (updated.Patterns.Contains(selected.Finding.Pattern)) updated.Patterns.Remove(selected.Finding.Pattern);
                    else updated.Patterns.Add(selected.Finding.Pattern);
                }
                else if (review.Disposition == "Unreviewed" && review.Note.Length == 0) updated.Reviews.Remove(selected.Finding.Key);
                else updated.Reviews[selected.Finding.Key] = review;
                await store.SetSettingAsync(key, JsonSerializer.Serialize(updated));
            }
            // The result is shown only if the workspace and key are still the same; otherwise the
            // write stays stored but the screen is left unchanged.
            if (_currentWorkspaceDatabasePath == path && _reviewKey == key)
            {
                _reviews = updated;
                FilterReversals();
                StatusMessage = path is null ? "Saved reversal review for this session." : "Saved reversal review to this workspace.";
            }
        }
        catch (Exception ex) { StatusMessage = "Could not save reversal review. " + ex.Message; }
        finally { _reviewWrites.Release(); }
    }

    /// <summary>
    /// After the picker returns, visibility and CSV permission are checked again, since either may
    /// change while the dialog is open. Rows come from ReversalItems, so the file follows the
    /// current filters and order. Turnover uses invariant culture.
    /// </summary>
    [RelayCommand]
    private async Task ExportReversalCsvAsync(CancellationToken token)
    {
        if (!EnsureProtectedPermission(_protectedPackagePermissions.AllowCsvExports, "Reversal CSV export") ||
            PickCsvDestinationAsync is null) return;
        await using var destination = await PickCsvDestinationAsync("journal-reversals.csv", token);
        if (destination is null || !IsJournalReversalsVisible || !_protectedPackagePermissions.AllowCsvExports) return;
        var rows = ReversalItems.Select(r => new Dictionary<string, string>
        { ["Journals"] = r.Label, ["Category"] = r.Finding.Category, ["First date"] = JournalCalendarDate.Display(r.Finding.Original.Date),
            ["Second date"] = JournalCalendarDate.Display(r.Finding.Other?.Date ?? ""), ["Turnover"] = r.Finding.Turnover.ToString(CultureInfo.InvariantCulture),
            ["Reason"] = r.Finding.Reason, ["Review"] = r.Review, ["First ID"] = r.Finding.Original.Id,
            ["Second ID"] = r.Finding.Other?.Id ?? "", ["Reference"] = r.Finding.Original.Record.GetValueOrDefault("Reference") ?? "",
            ["Narration"] = r.Finding.Original.Record.GetValueOrDefault("Narration") ?? "",
            ["Review note"] = _reviews.Reviews.GetValueOrDefault(r.Finding.Key)?.Note ?? "" }).ToList();
        // The listed PII columns, together with IsPiiVisible, are passed to the export service for
        // the personal fields.
        var table = new TableData { Headers = ["Journals", "Category", "First date", "Second date", "Turnover", "Reason", "Review", "First ID", "Second ID", "Reference", "Narration", "Review note"], Rows = rows, PiiColumns = ["First ID", "Second ID", "Reference", "Narration", "Review note"] };
        await _csvExportService.ExportAsync(table, rows, destination, IsPiiVisible, token);
        StatusMessage = $"Exported {rows.Count:N0} reversal findings.";
    }

    public IReadOnlyList<string> AuditLayoutChoices { get; } = ["Activity", "One snapshot"];
    public IReadOnlyList<string> HistoryTimingOptions { get; } = ["Change appeared", "Change replaced", "Activity", "Changes"];

    /// <summary>
    /// Each discovered snapshot label becomes an observation whose index is its position. The label
    /// is reused as its date only when it parses exactly as yyyy-MM-dd or yyyy-MM-dd HH:mm:ss;
    /// otherwise the date is empty.
    /// </summary>
    private static IReadOnlyList<SnapshotObservation> LegacySnapshotObservations(
        ReportData data, IReadOnlyDictionary<string, IReadOnlyDictionary<string, IReadOnlyList<RecordVersion>>> timeline) =>
        DiscoverSnapshots(data, timeline).Select((label, index) => new SnapshotObservation(label, label,
            DateTime.TryParseExact(label, ["yyyy-MM-dd", "yyyy-MM-dd HH:mm:ss"], CultureInfo.InvariantCulture,
                DateTimeStyles.None, out _) ? label : "", index)).ToList();

    /// <summary>
    /// The audit is visible only with report data and one of two keys. Snapshot changes are forced
    /// to the Activity layout when fewer than two snapshots exist. Filters are reset, and the range
    /// defaults to the first and last snapshot.
    /// </summary>
    private void SelectSnapshotAudit(string key)
    {
        IsSnapshotAuditVisible = HasReportData && (key == "snapshot-changes" || key == "bank-account-updates");
        if (!IsSnapshotAuditVisible) return;
        var banks = key == "bank-account-updates";
        IsBankUpdatesVisible = banks;
        if (!banks && _snapshotObservations.Count < 2) SnapshotAuditLayout = "Activity";
        SnapshotAuditTitle = banks ? "Bank Account Updates" : "Snapshot Changes";
        IReadOnlyList<string> kinds = banks
            ? ["All", "Added", "Changed", "Removed", "Conflicting fields"]
            : ["All", "Modified", "New", "Source history", "Evidence gaps"];
        SnapshotAuditKinds = kinds;
        SnapshotAuditKind = "All";
        SnapshotAuditSearch = "";
        BankUpdateFrom = BankUpdateTo = null;
        UpdateAuditChoices();
        SnapshotAuditSection = "All";
        SnapshotAuditStart = AuditSnapshotChoices.FirstOrDefault() ?? "";
        SnapshotAuditEnd = AuditSnapshotChoices.LastOrDefault() ?? "";
        RefreshAuditPage(true);
    }

    /// <summary>
    /// Start and end are restored by position rather than by text, because the choice labels change
    /// with PII visibility. A label that is not found gives index -1, which falls back to the first
    /// or last choice.
    /// </summary>
    private void InvalidateSnapshotAudit()
    {
        _snapshotAudit = null;
        SelectedSnapshotAuditEntry = null;
        SnapshotAuditRows = Array.Empty<SnapshotAuditEntry>();
        if (!IsSnapshotAuditVisible) return;
        var previousStart = AuditSnapshotChoices.ToList().IndexOf(SnapshotAuditStart);
        var previousEnd = AuditSnapshotChoices.ToList().IndexOf(SnapshotAuditEnd);
        UpdateAuditChoices();
        SnapshotAuditStart = AuditSnapshotChoices.ElementAtOrDefault(previousStart) ?? AuditSnapshotChoices.FirstOrDefault() ?? "";
        SnapshotAuditEnd = AuditSnapshotChoices.ElementAtOrDefault(previousEnd) ?? AuditSnapshotChoices.LastOrDefault() ?? "";
        RefreshAuditPage(true);
    }

    /// <summary>
    /// Snapshot labels are shown only with PII visible; otherwise they are numbered from Index + 1.
    /// The sections are "All" plus the table names in ordinal order, and the previous section is
    /// kept only if it still exists.
    /// </summary>
    private void UpdateAuditChoices()
    {
        AuditSnapshotChoices = _snapshotObservations.Select(item => IsPiiVisible ? item.Label : $"Snapshot {item.Index + 1}").ToList();
        var previous = SnapshotAuditSection;
        SnapshotAuditSections = new[] { "All" }.Concat(_latestReportData.Tables.Keys.Order(StringComparer.Ordinal)).ToList();
        SnapshotAuditSection = SnapshotAuditSections.Contains(previous) ? previous : "All";
    }
}
