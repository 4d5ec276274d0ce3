/*
 * Exposes the main window's commands for attachments, advanced and global search, popups, audit
 * rows and the narrative timeline. Most commands forward to injected workflow services and pass
 * getter and setter lambdas over this view model's properties, so each service reads and writes UI
 * state at call time without holding the view model. A few commands work locally: they toggle row
 * or group selection, clear attachment report selection, and find a narrative timeline event for a
 * transaction trail node. The narrative commands share the timeline filter, mode and page
 * properties.
 */
using System.Text.RegularExpressions;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.Input;
using GardeVo.QuareVik.Core.Models;
using GardeVo.QuareVik.Core.Services;

namespace GardeVo.QuareVik.App.ViewModels;

public partial class MainWindowViewModel
{
    /// <summary>
    /// The CommunityToolkit generator turns this into an async command whose cancellation token is
    /// passed to the workflow. Status text comes back through the setter lambda.
    /// </summary>
    [RelayCommand]
    private async Task LinkAttachmentsAsync(CancellationToken cancellationToken)
    {
        await _attachmentLinkWorkflowService.LinkAttachmentsAsync(
            AttachmentPaths,
            setStatusMessage: value => StatusMessage = value,
            cancellationToken);
    }

    [RelayCommand]
    private void BrowseAttachmentFiles()
    {
        // The root is passed as a getter, so the service reads its value at browse time; the
        // chosen paths go back through SetAttachmentPathsForTarget.
        _attachmentFileBrowserWorkflowService.BrowseAttachmentFiles(
            () => AttachmentRoot,
            SetAttachmentPathsForTarget);
    }

    [RelayCommand]
    private void CloseAttachmentFolderBrowser()
    {
        // A getter and setter pair over the browser's open flag lets the service check the current
        // state before it writes a new one.
        _attachmentFileBrowserWorkflowService.CloseAttachmentFolderBrowser(
            () => IsAttachmentFolderBrowserOpen,
            closed => IsAttachmentFolderBrowserOpen = closed);
    }

    [RelayCommand]
    private void ToggleAttachmentFolderBrowserNode(AttachmentFolderBrowserNodeViewModel? node)
    {
        // A null node is passed through unchanged. Only the selected-path setter is supplied, so
        // this service call cannot change whether the browser is open.
        _attachmentFileBrowserWorkflowService.ToggleAttachmentFolderBrowserNode(
            node,
            value => AttachmentFolderBrowserSelectedPath = value);
    }

    [RelayCommand]
    private async Task OpenAttachmentFolderBrowserNodeAsync(AttachmentFolderBrowserNodeViewModel? node)
    {
        // Gets the same callbacks as the reveal command below. The service may update the
        // selection, close the browser and report status.
        await _attachmentFileBrowserWorkflowService.OpenAttachmentFolderBrowserNodeAsync(
            node,
            value => AttachmentFolderBrowserSelectedPath = value,
            () => IsAttachmentFolderBrowserOpen,
            closed => IsAttachmentFolderBrowserOpen = closed,
            value => StatusMessage = value);
    }

    [RelayCommand]
    private async Task RevealAttachmentFolderBrowserNodeAsync(AttachmentFolderBrowserNodeViewModel? node)
    {
        // Uses the same callback set as the open command above and differs only in which service
        // method runs.
        await _attachmentFileBrowserWorkflowService.RevealAttachmentFolderBrowserNodeAsync(
            node,
            value => AttachmentFolderBrowserSelectedPath = value,
            () => IsAttachmentFolderBrowserOpen,
            closed => IsAttachmentFolderBrowserOpen = closed,
            value => StatusMessage = value);
    }

