/*
 * Read-only models for two help screens: a feature guide grouped by persona, and narrative options
 * for exploring audits, grouped into sections. FeatureGuideData and AuditExploreNarrativeData each
 * carry a content hash and totals next to their nested lists, and the analysis section types hold
 * titled item lists. Count and dependency texts are computed from the lists on every read rather
 * than stored. Only the persona model raises change notifications, through its generated
 * IsSelected property, so a view can mark which persona is chosen.
 */
using System.Security.Cryptography;
using System.Text.Json;
using GardeVo.QuareVik.App.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace GardeVo.QuareVik.App.ViewModels;

public sealed class FeatureGuideData
{
    public FeatureGuideData(string contentHash, int totalUnique, int crossCuttingCount, IReadOnlyList<FeatureGuidePersonaViewModel> personas)
    {
        ContentHash = contentHash;
        TotalUnique = totalUnique;
        CrossCuttingCount = crossCuttingCount;
        Personas = personas;
    }

    public string ContentHash { get; }
    public int TotalUnique { get; }
    public int CrossCuttingCount { get; }
    public IReadOnlyList<FeatureGuidePersonaViewModel> Personas { get; }
}

public sealed partial class FeatureGuidePersonaViewModel : ObservableObject
{
    public FeatureGuidePersonaViewModel(string id, string label, string intro, IReadOnlyList<FeatureGuideFeatureViewModel> features)
    {
        Id = id;
        Label = label;
        Intro = intro;
        Features = features;
    }

    public string Id { get; }
    public string Label { get; }
    public string Intro { get; }
    public IReadOnlyList<FeatureGuideFeatureViewModel> Features { get; }
    /// <summary>
    /// N0 here follows the current culture, so a count of 1200 shows with that culture's group
    /// separator.
    /// </summary>
    public string FeatureCountText => $"{Features.Count:N0}";
    /// <summary>
    /// The singular is used only for exactly one: 1 gives "1 relevant feature", while 0 and 3 give
    /// "0 relevant features" and "3 relevant features".
    /// </summary>
    public string RelevantFeatureCountText => $"{Features.Count:N0} relevant feature{(Features.Count == 1 ? "" : "s")}";

    /// <summary>
    /// The toolkit's source generator turns this field into a public IsSelected property that
    /// raises PropertyChanged, which is why the class is partial. Set the property, not the field,
    /// or bindings will not update.
    /// </summary>
    [ObservableProperty]
    private bool isSelected;
}

public sealed class FeatureGuideFeatureViewModel
{
    public FeatureGuideFeatureViewModel(string source, string text)
    {
        Source = source;
        Text = text;
    }

    public string Source { get; }
    public string Text { get; }
}

public sealed class FeatureAnalysisSectionViewModel
{
    public FeatureAnalysisSectionViewModel(string title, IReadOnlyList<FeatureAnalysisSubsectionViewModel> subsections)
    {
        Title = title;
        Subsections = subsections;
    }

    public string Title { get; }
    public IReadOnlyList<FeatureAnalysisSubsectionViewModel> Subsections { get; }
}

public sealed class FeatureAnalysisSubsectionViewModel
{
    public FeatureAnalysisSubsectionViewModel(string title, IReadOnlyList<string> items)
    {
        Title = title;
        Items = items;
    }

    public string Title { get; }
    public IReadOnlyList<string> Items { get; }
}

public sealed class AuditExploreNarrativeData
{
    public AuditExploreNarrativeData(string contentHash, int optionCount, IReadOnlyList<AuditExploreNarrativeGroupViewModel> groups)
    {
        ContentHash = contentHash;
        OptionCount = optionCount;
        Groups = groups;
    }

    public string ContentHash { get; }
    public int OptionCount { get; }
    public IReadOnlyList<AuditExploreNarrativeGroupViewModel> Groups { get; }
}

public sealed class AuditExploreNarrativeGroupViewModel
{
    public AuditExploreNarrativeGroupViewModel(string id, string label, string blurb, IReadOnlyList<AuditExploreNarrativeOptionViewModel> options)
    {
        Id = id;
        Label = label;
        Blurb = blurb;
        Options = options;
    }

    public string Id { get; }
    public string Label { get; }
    public string Blurb { get; }
    public IReadOnlyList<AuditExploreNarrativeOptionViewModel> Options { get; }
    /// <summary>
    /// This follows the same plural rule as the persona count: 1 gives "1 option" and 2 gives "2
    /// options".
    /// </summary>
    public string OptionCountText => $"{Options.Count:N0} option{(Options.Count == 1 ? "" : "s")}";
}

public sealed class AuditExploreNarrativeOptionViewModel
{
    public AuditExploreNarrativeOptionViewModel(string id, string title, string narrative, IReadOnlyList<string> dependsOn, string bestFor)
    {
        Id = id;
        Title = title;
        Narrative = narrative;
        DependsOn = dependsOn;
        BestFor = bestFor;
    }

    public string Id { get; }
    public string Title { get; }
    public string Narrative { get; }
    public IReadOnlyList<string> DependsOn { get; }
    public string BestFor { get; }
    /// <summary>
    /// An empty list gives "Depends on: none", and the ids "a" and "b" give "Depends on: a, b".
    /// </summary>
    public string DependsOnText => DependsOn.Count == 0 ? "Depends on: none" : "Depends on: " + string.Join(", ", DependsOn);
}
