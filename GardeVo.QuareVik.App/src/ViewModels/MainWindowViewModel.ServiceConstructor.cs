/*
 * Builds the main window view model from injected services. The constructor stores each service in
 * a field and gives every pending-change list, override map, gate object and flag its starting
 * value. It then subscribes to three UI messages, sets up the dashboard commands and callbacks,
 * checks the bundled runtime, resets to the dashboard and reads the recent workspaces. Last, it
 * starts loading shared client-access credentials without waiting for them. The command properties
 * are nullable, so views binding to them must cope with null until they are assigned.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GardeVo.QuareVik.Core.Exceptions;
using GardeVo.QuareVik.Core.Services;
using GardeVo.QuareVik.Core.Services.Persistence;
using GardeVo.QuareVik.App.Services;
using GardeVo.QuareVik.Export.Services;
using GardeVo.QuareVik.Import.Abstractions;
using GardeVo.QuareVik.Import.Models;
using GardeVo.QuareVik.Reports.BusinessIntelligence;
using GardeVo.QuareVik.Reports.Controls;
using GardeVo.QuareVik.Storage.Services;
using IOFile = System.IO.File;
using GardeVo.QuareVik.App.Services.Messages.Items;
using GardeVo.QuareVik.Storage.BusinessIntelligence;
using GardeVo.QuareVik.Storage.Entities;
using GardeVo.QuareVik.Storage.Models;
using GardeVo.QuareVik.Storage.Models.Enums;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using GardeVo.QuareVik.Import;
using GardeVo.QuareVik.Import.Configuration;
using GardeVo.QuareVik.Import.Enums;
using GardeVo.QuareVik.Reports;
using GardeVo.QuareVik.Reports.Controls.Items;
using GardeVo.QuareVik.Reports.Controls.Items.TrialBalance;
using GardeVo.QuareVik.Reports.Datasets;
using GardeVo.QuareVik.Reports.Extraction.Extractors;
using GardeVo.QuareVik.Reports.Models;
using GardeVo.QuareVik.Reports.Models.Actions;
using GardeVo.QuareVik.Reports.ReportModels;
using GardeVo.QuareVik.Reports.Services;
using Avalonia.Input.Platform;
using GardeVo.QuareVik.Import.XmlItems;
using Microsoft.EntityFrameworkCore;
using CommunityToolkit.Mvvm.Messaging;
using GardeVo.QuareVik.Core.Configuration;
using GardeVo.QuareVik.Core.Models;
using GardeVo.QuareVik.Import.Dto;
using GardeVo.QuareVik.Import.Models.Crypto;
using GardeVo.QuareVik.Storage.Repositories;
using GardeVo.QuareVik.Storage.Persistence;
using GardeVo.QuareVik.Storage.Taxonomy;
using ApplicationException = GardeVo.QuareVik.Core.Exceptions.ApplicationException;

namespace GardeVo.QuareVik.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    private readonly IRecentWorkspaceService _recentWorkspaceService;
	private readonly ISecureTokenStorageService _secureTokenStorageService;
	private readonly IClientAccessCredentialService _clientAccessCredentialService;
	/// <summary>
	/// Starts as null and is set to null again in the constructor; a null value means no
	/// client-access credential entry is held in memory yet.
	/// </summary>
	private ClientAccessCredentialEntry? _cachedClientAccessCredentialEntry;
    private string? _databasePath;
    private string? _balanceSheetDateDropDown;
    private IDataStoreKey? _balanceSheetReportDataStoreKey;

    public string? ApplicationVersionDisplayText { get; private set; }

    public IAsyncRelayCommand? WorkspaceLoadCommand { get; private set; }
    public IAsyncRelayCommand? LoadClientAccessGatewayCommand { get; private set; }
	public IAsyncRelayCommand? SaveClientAccessSettingsCommand { get; private set; }
	public IRelayCommand? RevealStoredClientAccessPasswordCommand { get; private set; }
	public IRelayCommand? OpenClientSpaceCommand { get; private set; }
    public IAsyncRelayCommand? UploadWorkspaceToClientSpaceCommand { get; private set; }
    public IAsyncRelayCommand? RefreshClientUploadDefinitionsCommand { get; private set; }
    public IAsyncRelayCommand? CreateClientUploadRequestCommand { get; private set; }
    public IAsyncRelayCommand? UploadClientWorkspaceToCurrentRequestCommand { get; private set; }
    public IAsyncRelayCommand? RefreshReviewRequestsCommand { get; private set; }
    public IAsyncRelayCommand? OpenReviewRequestCommand { get; private set; }
    public IAsyncRelayCommand? DownloadReviewRequestFilesCommand { get; private set; }
    public IAsyncRelayCommand? ApproveReviewRequestCommand { get; private set; }
    public IAsyncRelayCommand? RequestReviewRequestChangesCommand { get; private set; }
    /// <summary>
    /// These three setters are protected rather than private, so a derived view model can assign
    /// the memory, JSON and CSV-preview commands itself.
    /// </summary>
    public IRelayCommand? DisplayMemoryUsageCommand { get; protected set; }
    public IAsyncRelayCommand? DisplayJsonCommand { get; protected set; }
    public IAsyncRelayCommand? PreviewCsvWriteCommand { get; protected set; }
    public IAsyncRelayCommand? WriteCsvCommand { get; private set; }
    public IRelayCommand? FetchConnectorNamesCommand { get; private set; }
    public IRelayCommand? LoadHistoricalDatasetCommand { get; private set; }
	public IRelayCommand? ToggleClientAccessCloudSettingsCommand { get; private set; }
	public IRelayCommand? ToggleReviewStatusRequestPanelCommand { get; private set; }
	public IRelayCommand? ToggleClientUploadRequestPanelCommand { get; private set; }

    /// <summary>
    /// Every field and collection is assigned before the first method call below, so none of those
    /// calls can find them null. Initialising the commands and workflow callbacks before
    /// ResetToDashboard means the reset already has them to work with.
    /// </summary>
    public MainWindowViewModel(
        IPersistenceService persistenceService,
        IAppPathService appPaths,
        IRecentWorkspaceService recentWorkspaceService,
        ISecureTokenStorageService secureTokenStorageService,
        IClientAccessCredentialService clientAccessCredentialService,
        ILoggerService loggerService,
        IWorkspaceLoadService workspaceLoader,
        IGardeVoMetadataService gardeVoMetadataService,
        IImportService dataImporter,
        IReportingService reporter,
        IExporter exporter,
        IHost host,
        IStorageService storage,
        IMessenger uiMessages)
    {
        _appVersionHost = host;
        _recentWorkspaceService = recentWorkspaceService;
		_secureTokenStorageService = secureTokenStorageService;
		_clientAccessCredentialService = clientAccessCredentialService;
		_cachedClientAccessCredentialEntry = null;
		_fileStore = persistenceService;
		_appPathService = appPaths;
        _dataImportService = dataImporter;
        _workspaceLoadService = workspaceLoader;
        _gardeVoMetadataService = gardeVoMetadataService;
        _databaseStorageService = storage;
        _pendingWorkspaceFileCopies = [];
        _pendingExportAssetFileCopies = [];
        _pendingExportAssets = [];
        _pendingPersistAssignmentFieldChanges = [];
        _balanceSheetGroupValueFills = [];
        _balanceSheetGroupValueOverrides = [];
		_balanceSheetReportOverrideStoreItems = [];
		// Ordinal comparison makes override keys case-sensitive, so "Cash" and "cash" would be
		// kept as two separate entries.
		_balanceSheetReportGroupValueOverridesByKey = new Dictionary<string, IList<BSAndPLOverrideStoreItem>>(StringComparer.Ordinal);
		_syncingBalanceSheetReportValueOverridesFromReport = false;
        _balanceSheetMappingFixes = [];
        _balanceSheetSplitRules = [];
        // This lock object and the pending flag below belong together. The flag records that a
        // live appearance refresh is still owed, and the lock guards reads and writes of it.
        _liveAppearanceReportRefreshLock = new object();
		_liveAppearanceReportRefreshPending = false;
		_recentWorkspaces = [];
		_cloudDeviceInventoryItems = [];
		_topTabs = [];
		_reportTopRibbonModes = [];
		_dataCleanupNavigationItems = [];
		// Guards the cloud device inventory state: the item list, the current load request id and
		// the restoring flag below.
		_cloudDeviceInventoryItemGate = new object();
		_currentCloudDeviceInventoryLoadRequestId = 0;
		_isRestoringCloudDeviceInventorySnapshot = false;
        _recentWorkspaceForRenameOrDelete = null;
        _recentWorkspaceFolderNameCommitBlurHandler = CommitOrganisationIdentifierTextBoxFromLostFocusEvent;
        _recentWorkspaceDisplayNameCommitBlurHandler = CommitOrganisationDisplayNameTextBoxFromLostFocusEvent;
        // The "D" format gives 32 lowercase hex digits in hyphenated groups, 36 characters in all,
        // and a new value is made for each view model instance.
        _localRefreshSessionId = Guid.NewGuid().ToString("D");
        // Runs before any message subscription, so the version text is set before a handler can
        // run.
        SetApplicationVersionDiagnostics();
        // Each subscription uses this view model as the recipient. Only the third registration's
        // result is kept in a field.
        uiMessages.Register<BsAndPlGroupValueOverridesReplacedMessage, object>(this, OnBsAndPlGroupValueOverridesReplaced);
        uiMessages.Register<ReportTopRibbonMessage, object>(this, OnReportTopRibbonActionLoad);
        _reportTopRibbonBusinessMetadataEditSubscription = uiMessages.Register<ReportTopRibbonApplicationSurfaceMessage, object>(this, OnReportTopRibbonBusinessMetadataEdit);
		StandaloneWelcomeTitle = "Welcome to GardeVo QuareVik";
		StandaloneWelcomeBodyText = "The public app should move forward in a clear path: sign in, set up the client folder, collect the source records, clean the data for anomalies, then continue through the standard bookkeeping workspace once the final data exists. Import tools, Controls, and Automation are only available once the extraction has finalized and full metadata plus au-secured credentials are in place.";
		// Both sections start hidden, and the chart account type list starts empty.
		FinalizedExtractionSectionVisibility = false;
		TrialBalanceSectionVisibility = false;
		ChartAccountTypeListItems = [];
        InitializeDashboardActionCommands();
        InitializeDashboardWorkflowCallbacks();
        VerifyBundledRuntime();
        // ShowGettingStartedBanner is assigned after the reset, so the banner ends up shown
        // whatever the reset does to it.
        ResetToDashboard("Select an extracted workspace to load it into the dashboard.");
        ShowGettingStartedBanner = true;
        _workspaceLoadPreparationToken = 0;
        RefreshRecentWorkspaces();
        // The result is discarded, so the constructor returns before the credentials load. Any
        // exception from the task is not observed here.
        _ = TryLoadSharedClientAccessCredentialsAsync();
    }
}
