/*
 * Turns the loaded CurrentReportData into display state for the profit and loss compare and
 * monthly views, the balance sheet, the attachment compliance report, the document attachment
 * export preview and the attachment folder browser. Each refresh method asks a report service for
 * a result or reads the Attachments table directly, clears and refills the matching observable
 * collections, and formats totals with the invariant culture. The attachment methods share
 * _attachmentMatches, which maps an attachment id to a local file path. The two tree views are
 * flattened into a list of rows, each with a depth and a path id, and the expanded-folder sets
 * decide which child rows are emitted.
 */
using Avalonia.Controls;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using GardeVo.QuareVik.App.Services;
using GardeVo.QuareVik.Core;
using GardeVo.QuareVik.Export;
using GardeVo.QuareVik.Import;
using GardeVo.QuareVik.Storage;

namespace GardeVo.QuareVik.App.ViewModels
{
    public partial class MainWindowViewModel : ViewModelBase
    {
        private HashSet<string> ProfitAndLossSourceTypeFilter()
        {
            // Both an empty selection and "All" produce an empty ordinal set; any other value
            // produces a one-element set holding exactly that source type.
            return SelectedProfitAndLossSourceType is "" or "All"
                ? new HashSet<string>(StringComparer.Ordinal)
                : new HashSet<string>([SelectedProfitAndLossSourceType], StringComparer.Ordinal);
        }

        private void RefreshProfitAndLossCompare(
            ProfitAndLossResult periodA,
            IReadOnlySet<string> sourceTypeFilter)
        {
            // With compare mode off the service is not called and every compare field is reset to
            // a zero placeholder, so no figures from an earlier period B are left on screen.
            if (!CompareProfitAndLossPeriods)
            {
                ProfitAndLossCompareRevenue = "0.00";
                ProfitAndLossCompareExpenses = "0.00";
                ProfitAndLossCompareNetProfit = "0.00";
                ProfitAndLossRevenueVariance = "0.0%";
                ProfitAndLossExpensesVariance = "0.0%";
                ProfitAndLossNetProfitVariance = "0.0%";
                ProfitAndLossCompareSummary = "Compare mode is off.";
                return;
            }

            // Period B uses the same source-type filter as period A, so the two sets of totals are
            // filtered the same way; the raw compare dates are passed even when they are blank.
            ProfitAndLossResult periodB = _profitAndLossService.Build(
                CurrentReportData,
                ProfitAndLossCompareDateFrom,
                ProfitAndLossCompareDateTo,
                sourceTypeFilter);

            // N2 with the invariant culture gives comma thousands separators and two decimals, so
            // 1234.5 becomes "1,234.50" whatever the user's locale is.
            ProfitAndLossCompareRevenue = periodB.Totals.Revenue.ToString("N2", CultureInfo.InvariantCulture);
            ProfitAndLossCompareExpenses = periodB.Totals.Expenses.ToString("N2", CultureInfo.InvariantCulture);
            ProfitAndLossCompareNetProfit = periodB.Totals.NetProfit.ToString("N2", CultureInfo.InvariantCulture);
            // Each variance is produced by FormatVariance, with period A passed first and period B
            // second.
            ProfitAndLossRevenueVariance = FormatVariance(periodA.Totals.Revenue, periodB.Totals.Revenue);
            ProfitAndLossExpensesVariance = FormatVariance(periodA.Totals.Expenses, periodB.Totals.Expenses);
            ProfitAndLossNetProfitVariance = FormatVariance(periodA.Totals.NetProfit, periodB.Totals.NetProfit);
            // Blank compare dates are shown as "start" and "end" in the summary only; the service
            // has already received the blank values.
            string startDate = string.IsNullOrWhiteSpace(ProfitAndLossCompareDateFrom)
                ? "start"
                : ProfitAndLossCompareDateFrom;
            string endDate = string.IsNullOrWhiteSpace(ProfitAndLossCompareDateTo)
                ? "end"
                : ProfitAndLossCompareDateTo;
            ProfitAndLossCompareSummary = $"Period B: {startDate} to {endDate}.";
        }

