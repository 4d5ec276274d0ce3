/*
 * Immutable value-and-label pair, both fixed at construction, with no behaviour.
 */
namespace GardeVo.QuareVik.App.ViewModels;

public sealed class NarrativeContactFilterViewModel(string value, string label)
{
    public string Value { get; } = value;

    public string Label { get; } = label;
}
