/*
 * Declares bindable state for the main window's view model: settings and output for narrative
 * story generation, general ledger summary figures and filters, ledger exception counts with
 * filter and sort settings, and record and attachment selection flags. Each member is a partial
 * property marked [ObservableProperty], so the CommunityToolkit MVVM source generator supplies its
 * body, which raises property-change notifications when the value changes. Some members also raise
 * notifications for dependent properties, so bindings to those values refresh together.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Claims;
using System.Text.Json;
using GardeVo.QuareVik.App.Services.AI;
using GardeVo.QuareVik.App.Services.Audit;
using GardeVo.QuareVik.App.Services.Auth;
using GardeVo.QuareVik.App.Services.Backup;
using GardeVo.QuareVik.App.Services.Licensing;
using GardeVo.QuareVik.App.Services.Maintenance;
using GardeVo.QuareVik.App.Services.Scheduling;
using GardeVo.QuareVik.App.Services.Localization;
using GardeVo.QuareVik.App.Services.Reporting;
using GardeVo.QuareVik.App.Services.Session;
using GardeVo.QuareVik.App.Services.Signatures;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GardeVo.QuareVik.Core.Documents;
using GardeVo.QuareVik.Export.Documents;
using GardeVo.QuareVik.Import.Documents;
using GardeVo.QuareVik.Reports;
using GardeVo.QuareVik.Reports.Documents;
using GardeVo.QuareVik.Storage.Audit;
using GardeVo.QuareVik.Storage.Database;
using Duende.IdentityModel.OidcClient;
using Duende.IdentityModel.OidcClient.Browser;
using Microsoft.Win32;

namespace GardeVo.QuareVik.App.ViewModels;

public partial class MainWindowViewModel
{
    [ObservableProperty]
    public partial string SelectedNarrativeStoryAudience { get; set; }

    [ObservableProperty]
    public partial bool IncludeNarrativeHistoryNotesInStory { get; set; }

    [ObservableProperty]
    public partial string NarrativeStoryPromptPreview { get; set; }

    [ObservableProperty]
    public partial string NarrativeOpenAiKey { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NarrativeStoryDisplayText))]
    public partial string NarrativeStoryText { get; set; }

    [ObservableProperty]
    public partial string NarrativeStoryStatus { get; set; }

    [ObservableProperty]
    public partial string NarrativeStoryError { get; set; }

    [ObservableProperty]
    public partial string GeneralLedgerSummary { get; set; }

    [ObservableProperty]
    public partial string GeneralLedgerAccountCount { get; set; }

    [ObservableProperty]
    public partial string GeneralLedgerDebits { get; set; }

    [ObservableProperty]
    public partial string GeneralLedgerCredits { get; set; }

    [ObservableProperty]
    public partial string GeneralLedgerEntryCount { get; set; }

    /// <summary>
    /// The ledger date bounds, like the other filter values here, are kept as the text the user
    /// entered and are not parsed in this class.
    /// </summary>
    [ObservableProperty]
    public partial string GeneralLedgerDateFrom { get; set; }

    [ObservableProperty]
    public partial string GeneralLedgerDateTo { get; set; }

    [ObservableProperty]
    public partial string GeneralLedgerSearchText { get; set; }

    [ObservableProperty]
    public partial string GeneralLedgerExpandAllLabel { get; set; }

    [ObservableProperty]
    public partial string GlExceptionSummary { get; set; }

    [ObservableProperty]
    public partial string GlExceptionTotal { get; set; }

    [ObservableProperty]
    public partial string GlExceptionHigh { get; set; }

    [ObservableProperty]
    public partial string GlExceptionMedium { get; set; }

    [ObservableProperty]
    public partial string GlExceptionInfo { get; set; }

    [ObservableProperty]
    public partial string GlExceptionDateFrom { get; set; }

    [ObservableProperty]
    public partial string GlExceptionDateTo { get; set; }

    [ObservableProperty]
    public partial string GlExceptionSearchText { get; set; }

    /// <summary>
    /// The threshold is text, not a number, so it can hold partial or invalid input without failing
    /// the binding.
    /// </summary>
    [ObservableProperty]
    public partial string GlExceptionLargeAmountThreshold { get; set; }

    /// <summary>
    /// The sort field and the descending flag change independently, and GlExceptionSortSummary is a
    /// separate string that does not update on its own when either of them changes.
    /// </summary>
    [ObservableProperty]
    public partial string GlExceptionSortField { get; set; }

    [ObservableProperty]
    public partial bool IsGlExceptionSortDescending { get; set; }

    [ObservableProperty]
    public partial string GlExceptionSortSummary { get; set; }

    /// <summary>
    /// A change in the path also notifies HasSelectedAttachmentFile, so controls bound to that flag
    /// re-evaluate without being set themselves.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedAttachmentFile))]
    public partial string SelectedAttachmentPath { get; set; }

    /// <summary>
    /// One change here notifies three dependent flags. Any new property derived from
    /// HasSelectedRecord needs its own NotifyPropertyChangedFor entry, or its bindings will go
    /// stale.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedInvoiceRecord))]
    [NotifyPropertyChangedFor(nameof(HasDesignedSelectedRecordDetail))]
    [NotifyPropertyChangedFor(nameof(HasGenericSelectedRecordDetail))]
    public partial bool HasSelectedRecord { get; set; }
}
