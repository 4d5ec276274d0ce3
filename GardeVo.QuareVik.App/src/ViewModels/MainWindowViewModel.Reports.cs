/*
 * Turns imported report data into the narrative timeline, general ledger and GL exception screens,
 * and checks XML files before import. Each screen has an options method and a refresh method. The
 * options method builds a report that ignores most current filter choices, uses it to count items
 * per type or section, and rebuilds the filter list, keeping earlier selections by name. The
 * refresh method reads the selected items from those lists, builds the filtered report, and copies
 * a page or a capped number of rows plus totals into display properties. The XML helpers read the
 * start of a stream, put the stream back where it was, and turn the scan result into summary text.
 */
using System.Globalization;
using Avalonia.Media;
using GardeVo.QuareVik.App.Services;
using GardeVo.QuareVik.Core;

namespace GardeVo.QuareVik.App.ViewModels;

public partial class MainWindowViewModel
{
    private void RefreshNarrativeTimelineOptions()
    {
        // Selections are read before the lists are cleared, because the rebuilt filter items take
        // their selected state from these sets.
        var eventTypes = NarrativeTimelineEventTypes.Where(type => type.IsSelected).Select(type => type.Name)
                                                    .ToHashSet(StringComparer.Ordinal);
        var sections = NarrativeTimelineSections.Where(section => section.IsSelected).Select(section => section.Name)
                                                .ToHashSet(StringComparer.Ordinal);
        var selectedContact = SelectedNarrativeTimelineContact?.Value ?? "";
        // No current filter choice is passed here, so the counts shown beside each filter don't
        // change as the user filters.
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
            null,
            _snapshotObservations);

        NarrativeTimelineEventTypes.Clear();
        // Every known event type gets a filter item, with a count of 0 when the report has none of
        // that type.
        foreach (var eventType in NarrativeTimelineService.EventTypes)
        {
            var count = report.ByType.TryGetValue(eventType.Type, out var value) ? value : 0;
            NarrativeTimelineEventTypes.Add(new AttachmentReportFilterViewModel(
                eventType.Type,
                count,
                eventTypes.Contains(eventType.Type),
                RefreshNarrativeTimelineFromFilter,
                eventType.Label));
        }

        NarrativeTimelineSections.Clear();
        // Sections come only from events that are present; a selected section that disappears gets
        // no item and so drops out of the selection.
        foreach (var group in report.Events
                                    .GroupBy(timelineEvent => timelineEvent.Section, StringComparer.Ordinal)
                                    .OrderBy(group => group.Key, StringComparer.Ordinal))
        {
            NarrativeTimelineSections.Add(new AttachmentReportFilterViewModel(
                group.Key,
                group.Count(),
                sections.Contains(group.Key),
                RefreshNarrativeTimelineFromFilter,
                SectionDisplayName(group.Key)));
        }

        NarrativeTimelineContacts.Clear();
        // The first entry has an empty value, which BuildNarrativeTimelineReport passes on as the
        // contact argument.
        NarrativeTimelineContacts.Add(new NarrativeContactFilterViewModel("", "All contacts"));
        var counter = 0;
        // Blank names are skipped, exact duplicates removed and the rest sorted ignoring case;
        // with PII hidden, each label is numbered by this order, so a contact's number can change
        // when the data changes.
        foreach (var contact in report.Events
                     .Select(timelineEvent => timelineEvent.ContactName)
                     .Where(contact => !string.IsNullOrWhiteSpace(contact))
                     .Distinct(StringComparer.Ordinal)
                     .Order(StringComparer.OrdinalIgnoreCase))
        {
            counter++;
            var label = ShowNarrativePii ? contact : $"Contact {counter:N0}";
            NarrativeTimelineContacts.Add(new NarrativeContactFilterViewModel(contact, label));
        }

