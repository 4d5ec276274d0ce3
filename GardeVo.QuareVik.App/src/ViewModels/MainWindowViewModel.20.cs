/*
 * Drives five report panels of the main window: chain fractures, payment performance, back-dated
 * adjustments, tracking usage and transaction trails. Each panel follows the same pattern: an
 * options method rebuilds the panel's filter checkboxes, a build method turns the checked names
 * and search text into a service call, and a refresh method fills the visible rows and the
 * formatted summary labels from that report. Every filter entry is handed its panel's refresh
 * method, so toggling a filter rebuilds that panel's rows. Options methods read the old selection
 * before clearing the collections, so names that reappear stay checked.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GardeVo.QuareVik.Core;
using GardeVo.QuareVik.App.Services;

namespace GardeVo.QuareVik.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Rebuilds the fracture type filters while keeping the user's checks; the selection must be
    /// captured here because the Clear below discards the old filter objects.
    /// </summary>
    private void RefreshChainFractureOptions()
    {
        var selectedTypes = ChainFractureTypes
            .Where(type => type.IsSelected)
            .Select(type => type.Name)
            .ToHashSet(StringComparer.Ordinal);
        // Counts come from a report built with an empty type set and empty search text rather than
        // the current selection, so option counts are computed independently of what the user has
        // narrowed to.
        var report = _chainFractureService.Build(
            CurrentReportData,
            new HashSet<string>(StringComparer.Ordinal),
            "");

        ChainFractureTypes.Clear();
        // Options follow the service's fixed type list, so a type with no fractures still appears,
        // with a count of 0.
        foreach (var info in ChainFractureService.TypeInfos)
        {
            var count = report.Counts.TryGetValue(info.Type, out var value) ? value : 0;
            ChainFractureTypes.Add(new AttachmentReportFilterViewModel(
                info.Type,
                count,
                selectedTypes.Contains(info.Type),
                RefreshChainFractures));
        }
    }

    /// <summary>
    /// Shows at most the first 100 fractures, while the labels and summary reflect the whole
    /// report; for example 250 matches out of 400 would give 100 rows and "250 of 400 chain
    /// fractures match the current filters."
    /// </summary>
    private void RefreshChainFractures()
    {
        ChainFractureRows.Clear();
        var report = BuildChainFractureReport();
        foreach (var fracture in report.Fractures.Take(100))
        {
            ChainFractureRows.Add(new ChainFractureRowViewModel(fracture));
        }

        // N0 with the invariant culture adds thousands separators and no decimals, so 12345
        // becomes "12,345" regardless of the user's locale.
        ChainFractureTotal = report.Total.ToString("N0", CultureInfo.InvariantCulture);
        ChainFractureUnlinkedPayments = CountLabel(report, "payment-without-invoice");
        ChainFractureUnrecognisedRevenue = CountLabel(report, "invoice-without-recognition");
        ChainFractureUnpostedBills = CountLabel(report, "bill-without-recognition");
        ChainFractureOrphanCredits = CountLabel(report, "credit-without-linkage");
        // The empty message depends on Total rather than the filtered count, so filters that match
        // nothing still produce the "0 of N" wording.
        ChainFractureSummary = report.Total == 0
            ? "No chain fractures detected."
            : $"{report.Fractures.Count:N0} of {report.Total:N0} chain fractures match the current filters.";
    }

    /// <summary>
    /// Reads the current checkbox state each time it runs, so it has to be called after the filter
    /// collections are populated; with nothing checked the service receives an empty set.
    /// </summary>
    private ChainFractureReport BuildChainFractureReport()
    {
        var selectedTypes = ChainFractureTypes
            .Where(type => type.IsSelected)
            .Select(type => type.Name)
            .ToHashSet(StringComparer.Ordinal);

        return _chainFractureService.Build(CurrentReportData, selectedTypes, ChainFractureSearchText);
    }

    /// <summary>
    /// Turns a missing key into "0", so a type the report never counted shows the same text as a
    /// zero count.
    /// </summary>
    private static string CountLabel(ChainFractureReport report, string type)
    {
        return report.Counts.TryGetValue(type, out var count)
            ? count.ToString("N0", CultureInfo.InvariantCulture)
            : "0";
    }

    /// <summary>
    /// Unlike the other option builders this needs no report: ratings come from the service's fixed
    /// list and every entry carries a count of 0.
    /// </summary>
    private void RefreshPaymentPerformanceOptions()
    {
        var selectedRatings = PaymentPerformanceRatings
            .Where(rating => rating.IsSelected)
            .Select(rating => rating.Name)
            .ToHashSet(StringComparer.Ordinal);

        PaymentPerformanceRatings.Clear();
        foreach (var rating in PaymentPerformanceService.Ratings)
        {
            PaymentPerformanceRatings.Add(new AttachmentReportFilterViewModel(
                rating,
                0,
                selectedRatings.Contains(rating),
                RefreshPaymentPerformance));
        }
    }

    /// <summary>
    /// Lists at most 100 customers; the customer count, averages and outstanding total come from
    /// the full report, not from the visible rows.
    /// </summary>
    private void RefreshPaymentPerformance()
    {
        PaymentPerformanceCustomers.Clear();
        var report = BuildPaymentPerformanceReport();
        foreach (var customer in report.Customers.Take(100))
        {
            PaymentPerformanceCustomers.Add(new PaymentPerformanceCustomerViewModel(customer));
        }

        PaymentPerformanceCustomerCount = report.CustomerCount.ToString("N0", CultureInfo.InvariantCulture);
        // N1 rounds to one decimal, so an average of 12.345 days shows as "12.3"; the on-time
        // average gets the same format plus a percent sign.
        PaymentPerformanceAverageDaysToPay = report.AverageDaysToPay.ToString("N1", CultureInfo.InvariantCulture);
        PaymentPerformanceAverageOnTime = report.AverageOnTimePercent.ToString("N1", CultureInfo.InvariantCulture) + "%";
        // N2 keeps two decimals with separators, so 1234.5 shows as "1,234.50".
        PaymentPerformanceTotalOutstanding = report.TotalOutstanding.ToString("N2", CultureInfo.InvariantCulture);
        PaymentPerformanceSummary = report.CustomerCount == 0
            ? "No receivable invoice payment performance data found."
            : $"{report.CustomerCount:N0} customers match the current payment performance filters.";
    }

    /// <summary>
    /// Passes the date range, search text and checked ratings together, so a change to any of them
    /// takes effect only when a refresh calls this again.
    /// </summary>
    private PaymentPerformanceReport BuildPaymentPerformanceReport()
    {
        var selectedRatings = PaymentPerformanceRatings
            .Where(rating => rating.IsSelected)
            .Select(rating => rating.Name)
            .ToHashSet(StringComparer.Ordinal);

        return _paymentPerformanceService.Build(
            CurrentReportData,
            PaymentPerformanceDateFrom,
            PaymentPerformanceDateTo,
            PaymentPerformanceSearchText,
            selectedRatings);
    }

    /// <summary>
    /// All three selections are captured before any collection is cleared, since each Clear throws
    /// away the filter objects that hold IsSelected.
    /// </summary>
    private void RefreshBackDatedOptions()
    {
        var selectedRiskBands = BackDatedRiskBands
            .Where(band => band.IsSelected)
            .Select(band => band.Name)
            .ToHashSet(StringComparer.Ordinal);
        var selectedReasons = BackDatedReasons
            .Where(reason => reason.IsSelected)
            .Select(reason => reason.Name)
            .ToHashSet(StringComparer.Ordinal);
        var selectedSections = BackDatedSections
            .Where(section => section.IsSelected)
            .Select(section => section.Name)
            .ToHashSet(StringComparer.Ordinal);
        // Builds an unfiltered report with empty search, empty sets and null in place of the batch
        // timeline used by the filtered build, so the counts on every option are independent of
        // the current filters.
        var report = _backDatedAdjustmentService.Build(
            CurrentReportData,
            "",
            new HashSet<string>(StringComparer.Ordinal),
            new HashSet<string>(StringComparer.Ordinal),
            new HashSet<string>(StringComparer.Ordinal),
            null);

        BackDatedRiskBands.Clear();
        // Risk bands use this fixed four-item order and always appear even when their count is 0,
        // unlike reasons and sections below.
        foreach (var band in new[] { "critical", "high", "medium", "low" })
        {
            var count = report.CountsByRiskBand.TryGetValue(band, out var value) ? value : 0;
            BackDatedRiskBands.Add(new AttachmentReportFilterViewModel(
                band,
                count,
                selectedRiskBands.Contains(band),
                RefreshBackDatedAdjustments));
        }

        BackDatedReasons.Clear();
        // Reasons and sections come only from keys present in the report, sorted ordinally, so a
        // previously checked name that no longer occurs is dropped along with its selection.
        foreach (var reason in report.CountsByReason.Keys.OrderBy(value => value, StringComparer.Ordinal))
        {
            BackDatedReasons.Add(new AttachmentReportFilterViewModel(
                reason,
                report.CountsByReason[reason],
                selectedReasons.Contains(reason),
                RefreshBackDatedAdjustments));
        }

        BackDatedSections.Clear();
        foreach (var section in report.CountsBySection.Keys.OrderBy(value => value, StringComparer.Ordinal))
        {
            BackDatedSections.Add(new AttachmentReportFilterViewModel(
                section,
                report.CountsBySection[section],
                selectedSections.Contains(section),
                RefreshBackDatedAdjustments));
        }
    }

    /// <summary>
    /// Caps the flag list at 100 rows; the total label uses the filtered flag count while the
    /// summary compares that count with TotalFlags.
    /// </summary>
    private void RefreshBackDatedAdjustments()
    {
        BackDatedFlags.Clear();
        var report = BuildBackDatedAdjustmentReport();
        foreach (var flag in report.Flags.Take(100))
        {
            BackDatedFlags.Add(new BackDatedFlagViewModel(flag));
        }

        BackDatedTotalFlags = report.Flags.Count.ToString("N0", CultureInfo.InvariantCulture);
        BackDatedCriticalFlags = CountLabel(report.CountsByRiskBand, "critical");
        BackDatedHighFlags = CountLabel(report.CountsByRiskBand, "high");
        BackDatedMediumFlags = CountLabel(report.CountsByRiskBand, "medium");
        BackDatedLowFlags = CountLabel(report.CountsByRiskBand, "low");
        BackDatedSummary = report.TotalFlags == 0
            ? "No back-dated activity detected."
            : $"{report.Flags.Count:N0} of {report.TotalFlags:N0} back-dated flags match the current filters.";
    }

    /// <summary>
    /// The batch timeline field is passed through here but not in the options build, so only the
    /// displayed flags depend on it.
    /// </summary>
    private BackDatedAdjustmentReport BuildBackDatedAdjustmentReport()
    {
        var selectedRiskBands = BackDatedRiskBands
            .Where(band => band.IsSelected)
            .Select(band => band.Name)
            .ToHashSet(StringComparer.Ordinal);
        var selectedReasons = BackDatedReasons
            .Where(reason => reason.IsSelected)
            .Select(reason => reason.Name)
            .ToHashSet(StringComparer.Ordinal);
        var selectedSections = BackDatedSections
            .Where(section => section.IsSelected)
            .Select(section => section.Name)
            .ToHashSet(StringComparer.Ordinal);

        return _backDatedAdjustmentService.Build(
            CurrentReportData,
            BackDatedSearchText,
            selectedRiskBands,
            selectedReasons,
            selectedSections,
            _currentBatchTimeline);
    }

    /// <summary>
    /// Category options list only categories the unfiltered report counted, in ordinal order, each
    /// keeping its check if the name matches a previously selected one.
    /// </summary>
    private void RefreshTrackingUsageOptions()
    {
        var selectedCategories = TrackingUsageCategories
            .Where(category => category.IsSelected)
            .Select(category => category.Name)
            .ToHashSet(StringComparer.Ordinal);
        var report = _trackingUsageService.Build(
            CurrentReportData,
            "",
            new HashSet<string>(StringComparer.Ordinal));

        TrackingUsageCategories.Clear();
        foreach (var category in report.CategoryCounts.Keys.OrderBy(value => value, StringComparer.Ordinal))
        {
            TrackingUsageCategories.Add(new AttachmentReportFilterViewModel(
                category,
                report.CategoryCounts[category],
                selectedCategories.Contains(category),
                RefreshTrackingUsage));
        }
    }

    /// <summary>
    /// Shows up to 60 option groups; the slot, group, line-item and amount labels use report
    /// totals, and the empty message is keyed on TotalSlots.
    /// </summary>
    private void RefreshTrackingUsage()
    {
        TrackingUsageGroups.Clear();
        var report = BuildTrackingUsageReport();
        foreach (var group in report.Groups.Take(60))
        {
            TrackingUsageGroups.Add(new TrackingUsageGroupViewModel(group));
        }

        TrackingUsageSlots = report.TotalSlots.ToString("N0", CultureInfo.InvariantCulture);
        TrackingUsageOptions = report.TotalGroups.ToString("N0", CultureInfo.InvariantCulture);
        TrackingUsageTrackedLineItems = report.TrackedLineItems.ToString("N0", CultureInfo.InvariantCulture);
        TrackingUsageNetAmount = report.TotalAmount.ToString("N2", CultureInfo.InvariantCulture);
        TrackingUsageSummary = report.TotalSlots == 0
            ? "No tracked line items in this backup."
            : $"{report.Groups.Count:N0} of {report.TotalGroups:N0} tracking option groups match the current filters.";
        // Must run after the groups are rebuilt, because the label is computed from the new
        // collection's expansion state.
        RefreshTrackingUsageExpandAllLabel();
    }

    private TrackingUsageReport BuildTrackingUsageReport()
    {
        var selectedCategories = TrackingUsageCategories
            .Where(category => category.IsSelected)
            .Select(category => category.Name)
            .ToHashSet(StringComparer.Ordinal);

        return _trackingUsageService.Build(
            CurrentReportData,
            TrackingUsageSearchText,
            selectedCategories);
    }

    /// <summary>
    /// The Count check matters because All returns true on an empty collection; without it an empty
    /// panel would offer "Collapse All".
    /// </summary>
    private void RefreshTrackingUsageExpandAllLabel()
    {
        TrackingUsageExpandAllLabel = TrackingUsageGroups.Count > 0 &&
            TrackingUsageGroups.All(group => group.IsExpanded)
            ? "Collapse All"
            : "Expand All";
    }

    /// <summary>
    /// The count report uses the current view mode, because the set of transaction types offered
    /// depends on it.
    /// </summary>
    private void RefreshTransactionTrailOptions()
    {
        var selectedStatuses = TransactionTrailStatuses
            .Where(status => status.IsSelected)
            .Select(status => status.Name)
            .ToHashSet(StringComparer.Ordinal);
        var selectedTypes = TransactionTrailTypes
            .Where(type => type.IsSelected)
            .Select(type => type.Name)
            .ToHashSet(StringComparer.Ordinal);
        var report = _transactionTrailService.Build(
            CurrentReportData,
            "",
            new HashSet<string>(StringComparer.Ordinal),
            new HashSet<string>(StringComparer.Ordinal),
            SelectedTransactionTrailViewMode);

        TransactionTrailStatuses.Clear();
        // Every status from the service list is shown, even with a count of 0.
        foreach (var status in TransactionTrailService.Statuses)
        {
            var count = report.StatusCounts.TryGetValue(status, out var value) ? value : 0;
            TransactionTrailStatuses.Add(new AttachmentReportFilterViewModel(
                status,
                count,
                selectedStatuses.Contains(status),
                RefreshTransactionTrail));
        }

        TransactionTrailTypes.Clear();
        foreach (var type in TransactionTrailService.TypesForViewMode(SelectedTransactionTrailViewMode))
        {
            var count = report.TypeCounts.TryGetValue(type, out var value) ? value : 0;
            // Types with no chains in the current view mode are skipped, so a checked type that
            // drops to 0 loses its entry and its selection, and the next build no longer filters
            // on it.
            if (count == 0)
            {
                continue;
            }

            TransactionTrailTypes.Add(new AttachmentReportFilterViewModel(
                type,
                count,
                selectedTypes.Contains(type),
                RefreshTransactionTrail));
        }
    }

    /// <summary>
    /// Only the first 50 chains become rows; the complete, partial and orphaned counts and the
    /// value total are taken from the report as a whole.
    /// </summary>
    private void RefreshTransactionTrail()
    {
        TransactionTrailChains.Clear();
        var report = BuildTransactionTrailReport();
        foreach (var chain in report.Chains.Take(50))
        {
            TransactionTrailChains.Add(new TransactionChainViewModel(chain));
        }

        TransactionTrailTotalChains = report.TotalChains.ToString("N0", CultureInfo.InvariantCulture);
        TransactionTrailCompleteChains = report.CompleteChains.ToString("N0", CultureInfo.InvariantCulture);
        TransactionTrailPartialChains = report.PartialChains.ToString("N0", CultureInfo.InvariantCulture);
        TransactionTrailOrphanedChains = report.OrphanedChains.ToString("N0", CultureInfo.InvariantCulture);
        TransactionTrailTotalValue = report.TotalValue.ToString("N2", CultureInfo.InvariantCulture);
        TransactionTrailSummary = report.TotalChains == 0
            ? "No transaction trails found in this backup."
            : $"{report.Chains.Count:N0} of {report.TotalChains:N0} transaction trails match the current filters.";
    }

    /// <summary>
    /// Statuses, types, search text and view mode all feed one call, so switching the view mode
    /// should be followed by an options refresh so the type filters match the new mode.
    /// </summary>
    private TransactionTrailReport BuildTransactionTrailReport()
    {
        var selectedStatuses = TransactionTrailStatuses
            .Where(status => status.IsSelected)
            .Select(status => status.Name)
            .ToHashSet(StringComparer.Ordinal);
        var selectedTypes = TransactionTrailTypes
            .Where(type => type.IsSelected)
            .Select(type => type.Name)
            .ToHashSet(StringComparer.Ordinal);

        return _transactionTrailService.Build(
            CurrentReportData,
            TransactionTrailSearchText,
            selectedStatuses,
            selectedTypes,
            SelectedTransactionTrailViewMode);
    }
}
