/*
 * Holds the bindable state for the main window: exception sorting, record and attachment
 * selection, PII visibility, table filters, protected export options, help search and drafting,
 * and journal reversal filters. Each [ObservableProperty] field becomes a generated property that
 * raises a change notification when its value changes. Each NotifyPropertyChangedFor attribute
 * also raises a notification for a derived property, so bindings on that property update.
 */
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GardeVo.QuareVik.Core;
using GardeVo.QuareVik.Export;
using GardeVo.QuareVik.Import;
using GardeVo.QuareVik.Reports;
using GardeVo.QuareVik.Storage;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Duende.IdentityModel.OidcClient;
using System.Diagnostics.CodeAnalysis;

namespace GardeVo.QuareVik.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Sorting starts on "severity", ascending. The summary text is a separate property and changes
    /// only when other code sets it.
    /// </summary>
    [ObservableProperty]
    public string glExceptionSortField = "severity";
    [ObservableProperty]
    public bool isGlExceptionSortDescending;
    [ObservableProperty]
    public string glExceptionSortSummary = "Default sort: biggest risk first.";
    /// <summary>
    /// Changing the attachment path also tells bindings to re-read HasSelectedAttachmentFile.
    /// Without the attribute, that indicator would stay stale.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedAttachmentFile))]
    public string selectedAttachmentPath = string.Empty;
    /// <summary>
    /// One selection flag drives three derived properties, so all three get notified whenever it
    /// changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedInvoiceRecord))]
    [NotifyPropertyChangedFor(nameof(HasDesignedSelectedRecordDetail))]
    [NotifyPropertyChangedFor(nameof(HasGenericSelectedRecordDetail))]
    public bool hasSelectedRecord;
    /// <summary>
    /// This starts false, so PII begins hidden. Each toggle refreshes the label, the warning and
    /// the timeline name state.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PiiStateLabel))]
    [NotifyPropertyChangedFor(nameof(PiiStateWarning))]
    [NotifyPropertyChangedFor(nameof(NarrativeTimelineNameState))]
    public bool isPiiVisible;
    /// <summary>
    /// The bounds are held as raw text. HasAmountRange and AmountRangeLabel have no notify
    /// attribute, so other code must set them.
    /// </summary>
    [ObservableProperty]
    public string tableAmountMinimum = string.Empty;
    [ObservableProperty]
    public string tableAmountMaximum = string.Empty;
    [ObservableProperty]
    public bool hasAmountRange;
    [ObservableProperty]
    public string amountRangeLabel = "none";
    [ObservableProperty]
    public bool hasActorFilter;
    /// <summary>
    /// Starts as an empty array rather than null, so bindings always get a list.
    /// </summary>
    [ObservableProperty]
    public IReadOnlyList<string> actorFilterOptions = Array.Empty<string>();
    [ObservableProperty]
    public string? selectedHistoryActor = "All actors";
    [ObservableProperty]
    public bool hasAttachmentFilter;
    [ObservableProperty]
    public string selectedAttachmentState = "All attachment states";
    [ObservableProperty]
    public bool protectedPackageIncludeAuditHistory;
    [ObservableProperty]
    public bool protectedExportAllowReviewAnnotations;
    [ObservableProperty]
    public string helpQuery = string.Empty;
    [ObservableProperty]
    public string helpEndpoint = string.Empty;
    [ObservableProperty]
    public string helpArticleStatus = "Help index loads when the search engine is available.";
    [ObservableProperty]
    public string helpAdminToken = string.Empty;
    [ObservableProperty]
    public string draftTitle = string.Empty;
    [ObservableProperty]
    public string draftSummary = string.Empty;
    [ObservableProperty]
    public string draftBody = string.Empty;
    [ObservableProperty]
    public HelpArticle? selectedHelpArticle;
    [ObservableProperty]
    public bool isJournalReversalsVisible;
    /// <summary>
    /// Every reversal filter starts unrestricted: "all", "newest", and unresolved-only off.
    /// </summary>
    [ObservableProperty]
    public string reversalCategory = "all";
    [ObservableProperty]
    public string reversalState = "all";
    [ObservableProperty]
    public string reversalOrder = "newest";
    [ObservableProperty]
    public bool unresolvedReversalsOnly;
    [ObservableProperty]
    public string reversalJournalKind = "all";
}
