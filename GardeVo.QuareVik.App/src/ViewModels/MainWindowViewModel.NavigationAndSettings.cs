/*
 * Turns navigation keys into visible content surfaces and carries out the main window's settings,
 * link, feedback and document-export commands. A key goes through TryRouteNavigationItem, which
 * starts an import or export command or sets a status message, and through UpdateSelectedSurface,
 * which sets one visibility flag per surface from the key and from HasReportData. Commands that
 * need the desktop go through the delegate properties CopyTextAsync, OpenExternalUriAsync and
 * PickDocumentDestinationAsync, and they only set a status message when the delegate they need is
 * null. Configured and record URLs pass TryNormalizeHttpUrl before they are opened, copied or
 * saved. Closing or purging a workspace clears the per-workspace fields and filters, loads empty
 * report data and goes back to the default navigation item.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GardeVo.QuareVik.Core;
using GardeVo.QuareVik.Export;
using GardeVo.QuareVik.Import;
using Duende.IdentityModel.OidcClient;
using Duende.IdentityModel.OidcClient.Browser;

namespace GardeVo.QuareVik.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Selects a surface that has no menu entry. It clears IsSelected on every item in every group,
    /// so no menu row stays highlighted. Then it records the key, title and description and
    /// recomputes the visibility flags. The status is replaced only when statusMessage is not
    /// blank, so null or whitespace keeps the previous message.
    /// </summary>
    private void SelectDetachedSurface(string key, string title, string description, string? statusMessage = null)
    {
        foreach (var item in NavigationGroups.SelectMany(group => group.Items))
        {
            item.IsSelected = false;
        }

        _selectedNavigationKey = key;
        SelectedTitle = title;
        SelectedDescription = description;
        UpdateSelectedSurface(key);
        if (!string.IsNullOrWhiteSpace(statusMessage))
        {
            StatusMessage = statusMessage;
        }
    }

    /// <summary>
    /// Recomputes every surface flag from the key with ordinal, case-sensitive matching, so
    /// "Trial-Balance" matches nothing. Report surfaces need both a matching key and HasReportData,
    /// while help, settings and export surfaces depend on the key alone. The flags are snapshots
    /// and change only when this method runs again. Example: with key "trial-balance" and no report
    /// data, every report flag is false and IsWorkspaceSurfaceVisible is true.
    /// </summary>
    private void UpdateSelectedSurface(string key)
    {
        IsDashboardSurfaceVisible = string.Equals(key, "financial-dashboard", StringComparison.Ordinal);
        // The empty and loaded dashboard variants follow HasNoReportData and HasReportData. Both
        // are false for any key other than the dashboard's.
        IsDashboardEmptySurfaceVisible = IsDashboardSurfaceVisible && HasNoReportData;
        IsDashboardLoadedSurfaceVisible = IsDashboardSurfaceVisible && HasReportData;
        IsSearchSurfaceVisible = HasReportData && string.Equals(key, "advanced-search", StringComparison.Ordinal);
        IsOrganisationDetailsSurfaceVisible = HasReportData && string.Equals(key, "org-details", StringComparison.Ordinal);
        IsGardeVoMetadataSurfaceVisible = HasReportData && string.Equals(key, "cc-metadata", StringComparison.Ordinal);
        // Three keys share one surface: data tables, history notes and record detail all show the
        // data-tables view.
        IsDataTablesSurfaceVisible = HasReportData && (string.Equals(key, "data-tables", StringComparison.Ordinal) ||
            string.Equals(key, "history-notes", StringComparison.Ordinal) ||
            string.Equals(key, "record-detail", StringComparison.Ordinal));
        IsNarrativeTimelineSurfaceVisible = HasReportData && string.Equals(key, "narrative", StringComparison.Ordinal);
        IsJournalReversalsVisible = HasReportData && key == "journal-reversals";
        // LoadReversalsAsync is called on every recompute, whatever the key, right after the
        // reversals flag is set.
        LoadReversalsAsync();
        IsGlExceptionsSurfaceVisible = HasReportData && string.Equals(key, "gl-exceptions", StringComparison.Ordinal);
        IsGeneralLedgerSurfaceVisible = HasReportData && string.Equals(key, "general-ledger", StringComparison.Ordinal);
        IsTransactionTrailSurfaceVisible = HasReportData && string.Equals(key, "transaction-trail", StringComparison.Ordinal);
        IsTrackingUsageSurfaceVisible = HasReportData && string.Equals(key, "tracking-usage", StringComparison.Ordinal);
        IsAttachmentComplianceSurfaceVisible = HasReportData && string.Equals(key, "file-attachment-report", StringComparison.Ordinal);
        IsPaymentAuditSurfaceVisible = HasReportData && string.Equals(key, "payments", StringComparison.Ordinal);
        IsChainFracturesSurfaceVisible = HasReportData && string.Equals(key, "chain-fractures", StringComparison.Ordinal);
        // The key is also passed to SelectSnapshotAudit on every call, between the chain-fracture
        // and back-dated flags.
        SelectSnapshotAudit(key);
        IsBackDatedSurfaceVisible = HasReportData && string.Equals(key, "back-dated", StringComparison.Ordinal);
        IsPaymentPerformanceSurfaceVisible = HasReportData && string.Equals(key, "payment-performance", StringComparison.Ordinal);
        IsSalesSurfaceVisible = HasReportData && string.Equals(key, "sales", StringComparison.Ordinal);
        IsAgedReceivablesSurfaceVisible = HasReportData && string.Equals(key, "aged-receivables", StringComparison.Ordinal);
        IsAgedPayablesSurfaceVisible = HasReportData && string.Equals(key, "aged-payables", StringComparison.Ordinal);
        // The aged-reports container is shown when either the receivables or the payables flag is
        // set; both of those already need report data.
        IsAgedReportsSurfaceVisible = IsAgedReceivablesSurfaceVisible || IsAgedPayablesSurfaceVisible;
        IsBankSummarySurfaceVisible = HasReportData && string.Equals(key, "bank-summary", StringComparison.Ordinal);
        IsTrialBalanceSurfaceVisible = HasReportData && string.Equals(key, "trial-balance", StringComparison.Ordinal);
        IsProfitAndLossSurfaceVisible = HasReportData && string.Equals(key, "profit-and-loss", StringComparison.Ordinal);
        IsBalanceSheetSurfaceVisible = HasReportData && string.Equals(key, "balance-sheet", StringComparison.Ordinal);
        // From here on the flags do not check HasReportData, so these surfaces open without a
        // loaded workspace.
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
        // True unless one of the thirteen non-report surfaces above is selected. Report keys shown
        // without data and unknown keys both leave it true. Example: "settings" gives false, and
        // "bank-summary" with no data gives true even though the bank summary flag is false.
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
    /// Returns true when the key is handled here and false for any key outside the switch. Import
    /// and export commands start without waiting; purge runs synchronously. Every case that needs
    /// data returns true even when no workspace is loaded, after it sets a status message that says
    /// so.
    /// </summary>
    private bool TryRouteNavigationItem(string key, string title)
    {
        switch (key)
        {
            case "import-data":
                // Discarding the returned task lets navigation return at once while the import
                // runs in the background.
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
                PurgeImportedDataCommand.Execute(null);
                return true;
            // No selection changes in this case. Only the status text differs, depending on
            // whether report data is loaded.
            case "org-details":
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
    /// Shows the quick-search popup even without report data and refreshes the global results so
    /// they match the current search text. The status text then tells the user whether there is
    /// anything to search.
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
        // Goes through SelectNavigationKey with its own status text rather than through the
        // routing switch.
        SelectNavigationKey("org-details", "Organisation details opened.");
    }

    [RelayCommand]
    private void OpenGardeVoMetadata()
    {
        SelectNavigationKey("cc-metadata", "GardeVo metadata opened.");
    }

    /// <summary>
    /// Returns true in every branch, because a status message is always set, whether the workspace
    /// is empty, the section is missing or the section was found. The name match is ordinal, and
    /// the first matching section wins.
    /// </summary>
    private bool TrySelectSectionByName(string sectionName, string title)
    {
        if (!HasReportData)
        {
            StatusMessage = $"Import or open a workspace before using {title}.";
            return true;
        }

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
    /// When no section is selected yet, the first section is selected so the status can name a
    /// table. If Sections is empty, nothing is selected and the status uses whatever
    /// SelectedTableName currently holds.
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
    /// Leaves the current selection as it is and only reports whether a row is selected to focus.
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
    /// Selects the first section when none is selected, as the data-table route does. A stored
    /// source that is empty or only whitespace counts as absent.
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
    /// The content check runs before the clipboard check, so a workspace without XML reports that
    /// even when no clipboard is attached. ConfigureAwait(true) resumes on the captured context,
    /// where the status message is then set.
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

        await CopyTextAsync(SourceXmlContent).ConfigureAwait(true);
        StatusMessage = "Copied source XML to clipboard.";
    }

    /// <summary>
    /// The protected-package permission is checked first, so a package that forbids document
    /// exports stops before the content and picker checks. The suggested name is the sanitized
    /// workspace name followed by "-source.xml". A null destination from the picker is treated as a
    /// cancellation. With await using, the stream is disposed after the write finishes or fails.
    /// </summary>
    [RelayCommand]
    private async Task ExportSourceXmlAsync(CancellationToken cancellationToken)
    {
        if (!EnsureProtectedPermission(
            _protectedPackagePermissions.AllowDocumentExports,
            "Source XML export"))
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

        var suggestedFileName = $"{SanitizeFileName(WorkspaceName)}-source.xml";
        await using var destination = await PickDocumentDestinationAsync(
            suggestedFileName,
            "Export Source XML",
            "xml",
            "text/xml",
            cancellationToken).ConfigureAwait(true);

        if (destination is null)
        {
            StatusMessage = "Source XML export cancelled.";
            return;
        }

        // Encoding.UTF8.GetBytes writes no byte-order mark, so the file holds only the encoded XML
        // text.
        var bytes = Encoding.UTF8.GetBytes(SourceXmlContent);
        await destination.WriteAsync(bytes, cancellationToken).ConfigureAwait(true);
        StatusMessage = "Exported source XML.";
    }

    /// <summary>
    /// Thin wrapper: the label is used only to build the status messages in OpenConfiguredUrlAsync.
    /// </summary>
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

    /// <summary>
    /// Copies through CopyConfiguredUrlAsync, which checks the clipboard and the URL before
    /// copying.
    /// </summary>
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
    /// Both URLs must pass normalization, and the check short-circuits, so an invalid registration
    /// URL means the home URL is not checked. If either fails, neither property changes and nothing
    /// is saved. The normalized values are written back before saving, so the settings file holds
    /// the normalized form.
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

        RegistrationUrl = normalizedRegistrationUrl;
        GardeVoHomeUrl = normalizedGardeVoHomeUrl;
        SaveAppLinkSettingsFile();
        StatusMessage = "Saved app link settings.";
    }

    /// <summary>
    /// Restores both defaults and saves them immediately, without running them through URL
    /// normalization.
    /// </summary>
    [RelayCommand]
    private void ResetAppLinkSettings()
    {
        RegistrationUrl = DefaultRegistrationUrl;
        GardeVoHomeUrl = DefaultGardeVoHomeUrl;
        SaveAppLinkSettingsFile();
        StatusMessage = "Reset app link settings.";
    }

    /// <summary>
    /// Only the subject is required; an empty body is saved as it is, because the bound values are
    /// written without further changes.
    /// </summary>
    [RelayCommand]
    private void SaveEmailTemplateSettings()
    {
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
    /// A null group is ignored. While the menu is pinned, the group's open state is left alone, but
    /// ApplyNavigationMenuVisibility still runs so the menu reflects the current pin state.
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
    /// Clears the state tied to the open workspace: database path, passphrase, batch timeline,
    /// attachment matches, narrative tokens and saved column orders. The dictionaries are replaced
    /// with new instances rather than cleared; the attachment map uses the default comparer and the
    /// token map uses ordinal. Filters are reset before the empty data loads. The status is set
    /// again last, so it stays the close message even if navigating to the default item changed it.
    /// </summary>
    [RelayCommand]
    private void CloseWorkspace()
    {
        ResetImportFilters();
        _currentWorkspaceDatabasePath = null;
        _currentWorkspacePassphrase = null;
        _currentBatchTimeline = null;
        _attachmentMatches = new Dictionary<string, string>();
        _importedNarrativeTokens = new Dictionary<string, string>(StringComparer.Ordinal);
        _columnOrderBySection.Clear();
        LoadReportData(
            ReportData.Empty,
            "No workspace loaded",
            "Workspace closed. Recent workspaces are preserved.");
        ApplyWorkspacePrivacyPreferences(null);
        SelectNavigationItem(_defaultItem);
        StatusMessage = "Workspace closed. Recent workspaces are preserved.";
    }

    /// <summary>
    /// Runs the same sequence as CloseWorkspace; only the title and status texts differ.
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
        LoadReportData(
            ReportData.Empty,
            "No workspace loaded",
            "Purge complete - all data has been removed. No records remain.");
        ApplyWorkspacePrivacyPreferences(null);
        SelectNavigationItem(_defaultItem);
        StatusMessage = "Purge complete - all data has been removed. No records remain.";
    }

    /// <summary>
    /// Puts every report's filter, search, sort and narrative input back to its starting value.
    /// Several defaults are exact strings rather than blanks: "All", "ALL", "Missing", "business",
    /// "severity" and "business-owner". The narrative key and any generated story text are also
    /// cleared, so they do not carry over to the next workspace.
    /// </summary>
    private void ResetImportFilters()
    {
        TableFilterText = "";
        SelectedColumnFilter = "";
        ColumnFilterText = "";
        GlobalSearchText = "";
        SaveSearchName = "";
        ClearAdvancedSearch();
        BankSummaryFeature.ResetFilters();
        TrialBalanceFeature.ResetFilters();
        ProfitAndLossDateFrom = "";
        ProfitAndLossDateTo = "";
        SelectedProfitAndLossSourceType = "All";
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
        SelectedTransactionTrailViewMode = "business";
        TransactionTrailViewModeSummary = "Commercial lifecycle view";
        NarrativeTimelineSearchText = "";
        // FirstOrDefault gives null when the contact list is empty.
        SelectedNarrativeTimelineContact = NarrativeTimelineContacts.FirstOrDefault();
        NarrativeTimelineDateFrom = null;
        NarrativeTimelineDateTo = null;
        // Paging restarts at 1, the first page.
        NarrativeTimelineCurrentPage = 1;
        NarrativeTimelineShareInput = "";
        AreNarrativeNamesRevealed = false;
        NarrativeTimelineFocusedSection = "";
        NarrativeTimelineFocusedRecordId = "";
        NarrativeTimelineFocusLabel = "Dataset narrative";
        IsNarrativeSingleRecordMode = false;
        SelectedNarrativeStoryAudience = "business-owner";
        IncludeNarrativeHistoryNotesInStory = false;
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
        // The sort field, the direction and the summary text are set separately here, so they must
        // be changed together to keep the summary accurate.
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

    /// <summary>
    /// Normalizes the theme before saving, so the file receives the normalized value, and then
    /// applies the preferences to the running UI.
    /// </summary>
    [RelayCommand]
    private void SaveAppearancePreferences()
    {
        SelectedAppearanceTheme = NormalizeAppearanceTheme(SelectedAppearanceTheme);
        SaveAppearancePreferencesFile();
        ApplyAppearancePreferences();
        StatusMessage = "Saved appearance preferences.";
    }

    /// <summary>
    /// Defaults are the System theme, greyscale off and row colour coding on. They are saved before
    /// they are applied, as in the save command.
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
    /// The launcher check comes before the URL check, so a missing launcher is reported even for an
    /// invalid URL. The normalized form is only opened, not written back to the setting. The
    /// null-forgiving operator relies on TryNormalizeHttpUrl having succeeded.
    /// </summary>
    private async Task OpenConfiguredUrlAsync(string? url, string label)
    {
        if (OpenExternalUriAsync is null)
        {
            StatusMessage = $"{label} handoff is unavailable until the desktop launcher is attached.";
            return;
        }

        if (!TryNormalizeHttpUrl(url, out var normalized))
        {
            StatusMessage = $"Use an absolute https:// or http:// URL for {label}.";
            return;
        }

        await OpenExternalUriAsync(normalized!).ConfigureAwait(true);
        StatusMessage = $"Opened {label}.";
    }

    /// <summary>
    /// Same order as opening: the clipboard check comes first, then normalization, and only the
    /// normalized text is copied.
    /// </summary>
    private async Task CopyConfiguredUrlAsync(string? url, string label)
    {
        if (CopyTextAsync is null)
        {
            StatusMessage = $"{label} copy is unavailable until the desktop clipboard is attached.";
            return;
        }

        if (!TryNormalizeHttpUrl(url, out var normalized))
        {
            StatusMessage = $"Use an absolute https:// or http:// URL for {label}.";
            return;
        }

        await CopyTextAsync(normalized!).ConfigureAwait(true);
        StatusMessage = $"Copied {label}.";
    }

    /// <summary>
    /// Opens a URL stored in a record field. A null field is ignored without a message, and the
    /// value must pass TryNormalizeHttpUrl before the launcher gets it. The status names the field
    /// that was opened.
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

        if (!TryNormalizeHttpUrl(field.Value, out var normalized))
        {
            StatusMessage = "Only absolute https:// or http:// record URLs can be opened.";
            return;
        }

        await OpenExternalUriAsync(normalized!).ConfigureAwait(true);
        StatusMessage = $"Opened {field.Name} URL.";
    }

    /// <summary>
    /// Same flow for a table preview cell. The status falls back to a generic message when the cell
    /// has no header text.
    /// </summary>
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

        if (!TryNormalizeHttpUrl(cell.Value, out var normalized))
        {
            StatusMessage = "Only absolute https:// or http:// table URLs can be opened.";
            return;
        }

        await OpenExternalUriAsync(normalized!).ConfigureAwait(true);
        StatusMessage = string.IsNullOrWhiteSpace(cell.Header) ? "Opened table URL." : $"Opened {cell.Header} URL.";
    }

    /// <summary>
    /// Copies the FeedbackEmailAddress value. The status text is fixed and does not read that
    /// property.
    /// </summary>
    [RelayCommand]
    private async Task CopyFeedbackEmailAsync()
    {
        if (CopyTextAsync is null)
        {
            StatusMessage = "Feedback email is unavailable until the desktop clipboard is attached.";
            return;
        }

        await CopyTextAsync(FeedbackEmailAddress).ConfigureAwait(true);
        StatusMessage = "Copied support@vendor.example to clipboard.";
    }

    /// <summary>
    /// The mailto URI comes from BuildFeedbackMailtoUri and goes to the launcher as built.
    /// </summary>
    [RelayCommand]
    private async Task OpenFeedbackEmailAsync()
    {
        if (OpenExternalUriAsync is null)
        {
            StatusMessage = "Feedback email handoff is unavailable until the desktop launcher is attached.";
            return;
        }

        await OpenExternalUriAsync(BuildFeedbackMailtoUri()).ConfigureAwait(true);
        StatusMessage = "Opened feedback email handoff.";
    }

    /// <summary>
    /// Copies the text built by BuildFeedbackDiagnosticSummary when the command runs.
    /// </summary>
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
    /// Reference equality marks only the given instance as selected and clears every other persona.
    /// A persona that is not in FeatureGuidePersonas still becomes SelectedFeatureGuidePersona, but
    /// then no list item is flagged.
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

    /// <summary>
    /// The file name carries a local-time stamp of eight date digits, a hyphen and six time digits,
    /// so repeated exports get different names that sort by time.
    /// </summary>
    [RelayCommand]
    private async Task ExportFeatureAnalysisRtfAsync(CancellationToken cancellationToken)
    {
        if (PickDocumentDestinationAsync is null)
        {
            StatusMessage = "Feature Analysis RTF export is unavailable until a save picker is attached.";
            return;
        }

        var suggestedFileName = $"gardevo-backapp-features-{DateTime.Now:yyyyMMdd-HHmmss}.rtf";
        await using var destination = await PickDocumentDestinationAsync(
            suggestedFileName,
            "Export Feature Analysis RTF",
            "rtf",
            "application/rtf",
            cancellationToken).ConfigureAwait(true);

        if (destination is null)
        {
            StatusMessage = "Feature Analysis RTF export cancelled.";
            return;
        }

        // The RTF text is built from the current FeatureAnalysisSections when the export runs and
        // is written as UTF-8 bytes.
        var bytes = Encoding.UTF8.GetBytes(BuildFeatureAnalysisRtf(FeatureAnalysisSections));
        await destination.WriteAsync(bytes, cancellationToken).ConfigureAwait(true);
        StatusMessage = "Exported Feature Analysis RTF.";
    }

    /// <summary>
    /// The plain-text form is built from AuditExploreNarrativeGroups when the command runs.
    /// </summary>
    [RelayCommand]
    private async Task CopyAuditExploreNarrativesAsync()
    {
        if (CopyTextAsync is null)
        {
            StatusMessage = "Audit & Explore narrative copy is unavailable until the desktop clipboard is attached.";
            return;
        }

        await CopyTextAsync(BuildAuditExploreNarrativesPlainText(AuditExploreNarrativeGroups)).ConfigureAwait(true);
        StatusMessage = "Copied Audit & Explore narratives to clipboard.";
    }

    /// <summary>
    /// Mirrors the feature-analysis export, with its own file prefix and a document built from the
    /// narrative groups.
    /// </summary>
    [RelayCommand]
    private async Task ExportAuditExploreNarrativesRtfAsync(CancellationToken cancellationToken)
    {
        if (PickDocumentDestinationAsync is null)
        {
            StatusMessage = "Audit & Explore narrative RTF export is unavailable until a save picker is attached.";
            return;
        }

        var suggestedFileName = $"audit-explore-narratives-{DateTime.Now:yyyyMMdd-HHmmss}.rtf";
        await using var destination = await PickDocumentDestinationAsync(
            suggestedFileName,
            "Export Audit & Explore Narratives RTF",
            "rtf",
            "application/rtf",
            cancellationToken).ConfigureAwait(true);

        if (destination is null)
        {
            StatusMessage = "Audit & Explore narrative RTF export cancelled.";
            return;
        }

        var bytes = Encoding.UTF8.GetBytes(BuildAuditExploreNarrativesRtf(AuditExploreNarrativeGroups));
        await destination.WriteAsync(bytes, cancellationToken).ConfigureAwait(true);
        StatusMessage = "Exported Audit & Explore narratives RTF.";
    }

    /// <summary>
    /// The selected persona is read once into a local, so the copied text and the status refer to
    /// the same persona throughout the await. The persona check comes before the clipboard check.
    /// </summary>
    [RelayCommand]
    private async Task CopyFeatureGuidePersonaAsync()
    {
        var persona = SelectedFeatureGuidePersona;
        if (persona is null)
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

    /// <summary>
    /// The file name uses the sanitized persona Id plus a timestamp, while the dialog title uses
    /// the display Label. As with the copy command, a missing persona is reported before a missing
    /// picker.
    /// </summary>
    [RelayCommand]
    private async Task ExportFeatureGuidePersonaRtfAsync(CancellationToken cancellationToken)
    {
        var persona = SelectedFeatureGuidePersona;
        if (persona is null)
        {
            StatusMessage = "Select a role before exporting features.";
            return;
        }

        if (PickDocumentDestinationAsync is null)
        {
            StatusMessage = "Feature guide RTF export is unavailable until a save picker is attached.";
            return;
        }

        var suggestedFileName = $"features-{SanitizeFileName(persona.Id)}-{DateTime.Now:yyyyMMdd-HHmmss}.rtf";
        await using var destination = await PickDocumentDestinationAsync(
            suggestedFileName,
            $"Export {persona.Label} Feature Guide",
            "rtf",
            "application/rtf",
            cancellationToken).ConfigureAwait(true);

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
