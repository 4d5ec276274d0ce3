/*
 * Holds a collapsible navigation group: a fixed title, accent and item list, plus open and
 * visibility flags that CommunityToolkit source generation turns into change-notifying properties.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace GardeVo.QuareVik.App.ViewModels;

public sealed partial class NavigationGroupViewModel(
    string title,
    string accent,
    IEnumerable<NavigationItemViewModel> items
) : ObservableObject
{
    public string Title { get; } = title;
    public string Accent { get; } = accent;
    /// <summary>
    /// Accent tests are exact, case-sensitive matches; Indigo shares the blue style, and any other
    /// value sets no flag.
    /// </summary>
    public bool IsRedAccent => Accent == "Red";
    public bool IsGreenAccent => Accent == "Green";
    public bool IsBlueAccent => Accent is "Blue" or "Indigo";
    public ObservableCollection<NavigationItemViewModel> Items { get; } = new(items);

    /// <summary>
    /// Changing IsOpen also raises a change notice for the computed DisclosureGlyph.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DisclosureGlyph))]
    public partial bool IsOpen { get; set; }

    [ObservableProperty]
    public partial bool AreItemsVisible { get; set; }

    public string DisclosureGlyph => IsOpen ? "^" : "+";
}