        private void RefreshProfitAndLossMonthlyRows(IReadOnlySet<string> sourceTypeFilter)
        {
            // When the breakdown is hidden, only the summary changes and ProfitAndLossMonthlyRows
            // is left untouched.
            if (!ShowProfitAndLossMonthlyBreakdown)
            {
                ProfitAndLossMonthlySummary = "Monthly breakdown is hidden.";
                return;
            }

            IReadOnlyList<ProfitAndLossMonthlyResult> rows = _profitAndLossService.BuildMonthly(
                CurrentReportData,
                ProfitAndLossDateFrom,
                ProfitAndLossDateTo,
                sourceTypeFilter);

            // Rows are appended and this method never clears ProfitAndLossMonthlyRows, so a caller
            // that wants a fresh list must clear it before calling.
            foreach (ProfitAndLossMonthlyResult row in rows)
            {
                ProfitAndLossMonthlyRows.Add(new ProfitAndLossMonthlyViewModel(
                    row.Label,
                    row.From,
                    row.To,
                    row.Revenue,
                    row.Expenses,
                    row.NetProfit));
            }

            // The range text takes From from the first row and To from the last row, in the order
            // the service returned them; zero rows produce the prompt for dates instead.
            ProfitAndLossMonthlySummary = rows.Count == 0
                ? "Choose a From and To date to show monthly breakdown."
                : $"{rows.Count:N0} monthly periods from {rows[0].From} to {rows[^1].To}.";
        }

        private void RefreshProfitAndLossSourceTypes()
        {
            // The current selection is saved before Clear, because rebuilding the list is what
            // decides whether the selection can be kept.
            string selectedSourceType = SelectedProfitAndLossSourceType;
            ProfitAndLossSourceTypes.Clear();
            // "All" is always the first option, and the discovered source types follow it in the
            // order the service returns them.
            ProfitAndLossSourceTypes.Add("All");

            IReadOnlyList<string> sourceTypes = ProfitAndLossService.DiscoverSourceTypes(CurrentReportData);
            foreach (string sourceType in sourceTypes)
            {
                ProfitAndLossSourceTypes.Add(sourceType);
            }

            // A previously chosen type that is missing from the new data falls back to "All", so
            // the selection never points at an option that no longer exists.
            SelectedProfitAndLossSourceType = ProfitAndLossSourceTypes.Contains(selectedSourceType)
                ? selectedSourceType
                : "All";
        }

        private void RefreshBalanceSheet()
        {
            BalanceSheetAssets.Clear();
            BalanceSheetLiabilities.Clear();
            BalanceSheetEquity.Clear();

            // The balance sheet is computed as at BalanceSheetAsAtDate over the whole of
            // CurrentReportData.
            BalanceSheetResult result = _balanceSheetService.Build(CurrentReportData, BalanceSheetAsAtDate);

            RefreshBalanceSheetRows(BalanceSheetAssets, result.Assets);
            RefreshBalanceSheetRows(BalanceSheetLiabilities, result.Liabilities);
            RefreshBalanceSheetRows(BalanceSheetEquity, result.Equity);

            // Each Has/HasNo pair is set as exact opposites, so a view can bind either the list or
            // its empty-state message without a converter.
            HasBalanceSheetAssets = BalanceSheetAssets.Count > 0;
            HasNoBalanceSheetAssets = !HasBalanceSheetAssets;
            HasBalanceSheetLiabilities = BalanceSheetLiabilities.Count > 0;
            HasNoBalanceSheetLiabilities = !HasBalanceSheetLiabilities;
            HasBalanceSheetEquity = BalanceSheetEquity.Count > 0;
            HasNoBalanceSheetEquity = !HasBalanceSheetEquity;

            BalanceSheetAssetsTotal = result.Totals.Assets.ToString("N2", CultureInfo.InvariantCulture);
            BalanceSheetLiabilitiesTotal = result.Totals.Liabilities.ToString("N2", CultureInfo.InvariantCulture);
            BalanceSheetEquityTotal = result.Totals.Equity.ToString("N2", CultureInfo.InvariantCulture);
            BalanceSheetLiabilitiesAndEquityTotal = result.Totals.LiabilitiesAndEquity.ToString("N2", CultureInfo.InvariantCulture);
            BalanceSheetDifference = result.Totals.Difference.ToString("N2", CultureInfo.InvariantCulture);
            // The single Balanced flag drives both the state text and the check label, so the two
            // can never disagree.
            BalanceSheetState = result.Totals.Balanced ? "Balanced" : "Difference";
            BalanceSheetCheckLabel = result.Totals.Balanced ? "Balance Sheet Balances" : "Difference";

            // The empty message is based on the service's account counts rather than the
            // collection sizes, and it is set after the totals, so zero totals are still shown.
            if (result.Totals.AssetAccounts == 0
                && result.Totals.LiabilityAccounts == 0
                && result.Totals.EquityAccounts == 0)
            {
                BalanceSheetSummary = "No balance sheet accounts found.";
                return;
            }

            BalanceSheetSummary = $"{result.Totals.AssetAccounts:N0} asset, {result.Totals.LiabilityAccounts:N0} liability, and {result.Totals.EquityAccounts:N0} equity accounts.";
        }

