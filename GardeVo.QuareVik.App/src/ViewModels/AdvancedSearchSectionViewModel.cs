using CommunityToolkit.Mvvm.ComponentModel;

namespace GardeVo.QuareVik.App.ViewModels;

/// <summary>
/// One section that advanced search can be limited to. Changing IsSelected calls the callback
/// given at construction.
/// </summary>
public sealed partial class AdvancedSearchSectionViewModel : ViewModelBase
{
    private readonly Action? _selectionChanged;

    [ObservableProperty]
    private bool isSelected;

    public AdvancedSearchSectionViewModel(string name, int rowCount, Action? selectionChanged = null)
    {
        Name = name;
        RowCount = rowCount;
        _selectionChanged = selectionChanged;
    }

    public string Name { get; }

    public int RowCount { get; }

    partial void OnIsSelectedChanged(bool value) => _selectionChanged?.Invoke();
}