    [RelayCommand]
    private void OpenAdvancedSearch()
    {
        // The service can store the current SelectedTabIndex in AdvancedSearchPreviousTabIndex.
        // OpenAdvancedSearchResult and CloseSearchResultPopup later read that stored index.
        // GlobalSearchQuery is offered as a getter so the advanced query can be seeded from it.
        _advancedSearchWorkflowService.OpenAdvancedSearch(
            () => IsGlobalSearchContextMenuOpen,
            closed => IsGlobalSearchContextMenuOpen = closed,
            () => IsAdvancedSearchOpen,
            opened => IsAdvancedSearchOpen = opened,
            () => SelectedTabIndex,
            value => AdvancedSearchPreviousTabIndex = value,
            () => GlobalSearchQuery,
            value => AdvancedSearchQuery = value,
            () => HasAdvancedSearchResults,
            hasResults => HasAdvancedSearchResults = hasResults,
            () => AdvancedSearchConditions);
    }

    [RelayCommand]
    private void RunAdvancedSearch()
    {
        // The returned task is discarded, so the command finishes before the search does. No
        // cancellation token reaches the search, and any failure of the task is not observed here.
        _ = RunAdvancedSearchCoreAsync(CancellationToken.None);
    }

    [RelayCommand]
    private void AddAdvancedSearchCondition()
    {
        // The setter lets the service select the condition it has just added.
        _advancedSearchWorkflowService.AddAdvancedSearchCondition(
            AdvancedSearchConditions,
            condition => SelectedAdvancedSearchCondition = condition);
    }

    [RelayCommand]
    private void RemoveAdvancedSearchCondition(AdvancedSearchConditionViewModel? condition)
    {
        // The field options are passed so the service can build a replacement condition, which the
        // setter then selects.
        _advancedSearchWorkflowService.RemoveAdvancedSearchCondition(
            AdvancedSearchConditions,
            condition,
            AdvancedSearchFieldOptions,
            replacement => SelectedAdvancedSearchCondition = replacement);
    }

    [RelayCommand]
    private void ClearAdvancedSearch()
    {
        // Query, results flag and conditions are handed over together so one call resets all
        // advanced search state.
        _advancedSearchWorkflowService.ClearAdvancedSearch(
            () => AdvancedSearchQuery,
            value => AdvancedSearchQuery = value,
            AdvancedSearchResults,
            () => HasAdvancedSearchResults,
            hasResults => HasAdvancedSearchResults = hasResults,
            AdvancedSearchConditions);
    }

    [RelayCommand]
    private void SelectAllAdvancedSearchSections()
    {
        // Only the section collection is passed, so the service changes the items in place.
        _advancedSearchWorkflowService.SelectAllAdvancedSearchSections(AdvancedSearchSections);
    }

    [RelayCommand]
    private void ClearAdvancedSearchSections()
    {
        _advancedSearchWorkflowService.ClearAdvancedSearchSections(AdvancedSearchSections);
    }

    [RelayCommand]
    private void OpenAdvancedSearchResult(GlobalSearchResultViewModel? result)
    {
        // The service returns either a result to open or null. A non-null result is sent through
        // OpenGlobalSearchResult, so advanced search results use the same navigation path as
        // global search.
        var openedResult = _advancedSearchWorkflowService.OpenAdvancedSearchResult(
            result,
            () => IsAdvancedSearchOpen,
            closed => IsAdvancedSearchOpen = closed,
            () => AdvancedSearchPreviousTabIndex);
        if (openedResult is not null)
        {
            OpenGlobalSearchResult(openedResult);
        }
    }

    [RelayCommand]
    private void OpenGlobalSearchResult(GlobalSearchResultViewModel? result)
    {
        // Both detail-close flags are false, so opening a result from here leaves the tracking
        // usage and conflict decision details as they are. NavigateToGlobalSearchResult does the
        // actual navigation.
        _globalSearchWorkflowService.OpenGlobalSearchResult(
            result,
            () => IsGlobalSearchOpen,
            closed => IsGlobalSearchOpen = closed,
            () => IsGlobalSearchContextMenuOpen,
            closed => IsGlobalSearchContextMenuOpen = closed,
            closeTrackingUsageDetail: false,
            closeConflictDecisionDetail: false,
            NavigateToGlobalSearchResult);
    }