        /// <summary>
        /// Clears the target collection and then wraps each account in a row view model, keeping
        /// the service's order and copying code, name, type, class, balance, line count and
        /// contributing lines.
        /// </summary>
        private static void RefreshBalanceSheetRows(
            ObservableCollection<BalanceSheetAccountViewModel> rows,
            IReadOnlyList<BalanceSheetAccount> accounts)
        {
            rows.Clear();

            foreach (BalanceSheetAccount account in accounts)
            {
                rows.Add(new BalanceSheetAccountViewModel(
                    account.Code,
                    account.Name,
                    account.Type,
                    account.AccountClass,
                    account.Balance,
                    account.LineCount,
                    account.ContributingLines));
            }
        }

        private void RefreshAttachmentComplianceReportOptions()
        {
            // Selected section and status names are captured before the filter lists are rebuilt,
            // so the user's ticks survive the refresh.
            HashSet<string> selectedSections = AttachmentReportSections
                .Where(section => section.IsSelected)
                .Select(section => section.Name)
                .ToHashSet(StringComparer.Ordinal);
            HashSet<string> selectedStatuses = AttachmentReportStatuses
                .Where(status => status.IsSelected)
                .Select(status => status.Name)
                .ToHashSet(StringComparer.Ordinal);

            // This report is built with fixed arguments that ignore the user's current filters;
            // only its AvailableSections and AvailableStatuses are used here.
            var sectionsWithAttachments = new HashSet<string>(
                AttachmentComplianceReportService.SectionsWithAttachments,
                StringComparer.Ordinal);
            AttachmentComplianceReport optionReport = _attachmentComplianceReportService.Build(
                CurrentReportData,
                "All",
                sectionsWithAttachments,
                new HashSet<string>(StringComparer.Ordinal),
                "",
                _attachmentMatches);

            AttachmentReportSections.Clear();
            foreach (string section in optionReport.AvailableSections)
            {
                // When no section was ticked before, as on first load, every section starts
                // ticked; otherwise only the sections ticked before stay ticked, so clearing every
                // tick also leads to all being ticked again.
                bool isSelected = selectedSections.Count == 0 || selectedSections.Contains(section);
                // The count shown beside a section is that table's row count, or 0 when no table
                // with that name is loaded.
                int rowCount = CurrentReportData.Tables.TryGetValue(section, out TableData? table)
                    ? table.RowCount
                    : 0;
                // RefreshAttachmentComplianceReport is passed to each filter item as its callback,
                // so the filter controls are tied to rebuilding the report.
                AttachmentReportSections.Add(new AttachmentReportFilterViewModel(
                    section,
                    rowCount,
                    isSelected,
                    RefreshAttachmentComplianceReport,
                    null));
            }

            AttachmentReportStatuses.Clear();
            foreach (string status in optionReport.AvailableStatuses)
            {
                // Statuses have no count, and unlike sections they start unticked unless they were
                // ticked before, so on first load none are ticked.
                AttachmentReportStatuses.Add(new AttachmentReportFilterViewModel(
                    status,
                    0,
                    selectedStatuses.Contains(status),
                    RefreshAttachmentComplianceReport,
                    null));
            }
        }