        // If the earlier contact is gone, selection falls back to the "All contacts" entry, which
        // is always at index 0 after the Add above.
        SelectedNarrativeTimelineContact = NarrativeTimelineContacts
                                               .FirstOrDefault(contact => string.Equals(contact.Value, selectedContact, StringComparison.Ordinal)) ??
                                           NarrativeTimelineContacts[0];
    }

    private void RefreshNarrativeTimelineFromFilter()
    {
        // Any filter change returns to page 1, so a narrower result does not open on a later page.
        NarrativeTimelineCurrentPage = 1;
        RefreshNarrativeTimeline();
    }

    private void RefreshNarrativeTimeline()
    {
        NarrativeTimelineEvents.Clear();
        var report = BuildNarrativeTimelineReport();
        // There are twenty events per page and at least one page even when empty: 45 events give
        // ceil(2.25) = 3 pages, and page 3 skips 40 and shows 41-45. The clamp covers a result
        // that shrank below the current page.
        NarrativeTimelineTotalPages = Math.Max(1, (int)Math.Ceiling(report.Events.Count / 20d));
        NarrativeTimelineCurrentPage = Math.Clamp(NarrativeTimelineCurrentPage, 1, NarrativeTimelineTotalPages);
        var skip = (NarrativeTimelineCurrentPage - 1) * 20;
        foreach (var timelineEvent in report.Events.Skip(skip).Take(20))
            NarrativeTimelineEvents.Add(new NarrativeTimelineEventViewModel(timelineEvent, ShowNarrativePii, _importedNarrativeTokens));
        // With no events both ends are 0, so the summary reads 0-0 rather than 1-0.
        var firstShown = report.Events.Count == 0 ? 0 : skip + 1;
        var lastShown = Math.Min(report.Events.Count, skip + 20);
        NarrativeTimelinePageSummary = $"Showing {firstShown:N0}-{lastShown:N0} of {report.Events.Count:N0} (of {report.TotalUnfiltered:N0} total)";
        NarrativeTimelineTotalEvents = report.Events.Count.ToString("N0", CultureInfo.InvariantCulture);
        // These counts come from the filtered report's ByType; types absent from the result show
        // 0.
        NarrativeTimelineCreatedEvents = CountNarrativeType(report, "created").ToString("N0", CultureInfo.InvariantCulture);
        NarrativeTimelineModifiedEvents = CountNarrativeType(report, "modified").ToString("N0", CultureInfo.InvariantCulture);
        NarrativeTimelineStatusChangedEvents = CountNarrativeType(report, "status-changed").ToString("N0", CultureInfo.InvariantCulture);
        NarrativeTimelinePaymentEvents = CountNarrativeType(report, "payment-applied").ToString("N0", CultureInfo.InvariantCulture);
        NarrativeTimelineVoidedEvents = CountNarrativeType(report, "voided").ToString("N0", CultureInfo.InvariantCulture);
        NarrativeTimelineHistoryEvents = CountNarrativeType(report, "history-note").ToString("N0", CultureInfo.InvariantCulture);
        NarrativeTimelineSnapshotState = report.HasSnapshots ? "Snapshot history available" : "Single snapshot";
        NarrativeTimelineSummary = report.TotalUnfiltered == 0
                                          ? "No narrative data available in this workspace."
                                          : $"{report.Events.Count:N0} of {report.TotalUnfiltered:N0} narrative events match the current filters.";
        UpdateNarrativeStoryPromptPreview();
    }

    private NarrativeTimelineReport BuildNarrativeTimelineReport()
    {
        var eventTypes = NarrativeTimelineEventTypes.Where(type => type.IsSelected).Select(type => type.Name)
                                                    .ToHashSet(StringComparer.Ordinal);
        var sections = NarrativeTimelineSections.Where(section => section.IsSelected).Select(section => section.Name)
                                                .ToHashSet(StringComparer.Ordinal);
        // The focused section and record id are passed only in single-record mode; otherwise both
        // are empty strings, whatever those properties still hold.
        var isSingleRecordMode = IsNarrativeSingleRecordMode;
        return _narrativeTimelineService.Build(
            CurrentReportData,
            _currentBatchTimeline,
            NarrativeTimelineSearchText,
            eventTypes,
            isSingleRecordMode ? NarrativeTimelineFocusedSection : "",
            isSingleRecordMode ? NarrativeTimelineFocusedRecordId : "",
            sections,
            SelectedNarrativeTimelineContact?.Value ?? "",
            NarrativeTimelineDateFrom,
            NarrativeTimelineDateTo,
            _snapshotObservations);
    }

    private static int CountNarrativeType(NarrativeTimelineReport report, string type)
    {
        return report.ByType.TryGetValue(type, out var count) ? count : 0;
    }

    private void RefreshGeneralLedgerOptions()
    {
        var accountTypes = GeneralLedgerTypes.Where(type => type.IsSelected).Select(type => type.Name)
                                             .ToHashSet(StringComparer.Ordinal);
        // Counts come from a report built with empty date, search and type arguments, while the
        // list of types comes from DiscoverAccountTypes, so a discovered type missing from
        // TypeCounts shows 0.
        var report = _generalLedgerService.Build(CurrentReportData, "", "", "", new HashSet<string>(StringComparer.Ordinal));
        GeneralLedgerTypes.Clear();
        foreach (var type in GeneralLedgerService.DiscoverAccountTypes(CurrentReportData))
        {
            var count = report.TypeCounts.TryGetValue(type, out var value) ? value : 0;
            GeneralLedgerTypes.Add(new AttachmentReportFilterViewModel(type, count, accountTypes.Contains(type), RefreshGeneralLedger));
        }
    }

    private void RefreshGeneralLedger()
    {
        GeneralLedgerAccounts.Clear();
        var report = BuildGeneralLedgerReport();
        // Only the first 50 accounts become rows, but the totals and summary use the full filtered
        // report.
        foreach (var account in report.Accounts.Take(50))
            GeneralLedgerAccounts.Add(new GeneralLedgerAccountViewModel(account));
        GeneralLedgerAccountCount = report.Totals.Accounts.ToString("N0", CultureInfo.InvariantCulture);
        GeneralLedgerDebits = report.Totals.Debits.ToString("N2", CultureInfo.InvariantCulture);
        GeneralLedgerCredits = report.Totals.Credits.ToString("N2", CultureInfo.InvariantCulture);
        GeneralLedgerEntryCount = report.Totals.Entries.ToString("N0", CultureInfo.InvariantCulture);
        // The empty message is chosen by entry count, so matching accounts that have no entries
        // still read as no journal data.
        GeneralLedgerSummary = report.Totals.Entries == 0
                                       ? "No journal data available for the current ledger filters."
                                       : $"{report.Totals.Accounts:N0} account ledgers and {report.Totals.Entries:N0} journal entries match the current filters.";
        // The account rows were just replaced, so the label is recomputed from their expanded
        // state.
        RefreshGeneralLedgerExpandAllLabel();
    }

    private GeneralLedgerReport BuildGeneralLedgerReport()
    {
        var accountTypes = GeneralLedgerTypes.Where(type => type.IsSelected).Select(type => type.Name)
                                             .ToHashSet(StringComparer.Ordinal);
        return _generalLedgerService.Build(
            CurrentReportData,
            GeneralLedgerDateFrom,
            GeneralLedgerDateTo,
            GeneralLedgerSearchText,
            accountTypes);
    }

    private void RefreshGeneralLedgerExpandAllLabel()
    {
        // Count > 0 is needed because All is true on an empty list; without it an empty ledger
        // would show "Collapse All".
        GeneralLedgerExpandAllLabel = GeneralLedgerAccounts.Count > 0 && GeneralLedgerAccounts.All(account => account.IsExpanded)
                                              ? "Collapse All"
                                              : "Expand All";
    }

    private void RefreshGlExceptionOptions()
    {
        var exceptionTypes = GlExceptionTypes.Where(type => type.IsSelected).Select(type => type.Name)
                                             .ToHashSet(StringComparer.Ordinal);
        // Unlike the other options builders, this one applies the current date range and
        // large-amount threshold, so its type counts follow those settings but ignore search text
        // and type selection.
        var report = _glExceptionService.Build(CurrentReportData, GlExceptionDateFrom, GlExceptionDateTo, "", GlExceptionLargeAmountThreshold, new HashSet<string>(StringComparer.Ordinal), "severity", false);

        GlExceptionTypes.Clear();
        foreach (var exceptionType in GlExceptionService.TypeInfos)
        {
            var count = report.CountsByType.TryGetValue(exceptionType.Type, out var value) ? value : 0;
            GlExceptionTypes.Add(new AttachmentReportFilterViewModel(
                exceptionType.Type,
                count,
                exceptionTypes.Contains(exceptionType.Type),
                RefreshGlExceptions));
        }
    }

    private void RefreshGlExceptions()
    {
        GlExceptionRows.Clear();
        var report = BuildGlExceptionReport();
        // Rows are capped at 100, while GlExceptionTotal and the summary use the full filtered
        // count.
        foreach (var row in report.Rows.Take(100))
            GlExceptionRows.Add(new GlExceptionRowViewModel(row));
        GlExceptionTotal = report.Rows.Count.ToString("N0", CultureInfo.InvariantCulture);
        GlExceptionHigh = report.HighCount.ToString("N0", CultureInfo.InvariantCulture);
        GlExceptionMedium = report.MediumCount.ToString("N0", CultureInfo.InvariantCulture);
        GlExceptionInfo = report.InfoCount.ToString("N0", CultureInfo.InvariantCulture);
        // TotalDetected chooses the message, so exceptions that are all filtered out still read as
        // "0 of N".
        GlExceptionSummary = report.TotalDetected == 0
            ? "No GL exceptions detected in the current journal data."
            : $"{report.Rows.Count:N0} of {report.TotalDetected:N0} GL exceptions match the current filters.";
        UpdateGlExceptionNavigationBadge(report.HighCount);
    }

    private GlExceptionReport BuildGlExceptionReport()
    {
        var exceptionTypes = GlExceptionTypes.Where(type => type.IsSelected).Select(type => type.Name)
                                             .ToHashSet(StringComparer.Ordinal);
        return _glExceptionService.Build(
            CurrentReportData,
            GlExceptionDateFrom,
            GlExceptionDateTo,
            GlExceptionSearchText,
            GlExceptionLargeAmountThreshold,
            exceptionTypes,
            GlExceptionSortField,
            IsGlExceptionSortDescending);
    }

    private void UpdateGlExceptionNavigationBadge(int highRiskCount)
    {
        // There are three states: empty when there are no journal rows to check, the high-risk
        // count when it is above zero, and a fixed symbol otherwise.
        var badge = HasGlExceptionSourceData()
            ? highRiskCount > 0 ? highRiskCount.ToString("N0", CultureInfo.InvariantCulture) : "\u2713"
            : "";
        SetNavigationBadge("gl-exceptions", badge);
    }

    private bool HasGlExceptionSourceData()
    {
        // Either table counts if it has at least one row; a table that is present but empty does
        // not.
        return (CurrentReportData.Tables.TryGetValue("Journals", out var journals) && journals.Rows.Count > 0) ||
               (CurrentReportData.Tables.TryGetValue("JournalLines", out var journalLines) && journalLines.Rows.Count > 0);
    }

    private void SetNavigationBadge(string key, string badge)
    {
        // Keys are matched exactly across all groups and the first match wins; an unknown key
        // changes nothing.
        var item = NavigationGroups.SelectMany(group => group.Items).FirstOrDefault(item => item.Key == key);
        if (item is not null)
            item.Badge = badge;
    }

    private static string GlExceptionSortLabel(string field)
    {
        // Known sort fields map to themselves; any other value, null included, falls back to
        // "severity".
        return field switch
        {
            "date" => "date",
            "journal" => "journal",
            "account" => "account",
            "amount" => "amount",
            _ => "severity"
        };
    }

    private static string CountLabel(IReadOnlyDictionary<string, int> counts, string key)
    {
        return counts.TryGetValue(key, out var count) ? count.ToString("N0", CultureInfo.InvariantCulture) : "0";
    }

    private static bool IsStreamingXmlImport(Stream stream)
    {
        // Only seekable streams with at least 10 MiB (10,485,760 bytes) left from the current
        // position qualify, so a 12 MiB file at position 0 does. The CanSeek check comes first
        // because Length can't be read on a stream that can't seek.
        return stream.CanSeek && stream.Length - stream.Position >= 10L * 1024 * 1024;
    }

    private async Task<XmlScanResult> ScanXmlSliceAsync(Stream stream, CancellationToken cancellationToken)
    {
        // Without seeking, the position can't be restored after a read, so the scan gets empty
        // text.
        if (!stream.CanSeek)
            return _importService.ScanXmlSlice("");

        // The position is saved and restored around the read, so the import that follows starts
        // from the same place.
        var originalPosition = stream.Position;
        const int sliceSize = 32 * 1024;
        var remainingBytes = Math.Max(0, stream.Length - stream.Position);
        // The buffer is the smaller of 32 KiB and the bytes left, with the long clamped to
        // int.MaxValue before the cast. For example, 5,000 bytes left gives a 5,000-byte buffer,
        // and none left gives an empty buffer and empty text.
        var buffer = new byte[Math.Min(sliceSize, (int)Math.Min(remainingBytes, int.MaxValue))];
        // One ReadAsync may return fewer bytes than requested, so only bytesRead bytes are
        // decoded.
        var bytesRead = await stream.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken);
        stream.Position = originalPosition;
        var sliceText = System.Text.Encoding.UTF8.GetString(buffer.AsSpan(0, bytesRead));
        // Encoding.UTF8.GetString keeps a leading byte order mark as U+FEFF, so it is stripped
        // before the scan.
        if (sliceText.StartsWith('\uFEFF'))
            sliceText = sliceText[1..];
        return _importService.ScanXmlSlice(sliceText);
    }

    private void ApplyXmlImportScan(XmlScanResult scan, string fileName)
    {
        // The checks run in order: invalid XML first, then a partial scan that only confirms the
        // root tag, then a full scan with section counts.
        if (!scan.IsValidXml)
        {
            XmlImportScanSummary = $"{fileName}: invalid XML.";
            // Newlines in the diagnostic become spaces to keep the details on one line; without a
            // diagnostic, the error message is used, or a fixed fallback when that is null.
            XmlImportScanDetails = !string.IsNullOrWhiteSpace(scan.Diagnostic)
                                         ? $"{scan.ErrorMessage} {scan.Diagnostic.Replace('\n', ' ')}"
                                         : scan.ErrorMessage ?? "The selected file could not be scanned.";
            return;
        }

        if (scan.Partial)
        {
            XmlImportScanSummary = $"{fileName}: XML slice scan passed. Root: <{scan.RootTag}>.";
            XmlImportScanDetails = "Large-file import will populate section and row counts during streaming parse.";
            return;
        }

        XmlImportScanSummary = $"{fileName}: {scan.Sections.Count:N0} sections, {scan.TotalRecords:N0} records. Root: <{scan.RootTag}>.";
        // At most six sections are named; with eight, six are listed followed by ", ...".
        var names = scan.Sections.Take(6)
                        .Select(section => $"{section.Name} ({section.Count:N0})")
                        .ToList();
        XmlImportScanDetails = names.Count == 0
                                   ? "No recognisable sections found."
                                   : $"Found {string.Join(", ", names)}{(scan.Sections.Count > names.Count ? ", ..." : "")}. Attachments: {(scan.HasAttachments ? "yes" : "no")}.";
    }

    private void SetSourceXml(string sourceXml)
    {
        // Null becomes an empty string, so the Length read below never meets null.
        SourceXmlContent = sourceXml ?? "";
        SourceXmlSummary = string.IsNullOrWhiteSpace(SourceXmlContent)
                                   ? "No source XML is stored for this workspace."
                                   : $"Stored source XML: {SourceXmlContent.Length:N0} characters.";
    }
}
