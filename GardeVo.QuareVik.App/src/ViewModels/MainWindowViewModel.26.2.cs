/*
 * Holds the bindable state of the main window view model. Each private field marked
 * [ObservableProperty] becomes a generated public property that raises change notifications when
 * set, so the view can bind to it. The defaults set the first screen: no workspace open, the
 * workspace surface shown, and the dashboard empty with placeholder chart geometry and dash scale
 * labels. Two fields also notify a dependent property so its bindings refresh.
 */
using GardeVo.QuareVik.Export;
using GardeVo.QuareVik.Export.Reports;
using GardeVo.QuareVik.Export.Xlsx;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GardeVo.QuareVik.App.Services;
using GardeVo.QuareVik.Core;
using GardeVo.QuareVik.Import;
using GardeVo.QuareVik.Reports;
using GardeVo.QuareVik.Storage;
using GardeVo.QuareVik.Storage.Workspace;

namespace GardeVo.QuareVik.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    [ObservableProperty]
    private bool isPrivacyNoticeAcknowledged;

    /// <summary>
    /// Setting WorkspaceName also raises a change notification for HeaderWorkspaceName, so bindings
    /// to that property re-read it. The default text stays until a name is assigned.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HeaderWorkspaceName))]
    private string workspaceName = "No workspace selected";

    [ObservableProperty]
    private string workspaceState = WorkspaceStateCatalog.Unopened;

    /// <summary>
    /// Starts expanded, and each change also notifies StorageSummaryDisclosureGlyph so the glyph
    /// binding updates with it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StorageSummaryDisclosureGlyph))]
    private bool isStorageSummaryExpanded = true;

    [ObservableProperty]
    private string selectedTitle = "Assistant";

    [ObservableProperty]
    private string selectedDescription = "Ask for help.";

    /// <summary>
    /// Both export flags start false, so export is off until other code sets them.
    /// </summary>
    [ObservableProperty]
    private bool canExportCurrentReportPdf;

    [ObservableProperty]
    private bool canExportCurrentReportXlsx;

    [ObservableProperty]
    private bool isWorkspaceSurfaceVisible = true;

    [ObservableProperty]
    private bool isDashboardSurfaceVisible;

    /// <summary>
    /// Starts true while the loaded surface starts false, which gives the dashboard its empty look
    /// before data arrives.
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
    private string dashboardPerformanceSubtitle = DashboardOverviewPlaceholderText;

    /// <summary>
    /// The sparkline geometry strings start as DashboardSparkline placeholders until cash-flow data
    /// replaces them.
    /// </summary>
    [ObservableProperty]
    private string dashboardCashInLineGeometry = DashboardSparkline.LineGeometryPlaceholder;

    [ObservableProperty]
    private string dashboardCashInAreaGeometry = DashboardSparkline.AreaGeometryPlaceholder;

    [ObservableProperty]
    private string dashboardCashOutLineGeometry = DashboardSparkline.LineGeometryPlaceholder;

    [ObservableProperty]
    private string dashboardCashOutAreaGeometry = DashboardSparkline.AreaGeometryPlaceholder;

    [ObservableProperty]
    private string dashboardCashFlowScaleTop = "-";

    [ObservableProperty]
    private string dashboardCashFlowScaleMid = "-";

    [ObservableProperty]
    private string dashboardBankNetLabel = DashboardBankNetZeroLabel;

    [ObservableProperty]
    private string dashboardBankNetBrush = DashboardBankNetNeutralBrush;

    /// <summary>
    /// Each owing row is built once when the view model is created, labelled "Receivables" or
    /// "Payables".
    /// </summary>
    [ObservableProperty]
    private DashboardOwingViewModel dashboardReceivables = CreateDashboardOwingRow("Receivables");

    [ObservableProperty]
    private DashboardOwingViewModel dashboardPayables = CreateDashboardOwingRow("Payables");

    /// <summary>
    /// These surface flags start false, leaving the workspace surface as the only one visible at
    /// start.
    /// </summary>
    [ObservableProperty]
    private bool isSearchSurfaceVisible;

    [ObservableProperty]
    private bool isDataTablesSurfaceVisible;

    [ObservableProperty]
    private bool isOrganisationDetailsSurfaceVisible;

    [ObservableProperty]
    private bool isGardeVoMetadataSurfaceVisible;

    [ObservableProperty]
    private bool isNarrativeTimelineSurfaceVisible;

    [ObservableProperty]
    private bool isGlExceptionsSurfaceVisible;

    [ObservableProperty]
    private bool isGeneralLedgerSurfaceVisible;
}
