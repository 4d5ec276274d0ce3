/*
 * Filters, groups, counts and pages the snapshot audit entries for a chosen baseline and end
 * snapshot, in one of two modes: bank account updates or general record changes. RefreshAuditPage
 * builds the audit once into _snapshotAudit and filters it through InBankPeriod or InAuditPeriod
 * plus the section, kind and search settings. It then writes the visible page, the counts summary
 * and a cleared selection. The page commands shift _auditPage and refresh without a reset, so the
 * page number is clamped back into range. OpenSnapshotAuditRecord maps a selected entry back to a
 * row of the latest report data and opens it.
 */
using System.Globalization;
using System.Security.Claims;
using System.Text.Json;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GardeVo.QuareVik.App.Services;
using GardeVo.QuareVik.Core;
using GardeVo.QuareVik.Export;
using GardeVo.QuareVik.Import;
using GardeVo.QuareVik.Reports;
using Duende.IdentityModel;

namespace GardeVo.QuareVik.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    private void RefreshAuditPage(bool reset = true)
    {
        if (!IsSnapshotAuditVisible) return;
        // The ??= means the audit, including the IsPiiVisible value at build time, is reused on
        // later refreshes while the field stays set.
        _snapshotAudit ??= SnapshotAuditService.Build(_latestReportData, _currentBatchTimeline, _snapshotObservations, IsPiiVisible);
        var bank = SnapshotAuditTitle == "Bank Account Updates";
        var source = bank ? _snapshotAudit.BankUpdates : _snapshotAudit.Changes;
        var choices = AuditSnapshotChoices.ToList();
        // IndexOf gives -1 for a choice missing from the list, and the period checks then reject
        // entries.
        var from = choices.IndexOf(SnapshotAuditStart);
        var to = choices.IndexOf(SnapshotAuditEnd);
        // Bank mode ignores the section and New filters. "Evidence gaps" matches
        // SourceReportedEdit entries of any Kind. Search joins the fields with spaces, so a term
        // can match across two adjacent fields.
        var entries = source.Where(e => (bank ? InBankPeriod(e, from, to) : InAuditPeriod(e, from, to)) &&
            (bank || ((SnapshotAuditSection == "All" || e.Section == SnapshotAuditSection) &&
                      (IncludeNewAuditRecords || e.Kind != "New"))) &&
            (SnapshotAuditKind == "All" || e.Kind == SnapshotAuditKind ||
             SnapshotAuditKind == "Evidence gaps" && e.SourceReportedEdit) &&
            (string.IsNullOrWhiteSpace(SnapshotAuditSearch) || string.Join(" ", e.Section, e.Record, e.Kind,
                e.Field, e.Observation, e.Before, e.After, e.EventDate).Contains(SnapshotAuditSearch.Trim(),
                StringComparison.OrdinalIgnoreCase))).ToList();
        // Entries with an empty RecordKey never form record groups, and plain source history
        // counts toward records only under First observed timing.
        var recordGroups = entries.Where(e => e.RecordKey.Length > 0 &&
            (e.Kind != "Source history" || e.SourceReportedEdit || SnapshotHistoryTiming == "First observed"))
            .GroupBy(e => (e.Section, e.RecordKey)).ToList();
        // A history date is uncertain under First observed when the entry has no observation
        // index. Otherwise it is uncertain when EventDate fails to parse or either boundary
        // snapshot is missing or has no date.
        var uncertainHistory = entries.Count(e => e.Kind == "Source history" && (
            SnapshotHistoryTiming == "First observed"
                ? e.ObservationIndex < 0
                : !DateTimeOffset.TryParse(e.EventDate, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal, out _) ||
                    _snapshotObservations.ElementAtOrDefault(from)?.Date.Length is null or 0 ||
                    _snapshotObservations.ElementAtOrDefault(to)?.Date.Length is null or 0));
        // Each record falls into at most one of the first two buckets, because a record with any
        // Modified entry is never counted as new.
        var counts = bank
            ? $"{entries.Count(e=>e.Kind=="Added")} added · {entries.Count(e=>e.Kind=="Changed")} changed · {entries.Count(e=>e.Kind=="Removed")} removed · {entries.Count(e=>e.Kind=="Conflicting fields")} conflicts"
            : $"{recordGroups.Count(g=>g.Any(e=>e.Kind=="Modified"))} field-changed records · {recordGroups.Count(g=>!g.Any(e=>e.Kind=="Modified")&&g.Any(e=>e.Kind=="New"))} new records · {recordGroups.Count(g=>g.All(e=>e.Kind=="Source history"))} history-only records · {uncertainHistory} history entries with uncertain dates";
        // Changed records layout keeps one row per record. Otherwise Modified entries sharing a
        // record and observation collapse into one row whose Field is, for example, "Name, Email,
        // Phone", with Before and After blanked; other kinds are all kept.
        if (!bank && _snapshotObservations.Count >= 2 && SnapshotAuditLayout == "Changed records")
            entries = recordGroups.Select(g => g.First()).ToList();
        else if (!bank)
            entries = entries.GroupBy(e => e.Kind == "Modified"
                    ? (e.Section, e.RecordKey, e.ObservationIndex, "")
                    : (e.Section, e.RecordKey, e.ObservationIndex, e.Kind + e.EventDate + e.Field + e.After))
                .SelectMany(group => group.First().Kind != "Modified" ? group.AsEnumerable() :
                [group.First() with { Field = string.Join(", ", group.Select(e => e.Field)), Before = "", After = "" }]).ToList();
        // Ceiling division with a floor of one page: with a page size of 50, 0 entries give 1 page
        // and 51 give 2.
        var pages = Math.Max(1, (entries.Count + AuditPageSize - 1) / AuditPageSize);
        // Clamping undoes an overshoot from the page commands, such as Next on the last page.
        _auditPage = reset ? 0 : Math.Clamp(_auditPage, 0, pages - 1);
        SelectedSnapshotAuditEntry = null;
        SnapshotAuditRows = [.. entries.Skip(_auditPage * AuditPageSize).Take(AuditPageSize)];
        SnapshotAuditSummary = _snapshotObservations.Count < 2
            ? $"Two backups are needed to verify changes. {entries.Count:N0} matching {(bank ? "bank observations" : "source-history entries")} · Page {_auditPage + 1} of {pages}"
            : from > to ? "Choose an end snapshot after the baseline." :
            $"{entries.Count:N0} matching entries · {counts} · Page {_auditPage + 1:N0} of {pages:N0}";
    }

    private bool InBankPeriod(SnapshotAuditEntry entry, int from, int to)
    {
        // Bank entries count from the baseline snapshot inclusive. Once any date bound is set, an
        // unparseable snapshot date excludes the entry, and the bounds compare calendar days only.
        if (entry.ObservationIndex < from || entry.ObservationIndex > to || entry.ObservationIndex < 0) return false;
        if (BankUpdateFrom == null && BankUpdateTo == null) return true;
        if (!DateTime.TryParse(_snapshotObservations[entry.ObservationIndex].Date,
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)) return false;
        return (BankUpdateFrom == null || date.Date >= BankUpdateFrom.Value.Date) &&
            (BankUpdateTo == null || date.Date <= BankUpdateTo.Value.Date);
    }

    private bool InAuditPeriod(SnapshotAuditEntry entry, int from, int to)
    {
        // With fewer than two snapshots nothing can be compared, so only source history is shown.
        if (_snapshotObservations.Count < 2) return entry.Kind == "Source history";
        if (from < 0 || to < from) return false;
        if (entry.Kind == "Source history" && SnapshotHistoryTiming == "First observed" &&
            entry.ObservationIndex < 0) return true;
        if (entry.Kind == "Source history" && SnapshotHistoryTiming == "Source event date")
        {
            var start = _snapshotObservations[from].Date;
            var end = _snapshotObservations[to].Date;
            // Event dates that cannot be parsed are kept rather than hidden.
            if (!TryParseLocalDateOffset(entry.EventDate, out var value)) return true;
            // A 10-character date-only start is inclusive, while a full timestamp start is
            // exclusive. A date-only end covers its whole day up to the final tick. A boundary
            // that fails to parse does not restrict the range.
            var after = !TryParseLocalDateOffset(start, out var startDate) || (start.Length == 10
                ? value >= startDate : value > startDate);
            var before = !TryParseLocalDateOffset(end, out var endDate) || value <= (end.Length == 10
                ? endDate.AddDays(1).AddTicks(-1) : endDate);
            return after && before;
        }
        // The baseline snapshot itself is excluded because changes are measured against it.
        return entry.ObservationIndex > from && entry.ObservationIndex <= to;
    }

    /// <summary>
    /// These commands have no bounds check of their own and rely on the clamp in RefreshAuditPage.
    /// </summary>
    [RelayCommand] private void NextAuditPage() { _auditPage++; RefreshAuditPage(false); }
    [RelayCommand] private void PreviousAuditPage() { _auditPage--; RefreshAuditPage(false); }
    [RelayCommand]
    private void OpenSnapshotAuditRecord()
    {
        var target = SelectedSnapshotAuditEntry;
        if (target == null || !_latestReportData.Tables.TryGetValue(target.Section, out var table)) return;
        for (var i = 0; i < table.Rows.Count; i++)
        {
            var row = table.Rows[i];
            // A row matches on its timeline key. Source-history entries may also match on an
            // XeroId or Id field equal to the key.
            if (BatchTimelineRecordKey(row) != target.RecordKey && !(target.Kind == "Source history" &&
                target.RecordKey.Length > 0 && new[] { "XeroId", "Id" }.Any(field =>
                    row.GetValueOrDefault(field) == target.RecordKey))) continue;
            // Compare mode is turned off and Latest is selected because the row index i comes from
            // the latest report data.
            IsSnapshotCompareMode = false;
            SelectedSnapshotOption = "Latest";
            OpenRecord(target.Section, i, SnapshotAuditTitle);
            return;
        }
        StatusMessage = "The source record is unavailable in this workspace.";
    }

    /// <summary>
    /// These generated properties also raise change notifications for the listed Has… flags, so
    /// bindings that depend on which detail view is set are re-evaluated.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedContactDetail))]
    [NotifyPropertyChangedFor(nameof(HasDesignedSelectedRecordDetail))]
    [NotifyPropertyChangedFor(nameof(HasGenericSelectedRecordDetail))]
    private ContactRecordDetailViewModel? selectedContactDetail;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedItemDetail))]
    [NotifyPropertyChangedFor(nameof(HasDesignedSelectedRecordDetail))]
    [NotifyPropertyChangedFor(nameof(HasGenericSelectedRecordDetail))]
    private ItemRecordDetailViewModel? selectedItemDetail;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedDesignedRecordDetail))]
    [NotifyPropertyChangedFor(nameof(HasDesignedSelectedRecordDetail))]
    [NotifyPropertyChangedFor(nameof(HasGenericSelectedRecordDetail))]
    private DesignedRecordDetailViewModel? selectedDesignedRecordDetail;
}
