/*
 * Holds the main window's report panel state as source-generated observable properties for
 * profit-and-loss comparison, balance sheet totals and check, attachment report figures and
 * selection counts, and payment audit counts. The CommunityToolkit generator turns each field into
 * a property whose setter raises change notifications. The two counters also notify the properties
 * derived from them. Most text fields start as placeholder labels or "n/a".
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GardeVo.QuareVik.App.Services;
using GardeVo.QuareVik.Import.Nais;
using Duende.IdentityModel.OidcClient;
using Duende.IdentityModel.OidcClient.Browser;
using GardeVo.QuareVik.App.Models;
using GardeVo.QuareVik.Reports;

namespace GardeVo.QuareVik.App.ViewModels;

/// <summary>
/// Provides state and commands for the main window.
/// </summary>
public partial class MainWindowViewModel : ViewModelBase
{
    [ObservableProperty]
    string profitAndLossCompareRevenue = "Revenue:";

    [ObservableProperty]
    string profitAndLossCompareExpenses = "Expenses:";

    [ObservableProperty]
    string profitAndLossCompareNetProfit = "Net Profit:";

    [ObservableProperty]
    string profitAndLossRevenueVariance = "Variance:";

    [ObservableProperty]
    string profitAndLossExpensesVariance = "Variance:";

    [ObservableProperty]
    string profitAndLossNetProfitVariance = "Variance:";

    /// <summary>
    /// Field initializers can call only static members, so the starting summary comes from a static
    /// resolver rather than from instance state.
    /// </summary>
    [ObservableProperty]
    string profitAndLossCompareSummary = ResolveProfitAndLossCompareSummary();

    /// <summary>
    /// Seeded from the as-at-date state resolved for no date, the default date label, null values
    /// and zero counts, so the panel has a summary before any report runs.
    /// </summary>
    [ObservableProperty]
    string balanceSheetSummary =
        ResolveBalanceSheetSummary(BalanceSheetUiValidation.ResolveAsAtDateState(null), BalanceSheetUiValidation.DefaultAsAtDateLabel, null, 0, 0, null, null);

    [ObservableProperty]
    string balanceSheetAssetsTotal = "Assets Total: n/a";

    [ObservableProperty]
    string balanceSheetLiabilitiesTotal = "Liabilities Total: n/a";

    [ObservableProperty]
    string balanceSheetEquityTotal = "Equity Total: n/a";

    [ObservableProperty]
    string balanceSheetLiabilitiesAndEquityTotal = "Liabilities And Equity Total: n/a";

    /// <summary>
    /// Shows assets minus the sum of liabilities and equity, so a balanced sheet gives zero.
    /// </summary>
    [ObservableProperty]
    string balanceSheetDifference = "A - (L + E) = n/a";

    [ObservableProperty]
    string balanceSheetState = "ready";

    [ObservableProperty]
    string balanceSheetCheckLabel = "Balance check: ready";

    [ObservableProperty]
    string balanceSheetAsAtDate = string.Empty;

    /// <summary>
    /// These attachment report strings have no initializer here and start as null.
    /// </summary>
    [ObservableProperty]
    string attachmentReportSummary;

    [ObservableProperty]
    string attachmentReportTotalRecords;

    [ObservableProperty]
    string attachmentReportWithAttachments;

    [ObservableProperty]
    string attachmentReportMissingAttachments;

    [ObservableProperty]
    string attachmentReportCoverage;

    [ObservableProperty]
    string selectedAttachmentReportMode;

    [ObservableProperty]
    string attachmentReportSearchText;

    [ObservableProperty]
    string attachmentReportResultCount;

    /// <summary>
    /// Setting this count also raises notifications for the three listed properties, so the bound
    /// selection text and select-all state refresh together.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedAttachmentReportRows))]
    [NotifyPropertyChangedFor(nameof(AttachmentReportSelectionSummary))]
    [NotifyPropertyChangedFor(nameof(AreAllSelectableAttachmentReportRowsSelected))]
    int selectedAttachmentReportRowCount;

    /// <summary>
    /// Changing the selectable row count refreshes the same derived properties, plus whether any
    /// row can be selected.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectableAttachmentReportRows))]
    [NotifyPropertyChangedFor(nameof(AttachmentReportSelectionSummary))]
    [NotifyPropertyChangedFor(nameof(AreAllSelectableAttachmentReportRowsSelected))]
    int selectableAttachmentReportRowCount;

    /// <summary>
    /// Like the attachment report strings, these payment audit labels start as null.
    /// </summary>
    [ObservableProperty]
    string paymentAuditSummary;

    [ObservableProperty]
    string paymentAuditTotalPayments;

    [ObservableProperty]
    string paymentAuditFilteredPayments;
}
