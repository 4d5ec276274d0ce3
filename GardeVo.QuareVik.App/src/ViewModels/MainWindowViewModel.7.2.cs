/*
 * Handles the main window's commands for attachment open and reveal, the advanced and global
 * search, jumping from report rows to a source record, the missing-section check, and the
 * Narrative Timeline (focus, filters, paging, share links and the AI story). Most commands first
 * check a protected-package permission or that an optional desktop callback (file opener,
 * revealer, clipboard) is attached, and stop with a status message if either is missing.
 * Record-level commands hand a section name and row index to OpenRecord or OpenSearchResultPopup,
 * which read rows from CurrentReportData. Narrative commands change the focus, filter and page
 * state, then call RefreshNarrativeTimeline so the view rebuilds from that state. Each command
 * ends by setting StatusMessage, so the last outcome is always shown to the user.
 */
using System.Text.Json;
using GardeVo.QuareVik.App.Services;
using GardeVo.QuareVik.Core;
using GardeVo.QuareVik.Core.Schema;
using GardeVo.QuareVik.Export;
using GardeVo.QuareVik.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GardeVo.QuareVik.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Reveals a linked file from the attachment folder browser. The checks run in this order:
    /// permission first, then the node must be a linked file whose path exists on disk, then the
    /// reveal callback must be attached.
    /// </summary>
    [RelayCommand]
    private async Task RevealAttachmentFolderBrowserNodeAsync(AttachmentFolderBrowserNodeViewModel node)
    {
        if (!EnsureProtectedPermission(_protectedPackagePermissions.AllowAttachmentDownloads, "Attachment reveal"))
        {
            return;
        }

        if (!node.IsFile || !node.IsLinked || string.IsNullOrWhiteSpace(node.LocalPath) || !File.Exists(node.LocalPath))
        {
            StatusMessage = "This attachment is not linked to a local file.";
            return;
        }

        if (RevealLocalFileAsync is null)
        {
            StatusMessage = "Attachment reveal is unavailable until the desktop file opener is attached.";
            return;
        }

        // The selected path is recorded before the await, so it is set even if the reveal callback
        // fails. ConfigureAwait(true) resumes on the captured context, so the status update after
        // the await runs there.
        SelectedAttachmentPath = node.LocalPath;
        await RevealLocalFileAsync(node.LocalPath).ConfigureAwait(true);
        StatusMessage = "Revealed " + Path.GetFileName(node.LocalPath) + " in Finder.";
    }

    [RelayCommand]
    private void OpenAdvancedSearch()
    {
        IsQuickSearchPopupVisible = false;
        IsSearchResultPopupVisible = false;

        // First needs a navigation item keyed "advanced-search" in some group, and throws
        // InvalidOperationException if none exists. Both search popups are closed beforehand, so
        // they do not cover the advanced search page.
        NavigationItemViewModel advancedSearch = NavigationGroups
            .SelectMany(static group => group.Items)
            .First(static item => item.Key == "advanced-search");

        SelectNavigationItem(advancedSearch);
        StatusMessage = "Advanced search is ready.";
    }

    [RelayCommand]
    private void RunAdvancedSearch()
    {
        // Builds the advanced search from the current UI state: the names of the ticked sections
        // (compared ordinally), every condition row turned into an AdvancedSearchCondition, and
        // the normalised match mode. PII visibility is passed through, so the service knows
        // whether hidden personal data is in view.
        HashSet<string> sections = AdvancedSearchSections
            .Where(static section => section.IsSelected)
            .Select(static section => section.Name)
            .ToHashSet(StringComparer.Ordinal);

        IReadOnlyList<AdvancedSearchCondition> conditions = AdvancedSearchConditions
            .Select(static condition => condition.ToCondition())
            .ToList();

        IReadOnlyList<GlobalSearchMatch> matches = _advancedSearchService.Search(
            CurrentReportData,
            conditions,
            NormalizeMatchMode(AdvancedSearchMatchMode),
            sections,
            IsPiiVisible);

        // The result list is rebuilt in full on each run, so earlier results never mix with new
        // ones.
        AdvancedSearchResults.Clear();
        foreach (GlobalSearchMatch match in matches)
        {
            AdvancedSearchResults.Add(new GlobalSearchResultViewModel(match));
        }

        // Counts distinct sections among the matches. For example, matches in Invoices, Invoices
        // and Payments give "3 advanced results across 2 sections".
        int sectionCount = matches.Select(static result => result.Section).Distinct(StringComparer.Ordinal).Count();
        AdvancedSearchSummary = matches.Count == 0
            ? "No advanced search matches."
            : $"{matches.Count:N0} advanced results across {sectionCount:N0} sections.";
        StatusMessage = AdvancedSearchSummary;
    }

    [RelayCommand]
    private void AddAdvancedSearchCondition()
    {
        AdvancedSearchConditions.Add(new AdvancedSearchConditionViewModel());
    }

    [RelayCommand]
    private void RemoveAdvancedSearchCondition(AdvancedSearchConditionViewModel condition)
    {
        // At least one condition row always stays. Removing the last one resets its field,
        // operator and value to the defaults instead of deleting it.
        if (AdvancedSearchConditions.Count <= 1)
        {
            condition.Field = "Any field";
            condition.OperatorName = "Contains";
            condition.Value = "";
            return;
        }

        AdvancedSearchConditions.Remove(condition);
    }

    [RelayCommand]
    private void ClearAdvancedSearch()
    {
        // Returns the advanced search to its start state: no sections ticked, a single default
        // condition, match mode "All", and no results.
        foreach (AdvancedSearchSectionViewModel section in AdvancedSearchSections)
        {
            section.IsSelected = false;
        }

        AdvancedSearchConditions.Clear();
        AdvancedSearchConditions.Add(new AdvancedSearchConditionViewModel());
        AdvancedSearchMatchMode = "All";
        AdvancedSearchResults.Clear();
        AdvancedSearchSummary = "Build conditions and run a field-level search.";
        // AdvancedSearchSectionFilterLabel is raised by hand here, because only the items'
        // IsSelected values change and nothing else would refresh the label.
        OnPropertyChanged(nameof(AdvancedSearchSectionFilterLabel));
    }

    [RelayCommand]
    private void SelectAllAdvancedSearchSections()
    {
        // Ticks every section and then raises the filter label by hand, for the same reason as in
        // ClearAdvancedSearch.
        foreach (AdvancedSearchSectionViewModel section in AdvancedSearchSections)
        {
            section.IsSelected = true;
        }

        OnPropertyChanged(nameof(AdvancedSearchSectionFilterLabel));
    }

    [RelayCommand]
    private void ClearAdvancedSearchSections()
    {
        foreach (AdvancedSearchSectionViewModel section in AdvancedSearchSections)
        {
            section.IsSelected = false;
        }

        OnPropertyChanged(nameof(AdvancedSearchSectionFilterLabel));
    }

    /// <summary>
    /// Advanced and global results share one preview path, so both keep the same selection marking
    /// and popup behaviour.
    /// </summary>
    [RelayCommand]
    private void OpenAdvancedSearchResult(GlobalSearchResultViewModel result)
    {
        OpenSearchResultPopup(result);
    }

    [RelayCommand]
    private void OpenGlobalSearchResult(GlobalSearchResultViewModel result)
    {
        OpenSearchResultPopup(result);
    }

    /// <summary>
    /// Jumps from a global search group to that section's table, with the table filter set to the
    /// trimmed search text. A section that is unknown or marked missing stops the jump with a
    /// message.
    /// </summary>
    [RelayCommand]
    private void ViewAllGlobalSearchSection(GlobalSearchSectionGroupViewModel group)
    {
        SectionSummaryViewModel? section = Sections.FirstOrDefault(item => string.Equals(item.Name, group.Section, StringComparison.Ordinal));
        if (section is null || section.IsMissing)
        {
            StatusMessage = group.DisplayName + " is not available in this workspace.";
            return;
        }

        // The search text is read and trimmed before the section is selected, and the same value
        // goes to both the table filter and the status message.
        string searchText = GlobalSearchText.Trim();
        SelectSectionFromNavigation(section);
        TableFilterText = searchText;
        IsQuickSearchPopupVisible = false;
        StatusMessage = $"Showing {group.DisplayName} rows matching \"{searchText}\".";
    }

    [RelayCommand]
    private void CloseSearchResultPopup()
    {
        // Closing the search preview also closes the narrative and attachments popups, which are
        // opened on top of that record.
        IsRecordNarrativePopupVisible = false;
        IsRecordAttachmentsPopupVisible = false;
        IsSearchResultPopupVisible = false;
    }

    [RelayCommand]
    private void OpenRecordAttachmentsPopup()
    {
        // Opens the attachment list for the selected record only if downloads are allowed and the
        // record has at least one attachment.
        if (!EnsureProtectedPermission(_protectedPackagePermissions.AllowAttachmentDownloads, "Record attachments"))
        {
            return;
        }

        if (!HasSelectedRecordAttachments)
        {
            StatusMessage = "This record has no attachments.";
            return;
        }

        IsRecordAttachmentsPopupVisible = true;
        StatusMessage = $"Opened {SelectedRecordAttachments.Count:N0} record attachments.";
    }

    [RelayCommand]
    private void CloseRecordAttachmentsPopup()
    {
        IsRecordAttachmentsPopupVisible = false;
        StatusMessage = "Returned to the selected record.";
    }

    [RelayCommand]
    private void ToggleAllRecordAttachments()
    {
        // Works as one toggle. If any attachment is unticked, all are ticked; if all are already
        // ticked, all are cleared. An empty list is left as it is.
        bool selectAll = SelectedRecordAttachments.Any(static attachment => !attachment.IsSelected);
        foreach (RecordAttachmentViewModel attachment in SelectedRecordAttachments)
        {
            attachment.IsSelected = selectAll;
        }
    }

    [RelayCommand]
    private async Task OpenRecordAttachmentAsync(RecordAttachmentViewModel attachment)
    {
        if (!EnsureProtectedPermission(_protectedPackagePermissions.AllowAttachmentDownloads, "Attachment open"))
        {
            return;
        }

        // Prefers the linked local file, falls back to the attachment's source URL, and only
        // reports failure when neither is usable or the matching callback is missing.
        if (attachment.IsLinked && OpenLocalFileAsync is not null)
        {
            await OpenLocalFileAsync(attachment.LocalPath).ConfigureAwait(true);
            StatusMessage = "Opened " + attachment.FileName + ".";
            return;
        }

        if (attachment.HasSourceUrl && OpenExternalUriAsync is not null)
        {
            await OpenExternalUriAsync(attachment.SourceUrl).ConfigureAwait(true);
            StatusMessage = "Opened the source link for " + attachment.FileName + ".";
            return;
        }

        StatusMessage = "This attachment is not linked to a local file and has no source link.";
    }

    [RelayCommand]
    private async Task RevealRecordAttachmentAsync(RecordAttachmentViewModel attachment)
    {
        // Reveal needs both a linked attachment and an attached reveal callback. Either one
        // missing gives the same "not linked" message.
        if (!attachment.IsLinked || RevealLocalFileAsync is null)
        {
            StatusMessage = "This attachment is not linked to a local file.";
            return;
        }

        await RevealLocalFileAsync(attachment.LocalPath).ConfigureAwait(true);
        StatusMessage = "Revealed " + attachment.FileName + " in Finder.";
    }

    [RelayCommand]
    private void CloseRecordNarrativePopup()
    {
        IsRecordNarrativePopupVisible = false;
        StatusMessage = "Returned to the selected record.";
    }

    [RelayCommand]
    private void CloseQuickSearch()
    {
        IsQuickSearchPopupVisible = false;
    }

    [RelayCommand]
    private void ShowMissingSections()
    {
        // Each call flips the visibility of the missing-section list and clears the old names, so
        // pressing it again hides the list.
        IsMissingSectionsListVisible = !IsMissingSectionsListVisible;
        MissingSectionNames.Clear();

        if (!HasReportData)
        {
            MissingSectionsSummary = "No workspace loaded.";
            MissingSectionsDetail = "Import or open a workspace before checking for missing Xero sections.";
            StatusMessage = MissingSectionsDetail;
            return;
        }

        // Sections are repopulated from the current data before the visibility branch, so this
        // runs even when the call only hides the list.
        PopulateSections(CurrentReportData);

        if (!IsMissingSectionsListVisible)
        {
            MissingSectionsSummary = "Missing sections hidden.";
            MissingSectionsDetail = "";
            StatusMessage = MissingSectionsSummary;
            return;
        }

        // Missing sections are the expected names with no table in CurrentReportData, sorted
        // ordinally, so the list order stays stable between runs.
        List<string> missingSections = ExpectedXeroSections
            .Where(section => !CurrentReportData.Tables.ContainsKey(section))
            .Order(StringComparer.Ordinal)
            .ToList();

        foreach (string sectionName in missingSections)
        {
            MissingSectionNames.Add(sectionName);
        }

        MissingSectionsSummary = missingSections.Count == 0
            ? "All expected Xero sections are present."
            : $"{missingSections.Count:N0} expected Xero sections are not present in this workspace.";
        MissingSectionsDetail = missingSections.Count == 0
            ? "The loaded workspace contains every section type recognised by the desktop importer."
            : "Missing sections are normal when the source backup did not include that data type.";
        StatusMessage = MissingSectionsSummary;
    }

    /// <summary>
    /// Opens the preview for one search result. The section and row index are checked against the
    /// data first, because a result can outlive a reload. For example, a RowIndex of 5 in a table
    /// that now has 5 rows is rejected.
    /// </summary>
    private void OpenSearchResultPopup(GlobalSearchResultViewModel result)
    {
        if (!CurrentReportData.Tables.TryGetValue(result.Section, out TableData? table)
            || result.RowIndex < 0
            || result.RowIndex >= table.Rows.Count)
        {
            StatusMessage = "Search result is no longer available.";
            return;
        }

        SectionSummaryViewModel? section = Sections.FirstOrDefault(item => item.Name == result.Section);
        if (section is null)
        {
            StatusMessage = "Search result section " + result.Section + " is not available.";
            return;
        }

        // Marks the opened result as selected in both the global and the advanced lists, comparing
        // by reference, and clears every other entry. A result from one list therefore unselects
        // everything in the other.
        foreach (GlobalSearchResultViewModel item in GlobalSearchResults)
        {
            item.IsSelected = item == result;
        }

        foreach (GlobalSearchResultViewModel item in AdvancedSearchResults)
        {
            item.IsSelected = item == result;
        }

        // The backing field is set directly rather than the property, and the record is then
        // filled from the checked row.
        _selectedSection = section;
        PopulateSelectedRecord(result.RowIndex, table.Rows[result.RowIndex]);
        SearchResultPopupTitle = result.Summary;
        // The row number shown is one-based. For example, RowIndex 0 appears as "row 1".
        SearchResultPopupSubtitle = $"{result.Section} row {result.RowIndex + 1:N0} · {result.MatchSummary}";
        IsQuickSearchPopupVisible = false;
        IsSearchResultPopupVisible = true;
        StatusMessage = "Opened search result preview for " + result.Section + ".";
    }

    [RelayCommand]
    private void OpenAttachmentReportRow(AttachmentReportRowViewModel row)
    {
        OpenRecord(row.Section, row.RowIndex, "Attachment report row");
    }

    [RelayCommand]
    private void ToggleAttachmentReportRow(AttachmentReportRowViewModel row)
    {
        row.IsExpanded = !row.IsExpanded;
    }

    [RelayCommand]
    private void ToggleSelectAllAttachmentReportRows()
    {
        // With no selectable rows there is nothing to toggle, so the method stops early and leaves
        // the selection untouched.
        if (SelectableAttachmentReportRowCount == 0)
        {
            StatusMessage = "There are no linked attachment rows to select.";
            return;
        }

        // Flips between selecting all selectable rows and clearing all. When selecting, only rows
        // with linked attachments are ticked, and rows without links are always cleared.
        bool selectAll = !AreAllSelectableAttachmentReportRowsSelected;
        foreach (AttachmentReportRowViewModel row in AttachmentReportRows)
        {
            row.IsSelected = selectAll && row.HasLinkedAttachments;
        }

        // UpdateAttachmentReportSelectionState runs before the message is built, so the selected
        // count in the message is up to date.
        UpdateAttachmentReportSelectionState();
        StatusMessage = selectAll
            ? $"Selected {SelectedAttachmentReportRowCount:N0} attachment evidence rows."
            : "Cleared attachment evidence selection.";
    }

    [RelayCommand]
    private void ClearAttachmentReportRowSelection()
    {
        // Clears every row, selectable or not, then refreshes the shared selection state that the
        // counts and labels depend on.
        foreach (AttachmentReportRowViewModel row in AttachmentReportRows)
        {
            row.IsSelected = false;
        }

        UpdateAttachmentReportSelectionState();
        StatusMessage = "Cleared attachment evidence selection.";
    }

    [RelayCommand]
    private async Task OpenAttachmentReportAttachmentAsync(AttachmentReportAttachmentViewModel attachment)
    {
        if (!EnsureProtectedPermission(_protectedPackagePermissions.AllowAttachmentDownloads, "Attachment open"))
        {
            return;
        }

        // Same gate order as the reveal commands: permission, then a linked path that exists on
        // disk, then an attached opener callback.
        if (!attachment.IsLinked || string.IsNullOrWhiteSpace(attachment.LocalPath) || !File.Exists(attachment.LocalPath))
        {
            StatusMessage = "This attachment is not linked to a local file.";
            return;
        }

        if (OpenLocalFileAsync is null)
        {
            StatusMessage = "Attachment opening is unavailable until the desktop file opener is attached.";
            return;
        }

        SelectedAttachmentPath = attachment.LocalPath;
        await OpenLocalFileAsync(attachment.LocalPath).ConfigureAwait(true);
        StatusMessage = "Opened " + Path.GetFileName(attachment.LocalPath) + ".";
    }

    [RelayCommand]
    private async Task RevealAttachmentReportAttachmentAsync(AttachmentReportAttachmentViewModel attachment)
    {
        if (!EnsureProtectedPermission(_protectedPackagePermissions.AllowAttachmentDownloads, "Attachment reveal"))
        {
            return;
        }

        if (!attachment.IsLinked || string.IsNullOrWhiteSpace(attachment.LocalPath) || !File.Exists(attachment.LocalPath))
        {
            StatusMessage = "This attachment is not linked to a local file.";
            return;
        }

        if (RevealLocalFileAsync is null)
        {
            StatusMessage = "Attachment reveal is unavailable until the desktop file opener is attached.";
            return;
        }

        SelectedAttachmentPath = attachment.LocalPath;
        await RevealLocalFileAsync(attachment.LocalPath).ConfigureAwait(true);
        StatusMessage = "Revealed " + Path.GetFileName(attachment.LocalPath) + " in Finder.";
    }

    /// <summary>
    /// The report-row commands below all go through OpenRecord with a section and row index. The
    /// last argument names the source, which OpenRecord receives alongside the location.
    /// </summary>
    [RelayCommand]
    private void OpenPaymentAuditRow(PaymentAuditRowViewModel row)
    {
        OpenRecord("Payments", row.RowIndex, "Payment audit row");
    }

    [RelayCommand]
    private void OpenChainFractureRow(ChainFractureRowViewModel row)
    {
        OpenRecord(row.SourceTable, row.RowIndex, "Chain fracture row");
    }

    [RelayCommand]
    private void OpenNearbyJournal(NearbyJournalViewModel journal)
    {
        OpenRecord("Journals", journal.RowIndex, "Nearby journal");
    }

    [RelayCommand]
    private void OpenPaymentPerformanceInvoice(PaymentPerformanceInvoiceViewModel invoice)
    {
        OpenRecord("Invoices", invoice.RowIndex, "Payment performance invoice");
    }

    [RelayCommand]
    private void OpenBackDatedFlag(BackDatedFlagViewModel flag)
    {
        OpenRecord(flag.Section, flag.RowIndex, "Back-dated flag");
    }

    [RelayCommand]
    private void OpenTrackingUsageLineItem(TrackingUsageLineItemViewModel lineItem)
    {
        OpenRecord(lineItem.Section, lineItem.RowIndex, "Tracking usage line item");
    }

    [RelayCommand]
    private void ToggleTrackingUsageGroup(TrackingUsageGroupViewModel group)
    {
        group.IsExpanded = !group.IsExpanded;
        RefreshTrackingUsageExpandAllLabel();
    }

    [RelayCommand]
    private void ToggleAllTrackingUsageGroups()
    {
        // Expands all groups if any is collapsed, and collapses all otherwise. An empty list gives
        // false, and the loop then has nothing to change.
        bool expand = TrackingUsageGroups.Count > 0 && TrackingUsageGroups.Any(static group => !group.IsExpanded);
        foreach (TrackingUsageGroupViewModel group in TrackingUsageGroups)
        {
            group.IsExpanded = expand;
        }

        RefreshTrackingUsageExpandAllLabel();
    }

    [RelayCommand]
    private void OpenTransactionTrailNode(TransactionChainNodeViewModel node)
    {
        OpenRecord(node.Section, node.RowIndex, "Transaction trail node");
    }

    [RelayCommand]
    private void OpenNarrativeTimelineEvent(NarrativeTimelineEventViewModel timelineEvent)
    {
        // A negative RowIndex marks an event with no row in the local tables, so the method stops
        // before calling OpenRecord.
        if (timelineEvent.RowIndex < 0)
        {
            StatusMessage = "This narrative event is not linked to a local table row.";
            return;
        }

        OpenRecord(timelineEvent.Section, timelineEvent.RowIndex, "Narrative timeline event");
    }

    [RelayCommand]
    private void FocusSelectedRecordNarrative()
    {
        // Single-record mode needs a selected record with a source row and a section name, and
        // that row must yield a non-blank identifier from SelectedRecordId.
        if (!HasSelectedRecord || _selectedRecordSourceRow is null || string.IsNullOrWhiteSpace(_selectedRecordSectionName))
        {
            StatusMessage = "Select a record before opening a single-record narrative.";
            return;
        }

        string recordId = SelectedRecordId(_selectedRecordSourceRow);
        if (string.IsNullOrWhiteSpace(recordId))
        {
            StatusMessage = "The selected record does not have a Xero identifier for narrative focus.";
            return;
        }

        // The focus section, identifier and label are set and single-record mode is switched on
        // before RefreshNarrativeTimeline, so the refresh builds the focused timeline that the
        // popup then shows.
        NarrativeTimelineFocusedSection = _selectedRecordSectionName;
        NarrativeTimelineFocusedRecordId = recordId;
        NarrativeTimelineFocusLabel = "Focused on " + _selectedRecordSectionName + " " + BuildRecordSummary(_selectedRecordSourceRow);
        IsNarrativeSingleRecordMode = true;
        RefreshNarrativeTimeline();
        IsRecordNarrativePopupVisible = true;
        StatusMessage = "Opened the selected record narrative.";
    }

    [RelayCommand]
    private void ClearNarrativeTimelineFocus()
    {
        NarrativeTimelineFocusedSection = "";
        NarrativeTimelineFocusedRecordId = "";
        NarrativeTimelineFocusLabel = "Dataset narrative";
        IsNarrativeSingleRecordMode = false;
        RefreshNarrativeTimeline();
        StatusMessage = "Narrative Timeline focus cleared.";
    }

    [RelayCommand]
    private void SelectDatasetNarrative()
    {
        // Only switches the mode back to the dataset view. The record focus is kept, so
        // SelectSingleRecordNarrative can return to it without another refresh.
        IsNarrativeSingleRecordMode = false;
        StatusMessage = "Dataset narrative selected.";
    }

    [RelayCommand]
    private void SelectSingleRecordNarrative()
    {
        // HasNarrativeRecordFocus is true only after a record has been focused, so single-record
        // mode cannot be chosen without one.
        if (!HasNarrativeRecordFocus)
        {
            StatusMessage = "Open Narrative Timeline from a record to use single-record mode.";
            return;
        }

        IsNarrativeSingleRecordMode = true;
        StatusMessage = NarrativeTimelineFocusLabel;
    }

    [RelayCommand]
    private void ClearNarrativeTimelineFilters()
    {
        NarrativeTimelineSearchText = "";
        // Resets the contact to the first entry in the list, which is null when the list is empty,
        // and clears the date range and all section and event-type ticks.
        SelectedNarrativeTimelineContact = NarrativeTimelineContacts.FirstOrDefault();
        NarrativeTimelineDateFrom = null;
        NarrativeTimelineDateTo = null;

        foreach (AttachmentReportFilterViewModel section in NarrativeTimelineSections)
        {
            section.IsSelected = false;
        }

        foreach (AttachmentReportFilterViewModel eventType in NarrativeTimelineEventTypes)
        {
            eventType.IsSelected = false;
        }

        // The page goes back to 1 before the refresh, so the cleared filters are not paired with a
        // page number past the new end.
        NarrativeTimelineCurrentPage = 1;
        RefreshNarrativeTimeline();
        StatusMessage = "Narrative Timeline filters cleared.";
    }

    [RelayCommand]
    private void PreviousNarrativeTimelinePage()
    {
        // Paging is guarded by the Can... properties, so the page number is only changed, and the
        // timeline refreshed, when a neighbouring page exists.
        if (!CanGoToPreviousNarrativePage)
        {
            return;
        }

        NarrativeTimelineCurrentPage--;
        RefreshNarrativeTimeline();
    }

    [RelayCommand]
    private void NextNarrativeTimelinePage()
    {
        if (!CanGoToNextNarrativePage)
        {
            return;
        }

        NarrativeTimelineCurrentPage++;
        RefreshNarrativeTimeline();
    }

    [RelayCommand]
    private async Task CopyNarrativeTimelineShareLinkAsync()
    {
        if (CopyTextAsync is null)
        {
            StatusMessage = "Narrative Timeline share link is unavailable until the desktop clipboard is attached.";
            return;
        }

        // Builds a report for the share link with empty strings, an empty set and nulls in place
        // of the current filter properties. The tokens collected from its events therefore do not
        // depend on the filters shown on screen.
        NarrativeTimelineReport report = _narrativeTimelineService.Build(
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
        IReadOnlyDictionary<string, string> tokens = MergeNarrativeTokens(report.Events);

        if (tokens.Count == 0)
        {
            StatusMessage = "There are no narrative names to share.";
            return;
        }

        // The payload is a format name, version 1 and the token map, serialised as JSON with the
        // saved-search options. It is then percent-encoded with Uri.EscapeDataString, so it fits
        // in the link's query value.
        string encodedPayload = Uri.EscapeDataString(JsonSerializer.Serialize(
            new NarrativeSharePayload("quarevik-narrative-share", 1, tokens),
            SavedSearchJsonOptions));
        string shareLink = "quarevik://narrative?ntshare=" + encodedPayload;
        await CopyTextAsync(shareLink).ConfigureAwait(true);
        StatusMessage = $"Copied Narrative Timeline share link with {tokens.Count:N0} reveal-name tokens.";
    }

    [RelayCommand]
    private void ImportNarrativeTimelineShare()
    {
        // ParseNarrativeSharePayload accepts the pasted input, and a payload that is null or has
        // no tokens is rejected.
        NarrativeSharePayload? payload = ParseNarrativeSharePayload(NarrativeTimelineShareInput);
        if (payload is null || payload.Tokens.Count == 0)
        {
            StatusMessage = "Paste a valid Narrative Timeline share link or payload before importing.";
            return;
        }

        // The imported tokens replace any earlier import instead of merging with it. They are
        // copied into a new dictionary with ordinal keys, and the input box is cleared after a
        // successful import.
        _importedNarrativeTokens = new Dictionary<string, string>(payload.Tokens, StringComparer.Ordinal);
        NarrativeTimelineShareInput = "";
        RefreshNarrativeTimeline();
        StatusMessage = $"Imported {payload.Tokens.Count:N0} Narrative Timeline reveal-name tokens.";
    }

    [RelayCommand]
    private async Task CopyNarrativeStoryPromptAsync()
    {
        if (CopyTextAsync is null)
        {
            StatusMessage = "Narrative AI prompt copy is unavailable until the desktop clipboard is attached.";
            return;
        }

        // A blank prompt means there are no narrative events, so nothing is copied to the
        // clipboard.
        string prompt = BuildNarrativeStoryPrompt();
        if (string.IsNullOrWhiteSpace(prompt))
        {
            StatusMessage = "There are no narrative events to build an AI story prompt.";
            return;
        }

        await CopyTextAsync(prompt).ConfigureAwait(true);
        StatusMessage = "Copied Narrative Timeline AI prompt for " + SelectedNarrativeStoryAudience + ".";
    }

    [RelayCommand]
    private async Task GenerateNarrativeStoryAsync(CancellationToken cancellationToken)
    {
        if (!EnsureProtectedPermission(_protectedPackagePermissions.AllowNarrativeTimelineExports, "Narrative Timeline AI story"))
        {
            return;
        }

        // The key check and the prompt build both come before any state is reset, so a failed
        // precondition leaves an earlier story and its status in place.
        if (string.IsNullOrWhiteSpace(NarrativeOpenAiKey))
        {
            NarrativeStoryStatus = "Needs OpenAI key";
            NarrativeStoryError = "Enter an OpenAI API key to generate a story. The key is held in memory only.";
            StatusMessage = "Enter an OpenAI API key before generating a Narrative Timeline story.";
            return;
        }

        (string Audience, string Prompt, string Narrative)? prompt = BuildNarrativeStoryPromptParts();
        if (prompt is null)
        {
            NarrativeStoryStatus = "No events";
            NarrativeStoryError = "There are no narrative events to generate a story.";
            StatusMessage = "There are no narrative events to generate an AI story.";
            return;
        }

        // The story text is cleared before the call because streamed tokens are appended to it.
        NarrativeStoryText = "";
        NarrativeStoryError = "";
        NarrativeStoryStatus = "Writing...";
        StatusMessage = "Generating Narrative Timeline AI story...";

        try
        {
            string story = await _narrativeAiStoryService.GenerateStoryAsync(
                NarrativeOpenAiKey,
                prompt.Value.Prompt,
                prompt.Value.Narrative,
                token =>
                {
                    // Each streamed token is appended as it arrives. ConfigureAwait(true) on the
                    // awaits keeps the later property updates on the captured context.
                    NarrativeStoryText += token;
                    return Task.CompletedTask;
                },
                cancellationToken).ConfigureAwait(true);

            // If no tokens were streamed, the full returned story is used instead, so the text is
            // filled either way.
            if (string.IsNullOrWhiteSpace(NarrativeStoryText))
            {
                NarrativeStoryText = story;
            }

            NarrativeStoryStatus = "Story generated";
            StatusMessage = "Generated Narrative Timeline AI story for " + prompt.Value.Audience + ".";
        }
        catch (OperationCanceledException)
        {
            NarrativeStoryStatus = "Cancelled";
            NarrativeStoryError = "Story generation was cancelled.";
            StatusMessage = "Narrative Timeline AI story generation cancelled.";
        }
        catch (Exception ex)
        {
            NarrativeStoryStatus = "Error";
            NarrativeStoryError = ex.Message;
            StatusMessage = "Narrative Timeline AI story failed: " + ex.Message;
        }
    }

    [RelayCommand]
    private async Task CopyNarrativeStoryAsync()
    {
        if (!EnsureProtectedPermission(_protectedPackagePermissions.AllowNarrativeTimelineExports, "Narrative Timeline AI story copy"))
        {
            return;
        }

        if (CopyTextAsync is null)
        {
            StatusMessage = "Narrative AI story copy is unavailable until the desktop clipboard is attached.";
            return;
        }

        // Copying needs NarrativeStoryText to hold a story, but what is copied is
        // NarrativeStoryDisplayText.
        if (string.IsNullOrWhiteSpace(NarrativeStoryText))
        {
            StatusMessage = "Generate a Narrative Timeline AI story before copying it.";
            return;
        }

        await CopyTextAsync(NarrativeStoryDisplayText).ConfigureAwait(true);
        StatusMessage = "Copied Narrative Timeline AI story.";
    }

    [RelayCommand]
    private async Task ExportNarrativeStoryTextAsync(CancellationToken cancellationToken)
    {
        // Text export passes the format name, file extension, MIME type and document builder to
        // the shared export routine, along with the cancellation token.
        await ExportNarrativeStoryDocumentAsync(
            "Text",
            "txt",
            "text/plain",
            BuildNarrativeStoryTextDocument,
            cancellationToken).ConfigureAwait(true);
    }
}