    [RelayCommand]
    private void ViewAllGlobalSearchSection(GlobalSearchSectionGroupViewModel? group)
    {
        // RunGlobalSearch and OpenWorkspaceTab are passed in, so the service can rewrite the
        // query, rerun the search and switch workspaces.
        _globalSearchWorkflowService.ViewAllGlobalSearchSection(
            group,
            () => IsGlobalSearchOpen,
            closed => IsGlobalSearchOpen = closed,
            () => IsGlobalSearchContextMenuOpen,
            closed => IsGlobalSearchContextMenuOpen = closed,
            () => GlobalSearchQuery,
            value => GlobalSearchQuery = value,
            RunGlobalSearch,
            workspace => OpenWorkspaceTab(workspace));
    }

    [RelayCommand]
    private void CloseSearchResultPopup()
    {
        // The service receives every popup's open flag so it can choose which popup to close. The
        // two record-popup callbacks set nothing themselves; they only raise change notification
        // so bindings re-read those flags.
        _searchResultPopupWorkflowService.CloseSearchResultPopup(
            () => IsAdvancedSearchOpen,
            () => AdvancedSearchPreviousTabIndex,
            value => SelectedTabIndex = value,
            () => IsGlobalSearchOpen,
            () => IsGlobalSearchContextMenuOpen,
            closed => IsGlobalSearchContextMenuOpen = closed,
            () => IsTrackingUsageDetailOpen,
            () => IsConflictDecisionDetailOpen,
            () => IsRecordAttachmentsPopupOpen,
            () => IsRecordNarrativePopupOpen,
            closeGlobalSearch: () => IsGlobalSearchOpen = false,
            closeTrackingUsageDetail: () => IsTrackingUsageDetailOpen = false,
            closeConflictDecisionDetail: () => IsConflictDecisionDetailOpen = false,
            closeRecordAttachmentsPopup: () => RaisePropertyChanged(nameof(IsRecordAttachmentsPopupOpen)),
            closeRecordNarrativePopup: () => RaisePropertyChanged(nameof(IsRecordNarrativePopupOpen)));
    }

    [RelayCommand]
    private void OpenRecordAttachmentsPopup()
    {
        // The selected batch record is read at call time and passed as a value, not as a getter.
        _recordAttachmentsPopupWorkflowService.OpenRecordAttachmentsPopup(SelectedImportBatchRecord);
    }

    [RelayCommand]
    private void CloseRecordAttachmentsPopup()
    {
        // The service keeps its own popup state, so no callbacks are needed here or in the
        // attachment and narrative popup commands below.
        _recordAttachmentsPopupWorkflowService.CloseRecordAttachmentsPopup();
    }

    [RelayCommand]
    private void ToggleAllRecordAttachments()
    {
        _recordAttachmentsPopupWorkflowService.ToggleAllRecordAttachments();
    }

    [RelayCommand]
    private async Task OpenRecordAttachmentAsync(RecordAttachmentViewModel? attachment)
    {
        await _recordAttachmentsPopupWorkflowService.OpenRecordAttachmentAsync(attachment);
    }

    [RelayCommand]
    private async Task RevealRecordAttachmentAsync(RecordAttachmentViewModel? attachment)
    {
        await _recordAttachmentsPopupWorkflowService.RevealRecordAttachmentAsync(attachment);
    }

    [RelayCommand]
    private void CloseRecordNarrativePopup()
    {
        _recordNarrativePopupWorkflowService.CloseRecordNarrativePopup();
    }

    [RelayCommand]
    private void CloseQuickSearch()
    {
        // Gets both the global and advanced search flags so one command can close whichever is
        // open.
        _quickSearchWorkflowService.CloseQuickSearch(
            () => IsGlobalSearchOpen,
            closed => IsGlobalSearchOpen = closed,
            () => IsAdvancedSearchOpen,
            closed => IsAdvancedSearchOpen = closed);
    }

