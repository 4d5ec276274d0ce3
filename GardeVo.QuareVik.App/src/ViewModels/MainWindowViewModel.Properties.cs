/*
 * Holds the bindable state the main window shows for tracking usage, the transaction trail and the
 * narrative timeline. The CommunityToolkit.Mvvm source generator completes each partial property
 * with a backing field and a setter that raises PropertyChanged only when the new value differs
 * from the old one. Counts and totals are kept as strings, so bindings show whatever text the rest
 * of the class assigns. Some properties also pass their change notification on to dependent
 * properties so the view re-reads those too.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace GardeVo.QuareVik.App.ViewModels;

public partial class MainWindowViewModel
{
    [ObservableProperty]
    public partial string TrackingUsageNetAmount { get; set; }
    
    [ObservableProperty]
    public partial string TrackingUsageSearchText { get; set; }

    [ObservableProperty]
    public partial string TrackingUsageExpandAllLabel { get; set; }

    [ObservableProperty]
    public partial string TransactionTrailSummary { get; set; }
    
    [ObservableProperty]
    public partial string TransactionTrailTotalChains { get; set; }

    [ObservableProperty]
    public partial string TransactionTrailCompleteChains { get; set; }

    [ObservableProperty]
    public partial string TransactionTrailPartialChains { get; set; }

    [ObservableProperty]
    public partial string TransactionTrailOrphanedChains { get; set; }

    [ObservableProperty]
    public partial string TransactionTrailTotalValue { get; set; }

    [ObservableProperty]
    public partial string TransactionTrailSearchText { get; set; }

    [ObservableProperty]
    public partial string SelectedTransactionTrailViewMode { get; set; }

    [ObservableProperty]
    public partial string TransactionTrailViewModeSummary { get; set; }

    [ObservableProperty]
    public partial string NarrativeTimelineSummary { get; set; }

    [ObservableProperty]
    public partial string NarrativeTimelineTotalEvents { get; set; }

    [ObservableProperty]
    public partial string NarrativeTimelineCreatedEvents { get; set; }

    [ObservableProperty]
    public partial string NarrativeTimelineModifiedEvents { get; set; }

    [ObservableProperty]
    public partial string NarrativeTimelineStatusChangedEvents { get; set; }

    [ObservableProperty]
    public partial string NarrativeTimelinePaymentEvents { get; set; }

    [ObservableProperty]
    public partial string NarrativeTimelineVoidedEvents { get; set; }

    [ObservableProperty]
    public partial string NarrativeTimelineHistoryEvents { get; set; }

    [ObservableProperty]
    public partial string NarrativeTimelineSearchText { get; set; }

    /// <summary>
    /// Nullable, so the contact selection can be left unset.
    /// </summary>
    [ObservableProperty]
    public partial NarrativeContactFilterViewModel? SelectedNarrativeTimelineContact { get; set; }

    /// <summary>
    /// Both date bounds are nullable, so either end of the range can be left unset independently.
    /// </summary>
    [ObservableProperty]
    public partial DateTimeOffset? NarrativeTimelineDateFrom { get; set; }

    [ObservableProperty]
    public partial DateTimeOffset? NarrativeTimelineDateTo { get; set; }

    /// <summary>
    /// A page change raises PropertyChanged for both navigation flags; without this, bound previous
    /// and next controls would keep their old enabled state.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanGoToPreviousNarrativePage))]
    [NotifyPropertyChangedFor(nameof(CanGoToNextNarrativePage))]
    public partial int NarrativeTimelineCurrentPage { get; set; }

    /// <summary>
    /// A new total notifies only CanGoToNextNarrativePage; CanGoToPreviousNarrativePage is
    /// refreshed solely by page changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanGoToNextNarrativePage))]
    public partial int NarrativeTimelineTotalPages { get; set; }

    [ObservableProperty]
    public partial string NarrativeTimelinePageSummary { get; set; }

    [ObservableProperty]
    public partial string NarrativeTimelineShareInput { get; set; }

    /// <summary>
    /// Toggling this also raises PropertyChanged for NarrativeTimelineNameState, so anything bound
    /// to that value refreshes with it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NarrativeTimelineNameState))]
    public partial bool AreNarrativeNamesRevealed { get; set; }
}
