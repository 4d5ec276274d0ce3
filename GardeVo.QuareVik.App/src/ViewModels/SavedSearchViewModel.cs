/*
 * Holds one saved search for a list view. Its id, query, match mode, sections and conditions are
 * fixed when it is built, while its name, rename flag and rename draft are observable so the view
 * can switch between showing and editing. The draft starts equal to the name.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using GardeVo.QuareVik.App.Services;

namespace GardeVo.QuareVik.App.ViewModels;

public sealed partial class SavedSearchViewModel : ViewModelBase
{
    [ObservableProperty]
    private string name = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsNotRenaming))]
    private bool isRenaming;

    [ObservableProperty]
    private string renameDraft = "";

    public SavedSearchViewModel(
        string id,
        string name,
        string query,
        string matchMode = "all",
        IReadOnlyList<string>? selectedSections = null,
        IReadOnlyList<AdvancedSearchCondition>? conditions = null)
    {
        Id = id;
        Name = name;
        Query = query;
        MatchMode = matchMode;
        // ToList copies the caller's lists, so later changes to them do not reach this object; a
        // null argument becomes an empty list.
        SelectedSections = selectedSections?.ToList() ?? [];
        Conditions = conditions?.ToList() ?? [];
        RenameDraft = name;
    }

    public string Id { get; }

    public string Query { get; }

    public string MatchMode { get; }

    public IReadOnlyList<string> SelectedSections { get; }

    public IReadOnlyList<AdvancedSearchCondition> Conditions { get; }

    /// <summary>
    /// True when either conditions or section filters were saved; a search with neither counts as a
    /// plain query.
    /// </summary>
    public bool IsAdvanced => Conditions.Count > 0 || SelectedSections.Count > 0;

    public bool IsNotRenaming => !IsRenaming;
}