    [RelayCommand]
    private void ShowMissingSections()
    {
        // Both refresh methods are passed as delegates, and the service decides when to call each
        // one.
        _quickSearchWorkflowService.ShowMissingSections(UpdateSectionCounts, RefreshQualitySectionsCore);
    }

    [RelayCommand]
    private void OpenAttachmentReportRow(AttachmentReportRowViewModel? row)
    {
        // The linked row and its related rows are set together in one callback, so the service
        // cannot update one without the other.
        _attachmentReportWorkflowService.OpenAttachmentReportRow(
            row,
            setSelection: (linkedRow, relatedRows) =>
            {
                LinkedAttachmentReportRow = linkedRow;
                RelatedAttachmentReportRows = relatedRows;
            },
            raisePropertyChanged: RaisePropertyChanged);
    }

    [RelayCommand]
    private void ToggleAttachmentReportRow(AttachmentReportRowViewModel? row)
    {
        if (row is null)
        {
            return;
        }

        // A null row is ignored and any other row flips its own flag, without calling a service.
        row.IsSelected = !row.IsSelected;
    }

    [RelayCommand]
    private void ToggleSelectAllAttachmentReportRows()
    {
        _attachmentReportWorkflowService.ToggleSelectAllAttachmentReportRows(AttachmentReportRows);
    }

    [RelayCommand]
    private void ClearAttachmentReportRowSelection()
    {
        // ToArray takes a snapshot of the selected rows first. The loop then changes IsSelected,
        // the property the Where filters on, without enumerating the live query.
        foreach (var row in AttachmentReportRows.Where(row => row.IsSelected).ToArray())
        {
            row.IsSelected = false;
        }
    }

    [RelayCommand]
    private async Task OpenAttachmentReportAttachmentAsync(AttachmentReportAttachmentViewModel? attachment)
    {
        await _attachmentReportWorkflowService.OpenAttachmentReportAttachmentAsync(attachment, value => StatusMessage = value);
    }

    [RelayCommand]
    private async Task RevealAttachmentReportAttachmentAsync(AttachmentReportAttachmentViewModel? attachment)
    {
        await _attachmentReportWorkflowService.RevealAttachmentReportAttachmentAsync(attachment, value => StatusMessage = value);
    }

    [RelayCommand]
    private void OpenPaymentAuditRow(PaymentAuditRowViewModel? row)
    {
        // The idempotency service gets RaisePropertyChanged so it can notify bindings about the
        // properties it changes. The same pattern is used for the chain fracture, back-dated flag
        // and tracking usage commands.
        _idempotencyWorkflowService.OpenPaymentAuditRow(row, RaisePropertyChanged);
    }

    [RelayCommand]
    private void OpenChainFractureRow(ChainFractureRowViewModel? row)
    {
        _idempotencyWorkflowService.OpenChainFractureRow(row, RaisePropertyChanged);
    }

    [RelayCommand]
    private void OpenNearbyJournal(NearbyJournalViewModel? row)
    {
        // The tab switch is passed as a callback, so it happens only if the service calls it.
        _connectedEnvelopeWorkflowService.OpenNearbyJournal(
            row,
            summary => SelectedConnectedEnvelopeSummary = summary,
            () => SelectedTabIndex = 8);
    }

    [RelayCommand]
    private void OpenPaymentPerformanceInvoice(PaymentPerformanceInvoiceViewModel? invoice)
    {
        // The customer name and date range are read now and passed as values. The tab switch and
        // RunPaymentAuditAsync are callbacks the service may call.
        PaymentPerformanceWorkflowService.OpenPaymentPerformanceInvoice(
            invoice,
            CustomerName,
            DateFrom,
            DateTo,
            () => SelectedTabIndex = 5,
            RunPaymentAuditAsync);
    }

