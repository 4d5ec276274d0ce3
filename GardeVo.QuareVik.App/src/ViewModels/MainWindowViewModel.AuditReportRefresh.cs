/*
 * Supports the main window's audit views: it builds display labels, URL-style slugs and narrative
 * exports, and refreshes four audit reports from CurrentReportData. The four reports are payment
 * audit, chain fractures, payment performance and back-dated adjustments, and each one uses two
 * methods. The options method records which filter names are selected, rebuilds the filter list,
 * restores those selections by name and gives each filter a callback to the report method. The
 * report method reads the selected names back from that list, asks its service for a filtered
 * report, shows at most 100 rows and writes counts as invariant-culture strings. The report method
 * takes its filters from the list, so the options method has to fill that list first.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.Input;
using GardeVo.QuareVik.App.Services;
using GardeVo.QuareVik.Core;
using GardeVo.QuareVik.Reports;
using GardeVo.QuareVik.Storage;
using NarrativeReports = GardeVo.QuareVik.Reports;

namespace GardeVo.QuareVik.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Returns true only for these nine names, matched exactly and case-sensitively, so
    /// "backuptype" or "_Snapshot" are not treated as provenance.
    /// </summary>
    private static bool IsSnapshotProvenanceHeader(string header) =>
        header is "_snapshot" or "_versions" or "_firstSeen" or "BackupType" or "_changeType"
            or "BackupCompletedUtc" or "GeneratedTimeStamp" or "BackupStartedUtc" or "BackupLibraryId";

    /// <summary>
    /// Only lowercase "true" and "false" become "Yes" and "No"; any other text, including "True",
    /// is returned as it is.
    /// </summary>
    private static string FormatBoolean(string value) => value switch
    {
        "true" => "Yes",
        "false" => "No",
        _ => value
    };

    /// <summary>
    /// Creates a throwaway SectionSummaryViewModel with zero counts and a false flag just to read
    /// its DisplayName.
    /// </summary>
    private static string SectionDisplayName(string sectionName) =>
        new SectionSummaryViewModel(sectionName, 0, 0, false).DisplayName;

    /// <summary>
    /// Lowercases the trimmed input, keeps ASCII letters and digits, and turns each run of other
    /// characters into a single dash. Example with maxLength 50: "  Q3 Report: Final!  " becomes
    /// "q3 report: final!", which builds "q3-report-final-", and the trailing dash is trimmed to
    /// give "q3-report-final". Empty or all-symbol input returns "".
    /// </summary>
    private static string Slugify(string value, int maxLength)
    {
        var builder = new StringBuilder();
        var lastWasDash = false;
        var normalized = value.Trim().ToLowerInvariant();

        foreach (var character in normalized)
        {
            // Only plain ASCII ranges count, so accented letters such as "é" act as separators,
            // not as letters.
            var isAllowed = character is >= 'a' and <= 'z' or >= '0' and <= '9';
            if (isAllowed)
            {
                builder.Append(character);
                lastWasDash = false;
            }
            else if (!lastWasDash && builder.Length > 0)
            {
                // A dash is only added after some kept character and never twice in a row, so the
                // result has no leading dash and no doubled dashes.
                builder.Append('-');
                lastWasDash = true;
            }

            // The length check runs after appending, so the slug stops at exactly maxLength
            // characters, possibly mid-word. With a maxLength of 1 or less, the loop still ends
            // after the first character.
            if (builder.Length >= maxLength)
            {
                break;
            }
        }

        // The trim removes a trailing dash left by a closing separator or by a cut made just after
        // a dash, so the result can be one shorter than maxLength.
        return builder.ToString().Trim('-');
    }

    /// <summary>
    /// A missing field gives "" instead of throwing, and a present value comes back trimmed.
    /// </summary>
    private static string Value(IReadOnlyDictionary<string, string> row, string field) =>
        row.TryGetValue(field, out var value) ? value.Trim() : "";
    /// <summary>
    /// Maps raw field names to column labels by exact, case-sensitive match, and returns unmapped
    /// names unchanged. Several names share one label (for example "UpdatedDateUtc" and
    /// "UpdatedDateUTC" both become "Updated", and four contact-name fields become "Contact Name"),
    /// so a label cannot be mapped back to a single header.
    /// </summary>
    internal static string DisplayHeaderLabel(string header) => header switch
    {
        "Url" => "File",
        "ContentLength" => "File Size",
        "Options" or "TrackingOptions" => "Tracking Options",
        "_snapshot" => "Last Updated",
        "_firstSeen" => "First Seen",
        "_changeType" => "Change",
        "_versions" => "Versions",
        "_snapshotCompare" => "Compare",
        "_related" => "Related",
        "_contactType" => "Type",
        "TaxType" => "Tax Rate Report Code",
        "ReportingCode" => "Reporting Code",
        "PaymentRef" => "Payment Ref",
        "CurrencyCode" => "Currency Code",
        "BankAccountNumber" => "Bank Account Number",
        "BankAccountID" => "Bank Account ID",
        "BankAccountName" => "Bank Account",
        "BankAccountCode" => "Bank Account Code",
        "SubTotal" => "Sub Total",
        "TotalTax" => "Total Tax",
        "AmountPaid" => "Paid",
        "AmountCredited" => "Credited",
        "BankAmount" => "Bank Amount",
        "_attachmentCount" or "HasAttachments" => "Attachments",
        "CreditNoteNumber" => "Credit Note #",
        "ContactName" => "Contact Name",
        "ContactNumber" => "Contact Number",
        "ContactStatus" => "Status",
        "EmailAddress" => "Email",
        "FirstName" => "First Name",
        "LastName" => "Last Name",
        "TelephonePhoneNumber" => "Phone",
        "MobilePhoneNumber" => "Mobile",
        "PhysicalAddressLine1" => "Physical Address 1",
        "PhysicalAddressLine2" => "Physical Address 2",
        "PhysicalAddressCity" => "Physical City",
        "PhysicalAddressRegion" => "Physical Region",
        "PhysicalAddressPostalCode" => "Physical Postcode",
        "PhysicalAddressCountry" => "Physical Country",
        "PostalAddressLine1" => "Postal Address 1",
        "PostalAddressLine2" => "Postal Address 2",
        "PostalAddressCity" => "Postal City",
        "PostalAddressRegion" => "Postal Region",
        "PostalAddressPostalCode" => "Postal Postcode",
        "PostalAddressCountry" => "Postal Country",
        "RemainingCredit" => "Remaining Credit",
        "SentToContact" => "Sent",
        "InvoiceNumber" or "_invoiceNumber" => "Invoice #",
        "DueDate" => "Due Date",
        "FullyPaidOnDate" => "Fully Paid Date",
        "AmountDue" => "Due",
        "JournalNumber" => "Journal #",
        "SourceType" => "Source Type",
        "JournalDate" => "Date",
        "_totalDebits" => "Total Debits",
        "_totalCredits" => "Total Credits",
        "_accountNumber" => "Account Number",
        "AccountId" => "Account ID",
        "CurrencyRate" => "Currency Rate",
        "UpdatedDateUtc" or "UpdatedDateUTC" => "Updated",
        "CreatedDateUtc" or "CreatedDateUTC" => "Created",
        "PurchaseOrderNumber" => "PO #",
        "DeliveryDate" => "Delivery Date",
        "QuoteNumber" => "Quote #",
        "ExpiryDate" => "Expiry Date",
        "ReceiptNumber" => "Receipt #",
        "Schedule_Period" => "Period",
        "Schedule_Unit" => "Unit",
        "Schedule_DueDate" => "Due Date",
        "Schedule_DueDateType" => "Due Date Type",
        "Schedule_StartDate" => "Start Date",
        "Schedule_NextScheduledDate" => "Next Scheduled",
        "Schedule_EndDate" => "End Date",
        "_quoteContactName" or "_poContactName" or "_riContactName" or "_receiptContactName" => "Contact Name",
        "_receiptUserName" => "User Name",
        "FromBankAccountCode" => "From Account Code",
        "FromBankAccountName" => "From Account",
        "FromBankTransactionID" => "From Transaction ID",
        "ToBankAccountCode" => "To Account Code",
        "ToBankAccountName" => "To Account",
        "ToBankTransactionID" => "To Transaction ID",
        "TotalAmount" => "Total Amount",
        "SortOrder" => "Sort Order",
        "PaymentDueDate" => "Payment Due Date",
        "ReportingDate" => "Reporting Date",
        "UserName" => "User Name",
        "SourceTransactionID" => "Source Transaction ID",
        "SourceLineItemID" => "Source Line Item ID",
        "TargetTransactionID" => "Target Transaction ID",
        "TargetLineItemID" => "Target Line Item ID",
        "CanApplyToAssets" => "Can Apply to Assets",
        "CanApplyToEquity" => "Can Apply to Equity",
        "CanApplyToExpenses" => "Can Apply to Expenses",
        "CanApplyToLiabilities" => "Can Apply to Liabilities",
        "CanApplyToRevenue" => "Can Apply to Revenue",
        "DisplayTaxRate" => "Display Tax Rate",
        "EffectiveRate" => "Effective Rate",
        "OrganisationRole" => "Organisation Role",
        "XeroOrganisationName" => "Organisation Name",
        "XeroOrganisationTimeZone" => "Time Zone",
        "OrganisationStatus" => "Status",
        "OrganisationEntityType" => "Entity Type",
        "OrganisationType" => "Organisation Type",
        "IsDemoCompany" => "Demo Company",
        "TenantId" => "Tenant ID",
        "TaxNumber" => "Tax Number",
        "BackupId" => "Backup ID",
        "BackupLibraryId" => "Backup Library ID",
        _ => header
    };

    private static string FirstNonEmpty(params string[] values)
    {
        // Returns the first value that is not null, empty or whitespace, without trimming it. It
        // returns "" when every value is blank or no values are passed.
        return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? "";
    }

    /// <summary>
    /// Walks IdentityFields in order and returns the first non-blank value, untrimmed, so earlier
    /// fields take priority when a row has several ids. It returns "" if none is present.
    /// </summary>
    private static string SelectedRecordId(IReadOnlyDictionary<string, string> row)
    {
        foreach (var field in IdentityFields)
        {
            if (row.TryGetValue(field, out var value) && !string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
        }

        return "";
    }

    /// <summary>
    /// Writes a Markdown heading, a UTC timestamp in round-trip "O" format and the event count,
    /// then lists events as bullets under a "##" date heading. A new heading opens whenever an
    /// event's date differs from the one before it, so events must already be in date order;
    /// unsorted input repeats the same date heading several times.
    /// </summary>
    private string EventsToNarrativeMarkdown(IReadOnlyList<NarrativeTimelineEvent> events, string title)
    {
        var lines = new List<string>
        {
            $"# {title}",
            "",
            $"_Generated {DateTimeOffset.UtcNow:O}_",
            "",
            $"Total events: {events.Count:N0}",
            ""
        };

        // Starts empty so the first event always opens a heading.
        var currentDate = "";
        foreach (var evt in events)
        {
            // Dates are compared using an invariant yyyy-MM-dd key, so the culture of the heading
            // text has no effect on grouping.
            var date = evt.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            if (!string.Equals(date, currentDate, StringComparison.Ordinal))
            {
                // Adds a blank line before each date heading so that Markdown renders it as its
                // own block.
                lines.Add("");
                // The heading uses the en-AU day-month-year long format, for example "5 March"
                // followed by the year, whatever the user's culture is.
                lines.Add($"## {evt.Date.ToString("d MMMM yyyy", CultureInfo.GetCultureInfo("en-AU"))}");
                currentDate = date;
            }

            lines.Add($"- **[{evt.EventTypeLabel}]** {RenderNarrativeSentence(evt)}");
        }

        // Joins with Environment.NewLine, so line endings follow the host operating system.
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Plain-text export that underlines the title with as many '=' characters as it has. It then
    /// writes one line per event with its en-AU date prefix, keeping the input order and adding no
    /// grouping.
    /// </summary>
    private string EventsToNarrativeText(IReadOnlyList<NarrativeTimelineEvent> events, string title)
    {
        var lines = new List<string>
        {
            title,
            new string('=', title.Length),
            "",
            $"Generated {DateTimeOffset.UtcNow:O}",
            $"Total events: {events.Count:N0}",
            ""
        };

        foreach (var evt in events)
        {
            lines.Add($"{evt.Date.ToString("d MMMM yyyy", CultureInfo.GetCultureInfo("en-AU"))} - [{evt.EventTypeLabel}] {RenderNarrativeSentence(evt)}");
        }

        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Builds the payment audit with type "ALL" and empty filters only to learn which statuses
    /// exist. It then recreates the status filters with a count of 0, and a previous selection
    /// survives only if its status still appears.
    /// </summary>
    private void RefreshPaymentAuditOptions()
    {
        // Selections must be captured before the list is cleared, because clearing discards each
        // filter's IsSelected state.
        var selectedStatuses = PaymentAuditStatuses.Where(status => status.IsSelected).Select(status => status.Name).ToHashSet(StringComparer.Ordinal);
        var options = _paymentAuditService.Build(
            CurrentReportData,
            "ALL",
            new HashSet<string>(StringComparer.Ordinal),
            "",
            "",
            "");
        PaymentAuditStatuses.Clear();
        foreach (var status in options.AvailableStatuses)
        {
            PaymentAuditStatuses.Add(new AttachmentReportFilterViewModel(
                status,
                0,
                selectedStatuses.Contains(status),
                RefreshPaymentAudit));
        }
    }

    /// <summary>
    /// Clears the rows first, then rebuilds the report from the current type, statuses and the
    /// date, amount and reference filter text.
    /// </summary>
    private void RefreshPaymentAudit()
    {
        PaymentAuditRows.Clear();

        var selectedStatuses = PaymentAuditStatuses.Where(status => status.IsSelected).Select(status => status.Name).ToHashSet(StringComparer.Ordinal);
        var report = _paymentAuditService.Build(
            CurrentReportData,
            SelectedPaymentAuditType,
            selectedStatuses,
            PaymentAuditDateFilter,
            PaymentAuditAmountFilter,
            PaymentAuditReferenceFilter);

        // Only the first 100 rows are shown, while the totals and the summary still reflect the
        // whole filtered report.
        foreach (var row in report.Rows.Take(100))
        {
            PaymentAuditRows.Add(new PaymentAuditRowViewModel(row));
        }

        // In invariant culture, N0 adds thousands commas and N2 fixes two decimals, so 1234.5
        // becomes "1,234.50".
        PaymentAuditTotalPayments = report.TotalPayments.ToString("N0", CultureInfo.InvariantCulture);
        PaymentAuditFilteredPayments = report.FilteredPayments.ToString("N0", CultureInfo.InvariantCulture);
        PaymentAuditFilteredAmount = report.FilteredAmount.ToString("N2", CultureInfo.InvariantCulture);
        // "No payments found." is used only when there are no payments at all; if there are
        // payments but none match the filters, the text reads "0 of N".
        PaymentAuditSummary = report.TotalPayments == 0
            ? "No payments found."
            : $"{report.FilteredPayments:N0} of {report.TotalPayments:N0} payments match the current audit filters.";
    }

    /// <summary>
    /// Builds an unfiltered fracture report only for its per-type counts, then lists every entry in
    /// ChainFractureService.TypeInfos. Types missing from Counts get 0, so all known types appear
    /// even when they have no fractures.
    /// </summary>
    private void RefreshChainFractureOptions()
    {
        var selectedTypes = ChainFractureTypes.Where(type => type.IsSelected).Select(type => type.Name).ToHashSet(StringComparer.Ordinal);
        var report = _chainFractureService.Build(CurrentReportData, new HashSet<string>(StringComparer.Ordinal), "");
        ChainFractureTypes.Clear();
        foreach (var type in ChainFractureService.TypeInfos)
        {
            // TryGetValue means a type without an entry in Counts shows 0 instead of throwing.
            var count = report.Counts.TryGetValue(type.Type, out var value) ? value : 0;
            ChainFractureTypes.Add(new AttachmentReportFilterViewModel(
                type.Type,
                count,
                selectedTypes.Contains(type.Type),
                RefreshChainFractures));
        }
    }

    /// <summary>
    /// Shows up to 100 fractures from the filtered report, together with the total and four fixed
    /// per-type counts.
    /// </summary>
    private void RefreshChainFractures()
    {
        ChainFractureRows.Clear();
        var report = BuildChainFractureReport();

        foreach (var fracture in report.Fractures.Take(100))
        {
            ChainFractureRows.Add(new ChainFractureRowViewModel(fracture));
        }

        ChainFractureTotal = report.Total.ToString("N0", CultureInfo.InvariantCulture);
        // These type keys are literal strings, and CountLabel shows "0" for any key that is absent
        // from report.Counts.
        ChainFractureUnlinkedPayments = CountLabel(report, "payment-without-invoice");
        ChainFractureUnrecognisedRevenue = CountLabel(report, "invoice-without-recognition");
        ChainFractureUnpostedBills = CountLabel(report, "bill-without-recognition");
        ChainFractureOrphanCredits = CountLabel(report, "credit-without-linkage");
        // The summary compares the filtered Fractures.Count with Total, not with the number of
        // rows shown.
        ChainFractureSummary = report.Total == 0
            ? "No chain fractures detected."
            : $"{report.Fractures.Count:N0} of {report.Total:N0} chain fractures match the current filters.";
    }

    /// <summary>
    /// Reads the selected type names and the search text each time it is called, so the report
    /// always reflects the current filter state.
    /// </summary>
    private ChainFractureReport BuildChainFractureReport()
    {
        var selectedTypes = ChainFractureTypes.Where(type => type.IsSelected).Select(type => type.Name).ToHashSet(StringComparer.Ordinal);
        return _chainFractureService.Build(CurrentReportData, selectedTypes, ChainFractureSearchText);
    }

    private static string CountLabel(ChainFractureReport report, string type) =>
        report.Counts.TryGetValue(type, out var count)
            ? count.ToString("N0", CultureInfo.InvariantCulture)
            : "0";

    /// <summary>
    /// Ratings come from the static PaymentPerformanceService.Ratings list, so no report is built
    /// here. Each rating gets a count of 0 and keeps its earlier selection.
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
    /// Shows up to 100 customers and formats the averages with one decimal. The on-time average
    /// gets a "%" suffix, so 87.24 becomes "87.2%", and the outstanding total is shown with two
    /// decimals.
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
        PaymentPerformanceAverageDaysToPay = report.AverageDaysToPay.ToString("N1", CultureInfo.InvariantCulture);
        PaymentPerformanceAverageOnTime = report.AverageOnTimePercent.ToString("N1", CultureInfo.InvariantCulture) + "%";
        PaymentPerformanceTotalOutstanding = report.TotalOutstanding.ToString("N2", CultureInfo.InvariantCulture);
        PaymentPerformanceSummary = report.CustomerCount == 0
            ? "No receivable invoice payment performance data found."
            : $"{report.CustomerCount:N0} customers match the current payment performance filters.";
    }

    /// <summary>
    /// Passes the date range, the search text and the selected ratings to the service along with
    /// the current data.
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
    /// Builds the back-dated report with empty search text and empty sets only to collect counts,
    /// then rebuilds three filter lists, restoring selections by name.
    /// </summary>
    private void RefreshBackDatedOptions()
    {
        var selectedBands = BackDatedRiskBands.Where(band => band.IsSelected).Select(band => band.Name).ToHashSet(StringComparer.Ordinal);
        var selectedReasons = BackDatedReasons.Where(reason => reason.IsSelected).Select(reason => reason.Name).ToHashSet(StringComparer.Ordinal);
        var selectedSections = BackDatedSections.Where(section => section.IsSelected).Select(section => section.Name).ToHashSet(StringComparer.Ordinal);
        var report = _backDatedAdjustmentService.Build(
            CurrentReportData,
            "",
            new HashSet<string>(StringComparer.Ordinal),
            new HashSet<string>(StringComparer.Ordinal),
            new HashSet<string>(StringComparer.Ordinal));
        BackDatedRiskBands.Clear();
        // Risk bands are a fixed list in critical-to-low order, so all four filters appear even
        // when a band has no flags.
        foreach (var band in new[] { "critical", "high", "medium", "low" })
        {
            BackDatedRiskBands.Add(new AttachmentReportFilterViewModel(
                band,
                report.CountsByRiskBand.TryGetValue(band, out var count) ? count : 0,
                selectedBands.Contains(band),
                RefreshBackDatedAdjustments));
        }

        BackDatedReasons.Clear();
        // Reasons and sections come from the report's keys, sorted ordinally (uppercase before
        // lowercase), so only values that occur are listed. A selected reason that no longer
        // occurs is dropped along with its filter.
        foreach (var reason in report.CountsByReason.Keys.Order(StringComparer.Ordinal))
        {
            // The key is taken from CountsByReason.Keys, so the indexer lookup finds it.
            BackDatedReasons.Add(new AttachmentReportFilterViewModel(
                reason,
                report.CountsByReason[reason],
                selectedReasons.Contains(reason),
                RefreshBackDatedAdjustments));
        }

        BackDatedSections.Clear();
        foreach (var section in report.CountsBySection.Keys.Order(StringComparer.Ordinal))
        {
            BackDatedSections.Add(new AttachmentReportFilterViewModel(
                section,
                report.CountsBySection[section],
                selectedSections.Contains(section),
                RefreshBackDatedAdjustments));
        }
    }

    /// <summary>
    /// Shows up to 100 flags. The total label and the "X" in the summary both use the filtered
    /// Flags.Count, while TotalFlags supplies the "of Y" figure and decides whether the no-activity
    /// message appears.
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
        // Band labels are taken from the report's CountsByRiskBand dictionary.
        BackDatedCriticalFlags = CountLabel(report.CountsByRiskBand, "critical");
        BackDatedHighFlags = CountLabel(report.CountsByRiskBand, "high");
        BackDatedMediumFlags = CountLabel(report.CountsByRiskBand, "medium");
        BackDatedLowFlags = CountLabel(report.CountsByRiskBand, "low");
        BackDatedSummary = report.TotalFlags == 0
            ? "No back-dated activity detected."
            : $"{report.Flags.Count:N0} of {report.TotalFlags:N0} back-dated flags match the current filters.";
    }

    /// <summary>
    /// Gathers the selected bands, reasons and sections along with the search text, and also passes
    /// _currentBatchTimeline, which the options build leaves out.
    /// </summary>
    private BackDatedAdjustmentReport BuildBackDatedAdjustmentReport()
    {
        var selectedBands = BackDatedRiskBands.Where(band => band.IsSelected).Select(band => band.Name).ToHashSet(StringComparer.Ordinal);
        var selectedReasons = BackDatedReasons.Where(reason => reason.IsSelected).Select(reason => reason.Name).ToHashSet(StringComparer.Ordinal);
        var selectedSections = BackDatedSections.Where(section => section.IsSelected).Select(section => section.Name).ToHashSet(StringComparer.Ordinal);

        return _backDatedAdjustmentService.Build(
            CurrentReportData,
            BackDatedSearchText,
            selectedBands,
            selectedReasons,
            selectedSections,
            _currentBatchTimeline);
    }
}
