/*
 * Keeps small per-user settings in JSON files (email template, navigation pin state, onboarding
 * flags, last standalone export), shapes the navigation menu, converts saved searches to and from
 * shareable records, refreshes global and advanced search, and builds PDF models for the selected
 * report. Each loader reads its file with SavedSearchJsonOptions and falls back to defaults when
 * the JSON is malformed. Each saver writes the current property values back with the same options.
 * Search refreshes clear their collections first and then rebuild them from CurrentReportData. The
 * PDF builder picks a layout from _selectedNavigationKey.
 */
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using GardeVo.QuareVik.App.Services;
using GardeVo.QuareVik.Core;
using GardeVo.QuareVik.Export;
using GardeVo.QuareVik.Import;
using GardeVo.QuareVik.Reports;
using GardeVo.QuareVik.Storage;

namespace GardeVo.QuareVik.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// A missing file leaves the current subject and body unchanged. A blank saved subject falls
    /// back to the default. Only a null body falls back, so an empty-string body is kept as
    /// written. Only JsonException is caught, so file read errors propagate to the caller.
    /// </summary>
    private void LoadEmailTemplateSettings()
    {
        var path = GetEmailTemplateSettingsPath();
        if (!File.Exists(path))
        {
            return;
        }

        try
        {
            // JSON that is the literal null deserializes to null, and in that case neither
            // property is touched.
            var settings = JsonSerializer.Deserialize<EmailTemplateSettingsItem>(File.ReadAllText(path), SavedSearchJsonOptions);
            if (settings is not null)
            {
                EmailTemplateSubject = string.IsNullOrWhiteSpace(settings.Subject)
                    ? DefaultEmailTemplateSubject
                    : settings.Subject;
                EmailTemplateBody = settings.Body ?? DefaultEmailTemplateBody;
            }
        }
        catch (JsonException)
        {
            // Unlike the missing-file case, unreadable JSON actively resets both values to their
            // defaults.
            EmailTemplateSubject = DefaultEmailTemplateSubject;
            EmailTemplateBody = DefaultEmailTemplateBody;
        }
    }

    /// <summary>
    /// The subject is trimmed but the body is stored untrimmed. A whitespace-only body is replaced
    /// by the default, so blanking the body in the UI persists the default text.
    /// </summary>
    private void SaveEmailTemplateSettingsFile()
    {
        var path = GetEmailTemplateSettingsPath();
        // File.WriteAllText does not create folders, so the parent directory is created first.
        // This is a no-op when it already exists.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var settings = new EmailTemplateSettingsItem(
            EmailTemplateSubject.Trim(),
            string.IsNullOrWhiteSpace(EmailTemplateBody) ? DefaultEmailTemplateBody : EmailTemplateBody);
        File.WriteAllText(path, JsonSerializer.Serialize(settings, SavedSearchJsonOptions));
    }

    /// <summary>
    /// _isLoadingMenuPreferences is true only while the pin property may be written from disk, and
    /// the finally block clears it even if deserialization throws. A missing file keeps the current
    /// pin value. The pin mode is still applied afterwards on every path, so the menu layout always
    /// matches IsNavigationMenuPinned.
    /// </summary>
    private void LoadMenuPreferences()
    {
        var path = GetMenuPreferencesPath();
        _isLoadingMenuPreferences = true;
        try
        {
            if (File.Exists(path))
            {
                var settings = JsonSerializer.Deserialize<MenuPreferencesItem>(File.ReadAllText(path), SavedSearchJsonOptions);
                // A null payload, or a missing or false Pinned value, all count as unpinned.
                IsNavigationMenuPinned = settings?.Pinned == true;
            }
        }
        catch (JsonException)
        {
            IsNavigationMenuPinned = false;
        }
        finally
        {
            _isLoadingMenuPreferences = false;
        }

        // This runs after the loading flag is cleared, outside the try.
        ApplyNavigationPinMode();
    }

    private void SaveMenuPreferencesFile()
    {
        var path = GetMenuPreferencesPath();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var settings = new MenuPreferencesItem(IsNavigationMenuPinned);
        File.WriteAllText(path, JsonSerializer.Serialize(settings, SavedSearchJsonOptions));
    }

    /// <summary>
    /// Uses the same flagged load pattern as the menu preferences. Both onboarding flags are read
    /// together, and a missing file leaves both as they were.
    /// </summary>
    private void LoadOnboardingPreferences()
    {
        var path = GetOnboardingPreferencesPath();
        _isLoadingOnboardingPreferences = true;
        try
        {
            if (File.Exists(path))
            {
                var settings = JsonSerializer.Deserialize<OnboardingPreferencesItem>(File.ReadAllText(path), SavedSearchJsonOptions);
                // With a null payload, both comparisons are false, so both flags reset.
                IsGettingStartedDismissed = settings?.GettingStartedDismissed == true;
                IsPrivacyNoticeAcknowledged = settings?.PrivacyNoticeAcknowledged == true;
            }
        }
        catch (JsonException)
        {
            IsGettingStartedDismissed = false;
            IsPrivacyNoticeAcknowledged = false;
        }
        finally
        {
            _isLoadingOnboardingPreferences = false;
        }
    }

    private void SaveOnboardingPreferencesFile()
    {
        var path = GetOnboardingPreferencesPath();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var settings = new OnboardingPreferencesItem(IsGettingStartedDismissed, IsPrivacyNoticeAcknowledged);
        File.WriteAllText(path, JsonSerializer.Serialize(settings, SavedSearchJsonOptions));
    }

    /// <summary>
    /// The summary is refreshed on every exit path, including when no file exists, so the label is
    /// always populated after loading. A null stored Version becomes an empty string, which the
    /// summary treats as no export recorded.
    /// </summary>
    private void LoadStandaloneExportState()
    {
        var path = GetStandaloneExportStatePath();
        if (!File.Exists(path))
        {
            UpdateStandaloneExportSummary();
            return;
        }

        try
        {
            var state = JsonSerializer.Deserialize<StandaloneExportStateItem>(File.ReadAllText(path), SavedSearchJsonOptions);
            if (state is not null)
            {
                LastStandaloneExportVersion = state.Version ?? "";
                WasLastStandaloneExportProtected = state.Protected;
            }
        }
        catch (JsonException)
        {
            LastStandaloneExportVersion = "";
            WasLastStandaloneExportProtected = false;
        }

        UpdateStandaloneExportSummary();
    }

    /// <summary>
    /// The in-memory state and the summary are updated before the file write. If writing throws,
    /// the UI still shows the new export, but the file keeps the old record.
    /// </summary>
    private void SaveStandaloneExportState(bool protectedExport)
    {
        LastStandaloneExportVersion = VersionLabel;
        WasLastStandaloneExportProtected = protectedExport;
        UpdateStandaloneExportSummary();

        var path = GetStandaloneExportStatePath();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var state = new StandaloneExportStateItem(LastStandaloneExportVersion, WasLastStandaloneExportProtected);
        File.WriteAllText(path, JsonSerializer.Serialize(state, SavedSearchJsonOptions));
    }

    /// <summary>
    /// Only the version decides whether an export is recorded. With an empty or whitespace version,
    /// the protected flag is ignored. For example, version "2.1" with the flag true gives "Last
    /// standalone export: 2.1, protected."
    /// </summary>
    private void UpdateStandaloneExportSummary()
    {
        LastStandaloneExportSummary = string.IsNullOrWhiteSpace(LastStandaloneExportVersion)
            ? "No standalone export recorded on this Mac."
            : WasLastStandaloneExportProtected
                ? $"Last standalone export: {LastStandaloneExportVersion}, protected."
                : $"Last standalone export: {LastStandaloneExportVersion}, plain HTML.";
    }

    /// <summary>
    /// When pinned, every group is forced open. When unpinned, each group's IsOpen is kept as it
    /// is. In both cases, item visibility mirrors IsOpen afterwards.
    /// </summary>
    private void ApplyNavigationMenuVisibility()
    {
        foreach (var group in NavigationGroups)
        {
            if (IsNavigationMenuPinned)
            {
                group.IsOpen = true;
            }

            group.AreItemsVisible = group.IsOpen;
        }
    }

    /// <summary>
    /// When unpinned, only the first group containing a selected item stays open. If nothing is
    /// selected, selectedGroup is null and every group closes. The visibility pass then syncs
    /// AreItemsVisible.
    /// </summary>
    private void ApplyNavigationPinMode()
    {
        var selectedGroup = NavigationGroups.FirstOrDefault(group => group.Items.Any(item => item.IsSelected));
        foreach (var group in NavigationGroups)
        {
            group.IsOpen = IsNavigationMenuPinned || ReferenceEquals(group, selectedGroup);
        }

        ApplyNavigationMenuVisibility();
    }

    private static bool TryNormalizeHttpUrl(string value, out string normalized)
    {
        normalized = "";
        if (!Uri.TryCreate(value.Trim(), UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
        {
            return false;
        }

        normalized = uri.ToString();
        return true;
    }

    /// <summary>
    /// Keeps the search's Id and normalizes its match mode. Sections and conditions are copied into
    /// new lists. Each condition gets a fresh id via ToConditionItem on every conversion.
    /// </summary>
    private static SavedSearchItem ToSavedSearchItem(SavedSearchViewModel item)
    {
        return new SavedSearchItem(
            item.Id,
            item.Name,
            item.Query,
            NormalizeMatchMode(item.MatchMode),
            item.SelectedSections.ToList(),
            item.Conditions.Select(ToConditionItem).ToList());
    }

    /// <summary>
    /// The payload carries a fixed format tag and version 1. With no argument, every entry of
    /// SavedSearches is exported.
    /// </summary>
    private SavedSearchSharePayload BuildSavedSearchSharePayload(IEnumerable<SavedSearchViewModel>? searches = null)
    {
        return new SavedSearchSharePayload(
            "quarevik-saved-searches",
            1,
            (searches ?? SavedSearches).Select(ToShareItem).ToList());
    }

    /// <summary>
    /// Unlike ToSavedSearchItem, the share form omits Id, so imported searches are not tied to the
    /// sender's identifiers.
    /// </summary>
    private static SavedSearchShareItem ToShareItem(SavedSearchViewModel item)
    {
        return new SavedSearchShareItem(
            item.Name,
            item.Query,
            NormalizeMatchMode(item.MatchMode),
            item.SelectedSections.ToList(),
            item.Conditions.Select(ToConditionItem).ToList());
    }

    /// <summary>
    /// Guid format "N" gives 32 hex digits without hyphens. Because a new one is generated per
    /// call, condition ids are not stable across saves or shares.
    /// </summary>
    private static SavedSearchConditionItem ToConditionItem(AdvancedSearchCondition condition)
    {
        return new SavedSearchConditionItem(Guid.NewGuid().ToString("N"), condition.Field, condition.Operator, condition.Value);
    }

    /// <summary>
    /// Maps the service sentinel "__any__" to its UI label. Every other field name is shown
    /// unchanged.
    /// </summary>
    private static string AdvancedFieldDisplayName(string field)
    {
        return string.Equals(field, "__any__", StringComparison.Ordinal)
            ? "Any field"
            : field;
    }

    /// <summary>
    /// Inverse of AdvancedFieldDisplayName. A null, blank, or "Any field" selection becomes
    /// "__any__", so an unset field searches all fields.
    /// </summary>
    private static string AdvancedFieldServiceName(string? field)
    {
        return string.IsNullOrWhiteSpace(field) || string.Equals(field, "Any field", StringComparison.Ordinal)
            ? "__any__"
            : field;
    }

    /// <summary>
    /// Tries three shapes in order: the wrapped share payload, a bare array of items, then a single
    /// item. A wrapped payload with a missing or empty Searches list falls through to the next
    /// shape. A JSON array makes the first attempt throw and moves on. Valid entries are filtered
    /// lazily through Where. If all three attempts fail, the result is an empty sequence rather
    /// than an exception.
    /// </summary>
    private static IEnumerable<SavedSearchShareItem> ParseImportedSavedSearches(string json)
    {
        try
        {
            var wrapped = JsonSerializer.Deserialize<SavedSearchSharePayload>(json, SavedSearchJsonOptions);
            if (wrapped?.Searches is { Count: > 0 })
            {
                return wrapped.Searches.Where(IsValidImportedSearch);
            }
        }
        catch (JsonException)
        {
        }

        try
        {
            var plainList = JsonSerializer.Deserialize<List<SavedSearchShareItem>>(json, SavedSearchJsonOptions);
            if (plainList is { Count: > 0 })
            {
                return plainList.Where(IsValidImportedSearch);
            }
        }
        catch (JsonException)
        {
        }

        try
        {
            var single = JsonSerializer.Deserialize<SavedSearchShareItem>(json, SavedSearchJsonOptions);
            // A single object counts only if it passes the same validity check. Otherwise the
            // result is empty.
            return single is not null && IsValidImportedSearch(single) ? new[] { single } : Array.Empty<SavedSearchShareItem>();
        }
        catch (JsonException)
        {
            return Array.Empty<SavedSearchShareItem>();
        }
    }

    /// <summary>
    /// An item needs a non-blank name and at least one criterion: a query, a condition, or a
    /// selected section. A named item with none of these is dropped.
    /// </summary>
    private static bool IsValidImportedSearch(SavedSearchShareItem item)
    {
        return !string.IsNullOrWhiteSpace(item.Name) &&
               (!string.IsNullOrWhiteSpace(item.Query) || item.Conditions.Count > 0 || item.SelectedSections.Count > 0);
    }

    /// <summary>
    /// Tries numbered suffixes from 2 to 999. For example, if "Overdue" and "Overdue (2)" exist,
    /// the result is "Overdue (3)". After that, it appends a UTC timestamp to the second. Matching
    /// uses whatever comparer existingNames was built with.
    /// </summary>
    private static string UniqueSavedSearchName(string desiredName, ISet<string> existingNames)
    {
        if (!existingNames.Contains(desiredName))
        {
            return desiredName;
        }

        for (var suffix = 2; suffix < 1000; suffix++)
        {
            var candidate = $"{desiredName} ({suffix})";
            if (!existingNames.Contains(candidate))
            {
                return candidate;
            }
        }

        return $"{desiredName} {DateTimeOffset.UtcNow:yyyyMMddHHmmss}";
    }

    /// <summary>
    /// Matching is case-insensitive, so "ANY" becomes "any". Null or any unrecognised value
    /// defaults to "all".
    /// </summary>
    private static string NormalizeMatchMode(string? matchMode)
    {
        return matchMode?.ToLowerInvariant() switch
        {
            "any" => "any",
            "none" => "none",
            _ => "all"
        };
    }

    /// <summary>
    /// Normalizes first, so unknown modes display as "All".
    /// </summary>
    private static string MatchModeDisplayName(string matchMode)
    {
        return NormalizeMatchMode(matchMode) switch
        {
            "any" => "Any",
            "none" => "None",
            _ => "All"
        };
    }

    /// <summary>
    /// The collections are cleared before the checks, so each early return leaves empty results and
    /// only a guidance message. The query must be at least two characters after trimming.
    /// IsPiiVisible is passed through so the service decides what may be matched.
    /// </summary>
    private void RefreshGlobalSearch()
    {
        GlobalSearchResults.Clear();
        GlobalSearchGroups.Clear();

        var query = GlobalSearchText.Trim();
        if (query.Length < 2)
        {
            GlobalSearchSummary = "Enter at least two characters to search all loaded sections.";
            return;
        }

        if (!HasReportData)
        {
            GlobalSearchSummary = "Import or open a workspace before searching.";
            return;
        }

        var matches = _globalSearchService.Search(CurrentReportData, query, IsPiiVisible);
        var resultViewModels = matches
            .Select(result => new GlobalSearchResultViewModel(result))
            .ToList();

        foreach (var result in resultViewModels)
        {
            GlobalSearchResults.Add(result);
        }

        // GroupBy keeps the order in which sections first appear in the results. totalRows counts
        // the section's current view rows, and is 0 when the table is absent.
        foreach (var group in resultViewModels.GroupBy(result => result.Section, StringComparer.Ordinal))
        {
            var totalRows = CurrentReportData.Tables.TryGetValue(group.Key, out var table)
                ? CurrentViewRows(group.Key, table).Count
                : 0;
            GlobalSearchGroups.Add(new GlobalSearchSectionGroupViewModel(group.Key, SectionDisplayName(group.Key), totalRows, group.ToList()));
        }

        var sectionCount = matches.Select(result => result.Section).Distinct(StringComparer.Ordinal).Count();
        // A count of 50 or more gets a "+" suffix. For example, 50 matches in 3 sections gives
        // "50+ results across 3 sections." A single section drops the plural "s".
        GlobalSearchSummary = matches.Count == 0
            ? $"No matches for \"{query}\"."
            : $"{matches.Count:N0}{(matches.Count >= 50 ? "+" : "")} results across {sectionCount:N0} section{(sectionCount == 1 ? "" : "s")}.";
    }

    /// <summary>
    /// Field names are converted to display names so "__any__" appears as "Any field". Sections are
    /// listed in ordinal key order, and only sections with rows are included. Each section gets the
    /// selection callback so the filter label can update. Old results are cleared, because they may
    /// refer to the previous data.
    /// </summary>
    private void RefreshAdvancedSearchOptions()
    {
        AdvancedSearchFields.Clear();
        foreach (var field in AdvancedSearchService.DiscoverFields(CurrentReportData))
        {
            AdvancedSearchFields.Add(AdvancedFieldDisplayName(field));
        }

        AdvancedSearchSections.Clear();
        foreach (var (section, table) in CurrentReportData.Tables.OrderBy(pair => pair.Key, StringComparer.Ordinal))
        {
            if (table.RowCount > 0)
            {
                AdvancedSearchSections.Add(new AdvancedSearchSectionViewModel(section, table.RowCount, OnAdvancedSearchSectionSelectionChanged));
            }
        }

        AdvancedSearchResults.Clear();
        AdvancedSearchSummary = HasReportData
            ? "Build conditions and run a field-level search."
            : "Import or open a workspace before using advanced search.";
        OnPropertyChanged(nameof(AdvancedSearchSectionFilterLabel));
    }

    /// <summary>
    /// Called by each section view model when its selection changes. The label is derived from the
    /// sections, so only a change notification is needed.
    /// </summary>
    private void OnAdvancedSearchSectionSelectionChanged()
    {
        OnPropertyChanged(nameof(AdvancedSearchSectionFilterLabel));
    }

    /// <summary>
    /// Chooses a PDF layout from the selected navigation key. Any key without a layout returns
    /// null. In each table, the column headers and the PdfRow keys use the same strings. Sales and
    /// ageing reports pass contact names through MaskedContactName. Bank and trial balance rows use
    /// account fields as they are.
    /// </summary>
    private ReportPdfDocument? BuildCurrentReportPdfDocument()
    {
        return _selectedNavigationKey switch
        {
            "sales" => new ReportPdfDocument(
                "Sales Report",
                SalesReportSummary,
                new[]
                {
                    $"Customers: {SalesReportCustomerCount}",
                    $"Invoices: {SalesReportInvoiceCount}",
                    $"Total sales: {SalesReportTotal}"
                },
                new[]
                {
                    ReportPdfSectionFromRows(
                        "Top Customers",
                        new[] { "Customer", "Invoices", "Total Sales" },
                        SalesReportCustomers.Select(customer => PdfRow(
                            ("Customer", MaskedContactName(customer.ContactName)),
                            ("Invoices", customer.InvoiceCountLabel),
                            ("Total Sales", customer.TotalSalesLabel))))
                }),
            "aged-receivables" => BuildAgeingReportPdf(
                "Aged Receivables Report",
                AgedReceivablesSummary,
                AgedReceivablesContactCount,
                AgedReceivablesCurrent,
                AgedReceivables30,
                AgedReceivablesTotal,
                AgedReceivablesContacts),
            "aged-payables" => BuildAgeingReportPdf(
                "Aged Payables Report",
                AgedPayablesSummary,
                AgedPayablesContactCount,
                AgedPayablesCurrent,
                AgedPayables30,
                AgedPayablesTotal,
                AgedPayablesContacts),
            "bank-summary" => new ReportPdfDocument(
                "Bank Summary Report",
                BankSummaryFeature.Summary,
                new[]
                {
                    $"Accounts: {BankSummaryFeature.AccountCount}",
                    $"Transactions: {BankSummaryFeature.TransactionCount}",
                    $"Received: {BankSummaryFeature.Received}",
                    $"Spent: {BankSummaryFeature.Spent}",
                    $"Net: {BankSummaryFeature.Net}"
                },
                new[]
                {
                    ReportPdfSectionFromRows(
                        "Bank Accounts",
                        new[] { "Account", "Code", "Transactions", "Received", "Spent", "Net" },
                        BankSummaryFeature.Accounts.Select(account => PdfRow(
                            ("Account", account.AccountName),
                            ("Code", account.AccountCode),
                            ("Transactions", account.TransactionCountLabel),
                            ("Received", account.ReceivedLabel),
                            ("Spent", account.SpentLabel),
                            ("Net", account.NetLabel))))
                }),
            "trial-balance" => new ReportPdfDocument(
                "Trial Balance Report",
                TrialBalanceFeature.Summary,
                new[]
                {
                    $"Accounts: {TrialBalanceFeature.AccountCount}",
                    $"Debits: {TrialBalanceFeature.Debits}",
                    $"Credits: {TrialBalanceFeature.Credits}",
                    $"Difference: {TrialBalanceFeature.Difference}",
                    $"State: {TrialBalanceFeature.State}"
                },
                new[]
                {
                    ReportPdfSectionFromRows(
                        "Accounts",
                        new[] { "Code", "Name", "Type", "Class", "Debit", "Credit", "Net", "Lines" },
                        TrialBalanceFeature.Accounts.Select(account => PdfRow(
                            ("Code", account.Code),
                            ("Name", account.Name),
                            ("Type", account.Type),
                            ("Class", account.AccountClass),
                            ("Debit", account.DebitLabel),
                            ("Credit", account.CreditLabel),
                            ("Net", account.NetLabel),
                            ("Lines", account.LineCountLabel))))
                }),
            "profit-and-loss" => BuildProfitAndLossReportPdf(),
            "balance-sheet" => BuildBalanceSheetReportPdf(),
            _ => null
        };
    }

    /// <summary>
    /// Shared by aged receivables and payables. The summary lines show only the current, 1–30 day
    /// and total figures plus the as-of date, while the contact table lists every ageing bucket.
    /// </summary>
    private ReportPdfDocument BuildAgeingReportPdf(
        string title,
        string summary,
        string contactCount,
        string current,
        string days30,
        string total,
        IEnumerable<AgeingReportContactViewModel> contacts)
    {
        // AgedReportsAsOfDate is read from the view model, not passed in, so both ageing reports
        // print the same date.
        return new ReportPdfDocument(
            title,
            summary,
            new[]
            {
                $"Contacts: {contactCount}",
                $"Current: {current}",
                $"1-30 days: {days30}",
                $"Total: {total}",
                $"As of: {AgedReportsAsOfDate}"
            },
            new[]
            {
                ReportPdfSectionFromRows(
                    "Contacts",
                    new[] { "Contact", "Invoices", "Current", "1-30", "31-60", "61-90", "90+", "Total" },
                    contacts.Select(contact => PdfRow(
                        ("Contact", MaskedContactName(contact.ContactName)),
                        ("Invoices", contact.InvoiceCountLabel),
                        ("Current", contact.CurrentLabel),
                        ("1-30", contact.Days30Label),
                        ("31-60", contact.Days60Label),
                        ("61-90", contact.Days90Label),
                        ("90+", contact.Over90Label),
                        ("Total", contact.TotalLabel))))
            });
    }
}
