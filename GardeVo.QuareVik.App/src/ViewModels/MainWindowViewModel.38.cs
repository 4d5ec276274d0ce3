/*
 * Holds the observable state behind the narrative timeline, the narrative story and the
 * general-ledger and exception views, as source-generated properties on the shared main window
 * view model. Each date bound, search text or threshold change directly calls the matching tree
 * rebuild, so filtering is redone on every change. Changing the story audience or the
 * history-notes toggle refreshes the prompt preview, and new story text rechecks its verification
 * highlights.
 */
using System.Text.Json.Nodes;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using GardeVo.QuareVik.App.Models;
using GardeVo.QuareVik.App.Services;
using GardeVo.QuareVik.App.ViewModels.Report;
using GardeVo.QuareVik.Core.Analysis;
using GardeVo.QuareVik.Core.Ingestion;
using GardeVo.QuareVik.Core.Validation;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Duende.IdentityModel.OidcClient;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Text.Json;
using System.Globalization;
using Directory = System.IO.Directory;
using File = System.IO.File;
using Path = System.IO.Path;

namespace GardeVo.QuareVik.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    [ObservableProperty]
    private string _narrativeTimelineSnapshotState = "Snapshot: waiting for ingest + CC-03.";

    /// <summary>
    /// The section and the record id both raise a change for HasNarrativeRecordFocus, so a binding
    /// to that flag is re-read when either one changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNarrativeRecordFocus))]
    private string _narrativeTimelineFocusedSection = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNarrativeRecordFocus))]
    private string _narrativeTimelineFocusedRecordId = "";

    [ObservableProperty]
    private string _narrativeTimelineFocusLabel = "Full Register Analyzer view";

    [ObservableProperty]
    private bool _isNarrativeSingleRecordMode;

    /// <summary>
    /// The timeline command's CanExecute is re-queried on each toggle, so a bound button does not
    /// keep a stale enabled state after the mode flips.
    /// </summary>
    partial void OnIsNarrativeSingleRecordModeChanged(bool value) =>
        OpenNarrativeTimelineCommand.NotifyCanExecuteChanged();

    [ObservableProperty]
    private string _selectedNarrativeStoryAudience = "All stakeholders";

    /// <summary>
    /// The preview is rebuilt from the current findings as soon as a new audience is picked, with
    /// no separate refresh step.
    /// </summary>
    partial void OnSelectedNarrativeStoryAudienceChanged(string value) =>
        RefreshNarrativeStoryPromptPreviewFromCurrentFindings();

    [ObservableProperty]
    private bool _includeNarrativeHistoryNotesInStory;

    partial void OnIncludeNarrativeHistoryNotesInStoryChanged(bool value) =>
        RefreshNarrativeStoryPromptPreviewFromCurrentFindings();

    [ObservableProperty]
    private string _narrativeStoryPromptPreview = "";

    [ObservableProperty]
    private string _narrativeOpenAiKey = "";

    /// <summary>
    /// The display text is notified along with the raw text, so a view bound only to
    /// NarrativeStoryDisplayText still updates.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NarrativeStoryDisplayText))]
    private string _narrativeStoryText = "";

    /// <summary>
    /// Every new story text re-runs highlighting against the current findings, including when the
    /// text is cleared.
    /// </summary>
    partial void OnNarrativeStoryTextChanged(string value) =>
        RefreshNarrativeStoryVerificationHighlightsFromCurrentFindings();

    [ObservableProperty]
    private string _narrativeStoryStatus = "Story: not generated yet.";

    [ObservableProperty]
    private string _narrativeStoryError = "";

    /// <summary>
    /// Ledger totals are held as preformatted strings with defaults such as "0" and "0.00", so the
    /// view shows them as they are.
    /// </summary>
    [ObservableProperty]
    private string _generalLedgerSummary = "No Wiley 4.43 General Ledger loaded.";

    [ObservableProperty]
    private string _generalLedgerAccountCount = "0";

    [ObservableProperty]
    private string _generalLedgerDebits = "0.00";

    [ObservableProperty]
    private string _generalLedgerCredits = "0.00";

    [ObservableProperty]
    private string _generalLedgerEntryCount = "0";

    [ObservableProperty]
    private string _generalLedgerDateFrom = "";

    /// <summary>
    /// The date bounds are free text, and each edit rebuilds the ledger tree.
    /// </summary>
    partial void OnGeneralLedgerDateFromChanged(string value) =>
        BuildGeneralLedgerTree();

    [ObservableProperty]
    private string _generalLedgerDateTo = "";

    partial void OnGeneralLedgerDateToChanged(string value) =>
        BuildGeneralLedgerTree();

    [ObservableProperty]
    private string _generalLedgerSearchText = "";

    partial void OnGeneralLedgerSearchTextChanged(string value) =>
        BuildGeneralLedgerTree();

    [ObservableProperty]
    private string _generalLedgerExpandAllLabel = "Expand all accounts";

    [ObservableProperty]
    private string _glExceptionSummary = "Exception scan pending — upload Wiley 4.43 + Aderant 208/209 and run ingest.";

    [ObservableProperty]
    private string _glExceptionTotal = "0";

    [ObservableProperty]
    private string _glExceptionHigh = "0";

    [ObservableProperty]
    private string _glExceptionMedium = "0";

    [ObservableProperty]
    private string _glExceptionInfo = "0";

    [ObservableProperty]
    private string _glExceptionDateFrom = "";

    partial void OnGlExceptionDateFromChanged(string value) =>
        RefreshGlExceptionTree();

    [ObservableProperty]
    private string _glExceptionDateTo = "";

    partial void OnGlExceptionDateToChanged(string value) =>
        RefreshGlExceptionTree();

    [ObservableProperty]
    private string _glExceptionSearchText = "";

    partial void OnGlExceptionSearchTextChanged(string value) =>
        RefreshGlExceptionTree();

    /// <summary>
    /// This starts as the detector's default formatted with no decimals and group separators in the
    /// current culture, so a default of 25000 would show as "25,000" under an English culture.
    /// </summary>
    [ObservableProperty]
    private string _glExceptionLargeAmountThreshold = GlExceptionDetector.DefaultLargeAmountThreshold.ToString("N0", CultureInfo.CurrentCulture);

    /// <summary>
    /// Each threshold edit refreshes the exception tree, as the date and search fields above do.
    /// </summary>
    partial void OnGlExceptionLargeAmountThresholdChanged(string value) =>
        RefreshGlExceptionTree();
}
