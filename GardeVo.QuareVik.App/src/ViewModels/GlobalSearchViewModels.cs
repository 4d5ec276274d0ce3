/*
 * Turns global search matches into view models for the results panel. Each result shows at most
 * its first three matched fields, and each field is cut to a window of about 80 characters split
 * into prefix, match and suffix so the match can be highlighted. Results are grouped by section,
 * and each group carries a count label. Only the selection flag can change after construction.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using GardeVo.QuareVik.App.Services;

namespace GardeVo.QuareVik.App.ViewModels;

public sealed partial class GlobalSearchResultViewModel : ViewModelBase
{
    public GlobalSearchResultViewModel(GlobalSearchMatch match)
    {
        Section = match.Section;
        RowIndex = match.RowIndex;
        Summary = match.Summary;
        // Only the first three matched fields are kept; MatchedFields and MatchSummary are built
        // from the trimmed snippets, not from the full values.
        DisplayFields = match.Fields
            .Take(3)
            .Select(field => new GlobalSearchFieldViewModel(field))
            .ToList();
        MatchedFields = DisplayFields
            .Select(field => field.Label + ": " + field.PlainText)
            .ToList();
        MatchSummary = string.Join(" | ", MatchedFields);
    }

    public string Section { get; }
    public int RowIndex { get; }
    public string Summary { get; }
    public IReadOnlyList<string> MatchedFields { get; }
    public IReadOnlyList<GlobalSearchFieldViewModel> DisplayFields { get; }
    public string MatchSummary { get; }

    [ObservableProperty]
    private bool isSelected;
}

public sealed class GlobalSearchFieldViewModel
{
    private const int ContextCharacters = 80;

    public GlobalSearchFieldViewModel(GlobalSearchFieldMatch field)
    {
        Label = MainWindowViewModel.DisplayHeaderLabel(field.Header);
        // A value of 80 characters or fewer is shown whole. A longer value's window starts 20
        // characters before the match: for a 200-character value matched at 100, the window is 80
        // to 160, with "..." added on both sides.
        var contextStart = field.Value.Length > ContextCharacters
            ? Math.Max(0, field.MatchStart - (ContextCharacters / 4))
            : 0;
        var contextEnd = Math.Min(field.Value.Length, contextStart + ContextCharacters);
        // Clamping keeps both slice bounds inside the window, so a match that runs past the window
        // end is cut short instead of indexing out of range.
        var safeStart = Math.Clamp(field.MatchStart, contextStart, contextEnd);
        var safeEnd = Math.Clamp(field.MatchEnd, safeStart, contextEnd);

        Prefix = (contextStart > 0 ? "..." : "")
            + field.Value[contextStart..safeStart];
        Match = field.Value[safeStart..safeEnd];
        Suffix = field.Value[safeEnd..contextEnd]
            + (contextEnd < field.Value.Length ? "..." : "");
        PlainText = Prefix + Match + Suffix;
    }

    public string Label { get; }
    public string Prefix { get; }
    public string Match { get; }
    public string Suffix { get; }
    public string PlainText { get; }
}

public sealed class GlobalSearchSectionGroupViewModel
{
    public GlobalSearchSectionGroupViewModel(
        string section,
        string displayName,
        int totalRows,
        IReadOnlyList<GlobalSearchResultViewModel> results)
    {
        Section = section;
        DisplayName = displayName;
        TotalRows = totalRows;
        Results = results;
    }

    public string Section { get; }
    public string DisplayName { get; }
    public int TotalRows { get; }
    public IReadOnlyList<GlobalSearchResultViewModel> Results { get; }
    public string MatchCountText =>
        $"{Results.Count:N0}{(Results.Count >= 5 ? "+" : "")} {(Results.Count == 1 ? "match" : "matches")} of {TotalRows:N0}";
}
