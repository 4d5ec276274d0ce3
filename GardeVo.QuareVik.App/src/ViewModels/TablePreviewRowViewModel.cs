/*
 * View models for a paged table preview. A row keeps its source index and raw column dictionary,
 * plus display cells built from plain values or supplied ready-made. Cells flag absolute http or
 * https values as links. Headers, page buttons and section filter options are small value holders
 * for the same view.
 */
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;

namespace GardeVo.QuareVik.App.ViewModels;

public sealed partial class TablePreviewRowViewModel : ObservableObject
{
    [ObservableProperty]
    private bool isSelected;

    /// <summary>
    /// Wraps each plain value in a cell with an empty header and the default background, then
    /// defers to the cell constructor.
    /// </summary>
    public TablePreviewRowViewModel(
        int sourceIndex,
        IReadOnlyDictionary<string, string> sourceRow,
        IEnumerable<string> values,
        string rowBackground)
        : this(
            sourceIndex,
            sourceRow,
            values.Select(value => new TablePreviewCellViewModel(string.Empty, value)),
            rowBackground)
    {
    }

    public TablePreviewRowViewModel(
        int sourceIndex,
        IReadOnlyDictionary<string, string> sourceRow,
        IEnumerable<TablePreviewCellViewModel> cells,
        string rowBackground)
    {
        SourceIndex = sourceIndex;
        SourceRow = sourceRow;
        // Values is taken from Cells once, here. Adding to or removing from Cells later does not
        // change Values.
        Cells = new ObservableCollection<TablePreviewCellViewModel>(cells);
        Values = new ObservableCollection<string>(Cells.Select(cell => cell.Value));
        RowBackground = rowBackground;
    }

    public int SourceIndex { get; }

    public IReadOnlyDictionary<string, string> SourceRow { get; }

    public ObservableCollection<string> Values { get; }

    public ObservableCollection<TablePreviewCellViewModel> Cells { get; }

    public string RowBackground { get; }
}

public sealed class TablePreviewCellViewModel
{
    public TablePreviewCellViewModel(string header, string value, string cellBackground = "Transparent")
    {
        Header = header;
        Value = value;
        CellBackground = cellBackground;
        // Only absolute URIs with an http or https scheme count as links. A bare host name without
        // a scheme is not absolute, and other schemes such as ftp give false.
        IsUrl = Uri.TryCreate(value, UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
    }

    public string Header { get; }

    public string Value { get; }

    public string CellBackground { get; }

    public bool IsUrl { get; }
}

public sealed class TableHeaderViewModel
{
    public TableHeaderViewModel(string name, string displayName)
    {
        Name = name;
        DisplayName = displayName;
    }

    public string Name { get; }

    public string DisplayName { get; }
}

public sealed class TablePageButtonViewModel
{
    public TablePageButtonViewModel(string label, int pageNumber, bool isCurrent, bool isEnabled)
    {
        Label = label;
        PageNumber = pageNumber;
        IsCurrent = isCurrent;
        IsEnabled = isEnabled;
    }

    public string Label { get; }

    public int PageNumber { get; }

    public bool IsCurrent { get; }

    public bool IsEnabled { get; }

    /// <summary>
    /// A single shared, disabled placeholder with page number 0, used for gaps in the page list and
    /// never meant to be navigated to.
    /// </summary>
    public static TablePageButtonViewModel Ellipsis { get; } = new("...", 0, false, false);
}

public sealed partial class TableSectionFilterOptionViewModel : ViewModelBase
{
    [ObservableProperty]
    private bool isSelected;

    public TableSectionFilterOptionViewModel(string value, bool isSelected)
    {
        Value = value;
        // "All" in any letter case shows as "ALL"; every other value is upper-cased with invariant
        // rules.
        DisplayLabel = string.Equals(value, "All", StringComparison.OrdinalIgnoreCase)
            ? "ALL"
            : value.ToUpperInvariant();
        // Assigns the backing field directly, so building the option raises no property-changed
        // event.
        this.isSelected = isSelected;
    }

    public string Value { get; }

    public string DisplayLabel { get; }
}
