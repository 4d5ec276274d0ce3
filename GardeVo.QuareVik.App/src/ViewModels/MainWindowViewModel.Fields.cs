/*
 * Reacts to changes in the view model's observable properties through the partial hooks that the
 * CommunityToolkit.Mvvm generator calls after a property takes a new value. Most hooks send the
 * change to one refresh method for the affected surface. Paged views first reset their page so
 * results start at the top. Some hooks save preferences, but only when the guard flags are clear,
 * so values set while loading preference files are not written back. Each date filter has a text
 * property and a date picker property, and each side's hook copies its value to the other.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Net.Http.Json;
using System.IO.Compression;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text.Json;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GardeVo.QuareVik.App.Services;
using GardeVo.QuareVik.Export;
using GardeVo.QuareVik.Import;
using GardeVo.QuareVik.Reports;
using GardeVo.QuareVik.Storage;
using Duende.IdentityModel.OidcClient;
using Duende.IdentityModel.OidcClient.Browser;
using Duende.IdentityModel.OidcClient.Results;

namespace GardeVo.QuareVik.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Generates the SnapshotAuditDetail property. As with every generated property here, its
    /// change notification is raised only when the new value differs from the old one.
    /// </summary>
    [ObservableProperty]
    private string snapshotAuditDetail;

    [ObservableProperty]
    private SnapshotAuditEntry? selectedSnapshotAuditEntry;

    /// <summary>
    /// The pin layout is applied on every change, including ones made while menu preferences load,
    /// so the layout always matches the value. Saving and the status message happen only for
    /// changes made outside loading.
    /// </summary>
    partial void OnIsNavigationMenuPinnedChanged(bool value)
    {
        ApplyNavigationPinMode();
        if (!_isLoadingMenuPreferences)
        {
            SaveMenuPreferencesFile();
            StatusMessage = value ? "Pinned navigation menu open." : "Navigation menu uses manual sections.";
        }
    }

    partial void OnIsGettingStartedDismissedChanged(bool value)
    {
        if (!_isLoadingOnboardingPreferences)
        {
            SaveOnboardingPreferencesFile();
        }
    }

    /// <summary>
    /// The onboarding file save is skipped while loading, but the workspace privacy save is queued
    /// on every change.
    /// </summary>
    partial void OnIsPrivacyNoticeAcknowledgedChanged(bool value)
    {
        if (!_isLoadingOnboardingPreferences)
        {
            SaveOnboardingPreferencesFile();
        }

        QueueWorkspacePrivacyPreferencesSave();
    }

    /// <summary>
    /// Re-evaluates the surface for the current navigation key, so the view can switch when report
    /// data appears or goes away.
    /// </summary>
    partial void OnHasReportDataChanged(bool value)
    {
        UpdateSelectedSurface(_selectedNavigationKey);
    }

    partial void OnSelectedAppearanceThemeChanged(string value)
    {
        ApplyAppearancePreferences();
    }

    /// <summary>
    /// Theme, greyscale, row colour and forensic changes rebuild the table with both flags true.
    /// Filter edits pass false, false.
    /// </summary>
    partial void OnEffectiveAppearanceThemeChanged(string value)
    {
        RefreshSelectedTable(true, true);
    }

    partial void OnIsGreyscaleModeChanged(bool value)
    {
        ApplyAppearancePreferences();
        RefreshSelectedTable(true, true);
    }

    partial void OnIsRowColorCodingEnabledChanged(bool value)
    {
        ApplyAppearancePreferences();
        RefreshSelectedTable(true, true);
    }

    partial void OnIsForensicModeChanged(bool value)
    {
        RefreshSelectedTable(true, true);
    }

    /// <summary>
    /// The text is remembered for the section only when the searched data is the same object as the
    /// latest report data. Text typed while other data is shown is therefore not stored against the
    /// section.
    /// </summary>
    partial void OnTableFilterTextChanged(string value)
    {
        if (_selectedSection is not null && ReferenceEquals(_sectionSearchData, _latestReportData))
        {
            _sectionSearches[_selectedSection.Name] = value;
        }

        // The page index is zero-based. If a filter shrinks five pages to one while page 3 is
        // shown, resetting to 0 keeps the view on a page that exists.
        _currentPageIndex = 0;
        RefreshSelectedTable(false, false);
    }

    partial void OnSelectedColumnFilterChanged(string value)
    {
        _currentPageIndex = 0;
        RefreshSelectedTable(false, false);
    }

    partial void OnColumnFilterTextChanged(string value)
    {
        _currentPageIndex = 0;
        RefreshSelectedTable(false, false);
    }

    /// <summary>
    /// The helper receives the picker's current value along with a setter, so it can compare before
    /// writing back. Only this text-side hook resets the page and refreshes. A picker edit reaches
    /// the refresh through the text property it sets.
    /// </summary>
    partial void OnHistoryNotesDateFromChanged(string value)
    {
        SyncDatePickerFromText(value, HistoryNotesDateFromValue, next => HistoryNotesDateFromValue = next);
        _currentPageIndex = 0;
        RefreshSelectedTable(false, false);
    }

    partial void OnHistoryNotesDateFromValueChanged(DateTimeOffset? value)
    {
        // Copies the picked date into the text property. That property's own hook then does the
        // paging reset and the refresh.
        SyncTextFromDatePicker(value, HistoryNotesDateFrom, next => HistoryNotesDateFrom = next);
    }

    partial void OnHistoryNotesDateToChanged(string value)
    {
        SyncDatePickerFromText(value, HistoryNotesDateToValue, next => HistoryNotesDateToValue = next);
        _currentPageIndex = 0;
        RefreshSelectedTable(false, false);
    }

    partial void OnHistoryNotesDateToValueChanged(DateTimeOffset? value)
    {
        SyncTextFromDatePicker(value, HistoryNotesDateTo, next => HistoryNotesDateTo = next);
    }

    partial void OnHistoryNotesSearchTextChanged(string value)
    {
        _currentPageIndex = 0;
        RefreshSelectedTable(false, false);
    }

    /// <summary>
    /// Option selections are refreshed before the table is re-filtered, so the filter sees the
    /// updated selections.
    /// </summary>
    partial void OnSelectedTableSectionStatusChanged(string value)
    {
        RefreshTableSectionFilterOptionSelections();
        RefreshSelectedTableFromSectionFilter();
    }

    partial void OnSelectedTableSectionTypeChanged(string value)
    {
        RefreshTableSectionFilterOptionSelections();
        RefreshSelectedTableFromSectionFilter();
    }

    /// <summary>
    /// Same two-way sync as the history note dates. These table section filters refresh through the
    /// section-filter path, which leaves the page index to the methods it calls.
    /// </summary>
    partial void OnTableSectionDateFromChanged(string value)
    {
        SyncDatePickerFromText(value, TableSectionDateFromValue, next => TableSectionDateFromValue = next);
        RefreshSelectedTableFromSectionFilter();
    }

    partial void OnTableSectionDateFromValueChanged(DateTimeOffset? value)
    {
        SyncTextFromDatePicker(value, TableSectionDateFrom, next => TableSectionDateFrom = next);
    }

    partial void OnTableSectionDateToChanged(string value)
    {
        SyncDatePickerFromText(value, TableSectionDateToValue, next => TableSectionDateToValue = next);
        RefreshSelectedTableFromSectionFilter();
    }

    partial void OnTableSectionDateToValueChanged(DateTimeOffset? value)
    {
        SyncTextFromDatePicker(value, TableSectionDateTo, next => TableSectionDateTo = next);
    }

    /// <summary>
    /// The contact and reference searches feed the same section filter as the status, type, date,
    /// amount, actor and attachment filters.
    /// </summary>
    partial void OnTableSectionContactSearchChanged(string value)
    {
        RefreshSelectedTableFromSectionFilter();
    }

    partial void OnTableSectionReferenceSearchChanged(string value)
    {
        RefreshSelectedTableFromSectionFilter();
    }

    partial void OnReportDrillDownSearchTextChanged(string value)
    {
        RefreshReportDrillDownRows();
    }

    partial void OnAttachmentFolderBrowserSearchTextChanged(string value)
    {
        RefreshAttachmentFolderBrowser();
    }

    /// <summary>
    /// The selected snapshot, compare mode and both compare sides all lead to one method, which
    /// rebuilds the snapshot view from their current values.
    /// </summary>
    partial void OnSelectedSnapshotOptionChanged(string value)
    {
        ApplySelectedSnapshotView();
    }

    partial void OnIsSnapshotCompareModeChanged(bool value)
    {
        ApplySelectedSnapshotView();
    }

    partial void OnSelectedSnapshotCompareAChanged(string value)
    {
        ApplySelectedSnapshotView();
    }

    partial void OnSelectedSnapshotCompareBChanged(string value)
    {
        ApplySelectedSnapshotView();
    }

    partial void OnGlobalSearchTextChanged(string value)
    {
        RefreshGlobalSearch();
    }

    /// <summary>
    /// The as-of date drives every ageing report, so a date change rebuilds them together.
    /// </summary>
    partial void OnAgedReportsAsOfDateChanged(string value)
    {
        RefreshAgeingReports();
    }

    /// <summary>
    /// The export type, date range and contact search all rebuild the attachment export preview.
    /// </summary>
    partial void OnSelectedDocumentAttachmentExportTypeChanged(string value)
    {
        RefreshDocumentAttachmentExportPreview();
    }

    partial void OnDocumentAttachmentExportDateFromChanged(string value)
    {
        RefreshDocumentAttachmentExportPreview();
    }

    partial void OnDocumentAttachmentExportDateToChanged(string value)
    {
        RefreshDocumentAttachmentExportPreview();
    }

    partial void OnDocumentAttachmentExportContactSearchChanged(string value)
    {
        RefreshDocumentAttachmentExportPreview();
    }

    /// <summary>
    /// Each profit and loss input, including the monthly breakdown, comparison toggle and
    /// comparison range, re-runs the full report.
    /// </summary>
    partial void OnProfitAndLossDateFromChanged(string value)
    {
        RefreshProfitAndLoss();
    }

    partial void OnProfitAndLossDateToChanged(string value)
    {
        RefreshProfitAndLoss();
    }

    partial void OnSelectedProfitAndLossSourceTypeChanged(string value)
    {
        RefreshProfitAndLoss();
    }

    partial void OnShowProfitAndLossMonthlyBreakdownChanged(bool value)
    {
        RefreshProfitAndLoss();
    }

    partial void OnCompareProfitAndLossPeriodsChanged(bool value)
    {
        RefreshProfitAndLoss();
    }

    partial void OnProfitAndLossCompareDateFromChanged(string value)
    {
        RefreshProfitAndLoss();
    }

    partial void OnProfitAndLossCompareDateToChanged(string value)
    {
        RefreshProfitAndLoss();
    }

    /// <summary>
    /// The balance sheet depends only on its as-at date here.
    /// </summary>
    partial void OnBalanceSheetAsAtDateChanged(string value)
    {
        RefreshBalanceSheet();
    }

    partial void OnSelectedAttachmentReportModeChanged(string value)
    {
        RefreshAttachmentComplianceReport();
    }

    partial void OnAttachmentReportSearchTextChanged(string value)
    {
        RefreshAttachmentComplianceReport();
    }

    /// <summary>
    /// All four payment audit filters re-run the same audit refresh.
    /// </summary>
    partial void OnSelectedPaymentAuditTypeChanged(string value)
    {
        RefreshPaymentAudit();
    }

    partial void OnPaymentAuditDateFilterChanged(string value)
    {
        RefreshPaymentAudit();
    }

    partial void OnPaymentAuditAmountFilterChanged(string value)
    {
        RefreshPaymentAudit();
    }

    partial void OnPaymentAuditReferenceFilterChanged(string value)
    {
        RefreshPaymentAudit();
    }

    partial void OnChainFractureSearchTextChanged(string value)
    {
        RefreshChainFractures();
    }

    partial void OnPaymentPerformanceDateFromChanged(string value)
    {
        RefreshPaymentPerformance();
    }

    partial void OnPaymentPerformanceDateToChanged(string value)
    {
        RefreshPaymentPerformance();
    }

    partial void OnPaymentPerformanceSearchTextChanged(string value)
    {
        RefreshPaymentPerformance();
    }

    partial void OnBackDatedSearchTextChanged(string value)
    {
        RefreshBackDatedAdjustments();
    }

    partial void OnTrackingUsageSearchTextChanged(string value)
    {
        RefreshTrackingUsage();
    }

    partial void OnTransactionTrailSearchTextChanged(string value)
    {
        RefreshTransactionTrail();
    }

    /// <summary>
    /// The narrative timeline's page number starts at 1, unlike the table's zero-based page index.
    /// Every filter change to the timeline therefore resets it to 1.
    /// </summary>
    partial void OnNarrativeTimelineSearchTextChanged(string value)
    {
        NarrativeTimelineCurrentPage = 1;
        RefreshNarrativeTimeline();
    }

    partial void OnSelectedNarrativeTimelineContactChanged(NarrativeContactFilterViewModel? value)
    {
        NarrativeTimelineCurrentPage = 1;
        RefreshNarrativeTimeline();
    }

    partial void OnNarrativeTimelineDateFromChanged(DateTimeOffset? value)
    {
        NarrativeTimelineCurrentPage = 1;
        RefreshNarrativeTimeline();
    }

    partial void OnNarrativeTimelineDateToChanged(DateTimeOffset? value)
    {
        NarrativeTimelineCurrentPage = 1;
        RefreshNarrativeTimeline();
    }

    /// <summary>
    /// Revealing or hiding names changes the contact options and the timeline rows. The computed
    /// story display text is then announced, because it has no generated notification of its own.
    /// </summary>
    partial void OnAreNarrativeNamesRevealedChanged(bool value)
    {
        RefreshNarrativeTimelineOptions();
        RefreshNarrativeTimeline();
        OnPropertyChanged(nameof(NarrativeStoryDisplayText));
    }

    partial void OnIsNarrativeSingleRecordModeChanged(bool value)
    {
        NarrativeTimelineCurrentPage = 1;
        RefreshNarrativeTimeline();
    }

    partial void OnSelectedNarrativeStoryAudienceChanged(string value)
    {
        UpdateNarrativeStoryPromptPreview();
    }

    partial void OnIncludeNarrativeHistoryNotesInStoryChanged(bool value)
    {
        UpdateNarrativeStoryPromptPreview();
    }

    /// <summary>
    /// The display text is derived from the story text, so bindings to it must be told when the
    /// story changes.
    /// </summary>
    partial void OnNarrativeStoryTextChanged(string value)
    {
        OnPropertyChanged(nameof(NarrativeStoryDisplayText));
    }

    /// <summary>
    /// The general ledger and ledger exception views each rebuild whenever any of their date,
    /// search or threshold inputs change.
    /// </summary>
    partial void OnGeneralLedgerDateFromChanged(string value)
    {
        RefreshGeneralLedger();
    }

    partial void OnGeneralLedgerDateToChanged(string value)
    {
        RefreshGeneralLedger();
    }

    partial void OnGeneralLedgerSearchTextChanged(string value)
    {
        RefreshGeneralLedger();
    }

    partial void OnGlExceptionDateFromChanged(string value)
    {
        RefreshGlExceptions();
    }

    partial void OnGlExceptionDateToChanged(string value)
    {
        RefreshGlExceptions();
    }

    partial void OnGlExceptionSearchTextChanged(string value)
    {
        RefreshGlExceptions();
    }

    partial void OnGlExceptionLargeAmountThresholdChanged(string value)
    {
        RefreshGlExceptions();
    }

    /// <summary>
    /// A PII toggle refreshes every surface that shows personal data. Reversals are re-filtered
    /// only while their view is visible, and the selected reversal's hook is called again with the
    /// current selection to redraw its details. Advanced search re-runs only if it already has
    /// results. The snapshot audit is invalidated rather than rebuilt. Last, the privacy preference
    /// save is queued.
    /// </summary>
    partial void OnIsPiiVisibleChanged(bool value)
    {
        if (IsJournalReversalsVisible)
        {
            FilterReversals();
            OnSelectedReversalChanged(SelectedReversal);
        }

        InvalidateSnapshotAudit();
        RefreshSelectedTable(true, true);
        RefreshSelectedRecord();
        RefreshOrganisationDetailsSurface(CurrentReportData);
        RefreshGardeVoMetadataSurface(CurrentReportData);
        RefreshGlobalSearch();
        RefreshNarrativeTimelineOptions();
        RefreshNarrativeTimeline();
        if (AdvancedSearchResults.Count > 0)
        {
            RunAdvancedSearch();
        }

        QueueWorkspacePrivacyPreferencesSave();
    }

    partial void OnTableAmountMinimumChanged(string value)
    {
        RefreshSelectedTableFromSectionFilter();
    }

    partial void OnTableAmountMaximumChanged(string value)
    {
        RefreshSelectedTableFromSectionFilter();
    }

    /// <summary>
    /// While the actor options are rebuilt, the selected actor can change, and this guard keeps
    /// that change from triggering a table refresh.
    /// </summary>
    partial void OnSelectedHistoryActorChanged(string value)
    {
        if (!_refreshingActorOptions)
        {
            RefreshSelectedTableFromSectionFilter();
        }
    }

    partial void OnSelectedAttachmentStateChanged(string value)
    {
        RefreshSelectedTableFromSectionFilter();
    }

    /// <summary>
    /// Both article lists are computed from the query, so changing it only needs their
    /// notifications.
    /// </summary>
    partial void OnHelpQueryChanged(string value)
    {
        OnPropertyChanged(nameof(PublishedArticles));
        OnPropertyChanged(nameof(MatchingInstructions));
    }

    /// <summary>
    /// A new endpoint clears the admin token and starts a blank draft. It also puts back the
    /// bundled article list before telling the view.
    /// </summary>
    partial void OnHelpEndpointChanged(string value)
    {
        HelpAdminToken = "";
        NewHelpArticle();
        _publishedArticles = BundledPublishedArticles;
        OnPropertyChanged(nameof(PublishedArticles));
    }

    /// <summary>
    /// Loads the chosen article into the draft fields and records its id as the one being edited. A
    /// null selection clears the id and all three fields.
    /// </summary>
    partial void OnSelectedHelpArticleChanged(HelpArticle? value)
    {
        _editingHelpId = value?.Id;
        DraftTitle = value?.Title ?? "";
        DraftSummary = value?.Summary ?? "";
        DraftBody = value?.Body ?? "";
    }

    /// <summary>
    /// The category and state filters both re-filter the reversal list.
    /// </summary>
    partial void OnReversalCategoryChanged(string value)
    {
        FilterReversals();
    }

    partial void OnReversalStateChanged(string value)
    {
        FilterReversals();
    }
}
