/*
 * Holds the main window's bindable state for workspace reports, the dashboard and user
 * preferences. The CommunityToolkit source generator turns each annotated field into a public
 * property that raises change notifications. A few fields also notify derived properties so bound
 * views refresh them. The navigation pin, getting-started dismissal and privacy acknowledgement
 * hooks each call SaveWorkspaceSettings, so those three preferences are saved whenever they
 * change.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GardeVo.QuareVik.Core;
using GardeVo.QuareVik.Import;
using GardeVo.QuareVik.Reports;

namespace GardeVo.QuareVik.App.ViewModels;

public partial class MainWindowViewModel
{
    /// <summary>
    /// Each Has/HasNo pair is two independent fields, so code that updates one must also update its
    /// partner, or bound views will show contradictory states.
    /// </summary>
    [ObservableProperty] 
    private bool hasBalanceSheetLiabilities;
    [ObservableProperty] 
    private bool hasNoBalanceSheetLiabilities;
    [ObservableProperty] 
    private bool hasBalanceSheetEquity;
    [ObservableProperty] 
    private bool hasNoBalanceSheetEquity;
    [ObservableProperty] 
    private string emailTemplateSubject = WorkpaperEmailComposer.DefaultSubject;
    [ObservableProperty] 
    private string emailTemplateBody = WorkpaperEmailComposer.DefaultBody;
    [ObservableProperty] 
    private bool isNavigationMenuPinned = true;
    /// <summary>
    /// When this changes, the generated setter also raises PropertyChanged for
    /// ShowGettingStartedBanner, so bindings re-read that derived value.
    /// </summary>
    [ObservableProperty] 
    [NotifyPropertyChangedFor(nameof(ShowGettingStartedBanner))]
    private bool isGettingStartedDismissed;
    [ObservableProperty] 
    private bool isPrivacyNoticeAcknowledged;
    [ObservableProperty] 
    [NotifyPropertyChangedFor(nameof(HeaderWorkspaceName))]
    private string workspaceName = "Current Workspace";
    [ObservableProperty] 
    private string workspaceState = "Draft";
    [ObservableProperty] 
    [NotifyPropertyChangedFor(nameof(StorageSummaryDisclosureGlyph))]
    private bool isStorageSummaryExpanded;
    [ObservableProperty] 
    private string selectedTitle;
    [ObservableProperty] 
    private string selectedDescription;
    [ObservableProperty] 
    private bool canExportCurrentReportPdf;
    [ObservableProperty] 
    private bool canExportCurrentReportXlsx;
    [ObservableProperty] 
    private bool isWorkspaceSurfaceVisible;
    [ObservableProperty] 
    private bool isDashboardSurfaceVisible;
    /// <summary>
    /// This starts true, together with the financial-dashboard empty flag, so empty placeholders
    /// show until data is loaded.
    /// </summary>
    [ObservableProperty] 
    private bool isDashboardEmptySurfaceVisible = true;
    [ObservableProperty] 
    private bool isDashboardLoadedSurfaceVisible;
    [ObservableProperty] 
    private bool hasFinancialDashboardData;
    [ObservableProperty] 
    private bool isFinancialDashboardEmptyVisible = true;
    [ObservableProperty]
    private string dashboardPerformanceSubtitle = "";
    [ObservableProperty]
    private string dashboardCashInLineGeometry = "";
    [ObservableProperty]
    private string dashboardCashInAreaGeometry = "";
    [ObservableProperty]
    private string dashboardCashOutLineGeometry = "";
    [ObservableProperty]
    private string dashboardCashOutAreaGeometry = "";
    [ObservableProperty]
    private string dashboardCashFlowScaleTop = "";
    [ObservableProperty]
    private string dashboardCashFlowScaleMid = "";
    [ObservableProperty]
    private string dashboardBankNetLabel = "";
    [ObservableProperty]
    private string dashboardBankNetBrush = "#17382F";
    /// <summary>
    /// Starts as an empty "Receivables" placeholder, so bindings never see null.
    /// </summary>
    [ObservableProperty]
    private DashboardOwingViewModel dashboardReceivables = DashboardOwingViewModel.Empty("Receivables");

    /// <summary>
    /// The generated setter calls this only when the value actually differs, so reassigning the
    /// current value does not trigger a save.
    /// </summary>
    partial void OnIsNavigationMenuPinnedChanged(bool value)
    {
        SaveWorkspaceSettings();
    }

    partial void OnIsGettingStartedDismissedChanged(bool value)
    {
        SaveWorkspaceSettings();
    }

    partial void OnIsPrivacyNoticeAcknowledgedChanged(bool value)
    {
        SaveWorkspaceSettings();
    }
}
