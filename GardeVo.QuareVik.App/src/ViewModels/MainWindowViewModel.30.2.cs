/*
 * Holds the main window's bindable state: search box labels and placeholders, paging numbers, sort
 * captions, the selected record's text, popup visibility flags, and the report drill-down fields.
 * The CommunityToolkit source generator turns each partial property marked ObservableProperty into
 * one that raises change notifications. Some properties also refresh derived properties, and
 * editing the drill-down search text reapplies its filter.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace GardeVo.QuareVik.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
	[ObservableProperty]
	public partial bool IsTableSectionSecondarySearchVisible { get; set; }

	[ObservableProperty]
	public partial bool IsReportDrillDownPopupVisible { get; set; }

	[ObservableProperty]
	public partial string ReportDrillDownTitle { get; set; } = string.Empty;

	[ObservableProperty]
	public partial string ReportDrillDownSubtitle { get; set; } = string.Empty;

	[ObservableProperty]
	public partial string ReportDrillDownSearchText { get; set; } = string.Empty;

	[ObservableProperty]
	public partial string ReportDrillDownSummary { get; set; } = string.Empty;

	[ObservableProperty]
	public partial string ReportDrillDownFileBase { get; set; } = string.Empty;

	[ObservableProperty]
	public partial string ReportDrillDownSourceSection { get; set; } = string.Empty;

	[ObservableProperty]
	public partial string SelectedRecordVersionHistorySummary { get; set; } = string.Empty;

	/// <summary>
	/// The generated setter calls this hook only when the new text differs from the old, so every
	/// edit reruns the drill-down filter, while setting the same text again does nothing.
	/// </summary>
	partial void OnReportDrillDownSearchTextChanged(string value) => ApplyReportDrillDownSearchFilter();

	/// <summary>
	/// A page change refreshes both navigation flags. For example, moving from page 1 to 2 lets
	/// bindings re-read CanGoToPreviousPage and enable a previous-page button.
	/// </summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(CanGoToPreviousPage))]
	[NotifyPropertyChangedFor(nameof(CanGoToNextPage))]
	public partial int CurrentPageNumber { get; set; }

	/// <summary>
	/// Only CanGoToNextPage is refreshed when the page count changes. If another derived property
	/// comes to depend on TotalPages, it needs its own NotifyPropertyChangedFor attribute.
	/// </summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(CanGoToNextPage))]
	public partial int TotalPages { get; set; }

	[ObservableProperty]
	public partial string TableSectionPrimarySearchLabel { get; set; } = "Find in this list";

	[ObservableProperty]
	public partial string TableSectionPrimarySearchPlaceholder { get; set; } = "Document, location, device, source, or common name";

	[ObservableProperty]
	public partial string TableSectionSecondarySearchLabel { get; set; } = "Second search box";

	[ObservableProperty]
	public partial string TableSectionSecondarySearchPlaceholder { get; set; } = "Filter another list column";

	/// <summary>
	/// This text starts as "Page 1 of 1" while both page numbers start at 0, because the summary is
	/// not computed from them here and must be assigned on its own.
	/// </summary>
	[ObservableProperty]
	public partial string PageSummary { get; set; } = "Page 1 of 1";

	[ObservableProperty]
	public partial string SortHeader { get; set; } = "Section order";

	[ObservableProperty]
	public partial bool IsSortDescending { get; set; }

	[ObservableProperty]
	public partial string SortSummary { get; set; } = "Using section order";

	[ObservableProperty]
	public partial string SelectedRecordTitle { get; set; } = "Select a row";

	[ObservableProperty]
	public partial string SelectedRecordSummary { get; set; } = "Choose a row to review its selected record details and attachment summary.";

	[ObservableProperty]
	public partial bool IsSearchResultPopupVisible { get; set; }

	[ObservableProperty]
	public partial bool IsRecordNarrativePopupVisible { get; set; }

	[ObservableProperty]
	public partial bool IsRecordAttachmentsPopupVisible { get; set; }

	[ObservableProperty]
	public partial bool IsQuickSearchPopupVisible { get; set; }

	/// <summary>
	/// Toggling the list raises a notification for MissingSectionsToggleLabel so its bound caption
	/// updates along with it.
	/// </summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(MissingSectionsToggleLabel))]
	public partial bool IsMissingSectionsListVisible { get; set; }

	[ObservableProperty]
	public partial string MissingSectionsSummary { get; set; } = "CD not in XP: 0";

	[ObservableProperty]
	public partial string MissingSectionsDetail { get; set; } = "Use the GL to XP tab to confirm which target characteristics do not have a corresponding CD source characteristic.";

	[ObservableProperty]
	public partial string SearchResultPopupTitle { get; set; } = "Search results";

	[ObservableProperty]
	public partial string SearchResultPopupSubtitle { get; set; } = "Click a result to open the related section.";

	[ObservableProperty]
	public partial bool HasSelectedRecordVersionHistory { get; set; }
}
