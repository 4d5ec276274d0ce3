/*
 * Holds one workspace metric: a fixed label, plus value and note text that raise change
 * notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace GardeVo.QuareVik.App.ViewModels;

public sealed partial class WorkspaceMetricViewModel : ObservableObject
{
    [ObservableProperty]
    private string value;

    [ObservableProperty]
    private string note;

    public WorkspaceMetricViewModel(string label, string value, string note)
    {
        Label = label;
        // Fields are set directly, so construction raises no change events.
        this.value = value;
        this.note = note;
    }

    public string Label { get; }
}
