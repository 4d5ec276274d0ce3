/*
 * Holds the text state for several report panels of the main window as bindable properties. These
 * are a payment audit filter set, plus summary figures and search or date text for the chain
 * fracture, payment performance, back-dated and tracking usage results. Every field is a string,
 * and the CommunityToolkit source generator turns each annotated field into a public property that
 * raises change notifications for view bindings.
 */
using Avalonia;
using Avalonia.Layout;
using Avalonia.Media;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Styling;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GardeVo.QuareVik.App.Models;
using GardeVo.QuareVik.App.Services;
using GardeVo.QuareVik.Core.Models.Imports;
using GardeVo.QuareVik.Core.Models.Inventory;
using GardeVo.QuareVik.Core.Models.RapidPay;
using GardeVo.QuareVik.Core.Models.Results;
using GardeVo.QuareVik.Core.Models.Settings;
using GardeVo.QuareVik.Core.Utility;
using GardeVo.QuareVik.Export;
using GardeVo.QuareVik.Export.BackDated;
using GardeVo.QuareVik.Export.BatchDiagnostics;
using GardeVo.QuareVik.Export.BatchPayAllocationFixPlan;
using GardeVo.QuareVik.Export.ChainFracture;
using GardeVo.QuareVik.Export.Inventory;
using GardeVo.QuareVik.Export.PaymentAudit;
using GardeVo.QuareVik.Export.PaymentPerformance;
using GardeVo.QuareVik.Export.ReportCalculations;
using GardeVo.QuareVik.Export.RapidPay;
using GardeVo.QuareVik.Export.RapidPayRefundCheck;
using GardeVo.QuareVik.Export.TrackingUsage;
using GardeVo.QuareVik.Core.Models.Reports;
using GardeVo.QuareVik.Import.Csv;
using GardeVo.QuareVik.Import.Excel;
using GardeVo.QuareVik.Reports.BackDated;
using GardeVo.QuareVik.Reports.BatchDiagnostics;
using GardeVo.QuareVik.Reports.BatchPayAllocationFixPlan;
using GardeVo.QuareVik.Reports.ChainFracture;
using GardeVo.QuareVik.Reports.Inventory;
using GardeVo.QuareVik.Reports.PaymentAudit;
using GardeVo.QuareVik.Reports.PaymentPerformance;
using GardeVo.QuareVik.Reports.ReportCalculations;
using GardeVo.QuareVik.Reports.RapidPay;
using GardeVo.QuareVik.Reports.RapidPayRefundCheck;
using GardeVo.QuareVik.Reports.TrackingUsage;
using GardeVo.QuareVik.Storage.RapidPay;
using Avalonia.Platform.Storage;
using GardeVo.QuareVik.App.Views;

namespace GardeVo.QuareVik.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// The generator emits a public PaymentAuditFilteredAmount property from this field. Its setter
    /// raises PropertyChanged only when the new string differs from the stored one, so assigning
    /// the same text twice refreshes nothing.
    /// </summary>
    [ObservableProperty]
    private string paymentAuditFilteredAmount;

    [ObservableProperty]
    private string selectedPaymentAuditType;

    /// <summary>
    /// The date, amount and reference filters are plain strings, so typed input is kept exactly as
    /// entered, including empty or malformed text; no conversion happens here.
    /// </summary>
    [ObservableProperty]
    private string paymentAuditDateFilter;

    [ObservableProperty]
    private string paymentAuditAmountFilter;

    [ObservableProperty]
    private string paymentAuditReferenceFilter;

    // Chain Fracture summary
    [ObservableProperty]
    private string chainFractureSummary;

    /// <summary>
    /// Each chain fracture figure is its own property, so setting all five raises five separate
    /// notifications, one per bound element.
    /// </summary>
    [ObservableProperty]
    private string chainFractureTotal;

    [ObservableProperty]
    private string chainFractureUnlinkedPayments;

    [ObservableProperty]
    private string chainFractureUnrecognisedRevenue;

    [ObservableProperty]
    private string chainFractureUnpostedBills;

    [ObservableProperty]
    private string chainFractureOrphanCredits;

    [ObservableProperty]
    private string chainFractureSearchText;

    // Payment Performance summary
    [ObservableProperty]
    private string paymentPerformanceSummary;

    [ObservableProperty]
    private string paymentPerformanceCustomerCount;

    [ObservableProperty]
    private string paymentPerformanceAverageDaysToPay;

    [ObservableProperty]
    private string paymentPerformanceAverageOnTime;

    [ObservableProperty]
    private string paymentPerformanceTotalOutstanding;

    /// <summary>
    /// The date range bounds are text rather than DateTime values, so an empty string or a From
    /// later than To is a storable state.
    /// </summary>
    [ObservableProperty]
    private string paymentPerformanceDateFrom;

    [ObservableProperty]
    private string paymentPerformanceDateTo;

    [ObservableProperty]
    private string paymentPerformanceSearchText;

    /// <summary>
    /// Assign the generated BackDatedSummary property rather than this field, because writing the
    /// field directly bypasses the setter and the view never hears of the change.
    /// </summary>
    [ObservableProperty]
    private string backDatedSummary;

    [ObservableProperty]
    private string backDatedTotalFlags;

    [ObservableProperty]
    private string backDatedCriticalFlags;

    [ObservableProperty]
    private string backDatedHighFlags;

    [ObservableProperty]
    private string backDatedMediumFlags;

    [ObservableProperty]
    private string backDatedLowFlags;

    [ObservableProperty]
    private string backDatedSearchText;

    // Tracking Usage
    [ObservableProperty]
    private string trackingUsageSummary;

    /// <summary>
    /// The generator also declares partial OnTrackingUsageSlotsChanging and
    /// OnTrackingUsageSlotsChanged hooks that the class may implement to react to new values.
    /// </summary>
    [ObservableProperty]
    private string trackingUsageSlots;

    [ObservableProperty]
    private string trackingUsageOptions;

    /// <summary>
    /// Like the other fields, this one has no initializer in this part of the class.
    /// </summary>
    [ObservableProperty]
    private string trackingUsageTrackedLineItems;
}
