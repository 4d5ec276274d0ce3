/*
 * Drives the main window's page switching and the commands behind its toolbar, settings and help
 * pages. A navigation key is first offered to TryRouteNavigationItem, which either runs an import
 * or export command or posts a status message. Separately, UpdateSelectedSurface turns a key into
 * the set of visibility flags the view binds to. Most data surfaces also require loaded report
 * data. Clipboard, launcher and save-picker work goes through delegates that stay null until the
 * desktop host attaches them, so each command checks its delegate first and reports the gap in
 * StatusMessage. Close and purge both clear the per-workspace state and filters before loading the
 * empty report.
 */
using System.Text;
using CommunityToolkit.Mvvm.Input;
using GardeVo.QuareVik.Core;

namespace GardeVo.QuareVik.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Shows a surface that has no highlighted sidebar entry. It clears IsSelected on every
    /// navigation item, then records the key so later refreshes of UpdateSelectedSurface use the
    /// same page.
    /// </summary>
    private void SelectDetachedSurface(
        string key,
        string title,
        string description,
        string? statusMessage = null)
    {
        // Clears the selection across all groups, not just one, so no sidebar item remains
        // highlighted once this surface is shown.
        foreach (var item in NavigationGroups.SelectMany(group => group.Items))
        {
            item.IsSelected = false;
        }

        _selectedNavigationKey = key;
        SelectedTitle = title;
        SelectedDescription = description;
        // Runs after the key, title and description are set, so the surface flags and the header
        // text describe the same page.
        UpdateSelectedSurface(key);

        // A null or blank message leaves the previous status text in place rather than blanking
        // it.
        if (!string.IsNullOrWhiteSpace(statusMessage))
        {
            StatusMessage = statusMessage;
        }
    }

    /// <summary>
    /// Recomputes every surface flag from the key and HasReportData. The flags are only as current
    /// as HasReportData at the time of the call, so a change in loaded data needs another call to
    /// refresh them.
    /// </summary>
    private void UpdateSelectedSurface(string key)
    {
        // The dashboard flag ignores report data. The two lines below split it into an empty
        // variant and a loaded variant, so exactly one of them is true whenever the key is
        // "financial-dashboard".
        IsDashboardSurfaceVisible = string.Equals(key, "financial-dashboard", StringComparison.Ordinal);
        IsDashboardEmptySurfaceVisible = IsDashboardSurfaceVisible && HasNoReportData;
        IsDashboardLoadedSurfaceVisible = IsDashboardSurfaceVisible && HasReportData;
        // Each data surface from here down needs report data. For example, key "sales" with
        // nothing loaded leaves every data flag false while the workspace flag below stays true,
        // so an empty workspace area shows.
        IsSearchSurfaceVisible = HasReportData && string.Equals(key, "advanced-search", StringComparison.Ordinal);
        IsOrganisationDetailsSurfaceVisible = HasReportData && string.Equals(key, "org-details", StringComparison.Ordinal);
        IsGardeVoMetadataSurfaceVisible = HasReportData && string.Equals(key, "cc-metadata", StringComparison.Ordinal);
        // Three keys share one table surface. What tells "history-notes" and "record-detail" apart
        // is the section or record chosen in TryRouteNavigationItem, not a separate flag.
        IsDataTablesSurfaceVisible = HasReportData && (string.Equals(key, "data-tables", StringComparison.Ordinal) || string.Equals(key, "history-notes", StringComparison.Ordinal) || string.Equals(key, "record-detail", StringComparison.Ordinal));
        IsNarrativeTimelineSurfaceVisible = HasReportData && string.Equals(key, "narrative", StringComparison.Ordinal);
        IsGlExceptionsSurfaceVisible = HasReportData && string.Equals(key, "gl-exceptions", StringComparison.Ordinal);
        IsGeneralLedgerSurfaceVisible = HasReportData && string.Equals(key, "general-ledger", StringComparison.Ordinal);
        IsTransactionTrailSurfaceVisible = HasReportData && string.Equals(key, "transaction-trail", StringComparison.Ordinal);
        IsTrackingUsageSurfaceVisible = HasReportData && string.Equals(key, "tracking-usage", StringComparison.Ordinal);
        IsAttachmentComplianceSurfaceVisible = HasReportData && string.Equals(key, "file-attachment-report", StringComparison.Ordinal);
        IsPaymentAuditSurfaceVisible = HasReportData && string.Equals(key, "payments", StringComparison.Ordinal);
        IsChainFracturesSurfaceVisible = HasReportData && string.Equals(key, "chain-fractures", StringComparison.Ordinal);
        IsBackDatedSurfaceVisible = HasReportData && string.Equals(key, "back-dated", StringComparison.Ordinal);
        IsPaymentPerformanceSurfaceVisible = HasReportData && string.Equals(key, "payment-performance", StringComparison.Ordinal);
        IsSalesSurfaceVisible = HasReportData && string.Equals(key, "sales", StringComparison.Ordinal);
        IsAgedReceivablesSurfaceVisible = HasReportData && string.Equals(key, "aged-receivables", StringComparison.Ordinal);
        IsAgedPayablesSurfaceVisible = HasReportData && string.Equals(key, "aged-payables", StringComparison.Ordinal);
        // A combined flag for layout shared by both aged reports. It is derived from the two flags
        // above, so it must be computed after them.
        IsAgedReportsSurfaceVisible = IsAgedReceivablesSurfaceVisible || IsAgedPayablesSurfaceVisible;
        IsBankSummarySurfaceVisible = HasReportData && string.Equals(key, "bank-summary", StringComparison.Ordinal);
        IsTrialBalanceSurfaceVisible = HasReportData && string.Equals(key, "trial-balance", StringComparison.Ordinal);
        IsProfitAndLossSurfaceVisible = HasReportData && string.Equals(key, "profit-and-loss", StringComparison.Ordinal);
        IsBalanceSheetSurfaceVisible = HasReportData && string.Equals(key, "balance-sheet", StringComparison.Ordinal);
        // The pages from here down are standalone pages that are shown whether or not data is
        // loaded.
        IsProtectedExportSurfaceVisible = string.Equals(key, "protected-export", StringComparison.Ordinal);
        IsStandaloneSurfaceVisible = string.Equals(key, "plain-standalone", StringComparison.Ordinal);
        IsFeatureAnalysisSurfaceVisible = string.Equals(key, "feature-analysis", StringComparison.Ordinal);
        IsFeatureGuideSurfaceVisible = string.Equals(key, "feature-guide", StringComparison.Ordinal);
        IsAuditExploreNarrativesSurfaceVisible = string.Equals(key, "audit-explore-narratives", StringComparison.Ordinal);
        IsHelpInstructionsSurfaceVisible = string.Equals(key, "help-instructions", StringComparison.Ordinal);
        IsHelpIndexSurfaceVisible = string.Equals(key, "help-index", StringComparison.Ordinal);
        IsTechnicalNoteSurfaceVisible = string.Equals(key, "technical-note", StringComparison.Ordinal);
        IsPrivacySurfaceVisible = string.Equals(key, "privacy", StringComparison.Ordinal);
        IsSettingsSurfaceVisible = string.Equals(key, "settings", StringComparison.Ordinal);
        IsChangelogSurfaceVisible = string.Equals(key, "changelog", StringComparison.Ordinal);
        IsFeedbackSurfaceVisible = string.Equals(key, "feedback", StringComparison.Ordinal);
        IsXmlViewerSurfaceVisible = string.Equals(key, "xml-viewer", StringComparison.Ordinal);
        // Workspace chrome is hidden only for the thirteen standalone pages listed. Any other key,
        // including an unknown one, leaves it visible. For example, "settings" gives false here,
        // while "trial-balance" with no data gives true. A new standalone page flag must be added
        // to this list or the workspace will show behind it.
        IsWorkspaceSurfaceVisible = !IsProtectedExportSurfaceVisible &&
                                    !IsStandaloneSurfaceVisible &&
                                    !IsFeatureAnalysisSurfaceVisible &&
                                    !IsFeatureGuideSurfaceVisible &&
                                    !IsAuditExploreNarrativesSurfaceVisible &&
                                    !IsHelpInstructionsSurfaceVisible &&
                                    !IsHelpIndexSurfaceVisible &&
                                    !IsTechnicalNoteSurfaceVisible &&
                                    !IsPrivacySurfaceVisible &&
                                    !IsSettingsSurfaceVisible &&
                                    !IsChangelogSurfaceVisible &&
                                    !IsFeedbackSurfaceVisible &&
                                    !IsXmlViewerSurfaceVisible;
    }

    /// <summary>
    /// Handles keys that act rather than navigate. A result of true means the key was dealt with
    /// here, even when only a status message explains why nothing opened. False sends the key on to
    /// the caller's normal handling.
    /// </summary>
    private bool TryRouteNavigationItem(string key, string title)
    {
        switch (key)
        {
            case "import-data":
                // The returned task is discarded, so this returns true before the import finishes,
                // and the import's own progress and results are reported by the command.
                _ = ImportDataCommand.ExecuteAsync(null);
                return true;
            case "import-xml":
                _ = ImportXmlCommand.ExecuteAsync(null);
                return true;
            case "batch-import":
                _ = BatchImportCommand.ExecuteAsync(null);
                return true;
            case "csv-import":
                _ = ImportCsvSectionsCommand.ExecuteAsync(null);
                return true;
            case "xml-sections-import":
                _ = ImportXmlSectionsCommand.ExecuteAsync(null);
                return true;
            case "export-report-json":
                _ = ExportReportJsonCommand.ExecuteAsync(null);
                return true;
            case "purge":
                // Purge is synchronous, so the workspace is already empty when this returns.
                PurgeImportedDataCommand.Execute(null);
                return true;
            case "org-details":
                // Only the status is set here. The surface itself appears through
                // UpdateSelectedSurface once this key is selected, and only when data is loaded.
                StatusMessage = HasReportData
                    ? "Organisation details opened."
                    : $"Import or open a workspace before using {title}.";
                return true;
            case "cc-metadata":
                StatusMessage = HasReportData
                    ? "GardeVo metadata opened."
                    : $"Import or open a workspace before using {title}.";
                return true;
            case "history-notes":
                // Looks up the section by its exact, case-sensitive name.
                return TrySelectSectionByName("HistoryAndNotes", title);
            case "data-tables":
                return TrySelectCurrentDataTable(title);
            case "record-detail":
                return TryFocusCurrentRecordDetail(title);
            case "xml-viewer":
                return TryFocusXmlViewer(title);
            default:
                return false;
        }
    }

    /// <summary>
    /// Opens the quick-search popup even with no workspace, and the status text tells the user to
    /// import first in that case.
    /// </summary>
    [RelayCommand]
    private void OpenExploreSearch()
    {
        IsQuickSearchPopupVisible = true;
        RefreshGlobalSearch();
        StatusMessage = HasReportData
            ? "Find anything is ready."
            : "Import or open a workspace before searching.";
    }

    [RelayCommand]
    private void OpenOrganisationDetails()
    {
        // Goes through the normal selection path with a fixed status message, unlike the routed
        // key, whose message depends on HasReportData.
        SelectNavigationKey("org-details", "Organisation details opened.");
    }

    [RelayCommand]
    private void OpenGardeVoMetadata()
    {
        SelectNavigationKey("cc-metadata", "GardeVo metadata opened.");
    }

    /// <summary>
    /// Always returns true, so the caller treats the key as handled. A missing workspace or a
    /// missing section only changes the status text.
    /// </summary>
    private bool TrySelectSectionByName(string sectionName, string title)
    {
        if (!HasReportData)
        {
            StatusMessage = $"Import or open a workspace before using {title}.";
            return true;
        }

        // Ordinal comparison, so the name must match exactly, including case.
        var section = Sections.FirstOrDefault(item => string.Equals(item.Name, sectionName, StringComparison.Ordinal));
        if (section is null)
        {
            StatusMessage = $"{title} is not present in this workspace.";
            return true;
        }

        SelectSection(section);
        StatusMessage = $"{title} opened {sectionName}.";
        return true;
    }

    /// <summary>
    /// Ensures a table is shown. If no section is selected yet, the first one is picked. With zero
    /// sections nothing is selected, and the message uses whatever SelectedTableName currently
    /// holds.
    /// </summary>
    private bool TrySelectCurrentDataTable(string title)
    {
        if (!HasReportData)
        {
            StatusMessage = $"Import or open a workspace before using {title}.";
            return true;
        }

        if (_selectedSection is null && Sections.Count > 0)
        {
            SelectSection(Sections[0]);
        }

        StatusMessage = $"{title} opened {SelectedTableName}.";
        return true;
    }

    /// <summary>
    /// Does not change the selection. It only reports whether a row is already selected, because
    /// record detail depends on a table row the user picked.
    /// </summary>
    private bool TryFocusCurrentRecordDetail(string title)
    {
        if (!HasReportData)
        {
            StatusMessage = $"Import or open a workspace before using {title}.";
            return true;
        }

        StatusMessage = HasSelectedRecord
            ? $"{title} focused {SelectedRecordTitle}."
            : $"{title} needs a selected table row.";
        return true;
    }

    /// <summary>
    /// Selects the first section when none is chosen, in the same way as TrySelectCurrentDataTable,
    /// then reports whether raw XML was kept for this workspace.
    /// </summary>
    private bool TryFocusXmlViewer(string title)
    {
        if (!HasReportData)
        {
            StatusMessage = $"Import or open a workspace before using {title}.";
            return true;
        }

        if (_selectedSection is null && Sections.Count > 0)
        {
            SelectSection(Sections[0]);
        }

        StatusMessage = string.IsNullOrWhiteSpace(SourceXmlContent)
            ? "Raw source XML is not stored for this workspace."
            : "XML Viewer opened stored source XML.";
        return true;
    }

    /// <summary>
    /// Checks the content before the clipboard delegate, so a workspace without XML reports that
    /// fact even when no clipboard is attached.
    /// </summary>
    [RelayCommand]
    private async Task CopySourceXmlAsync()
    {
        if (string.IsNullOrWhiteSpace(SourceXmlContent))
        {
            StatusMessage = "No source XML is stored for this workspace.";
            return;
        }

        if (CopyTextAsync is null)
        {
            StatusMessage = "Source XML copy is unavailable until the desktop clipboard is attached.";
            return;
        }

        // ConfigureAwait(true) resumes on the captured context, so StatusMessage is set on the
        // thread the bound view expects.
        await CopyTextAsync(SourceXmlContent).ConfigureAwait(true);
        StatusMessage = "Copied source XML to clipboard.";
    }

    /// <summary>
    /// The checks run in this order: export permission, stored content, then save picker. A denied
    /// permission returns before anything else is checked, and EnsureProtectedPermission is left to
    /// set its own message.
    /// </summary>
    [RelayCommand]
    private async Task ExportSourceXmlAsync(CancellationToken cancellationToken)
    {
        if (!EnsureProtectedPermission(_protectedPackagePermissions.AllowDocumentExports, "Source XML export"))
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(SourceXmlContent))
        {
            StatusMessage = "No source XML is stored for this workspace.";
            return;
        }

        if (PickDocumentDestinationAsync is null)
        {
            StatusMessage = "Source XML export is unavailable until the desktop save picker is attached.";
            return;
        }

        // The workspace name is passed through SanitizeFileName before it becomes the suggested
        // file name, and "-source.xml" is appended.
        var suggestedName = $"{SanitizeFileName(WorkspaceName)}-source.xml";
        // The picked stream is disposed by await using on every exit path, including the cancelled
        // path below.
        await using var destination = await PickDocumentDestinationAsync(
                suggestedName,
                "Export Source XML",
                "xml",
                "text/xml",
                cancellationToken)
            .ConfigureAwait(true);

        // A null destination means the user dismissed the picker, and it is reported as a
        // cancellation rather than an error.
        if (destination is null)
        {
            StatusMessage = "Source XML export cancelled.";
            return;
        }

        // The XML string is written as UTF-8 bytes.
        var bytes = Encoding.UTF8.GetBytes(SourceXmlContent);
        await destination.WriteAsync(bytes, cancellationToken).ConfigureAwait(true);
        StatusMessage = "Exported source XML.";
    }

    [RelayCommand]
    private async Task OpenRegistrationUrlAsync()
    {
        await OpenConfiguredUrlAsync(RegistrationUrl, "registration URL").ConfigureAwait(true);
    }

    [RelayCommand]
    private async Task OpenGardeVoHomeUrlAsync()
    {
        await OpenConfiguredUrlAsync(GardeVoHomeUrl, "GardeVo home URL").ConfigureAwait(true);
    }

    [RelayCommand]
    private async Task CopyRegistrationUrlAsync()
    {
        await CopyConfiguredUrlAsync(RegistrationUrl, "registration URL").ConfigureAwait(true);
    }

    [RelayCommand]
    private async Task CopyGardeVoHomeUrlAsync()
    {
        await CopyConfiguredUrlAsync(GardeVoHomeUrl, "GardeVo home URL").ConfigureAwait(true);
    }

    /// <summary>
    /// Both URLs must normalize before either one is stored, so a bad second URL leaves the first
    /// unchanged too. The || short-circuits, so a bad first URL skips checking the second, and the
    /// message covers both.
    /// </summary>
    [RelayCommand]
    private void SaveAppLinkSettings()
    {
        if (!TryNormalizeHttpUrl(RegistrationUrl, out var normalizedRegistrationUrl) ||
            !TryNormalizeHttpUrl(GardeVoHomeUrl, out var normalizedGardeVoHomeUrl))
        {
            StatusMessage = "Use absolute https:// or http:// URLs for app links.";
            return;
        }

        // The normalized forms are written back before saving, so the file and the bound text
        // boxes hold the same value.
        RegistrationUrl = normalizedRegistrationUrl;
        GardeVoHomeUrl = normalizedGardeVoHomeUrl;
        SaveAppLinkSettingsFile();
        StatusMessage = "Saved app link settings.";
    }

    [RelayCommand]
    private void ResetAppLinkSettings()
    {
        // The defaults are assigned without going through TryNormalizeHttpUrl before they are
        // saved.
        RegistrationUrl = DefaultRegistrationUrl;
        GardeVoHomeUrl = DefaultGardeVoHomeUrl;
        SaveAppLinkSettingsFile();
        StatusMessage = "Reset app link settings.";
    }

    [RelayCommand]
    private void SaveEmailTemplateSettings()
    {
        // Only the subject is required. An empty body is saved as it is.
        if (string.IsNullOrWhiteSpace(EmailTemplateSubject))
        {
            StatusMessage = "Email template subject is required.";
            return;
        }

        SaveEmailTemplateSettingsFile();
        StatusMessage = "Saved email template.";
    }

    [RelayCommand]
    private void ResetEmailTemplateSettings()
    {
        EmailTemplateSubject = DefaultEmailTemplateSubject;
        EmailTemplateBody = DefaultEmailTemplateBody;
        SaveEmailTemplateSettingsFile();
        StatusMessage = "Reset email template.";
    }

    [RelayCommand]
    private void ToggleNavigationMenuPin()
    {
        IsNavigationMenuPinned = !IsNavigationMenuPinned;
    }

    /// <summary>
    /// A null group is ignored. While the menu is pinned, the group's open state is left unchanged,
    /// but visibility is still reapplied so the menu reflects the pin state.
    /// </summary>
    [RelayCommand]
    private void ToggleNavigationGroup(NavigationGroupViewModel? group)
    {
        if (group is null)
        {
            return;
        }

        if (!IsNavigationMenuPinned)
        {
            group.IsOpen = !group.IsOpen;
        }

        ApplyNavigationMenuVisibility();
    }

    [RelayCommand]
    private void ToggleStorageSummary()
    {
        IsStorageSummaryExpanded = !IsStorageSummaryExpanded;
    }

    [RelayCommand]
    private void CloseStorageSummary()
    {
        IsStorageSummaryExpanded = false;
    }

    [RelayCommand]
    private void DismissGettingStarted()
    {
        IsGettingStartedDismissed = true;
        StatusMessage = "Dismissed getting started banner.";
    }

    /// <summary>
    /// Drops the current workspace and its per-workspace state while keeping the recent-workspace
    /// list. The filters are reset before LoadReportData, so the empty report is not filtered by
    /// values left over from the last workspace.
    /// </summary>
    [RelayCommand]
    private void CloseWorkspace()
    {
        ResetImportFilters();
        _currentWorkspaceDatabasePath = null;
        // The passphrase is cleared along with the database path, so reopening the workspace goes
        // through its own unlock path.
        _currentWorkspacePassphrase = null;
        _currentBatchTimeline = null;
        // Attachment matches get a dictionary with the default comparer, while narrative tokens
        // use an ordinal one, matching how each is keyed elsewhere.
        _attachmentMatches = new Dictionary<string, string>();
        _importedNarrativeTokens = new Dictionary<string, string>(StringComparer.Ordinal);
        // Clears column orders held for each section so the next workspace starts with fresh
        // orders.
        _columnOrderBySection.Clear();
        LoadReportData(ReportData.Empty, "No workspace loaded", "Workspace closed. Recent workspaces are preserved.");
        ApplyWorkspacePrivacyPreferences(null);
        // Returns to the default page after the data is emptied, so the dashboard shows its empty
        // variant.
        SelectNavigationItem(_defaultItem);
        // The status is set again after navigation, so this text is what remains even if the
        // navigation step posted its own message.
        StatusMessage = "Workspace closed. Recent workspaces are preserved.";
    }

    /// <summary>
    /// Runs the same steps as CloseWorkspace, and the only difference is the messages passed in and
    /// shown.
    /// </summary>
    [RelayCommand]
    private void PurgeImportedData()
    {
        ResetImportFilters();
        _currentWorkspaceDatabasePath = null;
        _currentWorkspacePassphrase = null;
        _currentBatchTimeline = null;
        _attachmentMatches = new Dictionary<string, string>();
        _importedNarrativeTokens = new Dictionary<string, string>(StringComparer.Ordinal);
        _columnOrderBySection.Clear();
        LoadReportData(ReportData.Empty, "No workspace loaded", "Purge complete - all data has been removed. No records remain.");
        ApplyWorkspacePrivacyPreferences(null);
        SelectNavigationItem(_defaultItem);
        StatusMessage = "Purge complete - all data has been removed. No records remain.";
    }

    /// <summary>
    /// Puts every filter, search box and view option back to its default, so nothing from a
    /// previous workspace carries over. Paired values are reset together so that each summary text
    /// matches its setting.
    /// </summary>
    private void ResetImportFilters()
    {
        TableFilterText = "";
        SelectedColumnFilter = "";
        ColumnFilterText = "";
        GlobalSearchText = "";
        SaveSearchName = "";
        ClearAdvancedSearch();
        // The bank summary and trial balance features keep their own filters and reset them
        // through their own methods.
        BankSummaryFeature.ResetFilters();
        TrialBalanceFeature.ResetFilters();
        ProfitAndLossDateFrom = "";
        ProfitAndLossDateTo = "";
        SelectedProfitAndLossSourceType = "All";
        // Monthly breakdown and period comparison are switched off, and the comparison dates are
        // cleared as well, so a re-enabled comparison starts empty.
        ShowProfitAndLossMonthlyBreakdown = false;
        CompareProfitAndLossPeriods = false;
        ProfitAndLossCompareDateFrom = "";
        ProfitAndLossCompareDateTo = "";
        BalanceSheetAsAtDate = "";
        SelectedAttachmentReportMode = "Missing";
        AttachmentReportSearchText = "";
        SelectedPaymentAuditType = "ALL";
        PaymentAuditDateFilter = "";
        PaymentAuditAmountFilter = "";
        PaymentAuditReferenceFilter = "";
        ChainFractureSearchText = "";
        PaymentPerformanceDateFrom = "";
        PaymentPerformanceDateTo = "";
        PaymentPerformanceSearchText = "";
        BackDatedSearchText = "";
        TrackingUsageSearchText = "";
        TransactionTrailSearchText = "";
        // The view mode and its summary text are reset as a pair, so "business" is shown with its
        // matching caption.
        SelectedTransactionTrailViewMode = "business";
        TransactionTrailViewModeSummary = "Commercial lifecycle view";
        NarrativeTimelineSearchText = "";
        // Goes back to the first contact, or null when the contact list is empty.
        SelectedNarrativeTimelineContact = NarrativeTimelineContacts.FirstOrDefault();
        NarrativeTimelineDateFrom = null;
        NarrativeTimelineDateTo = null;
        NarrativeTimelineCurrentPage = 1;
        NarrativeTimelineShareInput = "";
        // Names are masked again by default.
        AreNarrativeNamesRevealed = false;
        NarrativeTimelineFocusedSection = "";
        NarrativeTimelineFocusedRecordId = "";
        NarrativeTimelineFocusLabel = "Dataset narrative";
        IsNarrativeSingleRecordMode = false;
        SelectedNarrativeStoryAudience = "business-owner";
        IncludeNarrativeHistoryNotesInStory = false;
        // The narrative key and any generated story text are cleared with the workspace.
        NarrativeOpenAiKey = "";
        NarrativeStoryText = "";
        NarrativeStoryError = "";
        NarrativeStoryStatus = "Ready";
        GeneralLedgerDateFrom = "";
        GeneralLedgerDateTo = "";
        GeneralLedgerSearchText = "";
        GlExceptionDateFrom = "";
        GlExceptionDateTo = "";
        GlExceptionSearchText = "";
        GlExceptionLargeAmountThreshold = "";
        // The sort field, the direction and the summary are kept consistent: "severity" with
        // ascending order gives the text "Sorted by severity asc".
        GlExceptionSortField = "severity";
        IsGlExceptionSortDescending = false;
        GlExceptionSortSummary = "Sorted by severity asc";
    }

    [RelayCommand]
    private void AcknowledgePrivacyNotice()
    {
        IsPrivacyNoticeAcknowledged = true;
        StatusMessage = "Privacy notice acknowledged.";
    }

    [RelayCommand]
    private void SaveAppearancePreferences()
    {
        // The theme is normalized before saving, so the file stores the canonical value, and it is
        // applied only after it has been saved.
        SelectedAppearanceTheme = NormalizeAppearanceTheme(SelectedAppearanceTheme);
        SaveAppearancePreferencesFile();
        ApplyAppearancePreferences();
        StatusMessage = "Saved appearance preferences.";
    }

    /// <summary>
    /// Restores the defaults: "System" theme, greyscale off and row colour coding on. It then saves
    /// and applies them in the same order as the save command.
    /// </summary>
    [RelayCommand]
    private void ResetAppearancePreferences()
    {
        SelectedAppearanceTheme = "System";
        IsGreyscaleMode = false;
        IsRowColorCodingEnabled = true;
        SaveAppearancePreferencesFile();
        ApplyAppearancePreferences();
        StatusMessage = "Reset appearance preferences.";
    }

    /// <summary>
    /// Checks that a launcher is attached before validating the URL. Only the normalized http or
    /// https form is handed to the launcher.
    /// </summary>
    private async Task OpenConfiguredUrlAsync(string url, string label)
    {
        if (OpenExternalUriAsync is null)
        {
            StatusMessage = $"{label} handoff is unavailable until the desktop launcher is attached.";
            return;
        }

        if (!TryNormalizeHttpUrl(url, out var normalizedUrl))
        {
            StatusMessage = $"Use an absolute https:// or http:// URL for {label}.";
            return;
        }

        await OpenExternalUriAsync(normalizedUrl).ConfigureAwait(true);
        StatusMessage = $"Opened {label}.";
    }

    /// <summary>
    /// Copies the normalized URL rather than the raw text, so what lands on the clipboard matches
    /// what would be opened.
    /// </summary>
    private async Task CopyConfiguredUrlAsync(string url, string label)
    {
        if (CopyTextAsync is null)
        {
            StatusMessage = $"{label} copy is unavailable until the desktop clipboard is attached.";
            return;
        }

        if (!TryNormalizeHttpUrl(url, out var normalizedUrl))
        {
            StatusMessage = $"Use an absolute https:// or http:// URL for {label}.";
            return;
        }

        await CopyTextAsync(normalizedUrl).ConfigureAwait(true);
        StatusMessage = $"Copied {label}.";
    }

    /// <summary>
    /// Field values come from imported records, so only values that normalize as absolute http or
    /// https URLs are passed to the launcher, and anything else is refused with a message.
    /// </summary>
    [RelayCommand]
    private async Task OpenRecordFieldUrlAsync(RecordFieldViewModel? field)
    {
        if (field is null)
        {
            return;
        }

        if (OpenExternalUriAsync is null)
        {
            StatusMessage = "URL handoff is unavailable until the desktop launcher is attached.";
            return;
        }

        if (!TryNormalizeHttpUrl(field.Value, out var normalizedUrl))
        {
            StatusMessage = "Only absolute https:// or http:// record URLs can be opened.";
            return;
        }

        await OpenExternalUriAsync(normalizedUrl).ConfigureAwait(true);
        StatusMessage = $"Opened {field.Name} URL.";
    }

    [RelayCommand]
    private async Task OpenTablePreviewCellUrlAsync(TablePreviewCellViewModel? cell)
    {
        if (cell is null)
        {
            return;
        }

        if (OpenExternalUriAsync is null)
        {
            StatusMessage = "URL handoff is unavailable until the desktop launcher is attached.";
            return;
        }

        if (!TryNormalizeHttpUrl(cell.Value, out var normalizedUrl))
        {
            StatusMessage = "Only absolute https:// or http:// table URLs can be opened.";
            return;
        }

        await OpenExternalUriAsync(normalizedUrl).ConfigureAwait(true);
        // When the column header is blank, a generic label is used instead of leaving a gap in the
        // message.
        StatusMessage = string.IsNullOrWhiteSpace(cell.Header)
            ? "Opened table URL."
            : $"Opened {cell.Header} URL.";
    }

    [RelayCommand]
    private async Task CopyFeedbackEmailAsync()
    {
        if (CopyTextAsync is null)
        {
            StatusMessage = "Feedback email is unavailable until the desktop clipboard is attached.";
            return;
        }

        // The status text names the address as a fixed string, so it must be changed together with
        // FeedbackEmailAddress.
        await CopyTextAsync(FeedbackEmailAddress).ConfigureAwait(true);
        StatusMessage = "Copied support@helpdesk.example to clipboard.";
    }

    [RelayCommand]
    private async Task OpenFeedbackEmailAsync()
    {
        if (OpenExternalUriAsync is null)
        {
            StatusMessage = "Feedback email handoff is unavailable until the desktop launcher is attached.";
            return;
        }

        // The mailto URI is built when the command runs, so it reflects current state.
        await OpenExternalUriAsync(BuildFeedbackMailtoUri()).ConfigureAwait(true);
        StatusMessage = "Opened feedback email handoff.";
    }

    [RelayCommand]
    private async Task CopyFeedbackDiagnosticsAsync()
    {
        if (CopyTextAsync is null)
        {
            StatusMessage = "Feedback diagnostics are unavailable until the desktop clipboard is attached.";
            return;
        }

        await CopyTextAsync(BuildFeedbackDiagnosticSummary()).ConfigureAwait(true);
        StatusMessage = "Copied feedback diagnostics to clipboard.";
    }

    /// <summary>
    /// Uses reference equality, so exactly one persona is marked when the argument is in
    /// FeatureGuidePersonas. A persona that is not in the collection still becomes the selection,
    /// but no item is marked.
    /// </summary>
    [RelayCommand]
    private void SelectFeatureGuidePersona(FeatureGuidePersonaViewModel? persona)
    {
        if (persona is null)
        {
            return;
        }

        foreach (var item in FeatureGuidePersonas)
        {
            item.IsSelected = ReferenceEquals(item, persona);
        }

        SelectedFeatureGuidePersona = persona;
        StatusMessage = $"Showing features for {persona.Label}.";
    }

    [RelayCommand]
    private async Task ExportFeatureAnalysisRtfAsync(CancellationToken cancellationToken)
    {
        if (PickDocumentDestinationAsync is null)
        {
            StatusMessage = "Feature Analysis RTF export is unavailable until a save picker is attached.";
            return;
        }

        // The file name is stamped with local time in yyyyMMdd-HHmmss form, so repeated exports
        // get distinct names unless two run within the same second.
        var suggestedName = $"gardevo-backapp-features-{DateTime.Now:yyyyMMdd-HHmmss}.rtf";
        await using var destination = await PickDocumentDestinationAsync(
                suggestedName,
                "Export Feature Analysis RTF",
                "rtf",
                "application/rtf",
                cancellationToken)
            .ConfigureAwait(true);

        if (destination is null)
        {
            StatusMessage = "Feature Analysis RTF export cancelled.";
            return;
        }

        // The RTF text is built from the current analysis sections and written as UTF-8.
        var bytes = Encoding.UTF8.GetBytes(BuildFeatureAnalysisRtf(FeatureAnalysisSections));
        await destination.WriteAsync(bytes, cancellationToken).ConfigureAwait(true);
        StatusMessage = "Exported Feature Analysis RTF.";
    }

    [RelayCommand]
    private async Task CopyAuditExploreNarrativesAsync()
    {
        if (CopyTextAsync is null)
        {
            StatusMessage = "Audit & Explore narrative copy is unavailable until the desktop clipboard is attached.";
            return;
        }

        // The plain-text form is built from the current narrative groups each time the command
        // runs.
        await CopyTextAsync(BuildAuditExploreNarrativesPlainText(AuditExploreNarrativeGroups))
            .ConfigureAwait(true);
        StatusMessage = "Copied Audit & Explore narratives to clipboard.";
    }

    [RelayCommand]
    private async Task ExportAuditExploreNarrativesRtfAsync(CancellationToken cancellationToken)
    {
        if (PickDocumentDestinationAsync is null)
        {
            StatusMessage = "Audit & Explore narrative RTF export is unavailable until a save picker is attached.";
            return;
        }

        var suggestedName = $"audit-explore-narratives-{DateTime.Now:yyyyMMdd-HHmmss}.rtf";
        await using var destination = await PickDocumentDestinationAsync(
                suggestedName,
                "Export Audit & Explore Narratives RTF",
                "rtf",
                "application/rtf",
                cancellationToken)
            .ConfigureAwait(true);

        if (destination is null)
        {
            StatusMessage = "Audit & Explore narrative RTF export cancelled.";
            return;
        }

        var bytes = Encoding.UTF8.GetBytes(BuildAuditExploreNarrativesRtf(AuditExploreNarrativeGroups));
        await destination.WriteAsync(bytes, cancellationToken).ConfigureAwait(true);
        StatusMessage = "Exported Audit & Explore narratives RTF.";
    }

    [RelayCommand]
    private async Task CopyFeatureGuidePersonaAsync()
    {
        // Checks for a selected role before the clipboard, so the user is first asked to pick a
        // role.
        if (SelectedFeatureGuidePersona is not { } persona)
        {
            StatusMessage = "Select a role before copying features.";
            return;
        }

        if (CopyTextAsync is null)
        {
            StatusMessage = "Feature guide copy is unavailable until the desktop clipboard is attached.";
            return;
        }

        await CopyTextAsync(BuildFeatureGuidePlainText(persona)).ConfigureAwait(true);
        StatusMessage = $"Copied {persona.Label} feature list to clipboard.";
    }

    [RelayCommand]
    private async Task ExportFeatureGuidePersonaRtfAsync(CancellationToken cancellationToken)
    {
        // The role is checked before the save picker, so no dialog opens without a persona to
        // export.
        if (SelectedFeatureGuidePersona is not { } persona)
        {
            StatusMessage = "Select a role before exporting features.";
            return;
        }

        if (PickDocumentDestinationAsync is null)
        {
            StatusMessage = "Feature guide RTF export is unavailable until a save picker is attached.";
            return;
        }

        // The persona Id is passed through SanitizeFileName before it goes into the file name,
        // followed by a local-time stamp.
        var suggestedName = $"features-{SanitizeFileName(persona.Id)}-{DateTime.Now:yyyyMMdd-HHmmss}.rtf";
        await using var destination = await PickDocumentDestinationAsync(
                suggestedName,
                $"Export {persona.Label} Feature Guide",
                "rtf",
                "application/rtf",
                cancellationToken)
            .ConfigureAwait(true);

        if (destination is null)
        {
            StatusMessage = "Feature guide RTF export cancelled.";
            return;
        }

        var bytes = Encoding.UTF8.GetBytes(BuildFeatureGuideRtf(persona));
        await destination.WriteAsync(bytes, cancellationToken).ConfigureAwait(true);
        StatusMessage = $"Exported {persona.Label} feature guide RTF.";
    }
}