    [RelayCommand]
    private void OpenBackDatedFlag(BackDatedFlagViewModel? flag)
    {
        _idempotencyWorkflowService.OpenBackDatedFlag(flag, RaisePropertyChanged);
    }

    [RelayCommand]
    private void OpenTrackingUsageLineItem(TrackingUsageLineItemViewModel? lineItem)
    {
        _idempotencyWorkflowService.OpenTrackingUsageLineItem(lineItem, RaisePropertyChanged);
    }

    [RelayCommand]
    private void ToggleTrackingUsageGroup(TrackingUsageGroupViewModel? group)
    {
        if (group is null)
        {
            return;
        }

        // A null group is ignored and any other group flips its own selection.
        group.IsSelected = !group.IsSelected;
    }

    [RelayCommand]
    private void ToggleAllTrackingUsageGroups()
    {
        // The service decides whether the toggle selects or clears all groups.
        _idempotencyWorkflowService.ToggleAllTrackingUsageGroups(IdempotentDuplicateTrackingUsageGroups);
    }

    [RelayCommand]
    private void OpenTransactionTrailNode(TransactionChainNodeViewModel? node)
    {
        if (node is null)
        {
            return;
        }

        // The node's group becomes both the selected group and the activity filter, and the
        // security filter is cleared, so the timeline is narrowed to that group.
        SelectedNarrativeTimelineGroup = node.Group;
        NarrativeTimelineActivityFilter = node.Group;
        NarrativeTimelineSecurityFilter = string.Empty;
        // Strips one leading prefix from the alternation plus any whitespace, then trims, to get
        // an event id fragment. Examples: "MRN 123" and "Seq42" both give their number. The match
        // is case-sensitive and anchored, so "seq 4" is left unchanged, and any group starting
        // with "M" loses that letter. A group that is only a prefix gives an empty string.
        var eventId = Regex.Replace(
            node.Group,
            @"^(?:MRN|GWN|M|G|K|dup|Seq|Catch-up|Continuity Fracture|Customer|IG|Accept|NEQ)\s*",
            string.Empty,
            RegexOptions.CultureInvariant).Trim();

        // An event matches on exact activity, on the group appearing in security summary or
        // evidence, or on the id fragment appearing in EventId. The Length check skips the EventId
        // test for an empty fragment, because Contains("") would match every event. The earliest
        // timestamp wins, and ties go to the event that comes first in NarrativeTimelineEvents.
        var matchedEvent = NarrativeTimelineEvents
            .Where(narrativeEvent =>
                string.Equals(narrativeEvent.Activity, node.Group, StringComparison.Ordinal)
                || narrativeEvent.SecuritySummary.Contains(node.Group, StringComparison.Ordinal)
                || narrativeEvent.Evidence.Contains(node.Group, StringComparison.Ordinal)
                || (eventId.Length > 0 && narrativeEvent.EventId.Contains(eventId, StringComparison.Ordinal)))
            .Select((narrativeEvent, index) => new { narrativeEvent, index })
            .OrderBy(item => item.narrativeEvent.Timestamp)
            .ThenBy(item => item.index)
            .Select(item => item.narrativeEvent)
            .FirstOrDefault();

        // If an event matches, the command navigates to it and returns before the fallback.
        if (matchedEvent is not null)
        {
            NavigateToNarrativeTimelineEvent(matchedEvent);
            return;
        }

        // If nothing matches, it opens workspace tab 4, leaving the group and activity filters set
        // above in place.
        OpenWorkspaceTab(4);
    }

    [RelayCommand]
    private void OpenNarrativeTimelineEvent(NarrativeTimelineEventViewModel? narrativeEvent)
    {
        if (narrativeEvent is null)
        {
            return;
        }

        // Filters are cleared before navigating, so the navigation runs against an unfiltered
        // timeline.
        ClearNarrativeTimelineFilters();
        NavigateToNarrativeTimelineEvent(narrativeEvent);
    }