        private void RefreshAttachmentComplianceReport()
        {
            AttachmentReportRows.Clear();

            AttachmentComplianceReport report = BuildAttachmentComplianceReport();

            // Only the first 100 records get row view models, while the counts below use the full
            // report, so 250 matches show 100 rows and "250 records".
            foreach (AttachmentComplianceRecord row in report.Rows.Take(100))
            {
                // Each row gets UpdateAttachmentReportSelectionState so that a change on the row
                // can refresh the selection counters.
                AttachmentReportRows.Add(new AttachmentReportRowViewModel(
                    row,
                    UpdateAttachmentReportSelectionState));
            }

            AttachmentReportTotalRecords = report.Totals.TotalRecords.ToString("N0", CultureInfo.InvariantCulture);
            AttachmentReportWithAttachments = report.Totals.WithAttachments.ToString("N0", CultureInfo.InvariantCulture);
            AttachmentReportMissingAttachments = report.Totals.MissingAttachments.ToString("N0", CultureInfo.InvariantCulture);
            // N0 rounds the coverage to a whole number, so 66.7 is shown as "67%".
            AttachmentReportCoverage = $"{report.Totals.CoveragePercent:N0}%";
            // The word is singular only for exactly one record; zero is shown as "0 records".
            AttachmentReportResultCount = report.Rows.Count == 1 ? "1 record" : $"{report.Rows.Count:N0} records";
            AttachmentReportSummary = report.Totals.TotalRecords == 0
                ? "No attachment-aware records found."
                : $"{report.Totals.WithAttachments:N0} of {report.Totals.TotalRecords:N0} records have attachment evidence.";
            // The counters are recomputed last, because the row collection was just replaced and
            // older counts would describe rows that are gone.
            UpdateAttachmentReportSelectionState();
        }

        private void UpdateAttachmentReportSelectionState()
        {
            // Both counts cover only the displayed rows, at most 100, not every record in the
            // report.
            SelectableAttachmentReportRowCount = AttachmentReportRows.Count(row => row.HasLinkedAttachments);
            SelectedAttachmentReportRowCount = AttachmentReportRows.Count(row => row.IsSelected);
        }

        private void RefreshDocumentAttachmentExportPreview()
        {
            DocumentAttachmentExportPreview preview = BuildDocumentAttachmentExportPreview();
            // Only the exact, case-sensitive type "Bank Transactions" changes the noun to
            // "transaction"; every other type is counted as a document.
            string itemLabel = string.Equals(SelectedDocumentAttachmentExportType, "Bank Transactions", StringComparison.Ordinal)
                ? "transaction"
                : "document";

            // The empty message depends on AttachmentCount alone, so matching documents with no
            // attachments still show it; otherwise, for example, 1 document and 3 attachments read
            // "1 document, ... 3 attachments".
            DocumentAttachmentExportSummary = preview.AttachmentCount == 0
                ? "No document attachments match the current export filters."
                : $"{SelectedDocumentAttachmentExportType}: {preview.DocumentCount:N0} {itemLabel}{(preview.DocumentCount == 1 ? "" : "s")}, {preview.ContactCount:N0} contact folder{(preview.ContactCount == 1 ? "" : "s")}, {preview.AttachmentCount:N0} attachment{(preview.AttachmentCount == 1 ? "" : "s")}.";
            // The local and placeholder counts are shown on every refresh, including the empty
            // case.
            DocumentAttachmentExportLocalSummary = $"{preview.LocalFileCount:N0} local file{(preview.LocalFileCount == 1 ? "" : "s")}, {preview.PlaceholderCount:N0} placeholder{(preview.PlaceholderCount == 1 ? "" : "s")}";
            PopulateDocumentAttachmentExportPreviewRows(preview);
        }

        private DocumentAttachmentExportPreview BuildDocumentAttachmentExportPreview()
        {
            // The preview uses the export date range, type and contact search together with
            // _attachmentMatches, so local-file availability can be counted per item.
            return _documentAttachmentExportService.BuildPreview(
                CurrentReportData,
                DocumentAttachmentExportDateFrom,
                DocumentAttachmentExportDateTo,
                SelectedDocumentAttachmentExportType,
                DocumentAttachmentExportContactSearch,
                _attachmentMatches);
        }

