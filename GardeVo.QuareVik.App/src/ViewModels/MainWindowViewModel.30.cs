/*
 * Holds one slice of the main window view-model's state: the payables dashboard view-model and a
 * set of boolean flags, one per screen surface, that a view can bind to so it can show or hide
 * that surface. Each member is a partial property marked [ObservableProperty], so the
 * CommunityToolkit.Mvvm source generator supplies its storage and raises property-change
 * notifications, which is what lets bound controls update. Nothing here links the flags to each
 * other or to the dashboard.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;

using GardeVo.QuareVik.App.Features.Security.Application;
using GardeVo.QuareVik.App.Features.Settings.Application.Requests;
using GardeVo.QuareVik.App.Features.Sync.Application.Requests;
using GardeVo.QuareVik.App.Messages;
using GardeVo.QuareVik.App.Services.Api;
using GardeVo.QuareVik.App.Services.OperationStatus;

namespace GardeVo.QuareVik.App.ViewModels;

/// <summary>
/// Main window view-model.
/// </summary>
public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    ///     Gets or sets the Dashboard Payables view model.
    /// </summary>
    [ObservableProperty]
    public partial DashboardOwingViewModel DashboardPayables { get; set; }

    /// <summary>
    /// The generated setter compares the new value with the current one and raises change events
    /// only when they differ, so setting a flag to its existing value notifies no one. The
    /// generator also declares partial On...Changing and On...Changed hooks for each property,
    /// where code can react to a surface opening or closing.
    /// </summary>
    [ObservableProperty]
    public partial bool IsSearchSurfaceVisible { get; set; }

    [ObservableProperty]
    public partial bool IsDataTablesSurfaceVisible { get; set; }

    [ObservableProperty]
    public partial bool IsOrganisationDetailsSurfaceVisible { get; set; }

    [ObservableProperty]
    public partial bool IsGardeVoMetadataSurfaceVisible { get; set; }

    [ObservableProperty]
    public partial bool IsNarrativeTimelineSurfaceVisible { get; set; }

    [ObservableProperty]
    public partial bool IsGlExceptionsSurfaceVisible { get; set; }

    [ObservableProperty]
    public partial bool IsGeneralLedgerSurfaceVisible { get; set; }

    [ObservableProperty]
    public partial bool IsTransactionTrailSurfaceVisible { get; set; }

    [ObservableProperty]
    public partial bool IsTrackingUsageSurfaceVisible { get; set; }

    [ObservableProperty]
    public partial bool IsAttachmentComplianceSurfaceVisible { get; set; }

    [ObservableProperty]
    public partial bool IsPaymentAuditSurfaceVisible { get; set; }

    [ObservableProperty]
    public partial bool IsChainFracturesSurfaceVisible { get; set; }

    [ObservableProperty]
    public partial bool IsBackDatedSurfaceVisible { get; set; }

    [ObservableProperty]
    public partial bool IsPaymentPerformanceSurfaceVisible { get; set; }

    [ObservableProperty]
    public partial bool IsSalesSurfaceVisible { get; set; }

    /// <summary>
    /// These flags are independent in this code: setting this one does not touch the receivables or
    /// payables flags, so several can be true at once.
    /// </summary>
    [ObservableProperty]
    public partial bool IsAgedReportsSurfaceVisible { get; set; }

    [ObservableProperty]
    public partial bool IsAgedReceivablesSurfaceVisible { get; set; }

    [ObservableProperty]
    public partial bool IsAgedPayablesSurfaceVisible { get; set; }

    [ObservableProperty]
    public partial bool IsBankSummarySurfaceVisible { get; set; }

    [ObservableProperty]
    public partial bool IsTrialBalanceSurfaceVisible { get; set; }

    [ObservableProperty]
    public partial bool IsProfitAndLossSurfaceVisible { get; set; }

    [ObservableProperty]
    public partial bool IsBalanceSheetSurfaceVisible { get; set; }

    [ObservableProperty]
    public partial bool IsProtectedExportSurfaceVisible { get; set; }

    [ObservableProperty]
    public partial bool IsStandaloneSurfaceVisible { get; set; }

    [ObservableProperty]
    public partial bool IsFeatureAnalysisSurfaceVisible { get; set; }

    [ObservableProperty]
    public partial bool IsFeatureGuideSurfaceVisible { get; set; }

    [ObservableProperty]
    public partial bool IsAuditExploreNarrativesSurfaceVisible { get; set; }

    [ObservableProperty]
    public partial bool IsHelpInstructionsSurfaceVisible { get; set; }

    [ObservableProperty]
    public partial bool IsHelpIndexSurfaceVisible { get; set; }

    [ObservableProperty]
    public partial bool IsTechnicalNoteSurfaceVisible { get; set; }

    [ObservableProperty]
    public partial bool IsPrivacySurfaceVisible { get; set; }

    /// <summary>
    /// Bindings refer to these properties by name, so renaming one changes the name in its change
    /// notification, and bindings that use the old name stop updating.
    /// </summary>
    [ObservableProperty]
    public partial bool IsSettingsSurfaceVisible { get; set; }
}
