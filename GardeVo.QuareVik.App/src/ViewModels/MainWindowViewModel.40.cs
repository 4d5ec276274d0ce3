/*
 * Holds the bindable state for the main window view model: reversal filters, list selection and
 * summary text, and settings for the snapshot-audit and bank-update panels. Each member is a
 * partial property marked [ObservableProperty], so the CommunityToolkit.Mvvm source generator
 * writes its body. That body stores the value and raises property-change notifications that UI
 * bindings observe. This part holds no logic, and reactions to a change would go in the
 * generator's partial On...Changing and On...Changed methods.
 */
namespace GardeVo.QuareVik.App.ViewModels;

using GardeVo.QuareVik.App.Models;

using Avalonia.Collections;
using Avalonia.Media;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using GardeVo.QuareVik.Core.Constants;
using GardeVo.QuareVik.Core.Extensions;
using GardeVo.QuareVik.Core.Models;
using GardeVo.QuareVik.Core.ReadModels.BankUpdateReport;
using GardeVo.QuareVik.Core.ReadModels.BatchExportProgress;
using GardeVo.QuareVik.Core.ReadModels.FundedLpsSchedule;
using GardeVo.QuareVik.Export.Csv;
using GardeVo.QuareVik.Export.Excel;
using GardeVo.QuareVik.Export.Pdf;
using GardeVo.QuareVik.Import.Pdf;

using System;
using System.Collections.Generic;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// The generated setter compares the new value with the stored one using the default equality
    /// comparer and raises notifications only when they differ, so assigning an equal string again
    /// does not refresh bindings.
    /// </summary>
    [ObservableProperty]
    public partial string ReversalSource { get; set; }

    [ObservableProperty]
    public partial IReadOnlyList<string> ReversalSources { get; set; }

    [ObservableProperty]
    public partial DateTime? ReversalFrom { get; set; }

    [ObservableProperty]
    public partial DateTime? ReversalTo { get; set; }

    [ObservableProperty]
    public partial string ReversalSearch { get; set; }

    [ObservableProperty]
    public partial string ReversalSide { get; set; }

    [ObservableProperty]
    public partial string ReversalScope { get; set; }

    [ObservableProperty]
    public partial string ReversalReview { get; set; }

    [ObservableProperty]
    public partial string ReversalReviewNote { get; set; }

    [ObservableProperty]
    public partial string ReversalSummary { get; set; }

    [ObservableProperty]
    public partial string SelectedReversalDetails { get; set; }

    [ObservableProperty]
    public partial string ReversalEvidenceSummary { get; set; }

    /// <summary>
    /// Lists are compared by reference unless their type overrides Equals, so changing a list in
    /// place sends no notification and the view only updates when a new list instance is assigned.
    /// </summary>
    [ObservableProperty]
    public partial IReadOnlyList<ReversalListItem> ReversalItems { get; set; }

    [ObservableProperty]
    public partial IReadOnlyList<ReversalActivityItem> ReversalActivities { get; set; }

    /// <summary>
    /// A null value here means no item is selected.
    /// </summary>
    [ObservableProperty]
    public partial ReversalListItem? SelectedReversal { get; set; }

    [ObservableProperty]
    public partial ReversalActivityItem? SelectedReversalActivity { get; set; }

    [ObservableProperty]
    public partial string ReversalPageSummary { get; set; }

    [ObservableProperty]
    public partial bool IsSnapshotAuditVisible { get; set; }

    [ObservableProperty]
    public partial string SnapshotAuditTitle { get; set; }

    [ObservableProperty]
    public partial string SnapshotAuditSearch { get; set; }

    [ObservableProperty]
    public partial IReadOnlyList<string> AuditSnapshotChoices { get; set; }

    [ObservableProperty]
    public partial bool IsBankUpdatesVisible { get; set; }

    [ObservableProperty]
    public partial string SnapshotAuditLayout { get; set; }

    [ObservableProperty]
    public partial string SnapshotAuditSection { get; set; }

    [ObservableProperty]
    public partial bool IncludeNewAuditRecords { get; set; }

    [ObservableProperty]
    public partial IReadOnlyList<string> SnapshotAuditSections { get; set; }

    [ObservableProperty]
    public partial DateTimeOffset? BankUpdateFrom { get; set; }

    [ObservableProperty]
    public partial DateTimeOffset? BankUpdateTo { get; set; }

    /// <summary>
    /// Start and end are stored as plain strings, and the generated setter does no parsing or
    /// validation of them.
    /// </summary>
    [ObservableProperty]
    public partial string SnapshotAuditStart { get; set; }

    [ObservableProperty]
    public partial string SnapshotAuditEnd { get; set; }

    [ObservableProperty]
    public partial string SnapshotAuditKind { get; set; }
    [ObservableProperty]
    public partial string SnapshotHistoryTiming { get; set; }

    /// <summary>
    /// The generator adds no computation, so whatever builds this summary must assign it again for
    /// the view to show new text.
    /// </summary>
    [ObservableProperty]
    public partial string SnapshotAuditSummary { get; set; }
}
