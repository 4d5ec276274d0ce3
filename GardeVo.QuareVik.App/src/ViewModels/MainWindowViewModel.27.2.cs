/*
 * Declares the bindable state behind a window: one visibility flag per content surface, a selected
 * feature-guide persona, a status message, the current report data and source XML text. Each
 * property is a partial declaration whose body the CommunityToolkit.Mvvm source generator writes.
 * Assigning a new value therefore raises change notifications that UI bindings follow.
 */
using Avalonia.Controls.ApplicationLifetimes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GardeVo.QuareVik.App.Services;
using GardeVo.QuareVik.Core;
using GardeVo.QuareVik.Export;
using GardeVo.QuareVik.Import;
using GardeVo.QuareVik.Import.Models;
using GardeVo.QuareVik.Reports;
using Duende.IdentityModel.OidcClient;

namespace GardeVo.QuareVik.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Each Is...SurfaceVisible flag below is an independent bool. The generated setter raises
    /// PropertyChanged only when the new value differs from the stored one, so setting a flag to
    /// its current value notifies nothing.
    /// </summary>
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

    [ObservableProperty]
    public partial bool IsSettingsSurfaceVisible { get; set; }

    [ObservableProperty]
    public partial bool IsChangelogSurfaceVisible { get; set; }

    [ObservableProperty]
    public partial bool IsFeedbackSurfaceVisible { get; set; }

    [ObservableProperty]
    public partial bool IsXmlViewerSurfaceVisible { get; set; }

    /// <summary>
    /// The generated setter compares values with the type's default equality. For a class this is
    /// reference identity unless it overrides Equals, so reassigning the same persona instance
    /// raises no notification.
    /// </summary>
    [ObservableProperty]
    public partial FeatureGuidePersonaViewModel SelectedFeatureGuidePersona { get; set; }

    [ObservableProperty]
    public partial string StatusMessage { get; set; }

    /// <summary>
    /// Besides its own notification, a change here also raises PropertyChanged for
    /// HeaderRecordCountText and HeaderTableCountText, so bindings to those two names re-read them.
    /// Without these attributes those bindings would not be told to refresh when new report data is
    /// assigned.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HeaderRecordCountText))]
    [NotifyPropertyChangedFor(nameof(HeaderTableCountText))]
    public partial ReportData CurrentReportData { get; set; }

    /// <summary>
    /// Unlike CurrentReportData, a change here notifies only its own property name.
    /// </summary>
    [ObservableProperty]
    public partial string SourceXmlContent { get; set; }
}