    [RelayCommand]
    private void FocusSelectedRecordNarrative()
    {
        if (SelectedImportCustomerRecord is null)
        {
            return;
        }

        // Unlike SelectSingleRecordNarrative, this command keeps the current filters. It sets
        // scope, then mode, then navigates to an anchor event built from the selected record.
        SelectRecordNarrativeScope(forceSingleRecord: true);
        NarrativeTimelineFilterMode = NarrativeTimelineRecordFilterMode;
        NavigateToNarrativeTimelineEvent(BuildRecordNarrativeAnchorEvent(SelectedImportCustomerRecord));
    }

    [RelayCommand]
    private void ClearNarrativeTimelineFocus()
    {
        IsRecordNarrativePopupOpen = false;
        ClearNarrativeTimelineFilters();
    }

    [RelayCommand]
    private void SelectDatasetNarrative()
    {
        // Mode is set last because ClearNarrativeTimelineFilters gets a mode setter of its own.
        // Setting the dataset mode after clearing keeps it from being overwritten.
        SelectRecordNarrativeScope(forceSingleRecord: false);
        ClearNarrativeTimelineFilters();
        NarrativeTimelineFilterMode = NarrativeTimelineDatasetFilterMode;
    }

    [RelayCommand]
    private void SelectSingleRecordNarrative()
    {
        if (SelectedImportCustomerRecord is null)
        {
            return;
        }

        // The order matches SelectDatasetNarrative, so record mode survives the filter reset; the
        // timeline is then focused on the selected record.
        SelectRecordNarrativeScope(forceSingleRecord: true);
        ClearNarrativeTimelineFilters();
        NarrativeTimelineFilterMode = NarrativeTimelineRecordFilterMode;
        FocusNarrativeTimelineForSelectedRecord();
    }

    [RelayCommand]
    private void ClearNarrativeTimelineFilters()
    {
        // Each filter is reset through its own callback. The page setters let the service reset
        // paging, and getSelectedFilterMode lets it read the mode after selectMode has run.
        _narrativeTimelineNavigationService.ClearNarrativeTimelineFilters(
            clearQuery: () => NarrativeTimelineQuery = string.Empty,
            selectMode: mode => NarrativeTimelineFilterMode = mode,
            clearActivity: () => NarrativeTimelineActivityFilter = string.Empty,
            clearSecurity: () => NarrativeTimelineSecurityFilter = string.Empty,
            clearAggregate: () => NarrativeTimelineAggregateFilter = string.Empty,
            clearDateFrom: () => NarrativeTimelineDateFrom = string.Empty,
            clearDateTo: () => NarrativeTimelineDateTo = string.Empty,
            clearSelectedGroup: () => SelectedNarrativeTimelineGroup = string.Empty,
            min: value => NarrativeTimelineMinPage = value,
            max: value => NarrativeTimelineMaxPage = value,
            setCurrentPage: value => NarrativeTimelineCurrentPage = value,
            getSelectedFilterMode: () => NarrativeTimelineFilterMode);
    }

    [RelayCommand]
    private void PreviousNarrativeTimelinePage()
    {
        // The service computes the new page and passes it through NormalizeNarrativeTimelinePage
        // before writing it. Next-page navigation below works the same way.
        _narrativeTimelineNavigationService.PreviousNarrativeTimelinePage(
            getCurrentPage: () => NarrativeTimelineCurrentPage,
            setCurrentPage: value => NarrativeTimelineCurrentPage = value,
            normalizePage: NormalizeNarrativeTimelinePage);
    }

    [RelayCommand]
    private void NextNarrativeTimelinePage()
    {
        _narrativeTimelineNavigationService.NextNarrativeTimelinePage(
            getCurrentPage: () => NarrativeTimelineCurrentPage,
            setCurrentPage: value => NarrativeTimelineCurrentPage = value,
            normalizePage: NormalizeNarrativeTimelinePage);
    }
}