        private void PopulateDocumentAttachmentExportPreviewRows(DocumentAttachmentExportPreview preview)
        {
            DocumentAttachmentExportPreviewRows.Clear();

            // Contacts are grouped and sorted by FolderKey ignoring case, so keys that differ only
            // in case share one folder, and that folder shows the first item's casing.
            foreach (IGrouping<string, DocumentAttachmentExportItem> contactGroup in preview.Items
                .GroupBy(item => item.FolderKey, StringComparer.OrdinalIgnoreCase)
                .OrderBy(group => group.Key, StringComparer.OrdinalIgnoreCase))
            {
                // The "contact:" prefix forms the row id, and that id is looked up in
                // _expandedDocumentAttachmentPreviewFolders to decide whether the folder is open.
                string contactPath = "contact:" + contactGroup.Key;
                bool contactExpanded = _expandedDocumentAttachmentPreviewFolders.Contains(contactPath);
                List<DocumentAttachmentExportItem> contactItems = contactGroup.ToList();
                int contactLocalCount = CountLocalDocumentAttachmentItems(contactItems);
                // Placeholders are counted as the items not found locally, so for 5 items with 3
                // local files the row shows 3 local and 2 placeholders.
                DocumentAttachmentExportPreviewRows.Add(new DocumentAttachmentExportPreviewRowViewModel(
                    contactPath,
                    contactGroup.Key,
                    0,
                    true,
                    contactExpanded,
                    contactItems.Count,
                    contactLocalCount,
                    contactItems.Count - contactLocalCount));

                // Collapsed contacts emit only their header row, and their month rows are skipped
                // entirely.
                if (!contactExpanded)
                {
                    continue;
                }

                // Months are grouped and sorted ordinally on the MonthYear text, so the order
                // follows the string itself rather than a parsed date.
                foreach (IGrouping<string, DocumentAttachmentExportItem> monthGroup in contactItems
                    .GroupBy(item => item.MonthYear, StringComparer.Ordinal)
                    .OrderBy(group => group.Key, StringComparer.Ordinal))
                {
                    List<DocumentAttachmentExportItem> monthItems = monthGroup.ToList();
                    int monthLocalCount = CountLocalDocumentAttachmentItems(monthItems);
                    // Month rows sit at depth 1, cannot be expanded, and include the contact key
                    // in their id so that the same month under two contacts gets two distinct ids.
                    DocumentAttachmentExportPreviewRows.Add(new DocumentAttachmentExportPreviewRowViewModel(
                        "month:" + contactGroup.Key + ":" + monthGroup.Key,
                        monthGroup.Key,
                        1,
                        false,
                        false,
                        monthItems.Count,
                        monthLocalCount,
                        monthItems.Count - monthLocalCount));
                }
            }
        }

        private int CountLocalDocumentAttachmentItems(IEnumerable<DocumentAttachmentExportItem> items)
        {
            // An item counts as local only if it has a non-blank AttachmentId, that id is in
            // _attachmentMatches, and the mapped file exists on disk at the moment of the call, so
            // each counted item costs one file-system check.
            return items.Count(item =>
                !string.IsNullOrWhiteSpace(item.AttachmentId)
                && _attachmentMatches.TryGetValue(item.AttachmentId, out string? localPath)
                && File.Exists(localPath));
        }

