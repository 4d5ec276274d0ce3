/*
 * Holds bindable display state for the transaction-trail and narrative-timeline views as
 * CommunityToolkit.Mvvm partial properties, whose generated accessors raise PropertyChanged when a
 * value changes. Most are preformatted strings that start with zero-count or page-one text. Paging
 * and focus properties also raise change notifications for the computed properties named in their
 * attributes, so bindings to those computed values refresh without code setting them.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GardeVo.QuareVik.Core.Application;
using GardeVo.QuareVik.Core.Auditing;
using GardeVo.QuareVik.Core.Enums;
using GardeVo.QuareVik.Core.Models;
using GardeVo.QuareVik.Customers;
using GardeVo.QuareVik.Customers.Auditing;
using GardeVo.QuareVik.Customers.Caching;
using GardeVo.QuareVik.Customers.Storage;
using GardeVo.QuareVik.Export;
using GardeVo.QuareVik.Import;
using GardeVo.QuareVik.Import.Chat;
using GardeVo.QuareVik.Payments;
using GardeVo.QuareVik.Payments.Auditing;
using GardeVo.QuareVik.Payments.Caching;
using GardeVo.QuareVik.Payments.Storage;
using GardeVo.QuareVik.Payments.Workflows;
using GardeVo.QuareVik.Reports;
using GardeVo.QuareVik.Services.Erpnext;
using GardeVo.QuareVik.Services.Installer;
using GardeVo.QuareVik.Storage.Db;
using CoreAuditCategories = GardeVo.QuareVik.Core.Auditing.AuditCategories;
using CoreAuditChangeTypes = GardeVo.QuareVik.Core.Auditing.AuditChangeTypes;
using CoreAuditLogEntry = GardeVo.QuareVik.Core.Auditing.AuditLogEntry;
using CoreDatabaseSecurityBootstrapStatus = GardeVo.QuareVik.Core.Application.DatabaseSecurityBootstrapStatus;
using PaymentCancellationWorkflowEvaluator = GardeVo.QuareVik.Core.Application.PaymentCancellationWorkflowEvaluator;
using PaymentCancellationWorkflowEntry = GardeVo.QuareVik.Core.Models.PaymentCancellationWorkflowEntry;
using DatabaseSecurityBootstrapStatus = GardeVo.QuareVik.Payments.Workflows.DatabaseSecurityBootstrapStatus;
using PaymentMethodImportResult = GardeVo.QuareVik.Core.Models.PaymentMethodImportResult;
using IPaymentMethodWorkspaceService = GardeVo.QuareVik.Core.Application.IPaymentMethodWorkspaceService;
using ParsedChatConversation = GardeVo.QuareVik.Import.Chat.ParsedChatConversation;
using GardeVo.QuareVik.Storage;

namespace GardeVo.QuareVik.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// The counts are stored as whole display strings rather than numbers, so the view shows this
    /// text exactly until something assigns a new string.
    /// </summary>
    [ObservableProperty]
    public partial string TransactionTrailPartialChains { get; set; } = "0 partial chain(s)";

    [ObservableProperty]
    public partial string TransactionTrailOrphanedChains { get; set; } = "0 orphaned chain(s)";

    [ObservableProperty]
    public partial string TransactionTrailTotalValue { get; set; } = "$0.00";

    /// <summary>
    /// An empty string is the starting search text for the trail view.
    /// </summary>
    [ObservableProperty]
    public partial string TransactionTrailSearchText { get; set; } = string.Empty;

    /// <summary>
    /// The default mode "Chains" matches the default summary "Grouped by chain" below, so the two
    /// labels agree before any mode change.
    /// </summary>
    [ObservableProperty]
    public partial string SelectedTransactionTrailViewMode { get; set; } = "Chains";

    [ObservableProperty]
    public partial string TransactionTrailViewModeSummary { get; set; } = "Grouped by chain";

    /// <summary>
    /// The prompt stays until the timeline summary is assigned.
    /// </summary>
    [ObservableProperty]
    public partial string NarrativeTimelineSummary { get; set; } = "Select a customer to build a compliance timeline.";

	    [ObservableProperty]
	    public partial string NarrativeTimelineTotalEvents { get; set; } = "0 events";

	    [ObservableProperty]
	    public partial string NarrativeTimelineCreatedEvents { get; set; } = "0 created";

	    [ObservableProperty]
	    public partial string NarrativeTimelineModifiedEvents { get; set; } = "0 modified";

	    [ObservableProperty]
	    public partial string NarrativeTimelineStatusChangedEvents { get; set; } = "0 status changes";

	    [ObservableProperty]
	    public partial string NarrativeTimelinePaymentEvents { get; set; } = "0 payment events";

	    [ObservableProperty]
	    public partial string NarrativeTimelineVoidedEvents { get; set; } = "0 voided";

		    /// <summary>
		    /// As with the other timeline counters, the number and its wording are one preformatted
		    /// string.
		    /// </summary>
		    [ObservableProperty]
		    public partial string NarrativeTimelineHistoryEvents { get; set; } = "0 edit/edited messages with customer";

		    [ObservableProperty]
		    public partial string NarrativeTimelineSearchText { get; set; } = string.Empty;

	    /// <summary>
	    /// Null means no contact filter is selected.
	    /// </summary>
	    [ObservableProperty]
	    public partial NarrativeContactFilterViewModel? SelectedNarrativeTimelineContact { get; set; }

	    /// <summary>
	    /// Both date bounds are nullable, so either bound can be left unset on its own.
	    /// </summary>
	    [ObservableProperty]
	    public partial DateTimeOffset? NarrativeTimelineDateFrom { get; set; }

	    [ObservableProperty]
	    public partial DateTimeOffset? NarrativeTimelineDateTo { get; set; }

		    /// <summary>
		    /// Pages are one-based, matching the "Page 1 of 1" default. A change here also raises
		    /// notifications for both navigation flags, so previous and next buttons re-read their
		    /// enabled state whenever the page moves.
		    /// </summary>
		    [ObservableProperty]
		    [NotifyPropertyChangedFor(nameof(CanGoToPreviousNarrativePage))]
		    [NotifyPropertyChangedFor(nameof(CanGoToNextNarrativePage))]
		    public partial int NarrativeTimelineCurrentPage { get; set; } = 1;

		    /// <summary>
		    /// A change to the total raises a notification only for the next-page flag. The
		    /// previous-page flag is notified from the current-page property alone.
		    /// </summary>
		    [ObservableProperty]
		    [NotifyPropertyChangedFor(nameof(CanGoToNextNarrativePage))]
		    public partial int NarrativeTimelineTotalPages { get; set; } = 1;

		    /// <summary>
		    /// This label is separate from the two page numbers, so updating those numbers does not
		    /// rewrite it.
		    /// </summary>
		    [ObservableProperty]
		    public partial string NarrativeTimelinePageSummary { get; set; } = "Page 1 of 1";

	    [ObservableProperty]
	    public partial string NarrativeTimelineShareInput { get; set; } = string.Empty;

    /// <summary>
    /// Toggling this raises a notification for NarrativeTimelineNameState, so anything bound to
    /// that state re-reads it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NarrativeTimelineNameState))]
    public partial bool AreNarrativeNamesRevealed { get; set; }

    /// <summary>
    /// "Live" is the starting snapshot label.
    /// </summary>
    [ObservableProperty]
    public partial string NarrativeTimelineSnapshotState { get; set; } = "Live";

    /// <summary>
    /// Both the section and the record id notify HasNarrativeRecordFocus, so a change to either one
    /// refreshes bindings on that flag.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNarrativeRecordFocus))]
    public partial string NarrativeTimelineFocusedSection { get; set; } = "Timeline";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNarrativeRecordFocus))]
    public partial string NarrativeTimelineFocusedRecordId { get; set; } = string.Empty;

    /// <summary>
    /// The focus label starts as "Timeline", the same as the focused-section default.
    /// </summary>
    [ObservableProperty]
    public partial string NarrativeTimelineFocusLabel { get; set; } = "Timeline";

    /// <summary>
    /// This starts false, the default for bool.
    /// </summary>
    [ObservableProperty]
    public partial bool IsNarrativeSingleRecordMode { get; set; }
}
