/*
 * Holds a collapsible navigation section: a fixed title, an accent name and an item list, plus
 * observable flags for being open and for item visibility. The accent checks compare exact
 * strings, so any other accent leaves all three flags false.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.ObjectModel;

namespace GardeVo.QuareVik.App.ViewModels;

public sealed partial class NavigationGroupViewModel : ObservableObject
{
    /// <summary>
    /// The generated IsOpen also raises a change notice for DisclosureGlyph, which is derived from
    /// it. Without that, a bound glyph would go stale.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DisclosureGlyph))]
    private bool isOpen;

    [ObservableProperty]
    private bool areItemsVisible;

    public NavigationGroupViewModel(string title, string accent, IEnumerable<NavigationItemViewModel> items)
    {
        Title = title;
        Accent = accent;
        Items = new ObservableCollection<NavigationItemViewModel>(items);
    }

    public string Title { get; }

    public string Accent { get; }

    public bool IsRedAccent => Accent == "Red";

    public bool IsGreenAccent => Accent == "Green";

    public bool IsBlueAccent => Accent is "Blue" or "Indigo";

    public ObservableCollection<NavigationItemViewModel> Items { get; }

    public string DisclosureGlyph => IsOpen ? "^" : "+";
}