        private void RefreshAttachmentFolderBrowser()
        {
            AttachmentFolderBrowserRows.Clear();

            // A missing Attachments table and a table with no rows are treated the same way: no
            // root row is added and only the summary and "0 files" are set.
            if (!CurrentReportData.Tables.TryGetValue("Attachments", out TableData? attachmentTable)
                || attachmentTable.Rows.Count == 0)
            {
                AttachmentFolderBrowserSummary = "No Attachments table is loaded.";
                AttachmentFolderBrowserResultCount = "0 files";
                return;
            }

            List<AttachmentBrowserFile> files = attachmentTable.Rows
                .Select(BuildAttachmentBrowserFile)
                .ToList();

            // The search text is trimmed first, so input made only of spaces means no search.
            string search = AttachmentFolderBrowserSearchText.Trim();
            List<AttachmentBrowserFile> filteredFiles = string.IsNullOrWhiteSpace(search)
                ? files
                : files.Where(file => AttachmentBrowserFileMatches(file, search)).ToList();
            // Section and record totals are taken over all files, not the filtered ones, and
            // records are keyed by section plus parent name, so one parent name under two sections
            // counts as two records.
            int sectionCount = files.Select(file => file.Section).Distinct(StringComparer.OrdinalIgnoreCase).Count();
            int parentCount = files.Select(file => file.Section + ":" + file.ParentName).Distinct(StringComparer.OrdinalIgnoreCase).Count();
            // Here "linked locally" means a matched path exists in _attachmentMatches; whether the
            // file is actually on disk is not checked.
            int localCount = files.Count(file => !string.IsNullOrWhiteSpace(file.LocalPath));

            AttachmentFolderBrowserSummary = $"{files.Count:N0} file{(files.Count == 1 ? "" : "s")} across {sectionCount:N0} section{(sectionCount == 1 ? "" : "s")} and {parentCount:N0} record{(parentCount == 1 ? "" : "s")}. {localCount:N0} linked locally.";
            AttachmentFolderBrowserResultCount = string.IsNullOrWhiteSpace(search)
                ? $"{filteredFiles.Count:N0} file{(filteredFiles.Count == 1 ? "" : "s")}"
                : $"{filteredFiles.Count:N0} matching file{(filteredFiles.Count == 1 ? "" : "s")}";

            bool searching = !string.IsNullOrWhiteSpace(search);
            // A non-blank search opens every level, whatever the stored expansion state, so all
            // matches are visible without clicking.
            bool rootExpanded = searching || _expandedAttachmentBrowserFolders.Contains("root");
            // The root row's count is the filtered count, so during a search it shows the number
            // of matches.
            AttachmentFolderBrowserRows.Add(new AttachmentFolderBrowserNodeViewModel(
                "root",
                "Attachments",
                0,
                true,
                rootExpanded,
                filteredFiles.Count,
                "",
                "",
                "",
                "",
                0,
                "",
                ""));

            // A collapsed root shows only itself, and no section or file rows are built.
            if (!rootExpanded)
            {
                return;
            }

            // Grouping uses default case-sensitive key equality while the sort ignores case, so
            // keys that differ only in case form separate groups that sort next to each other.
            foreach (IGrouping<string, AttachmentBrowserFile> sectionGroup in filteredFiles
                .GroupBy(file => file.Section)
                .OrderBy(group => group.Key, StringComparer.OrdinalIgnoreCase))
            {
                string sectionPath = "section:" + sectionGroup.Key;
                bool sectionExpanded = searching || _expandedAttachmentBrowserFolders.Contains(sectionPath);
                AttachmentFolderBrowserRows.Add(new AttachmentFolderBrowserNodeViewModel(
                    sectionPath,
                    sectionGroup.Key,
                    1,
                    true,
                    sectionExpanded,
                    sectionGroup.Count(),
                    sectionGroup.Key,
                    "",
                    "",
                    "",
                    0,
                    "",
                    ""));

                if (!sectionExpanded)
                {
                    continue;
                }

                // Parent rows at depth 2 carry both the section and the parent name, and their
                // path includes the section so it stays unique across sections.
                foreach (IGrouping<string, AttachmentBrowserFile> parentGroup in sectionGroup
                    .GroupBy(file => file.ParentName)
                    .OrderBy(group => group.Key, StringComparer.OrdinalIgnoreCase))
                {
                    string parentPath = "parent:" + sectionGroup.Key + ":" + parentGroup.Key;
                    bool parentExpanded = searching || _expandedAttachmentBrowserFolders.Contains(parentPath);
                    AttachmentFolderBrowserRows.Add(new AttachmentFolderBrowserNodeViewModel(
                        parentPath,
                        parentGroup.Key,
                        2,
                        true,
                        parentExpanded,
                        parentGroup.Count(),
                        sectionGroup.Key,
                        parentGroup.Key,
                        "",
                        "",
                        0,
                        "",
                        ""));

                    if (!parentExpanded)
                    {
                        continue;
                    }

                    // File rows at depth 3 are leaves sorted by name ignoring case; their id joins
                    // XeroId and FileName, so two rows with the same id and name get the same id.
                    foreach (AttachmentBrowserFile file in parentGroup.OrderBy(file => file.FileName, StringComparer.OrdinalIgnoreCase))
                    {
                        AttachmentFolderBrowserRows.Add(new AttachmentFolderBrowserNodeViewModel(
                            "file:" + file.XeroId + ":" + file.FileName,
                            file.FileName,
                            3,
                            false,
                            false,
                            0,
                            file.Section,
                            file.ParentName,
                            file.FileName,
                            file.MimeType,
                            file.ContentLength,
                            file.XeroId,
                            file.LocalPath));
                    }
                }
            }
        }

