/*
 * Refreshes five report tabs of the main window: tracking usage, transaction trails, narrative
 * timeline, general ledger and GL exceptions. Each tab has an options method and a refresh method.
 * The options method rebuilds the filter checkbox lists from a build that ignores the current
 * filter choices, and keeps earlier selections by matching names. The refresh method asks its
 * Build*Report helper for a filtered report, shows a capped number of rows and formats totals with
 * the invariant culture. Each filter view model gets the tab's refresh method as a callback, and
 * the refresh reads the filter collections, so the options method must run first whenever the data
 * changes.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using GardeVo.QuareVik.App.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GardeVo.QuareVik.Import;
using GardeVo.QuareVik.Reports;
using GardeVo.QuareVik.Export;
using GardeVo.QuareVik.Storage;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Globalization;

namespace GardeVo.QuareVik.App.ViewModels;

public partial class MainWindowViewModel
{
    private void RefreshTrackingUsageOptions()
    {
        // The selected names must be read before the Clear below, because clearing drops the view
        // models that hold IsSelected.
        var selected = TrackingUsageCategories.Where(category => category.IsSelected).Select(category => category.Name)
            .ToHashSet(StringComparer.Ordinal);
        // An empty search and an empty category set are passed instead of the current filters, so
        // the category list and its counts come from this build and not from the filtered one.
        var report = _trackingUsageService.Build(CurrentReportData, "", new HashSet<string>(StringComparer.Ordinal));
        TrackingUsageCategories.Clear();
        // Categories are listed in ordinal order. A category missing from the new report gets no
        // entry, so an earlier selection of it is lost.
        foreach (var category in report.CategoryCounts.Keys.Order(StringComparer.Ordinal))
        {
            // RefreshTrackingUsage is passed as the callback, so this filter is tied to the
            // tracking usage view.
            TrackingUsageCategories.Add(new AttachmentReportFilterViewModel(
                category,
                report.CategoryCounts[category],
                selected.Contains(category),
                RefreshTrackingUsage));
        }
    }

    private void RefreshTrackingUsage()
    {
        TrackingUsageGroups.Clear();
        var report = BuildTrackingUsageReport();
        // Only the first 60 groups become rows, but the summary uses Groups.Count. With 75
        // matching groups, 60 rows show and the summary reads "75 of ...".
        foreach (var group in report.Groups.Take(60))
            TrackingUsageGroups.Add(new TrackingUsageGroupViewModel(group));

        // N0 with the invariant culture turns 12345 into "12,345", and N2 turns 1234.5 into
        // "1,234.50", whatever the user's locale.
        TrackingUsageSlots = report.TotalSlots.ToString("N0", CultureInfo.InvariantCulture);
        TrackingUsageOptions = report.TotalGroups.ToString("N0", CultureInfo.InvariantCulture);
        TrackingUsageTrackedLineItems = report.TrackedLineItems.ToString("N0", CultureInfo.InvariantCulture);
        TrackingUsageNetAmount = report.TotalAmount.ToString("N2", CultureInfo.InvariantCulture);
        // The empty message depends on TotalSlots, not on the group count, so data with groups but
        // zero slots still shows the empty text.
        TrackingUsageSummary = report.TotalSlots == 0
            ? "No tracked line items in this backup."
            : $"{report.Groups.Count:N0} of {report.TotalGroups:N0} tracking option groups match the current filters.";
        // The label is recomputed because the group collection was just replaced with new view
        // models.
        RefreshTrackingUsageExpandAllLabel();
    }

    private TrackingUsageReport BuildTrackingUsageReport()
    {
        // The selection is read from the live filter view models, so options must already have
        // been rebuilt for the current data.
        var selectedCategories = TrackingUsageCategories.Where(category => category.IsSelected).Select(category => category.Name)
            .ToHashSet(StringComparer.Ordinal);
        return _trackingUsageService.Build(CurrentReportData, TrackingUsageSearchText, selectedCategories);
    }

    private void RefreshTrackingUsageExpandAllLabel()
    {
        // The Count guard matters because All returns true on an empty list; without it, an empty
        // view would offer "Collapse All".
        TrackingUsageExpandAllLabel = TrackingUsageGroups.Count > 0 && TrackingUsageGroups.All(group => group.IsExpanded)
            ? "Collapse All"
            : "Expand All";
    }

    private void RefreshTransactionTrailOptions()
    {
        // Both selections are captured before their lists are cleared below.
        var selectedStatuses = TransactionTrailStatuses.Where(status => status.IsSelected).Select(status => status.Name)
            .ToHashSet(StringComparer.Ordinal);
        var selectedTypes = TransactionTrailTypes.Where(type => type.IsSelected).Select(type => type.Name)
            .ToHashSet(StringComparer.Ordinal);
        // Only the view mode is passed through; search, status and type filters are left empty, so
        // the type list depends on the mode alone.
        var report = _transactionTrailService.Build(
            CurrentReportData,
            "",
            new HashSet<string>(StringComparer.Ordinal),
            new HashSet<string>(StringComparer.Ordinal),
            SelectedTransactionTrailViewMode);
        TransactionTrailStatuses.Clear();
        // Statuses come from the fixed TransactionTrailService.Statuses list, so every status is
        // listed, with 0 when the report has no count for it.
        foreach (var status in TransactionTrailService.Statuses)
        {
            TransactionTrailStatuses.Add(new AttachmentReportFilterViewModel(
                status,
                report.StatusCounts.TryGetValue(status, out var statusCount) ? statusCount : 0,
                selectedStatuses.Contains(status),
                RefreshTransactionTrail));
        }

        TransactionTrailTypes.Clear();
        // Types, unlike statuses, depend on the view mode, and zero-count types are skipped. A
        // selected type whose count falls to 0 vanishes, and its selection is lost.
        foreach (var type in TransactionTrailService.TypesForViewMode(SelectedTransactionTrailViewMode))
        {
            var count = report.TypeCounts.TryGetValue(type, out var typeCount) ? typeCount : 0;
            if (count == 0)
                continue;
            TransactionTrailTypes.Add(new AttachmentReportFilterViewModel(
                type,
                count,
                selectedTypes.Contains(type),
                RefreshTransactionTrail));
        }
    }

    private void RefreshTransactionTrail()
    {
        TransactionTrailChains.Clear();
        var report = BuildTransactionTrailReport();
        // Only the first 50 chains become rows; the summary still reports report.Chains.Count.
        foreach (var chain in report.Chains.Take(50))
            TransactionTrailChains.Add(new TransactionChainViewModel(chain));

        TransactionTrailTotalChains = report.TotalChains.ToString("N0", CultureInfo.InvariantCulture);
        TransactionTrailCompleteChains = report.CompleteChains.ToString("N0", CultureInfo.InvariantCulture);
        TransactionTrailPartialChains = report.PartialChains.ToString("N0", CultureInfo.InvariantCulture);
        TransactionTrailOrphanedChains = report.OrphanedChains.ToString("N0", CultureInfo.InvariantCulture);
        TransactionTrailTotalValue = report.TotalValue.ToString("N2", CultureInfo.InvariantCulture);
        // The empty message depends on TotalChains, so a filter that matches nothing still shows
        // the "of" summary.
        TransactionTrailSummary = report.TotalChains == 0
            ? "No transaction trails found in this backup."
            : $"{report.Chains.Count:N0} of {report.TotalChains:N0} transaction trails match the current filters.";
    }

    private TransactionTrailReport BuildTransactionTrailReport()
    {
        var selectedStatuses = TransactionTrailStatuses.Where(status => status.IsSelected).Select(status => status.Name)
            .ToHashSet(StringComparer.Ordinal);
        var selectedTypes = TransactionTrailTypes.Where(type => type.IsSelected).Select(type => type.Name)
            .ToHashSet(StringComparer.Ordinal);
        return _transactionTrailService.Build(
            CurrentReportData,
            TransactionTrailSearchText,
            selectedStatuses,
            selectedTypes,
            SelectedTransactionTrailViewMode);
    }

    private void RefreshNarrativeTimelineOptions()
    {
        // Type and section selections are captured before the lists are rebuilt.
        var selectedTypes = NarrativeTimelineEventTypes.Where(type => type.IsSelected).Select(type => type.Name)
            .ToHashSet(StringComparer.Ordinal);
        var selectedSections = NarrativeTimelineSections.Where(section => section.IsSelected).Select(section => section.Name)
            .ToHashSet(StringComparer.Ordinal);
        // The contact Value is saved because the selected view model is replaced below and can
        // only be found again by value.
        var selectedContact = SelectedNarrativeTimelineContact?.Value ?? "";
        // Every filter argument is empty or null here, so the type counts, sections and contacts
        // come from this build and not from the filtered one.
        var report = _narrativeTimelineService.Build(
            CurrentReportData,
            _currentBatchTimeline,
            "",
            new HashSet<string>(StringComparer.Ordinal),
            "",
            "",
            null,
            "",
            null,
            null);
        NarrativeTimelineEventTypes.Clear();
        // Event types come from the static EventTypes list, each with its own label, so types with
        // no events still appear with 0.
        foreach (var type in NarrativeTimelineService.EventTypes)
        {
            NarrativeTimelineEventTypes.Add(new AttachmentReportFilterViewModel(
                type.Type,
                report.ByType.TryGetValue(type.Type, out var typeCount) ? typeCount : 0,
                selectedTypes.Contains(type.Type),
                RefreshNarrativeTimelineFromFilter,
                type.Label));
        }

        NarrativeTimelineSections.Clear();
        // Sections are found by grouping the events, ordered by ordinal key. Each count is the
        // number of events in that section.
        foreach (var group in report.Events.GroupBy(timelineEvent => timelineEvent.Section, StringComparer.Ordinal).OrderBy(group => group.Key, StringComparer.Ordinal))
        {
            NarrativeTimelineSections.Add(new AttachmentReportFilterViewModel(
                group.Key,
                group.Count(),
                selectedSections.Contains(group.Key),
                RefreshNarrativeTimelineFromFilter,
                SectionDisplayName(group.Key)));
        }

        NarrativeTimelineContacts.Clear();
        // The "" entry stands for all contacts and is the fallback at the end of this method.
        NarrativeTimelineContacts.Add(new NarrativeContactFilterViewModel("", "All contacts"));
        var anonymousContactIndex = 0;
        // Blank names are dropped. Distinct is case-sensitive but the sort ignores case, so "ann"
        // and "Ann" stay as two entries placed next to each other.
        foreach (var contact in report.Events.Select(timelineEvent => timelineEvent.ContactName)
                     .Where(contact => !string.IsNullOrWhiteSpace(contact))
                     .Distinct(StringComparer.Ordinal)
                     .Order(StringComparer.OrdinalIgnoreCase))
        {
            // Anonymous labels follow the sorted position: the first contact shows as "Contact 1".
            // The label can change when the contact set changes, while Value keeps the real name.
            anonymousContactIndex++;
            NarrativeTimelineContacts.Add(new NarrativeContactFilterViewModel(
                contact,
                ShowNarrativePii ? contact : $"Contact {anonymousContactIndex:N0}"));
        }

        // The earlier contact is restored by value. If it is gone, selection falls back to the
        // "All contacts" entry at index 0.
        SelectedNarrativeTimelineContact = NarrativeTimelineContacts.FirstOrDefault(contact => string.Equals(contact.Value, selectedContact, StringComparison.Ordinal))
            ?? NarrativeTimelineContacts[0];
    }

    private void RefreshNarrativeTimelineFromFilter()
    {
        // A filter change moves back to page 1, so the new results are shown from their first
        // event and not from the page the old filter was on.
        NarrativeTimelineCurrentPage = 1;
        RefreshNarrativeTimeline();
    }

    private void RefreshNarrativeTimeline()
    {
        NarrativeTimelineEvents.Clear();
        var report = BuildNarrativeTimelineReport();
        // Page count, skip and take all use PageSize. With 41 events there are 3 pages; with 0
        // events Math.Max keeps 1 page so the clamp below has a valid range.
        NarrativeTimelineTotalPages = Math.Max(1, (int)Math.Ceiling(report.Events.Count / (double)PageSize));
        NarrativeTimelineCurrentPage = Math.Clamp(NarrativeTimelineCurrentPage, 1, NarrativeTimelineTotalPages);
        // Page 3 skips 2 × PageSize events; the clamp above keeps skip within the event count.
        var skip = (NarrativeTimelineCurrentPage - 1) * PageSize;
        foreach (var timelineEvent in report.Events.Skip(skip).Take(PageSize))
            NarrativeTimelineEvents.Add(new NarrativeTimelineEventViewModel(timelineEvent, ShowNarrativePii, _importedNarrativeTokens));

        // With 41 events on a 20-event page, page 3 shows "41-41". With no events, both ends are
        // 0.
        var displayStart = report.Events.Count == 0 ? 0 : skip + 1;
        var displayEnd = Math.Min(report.Events.Count, skip + PageSize);
        NarrativeTimelinePageSummary = $"Showing {displayStart:N0}-{displayEnd:N0} of {report.Events.Count:N0} (of {report.TotalUnfiltered:N0} total)";
        NarrativeTimelineTotalEvents = report.Events.Count.ToString("N0", CultureInfo.InvariantCulture);
        // Each count is read from report.ByType, and a missing type yields 0.
        NarrativeTimelineCreatedEvents = CountNarrativeType(report, "created").ToString("N0", CultureInfo.InvariantCulture);
        NarrativeTimelineModifiedEvents = CountNarrativeType(report, "modified").ToString("N0", CultureInfo.InvariantCulture);
        NarrativeTimelineStatusChangedEvents = CountNarrativeType(report, "status-changed").ToString("N0", CultureInfo.InvariantCulture);
        NarrativeTimelinePaymentEvents = CountNarrativeType(report, "payment-applied").ToString("N0", CultureInfo.InvariantCulture);
        NarrativeTimelineVoidedEvents = CountNarrativeType(report, "voided").ToString("N0", CultureInfo.InvariantCulture);
        NarrativeTimelineHistoryEvents = CountNarrativeType(report, "history-note").ToString("N0", CultureInfo.InvariantCulture);
        NarrativeTimelineSnapshotState = report.HasSnapshots ? "Snapshot history available" : "Single snapshot";
        // The empty message depends on TotalUnfiltered, so it appears only when there is no
        // narrative data at all, not when filters hide everything.
        NarrativeTimelineSummary = report.TotalUnfiltered == 0
            ? "No narrative data available in this workspace."
            : $"{report.Events.Count:N0} of {report.TotalUnfiltered:N0} narrative events match the current filters.";
        // The prompt preview is updated after the page and the counts have been set.
        UpdateNarrativeStoryPromptPreview();
    }

    private NarrativeTimelineReport BuildNarrativeTimelineReport()
    {
        var selectedTypes = NarrativeTimelineEventTypes.Where(type => type.IsSelected).Select(type => type.Name)
            .ToHashSet(StringComparer.Ordinal);
        var selectedSections = NarrativeTimelineSections.Where(section => section.IsSelected).Select(section => section.Name)
            .ToHashSet(StringComparer.Ordinal);
        return _narrativeTimelineService.Build(
            CurrentReportData,
            _currentBatchTimeline,
            NarrativeTimelineSearchText,
            selectedTypes,
            IsNarrativeSingleRecordMode ? NarrativeTimelineFocusedSection : "",
            IsNarrativeSingleRecordMode ? NarrativeTimelineFocusedRecordId : "",
            selectedSections,
            SelectedNarrativeTimelineContact?.Value ?? "",
            NarrativeTimelineDateFrom,
            NarrativeTimelineDateTo);
    }

    /// <summary>
    /// Returns 0 when the report has no entry for the type, so the counters never fail on missing
    /// keys.
    /// </summary>
    private static int CountNarrativeType(NarrativeTimelineReport report, string type)
        => report.ByType.TryGetValue(type, out var count) ? count : 0;

    private void RefreshGeneralLedgerOptions()
    {
        var selectedTypes = GeneralLedgerTypes.Where(type => type.IsSelected)
            .Select(type => type.Name)
            .ToHashSet(StringComparer.Ordinal);
        // Empty date bounds, search text and type set are passed instead of the current filters,
        // so the type counts come from this build and not from the filtered one.
        var report = _generalLedgerService.Build(
            CurrentReportData,
            "",
            "",
            "",
            new HashSet<string>(StringComparer.Ordinal));
        GeneralLedgerTypes.Clear();
        // Account types come from DiscoverAccountTypes over the data, not from the report, so a
        // type with no entries in this build is listed with 0.
        foreach (var type in GeneralLedgerService.DiscoverAccountTypes(CurrentReportData))
        {
            GeneralLedgerTypes.Add(new AttachmentReportFilterViewModel(
                type,
                report.TypeCounts.TryGetValue(type, out var count) ? count : 0,
                selectedTypes.Contains(type),
                RefreshGeneralLedger));
        }
    }

    private void RefreshGeneralLedger()
    {
        GeneralLedgerAccounts.Clear();
        var report = BuildGeneralLedgerReport();
        // Only the first 50 accounts become rows, while the totals below cover the whole report.
        foreach (var account in report.Accounts.Take(50))
            GeneralLedgerAccounts.Add(new GeneralLedgerAccountViewModel(account));

        GeneralLedgerAccountCount = report.Totals.Accounts.ToString("N0", CultureInfo.InvariantCulture);
        GeneralLedgerDebits = report.Totals.Debits.ToString("N2", CultureInfo.InvariantCulture);
        GeneralLedgerCredits = report.Totals.Credits.ToString("N2", CultureInfo.InvariantCulture);
        GeneralLedgerEntryCount = report.Totals.Entries.ToString("N0", CultureInfo.InvariantCulture);
        // The empty message depends on the entry count, so accounts with no journal entries count
        // as no data.
        GeneralLedgerSummary = report.Totals.Entries == 0
            ? "No journal data available for the current ledger filters."
            : $"{report.Totals.Accounts:N0} account ledgers and {report.Totals.Entries:N0} journal entries match the current filters.";
        RefreshGeneralLedgerExpandAllLabel();
    }

    private GeneralLedgerReport BuildGeneralLedgerReport()
    {
        var selectedTypes = GeneralLedgerTypes.Where(type => type.IsSelected)
            .Select(type => type.Name)
            .ToHashSet(StringComparer.Ordinal);
        return _generalLedgerService.Build(
            CurrentReportData,
            GeneralLedgerDateFrom,
            GeneralLedgerDateTo,
            GeneralLedgerSearchText,
            selectedTypes);
    }

    private void RefreshGeneralLedgerExpandAllLabel()
        => GeneralLedgerExpandAllLabel = GeneralLedgerAccounts.Count > 0 && GeneralLedgerAccounts.All(account => account.IsExpanded)
            ? "Collapse All"
            : "Expand All";

    private void RefreshGlExceptionOptions()
    {
        var selectedTypes = GlExceptionTypes.Where(type => type.IsSelected)
            .Select(type => type.Name)
            .ToHashSet(StringComparer.Ordinal);
        // Unlike the other option builds, the current date range and threshold are passed, so the
        // type counts follow them. Search and type selection are left empty, with a fixed severity
        // sort.
        var report = _glExceptionService.Build(
            CurrentReportData,
            GlExceptionDateFrom,
            GlExceptionDateTo,
            "",
            GlExceptionLargeAmountThreshold,
            new HashSet<string>(StringComparer.Ordinal),
            "severity",
            false);
        GlExceptionTypes.Clear();
        // Types come from the static TypeInfos list, so each known type is listed even when its
        // count is 0.
        foreach (var info in GlExceptionService.TypeInfos)
        {
            GlExceptionTypes.Add(new AttachmentReportFilterViewModel(
                info.Type,
                report.CountsByType.TryGetValue(info.Type, out var count) ? count : 0,
                selectedTypes.Contains(info.Type),
                RefreshGlExceptions));
        }
    }

    private void RefreshGlExceptions()
    {
        GlExceptionRows.Clear();
        var report = BuildGlExceptionReport();
        // Only 100 rows are shown, but GlExceptionTotal uses the full filtered Rows.Count.
        foreach (var row in report.Rows.Take(100))
            GlExceptionRows.Add(new GlExceptionRowViewModel(row));

        GlExceptionTotal = report.Rows.Count.ToString("N0", CultureInfo.InvariantCulture);
        GlExceptionHigh = report.HighCount.ToString("N0", CultureInfo.InvariantCulture);
        GlExceptionMedium = report.MediumCount.ToString("N0", CultureInfo.InvariantCulture);
        GlExceptionInfo = report.InfoCount.ToString("N0", CultureInfo.InvariantCulture);
        // The empty message depends on TotalDetected, while the counts above come from the
        // filtered rows.
        GlExceptionSummary = report.TotalDetected == 0
            ? "No GL exceptions detected in the current journal data."
            : $"{report.Rows.Count:N0} of {report.TotalDetected:N0} GL exceptions match the current filters.";
        // The badge gets the filtered report's HighCount, so it changes with the current filters.
        UpdateGlExceptionNavigationBadge(report.HighCount);
    }

    private GlExceptionReport BuildGlExceptionReport()
    {
        var selectedTypes = GlExceptionTypes.Where(type => type.IsSelected)
            .Select(type => type.Name)
            .ToHashSet(StringComparer.Ordinal);
        return _glExceptionService.Build(
            CurrentReportData,
            GlExceptionDateFrom,
            GlExceptionDateTo,
            GlExceptionSearchText,
            GlExceptionLargeAmountThreshold,
            selectedTypes,
            GlExceptionSortField,
            IsGlExceptionSortDescending);
    }

    private void UpdateGlExceptionNavigationBadge(int highRiskCount)
    {
        // Without source data the badge is empty. With data, zero high-risk items show "✓", and
        // 1234 shows "1,234".
        var badge = HasGlExceptionSourceData()
            ? highRiskCount > 0
                ? highRiskCount.ToString("N0", CultureInfo.InvariantCulture)
                : "✓"
            : "";
        SetNavigationBadge("gl-exceptions", badge);
    }
}
