using CommunityToolkit.Mvvm.ComponentModel;

namespace GardeVo.QuareVik.App.ViewModels;

/// <summary>
/// One filter choice of a report (section, status, type, band, ...) with its record count.
/// Changing IsSelected calls the callback given at construction, which refreshes the report.
/// Label defaults to Name.
/// </summary>
public sealed partial class AttachmentReportFilterViewModel : ViewModelBase
{
    private readonly Action? _selectionChanged;

    [ObservableProperty]
    private bool isSelected;

    public AttachmentReportFilterViewModel(
        string name,
        int count,
        bool isSelected,
        Action? selectionChanged = null,
        string? label = null)
    {
        Name = name;
        Count = count;
        Label = string.IsNullOrWhiteSpace(label) ? name : label;
        // Set before the callback is stored, so building the list does not refresh the report.
        this.isSelected = isSelected;
        _selectionChanged = selectionChanged;
    }

    public string Name { get; }

    public int Count { get; }

    public string Label { get; }

    partial void OnIsSelectedChanged(bool value) => _selectionChanged?.Invoke();
}
