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

    /// <summary>
    /// The shown "Any field" (or a blank field) becomes the search service's any-field key; other
    /// field names pass through unchanged.
    /// </summary>
    public AdvancedSearchCondition ToCondition() => new(
        string.IsNullOrWhiteSpace(Field) || string.Equals(Field, "Any field", StringComparison.Ordinal)
            ? AdvancedSearchService.AnyField
            : Field,
        OperatorName,
        Value ?? "");
}
