/*
 * Implements the main window's search, record popup, attachment and narrative timeline commands on
 * the shared view model. Advanced and global search results both lead to one result popup, which
 * rebuilds record detail from the current report tables. Attachment commands check the
 * attachment-download permission, then check that the file is linked and present before calling
 * whichever desktop open, reveal or clipboard delegate has been attached. Narrative commands set
 * focus, filter and page state and then call RefreshNarrativeTimeline, and they can also export
 * reveal-name tokens as a share link or stream an AI-written story into NarrativeStoryText.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Claims;
using System.Text.Json;
using GardeVo.QuareVik.App.Services;
using Avalonia.Media;
using GardeVo.QuareVik.Core;
using GardeVo.QuareVik.Export;
using GardeVo.QuareVik.Reports;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Duende.IdentityModel.OidcClient;
using Duende.IdentityModel.OidcClient.Browser;

namespace GardeVo.QuareVik.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    [RelayCommand]
    private async Task RevealAttachmentFolderBrowserNodeAsync(AttachmentFolderBrowserNodeViewModel node)
    {
        // The permission check comes first, so a denied user gets no hint from the file checks
        // about whether the attachment exists.
        if (!EnsureProtectedPermission(_protectedPackagePermissions.AllowAttachmentDownloads, "Attachment reveal")) return;
        // A node must be a file, be linked, and point to a path that exists at the time of the
        // click; a file deleted after import fails here rather than in the reveal call.
        if (!node.IsFile || !node.IsLinked || string.IsNullOrWhiteSpace(node.LocalPath) || !File.Exists(node.LocalPath))
        {
            StatusMessage = "This attachment is not linked to a local file.";
            return;
        }

        // The reveal delegate is supplied by the desktop host and may still be null, so the
        // command reports that instead of throwing.
        if (RevealLocalFileAsync is null)
        {
            StatusMessage = "Attachment reveal is unavailable until the desktop file opener is attached.";
            return;
        }

        // The selected path is recorded before the await, so it is already updated even if the
        // reveal call throws.
        SelectedAttachmentPath = node.LocalPath;
        // ConfigureAwait(true) resumes on the captured UI context, so the StatusMessage change
        // after it is raised where bound controls expect it.
        await RevealLocalFileAsync(node.LocalPath).ConfigureAwait(true);
        StatusMessage = "Revealed " + Path.GetFileName(node.LocalPath) + " in Finder.";
    }

    [RelayCommand]
    private void OpenAdvancedSearch()
    {
        IsQuickSearchPopupVisible = false;
        IsSearchResultPopupVisible = false;
        // First throws InvalidOperationException if no navigation item has the key
        // "advanced-search", so that key must stay registered in NavigationGroups.
        SelectNavigationItem(NavigationGroups
            .SelectMany(group => group.Items)
            .First(item => item.Key == "advanced-search"));
        StatusMessage = "Advanced search is ready.";
    }

    [RelayCommand]
    private void RunAdvancedSearch()
    {
        // Section names are compared ordinally, so the set matches names exactly as the section
        // view models spell them.
        var selectedSections = AdvancedSearchSections
            .Where(section => section.IsSelected)
            .Select(section => section.Name)
            .ToHashSet(StringComparer.Ordinal);
        var conditions = AdvancedSearchConditions
            .Select(condition => condition.ToCondition())
            .ToList();
        // The service gets the condition list, the normalised match mode, the chosen sections and
        // the PII visibility flag, so hidden PII fields are searched according to the current view
        // setting.
        var results = _advancedSearchService.Search(
            CurrentReportData,
            conditions,
            NormalizeMatchMode(AdvancedSearchMatchMode),
            selectedSections,
            IsPiiVisible);

        // Earlier results are cleared before the new ones are added, so a rerun replaces the list
        // rather than appending to it.
        AdvancedSearchResults.Clear();
        foreach (var result in results)
            AdvancedSearchResults.Add(new GlobalSearchResultViewModel(result));

        // Counts distinct sections among the results; three matches in Invoices, Invoices and
        // Payments give "3 advanced results across 2 sections."
        var sectionCount = results.Select(result => result.Section).Distinct(StringComparer.Ordinal).Count();
        AdvancedSearchSummary = results.Count == 0
            ? "No advanced search matches."
            : $"{results.Count:N0} advanced results across {sectionCount:N0} sections.";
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
        // At least one condition row always remains: removing the last one resets it to "Any
        // field", "Contains" and an empty value instead of deleting it.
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
        foreach (var section in AdvancedSearchSections)
            section.IsSelected = false;
        // The condition list is emptied and reseeded with a single blank condition, matching the
        // one-row minimum kept by RemoveAdvancedSearchCondition.
        AdvancedSearchConditions.Clear();
        AdvancedSearchConditions.Add(new AdvancedSearchConditionViewModel());
        AdvancedSearchMatchMode = "All";
        AdvancedSearchResults.Clear();
        AdvancedSearchSummary = "Build conditions and run a field-level search.";
        // The filter label depends on the IsSelected flags of the child section objects, which
        // change on those objects rather than on this view model, so the label is raised here by
        // hand.
        OnPropertyChanged(nameof(AdvancedSearchSectionFilterLabel));
    }

    [RelayCommand]
    private void SelectAllAdvancedSearchSections()
    {
        foreach (var section in AdvancedSearchSections)
            section.IsSelected = true;
        // Raised by hand for the same reason as in ClearAdvancedSearch, after every flag has been
        // set.
        OnPropertyChanged(nameof(AdvancedSearchSectionFilterLabel));
    }

    [RelayCommand]
    private void ClearAdvancedSearchSections()
    {
        foreach (var section in AdvancedSearchSections)
            section.IsSelected = false;
        OnPropertyChanged(nameof(AdvancedSearchSectionFilterLabel));
    }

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

    [RelayCommand]
    private void ViewAllGlobalSearchSection(GlobalSearchSectionGroupViewModel group)
    {
        // Section names are matched ordinally, and a section flagged IsMissing is treated the same
        // as one that is not found.
        var section = Sections.FirstOrDefault(item => string.Equals(item.Name, group.Section, StringComparison.Ordinal));
        if (section is null || section.IsMissing)
        {
            StatusMessage = group.DisplayName + " is not available in this workspace.";
            return;
        }

        var query = GlobalSearchText.Trim();
        // The filter text is assigned after SelectSectionFromNavigation, so whatever that call
        // does to the filter, the trimmed search text is the value that remains.
        SelectSectionFromNavigation(section);
        TableFilterText = query;
        IsQuickSearchPopupVisible = false;
        StatusMessage = $"Showing {group.DisplayName} rows matching \"{query}\".";
    }

    [RelayCommand]
    private void CloseSearchResultPopup()
    {
        // The narrative and attachments popups open on top of the search result popup, so closing
        // the result closes them as well.
        IsRecordNarrativePopupVisible = false;
        IsRecordAttachmentsPopupVisible = false;
        IsSearchResultPopupVisible = false;
    }

    [RelayCommand]
    private void OpenRecordAttachmentsPopup()
    {
        if (!EnsureProtectedPermission(_protectedPackagePermissions.AllowAttachmentDownloads, "Record attachments")) return;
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
        // Selects all when at least one attachment is unchecked, otherwise clears all; with three
        // attachments and one unchecked the first click checks all three and the next clears them,
        // and an empty list leaves nothing to change.
        var shouldSelectAll = SelectedRecordAttachments.Any(attachment => !attachment.IsSelected);
        foreach (var attachment in SelectedRecordAttachments)
            attachment.IsSelected = shouldSelectAll;
    }

    [RelayCommand]
    private async Task OpenRecordAttachmentAsync(RecordAttachmentViewModel attachment)
    {
        if (!EnsureProtectedPermission(_protectedPackagePermissions.AllowAttachmentDownloads, "Attachment open")) return;
        // A linked local file is preferred over the source URL; if the local opener delegate is
        // missing, a source link can still be used.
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
        // A missing reveal delegate gives the same message as an unlinked attachment.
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
        // The visibility flag is toggled first, so every call flips the list even when no
        // workspace is loaded, and the old names are always cleared.
        IsMissingSectionsListVisible = !IsMissingSectionsListVisible;
        MissingSectionNames.Clear();

        if (!HasReportData)
        {
            MissingSectionsSummary = "No workspace loaded.";
            MissingSectionsDetail = "Import or open a workspace before checking for missing Xero sections.";
            StatusMessage = MissingSectionsDetail;
            return;
        }

        // Sections are repopulated from the current data before the visibility check, so the
        // section list is refreshed whether the missing list is being shown or hidden.
        PopulateSections(CurrentReportData);
        if (!IsMissingSectionsListVisible)
        {
            MissingSectionsSummary = "Missing sections hidden.";
            MissingSectionsDetail = "";
            StatusMessage = MissingSectionsSummary;
            return;
        }

        // A section counts as missing when its expected name is not a key in
        // CurrentReportData.Tables; with three expected names of which only Invoices is loaded,
        // the other two are listed in ordinal order and the summary reads "2 expected ... sections
        // are not present".
        var missingSections = ExpectedXeroSections
            .Where(section => !CurrentReportData.Tables.ContainsKey(section))
            .Order(StringComparer.Ordinal)
            .ToList();

        foreach (var section in missingSections)
            MissingSectionNames.Add(section);

        MissingSectionsSummary = missingSections.Count == 0
            ? "All expected Xero sections are present."
            : $"{missingSections.Count:N0} expected Xero sections are not present in this workspace.";
        MissingSectionsDetail = missingSections.Count == 0
            ? "The loaded workspace contains every section type recognised by the desktop importer."
            : "Missing sections are normal when the source backup did not include that data type.";
        StatusMessage = MissingSectionsSummary;
    }

    private void OpenSearchResultPopup(GlobalSearchResultViewModel result)
    {
        // The result may refer to an earlier dataset, so both the table and the row index are
        // checked again; a RowIndex of 5 on a five-row table is out of range and rejected.
        if (!CurrentReportData.Tables.TryGetValue(result.Section, out var table) ||
            result.RowIndex < 0 ||
            result.RowIndex >= table.Rows.Count)
        {
            StatusMessage = "Search result is no longer available.";
            return;
        }

        // The table can exist while no section view model has that name, and a section view model
        // is needed to build record detail.
        var section = Sections.FirstOrDefault(item => item.Name == result.Section);
        if (section is null)
        {
            StatusMessage = "Search result section " + result.Section + " is not available.";
            return;
        }

        // Selection is matched by reference across both result lists, so only the clicked item is
        // marked and any equal-looking item in the other list is cleared.
        foreach (var item in GlobalSearchResults)
            item.IsSelected = ReferenceEquals(item, result);
        foreach (var item in AdvancedSearchResults)
            item.IsSelected = ReferenceEquals(item, result);

        // The popup's record detail is built for the result's section; the table the grid and its
        // commands act on stays the one shown.
        var shownSection = _selectedSection;
        _selectedSection = section;
        PopulateSelectedRecord(result.RowIndex, table.Rows[result.RowIndex]);
        // Restoring the field right after PopulateSelectedRecord confines the swap to that one
        // call.
        _selectedSection = shownSection;
        SearchResultPopupTitle = result.Summary;
        // RowIndex is zero-based, so it is shown plus one: RowIndex 0 appears as "row 1".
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
        if (SelectableAttachmentReportRowCount == 0)
        {
            StatusMessage = "There are no linked attachment rows to select.";
            return;
        }

        // Only rows with linked attachments can be selected; rows without them are cleared in both
        // directions, so unlinked rows are never left selected.
        var shouldSelectAll = !AreAllSelectableAttachmentReportRowsSelected;
        foreach (var row in AttachmentReportRows)
            row.IsSelected = shouldSelectAll && row.HasLinkedAttachments;

        // The selection state is refreshed before the message is built, so
        // SelectedAttachmentReportRowCount in the text reflects the new selection.
        UpdateAttachmentReportSelectionState();
        StatusMessage = shouldSelectAll
            ? $"Selected {SelectedAttachmentReportRowCount:N0} attachment evidence rows."
            : "Cleared attachment evidence selection.";
    }

    [RelayCommand]
    private void ClearAttachmentReportRowSelection()
    {
        foreach (var row in AttachmentReportRows)
            row.IsSelected = false;

        UpdateAttachmentReportSelectionState();
        StatusMessage = "Cleared attachment evidence selection.";
    }

    [RelayCommand]
    private async Task OpenAttachmentReportAttachmentAsync(AttachmentReportAttachmentViewModel attachment)
    {
        if (!EnsureProtectedPermission(_protectedPackagePermissions.AllowAttachmentDownloads, "Attachment open")) return;
        // Uses the same linked, non-blank and exists-on-disk checks as the other local-file
        // attachment commands.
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

        // As with the other reveal and open commands, the selected path is set before the desktop
        // call is awaited.
        SelectedAttachmentPath = attachment.LocalPath;
        await OpenLocalFileAsync(attachment.LocalPath).ConfigureAwait(true);
        StatusMessage = "Opened " + Path.GetFileName(attachment.LocalPath) + ".";
    }

    [RelayCommand]
    private async Task RevealAttachmentReportAttachmentAsync(AttachmentReportAttachmentViewModel attachment)
    {
        if (!EnsureProtectedPermission(_protectedPackagePermissions.AllowAttachmentDownloads, "Attachment reveal")) return;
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
        // Expands every group when at least one is collapsed, otherwise collapses all; an empty
        // list gives false, so nothing expands.
        var shouldExpand = TrackingUsageGroups.Count > 0 && TrackingUsageGroups.Any(group => !group.IsExpanded);
        foreach (var group in TrackingUsageGroups)
            group.IsExpanded = shouldExpand;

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
        // A negative RowIndex marks an event with no local table row, so OpenRecord is never
        // called with it.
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
        // Focus needs the source row for the record ID and summary, and the section name for the
        // focus label.
        if (!HasSelectedRecord || _selectedRecordSourceRow is null || string.IsNullOrWhiteSpace(_selectedRecordSectionName))
        {
            StatusMessage = "Select a record before opening a single-record narrative.";
            return;
        }

        var recordId = SelectedRecordId(_selectedRecordSourceRow);
        if (string.IsNullOrWhiteSpace(recordId))
        {
            StatusMessage = "The selected record does not have a Xero identifier for narrative focus.";
            return;
        }

        NarrativeTimelineFocusedSection = _selectedRecordSectionName;
        NarrativeTimelineFocusedRecordId = recordId;
        NarrativeTimelineFocusLabel = "Focused on " + _selectedRecordSectionName + " " + BuildRecordSummary(_selectedRecordSourceRow);
        // Single-record mode and the focus fields are set before RefreshNarrativeTimeline, and the
        // popup opens only after the refresh, so it shows the focused events.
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
        // Only the mode changes; the stored focus is kept, so SelectSingleRecordNarrative can
        // switch back without choosing the record again.
        IsNarrativeSingleRecordMode = false;
        StatusMessage = "Dataset narrative selected.";
    }

    [RelayCommand]
    private void SelectSingleRecordNarrative()
    {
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
        // Resets to the first contact entry, or null when the contact list is empty.
        SelectedNarrativeTimelineContact = NarrativeTimelineContacts.FirstOrDefault();
        NarrativeTimelineDateFrom = null;
        NarrativeTimelineDateTo = null;
        foreach (var filter in NarrativeTimelineSections)
            filter.IsSelected = false;
        foreach (var filter in NarrativeTimelineEventTypes)
            filter.IsSelected = false;
        // The page is reset before the refresh, so the new results start at page one rather than
        // at a page number that the smaller filtered set may not reach.
        NarrativeTimelineCurrentPage = 1;
        RefreshNarrativeTimeline();
        StatusMessage = "Narrative Timeline filters cleared.";
    }

    [RelayCommand]
    private void PreviousNarrativeTimelinePage()
    {
        // The page counter moves only when the guard allows it, so it stays inside the range the
        // guards allow.
        if (!CanGoToPreviousNarrativePage)
            return;

        NarrativeTimelineCurrentPage--;
        RefreshNarrativeTimeline();
    }

    [RelayCommand]
    private void NextNarrativeTimelinePage()
    {
        if (!CanGoToNextNarrativePage)
            return;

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

        // The narrative is built with empty strings, an empty section set and nulls rather than
        // the timeline's current filter properties, so the shared tokens do not depend on what is
        // filtered on screen.
        var narrative = _narrativeTimelineService.Build(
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
        var tokens = MergeNarrativeTokens(narrative.Events);
        if (tokens.Count == 0)
        {
            StatusMessage = "There are no narrative names to share.";
            return;
        }

        // The payload holds a type tag, version 1 and the tokens; ParseNarrativeSharePayload is
        // what reads this shape back on import.
        var payload = new NarrativeSharePayload("quarevik-narrative-share", 1, tokens);
        // The serialized JSON is percent-encoded with Uri.EscapeDataString, so it can be carried
        // as the ntshare query value.
        var encodedPayload = Uri.EscapeDataString(JsonSerializer.Serialize(payload, SavedSearchJsonOptions));
        await CopyTextAsync("quarevik://narrative?ntshare=" + encodedPayload).ConfigureAwait(true);
        StatusMessage = $"Copied Narrative Timeline share link with {tokens.Count:N0} reveal-name tokens.";
    }

    [RelayCommand]
    private void ImportNarrativeTimelineShare()
    {
        // A null payload or one with no tokens is rejected and leaves any earlier imported tokens
        // unchanged.
        var payload = ParseNarrativeSharePayload(NarrativeTimelineShareInput);
        if (payload is null || payload.Tokens.Count == 0)
        {
            StatusMessage = "Paste a valid Narrative Timeline share link or payload before importing.";
            return;
        }

        // The imported tokens replace the earlier set and are copied into a new dictionary with
        // ordinal key comparison.
        _importedNarrativeTokens = new Dictionary<string, string>(payload.Tokens, StringComparer.Ordinal);
        // The input box is cleared only after a successful parse, so a bad paste stays visible for
        // correction.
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

        // A blank prompt is treated as having no events.
        var prompt = BuildNarrativeStoryPrompt();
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
        if (!EnsureProtectedPermission(_protectedPackagePermissions.AllowNarrativeTimelineExports, "Narrative Timeline AI story")) return;
        // Only whitespace is checked here; whether the key is accepted is up to the story service.
        if (string.IsNullOrWhiteSpace(NarrativeOpenAiKey))
        {
            NarrativeStoryStatus = "Needs OpenAI key";
            NarrativeStoryError = "Enter an OpenAI API key to generate a story. The key is held in memory only.";
            StatusMessage = "Enter an OpenAI API key before generating a Narrative Timeline story.";
            return;
        }

        // The prompt parts come back as a nullable value, and null means there are no events;
        // Value is read only after that check.
        var prompt = BuildNarrativeStoryPromptParts();
        if (prompt is null)
        {
            NarrativeStoryStatus = "No events";
            NarrativeStoryError = "There are no narrative events to generate a story.";
            StatusMessage = "There are no narrative events to generate an AI story.";
            return;
        }

        // Text and error are cleared before generation, so streamed chunks are appended to an
        // empty story and not to the previous one.
        NarrativeStoryText = "";
        NarrativeStoryError = "";
        NarrativeStoryStatus = "Writing...";
        StatusMessage = "Generating Narrative Timeline AI story...";

        try
        {
            var generated = await _narrativeAiStoryService.GenerateStoryAsync(
                NarrativeOpenAiKey,
                prompt.Value.SystemPrompt,
                prompt.Value.UserPrompt,
                token =>
                {
                    // Each streamed chunk is appended to NarrativeStoryText as it arrives, so the
                    // story grows while generation runs.
                    NarrativeStoryText += token;
                    return Task.CompletedTask;
                },
                cancellationToken).ConfigureAwait(true);

            // If no chunks were appended, the full text returned by the service is used instead.
            if (string.IsNullOrWhiteSpace(NarrativeStoryText))
                NarrativeStoryText = generated;

            NarrativeStoryStatus = "Story generated";
            StatusMessage = "Generated Narrative Timeline AI story for " + prompt.Value.Mode + ".";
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
}
