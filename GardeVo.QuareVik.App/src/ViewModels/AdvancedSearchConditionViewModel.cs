using CommunityToolkit.Mvvm.ComponentModel;
using GardeVo.QuareVik.App.Services;

namespace GardeVo.QuareVik.App.ViewModels;

/// <summary>
/// One editable advanced-search condition row. A new row searches any field with "Contains" and
/// an empty value.
/// </summary>
public sealed partial class AdvancedSearchConditionViewModel : ViewModelBase
{
    [ObservableProperty]
    private string field = "Any field";

    [ObservableProperty]
    private string operatorName = "Contains";

    [ObservableProperty]
    private string value = "";

    public AdvancedSearchCondition ToCondition() => new(MainWindowViewModel.AdvancedFieldServiceName(Field), OperatorName, Value ?? "");
}