        private AttachmentBrowserFile BuildAttachmentBrowserFile(IReadOnlyDictionary<string, string> row)
        {
            // XeroId is the first non-blank value among the four id columns, or empty when none
            // has a value.
            string xeroId = FirstAttachmentValue(row, "XeroId", "AttachmentID", "AttachmentId", "Id");
            // Candidates are passed to FirstNonEmpty in priority order, ending with a literal
            // default: file name, then the id, then "attachment".
            string fileName = FirstNonEmpty(FirstAttachmentValue(row, "FileName", "Name"), xeroId, "attachment");
            string section = FirstNonEmpty(FirstAttachmentValue(row, "ParentSection"), "Unknown");
            // The parent label prefers ParentName, then ParentId or ParentID, and falls back to
            // "Unnamed".
            string parentName = FirstNonEmpty(
                FirstAttachmentValue(row, "ParentName"),
                FirstAttachmentValue(row, "ParentId", "ParentID"),
                "Unnamed");
            string mimeType = FirstAttachmentValue(row, "MimeType", "ContentType");
            // A missing or non-numeric size becomes 0 through ParseLong.
            long contentLength = ParseLong(FirstAttachmentValue(row, "ContentLength", "Size"));
            // An empty id skips the lookup, and an id with no match gives an empty LocalPath
            // rather than null, so later string calls on it are valid.
            string localPath = !string.IsNullOrWhiteSpace(xeroId)
                && _attachmentMatches.TryGetValue(xeroId, out string? matchedPath)
                ? matchedPath
                : "";

            return new AttachmentBrowserFile(
                section,
                parentName,
                fileName,
                mimeType,
                contentLength,
                xeroId,
                localPath);
        }

        private static bool AttachmentBrowserFileMatches(AttachmentBrowserFile file, string search)
        {
            // Matches are case-insensitive substring checks on six fields, so "pdf" finds a
            // MimeType of "application/pdf" as well as a file named "scan.pdf".
            return file.Section.Contains(search, StringComparison.OrdinalIgnoreCase)
                || file.ParentName.Contains(search, StringComparison.OrdinalIgnoreCase)
                || file.FileName.Contains(search, StringComparison.OrdinalIgnoreCase)
                || file.MimeType.Contains(search, StringComparison.OrdinalIgnoreCase)
                || file.XeroId.Contains(search, StringComparison.OrdinalIgnoreCase)
                || file.LocalPath.Contains(search, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the value of the first listed column that exists and is not blank, so for
        /// FileName " " and Name "a.png" the result is "a.png"; it returns "" when no column
        /// qualifies.
        /// </summary>
        private static string FirstAttachmentValue(IReadOnlyDictionary<string, string> row, params string[] fields)
        {
            foreach (string field in fields)
            {
                if (row.TryGetValue(field, out string? value) && !string.IsNullOrWhiteSpace(value))
                {
                    return value;
                }
            }

            return "";
        }

        private static long ParseLong(string value)
        {
            // NumberStyles.Any with the invariant culture accepts thousands separators, so "1,024"
            // parses to 1024, while text such as "abc" or "" gives 0.
            return long.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out long result)
                ? result
                : 0;
        }
    }
}
