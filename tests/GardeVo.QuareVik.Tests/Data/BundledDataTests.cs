/*
 * Loads the help and feature guide data bundled with the app through FeatureGuideLoader. It checks
 * that the data parses, that required fields are filled and that the totals stored in the data
 * agree with its own entries.
 */
using GardeVo.QuareVik.App.ViewModels;

namespace GardeVo.QuareVik.Tests.Data;

public class BundledDataTests
{
    [Fact]
    public void FeatureGuideData_LoadsFromTheAssembly()
    {
        var guide = FeatureGuideLoader.LoadBundled();
        var analysis = FeatureGuideLoader.LoadFeatureAnalysisBundled();
        var narratives = FeatureGuideLoader.LoadAuditExploreNarrativesBundled();
        var welcome = FeatureGuideLoader.LoadStandaloneWelcomeBundled();

        Assert.NotEmpty(guide.Personas);
        Assert.All(guide.Personas, persona => Assert.NotEmpty(persona.Label));
        Assert.All(analysis, section => Assert.NotEmpty(section.Subsections));
        Assert.NotEmpty(narratives.Groups);
        Assert.NotEmpty(welcome.Title);
        Assert.NotEmpty(welcome.Body);
    }

    [Fact]
    public void FeatureGuideData_CountsAgreeWithTheEntries()
    {
        var guide = FeatureGuideLoader.LoadBundled();
        var narratives = FeatureGuideLoader.LoadAuditExploreNarrativesBundled();

        // A feature listed under several personas counts once, so TotalUnique must equal the
        // number of distinct feature texts plus the cross-cutting count.
        var features = guide.Personas.SelectMany(persona => persona.Features).Select(feature => feature.Text).Distinct().Count();
        Assert.Equal(guide.TotalUnique, features + guide.CrossCuttingCount);
        // OptionCount is stored separately and must match the options actually listed across all
        // groups.
        Assert.Equal(narratives.OptionCount, narratives.Groups.Sum(group => group.Options.Count));
    }

    [Fact]
    public void HelpData_LoadsFromTheAssembly()
    {
        var manifest = FeatureGuideLoader.LoadHelpManifestBundled();
        var instructions = FeatureGuideLoader.LoadHelpInstructionsBundled();

        // LastSynced and Source only need to be non-empty; their content is not checked.
        Assert.NotEmpty(manifest.LastSynced);
        Assert.NotEmpty(instructions.Source);
        Assert.All(instructions.Sections, section => Assert.NotEmpty(section.Bullets));
        // Every documented manifest section has its instructions; the rest are marked (TODO).
        Assert.Equal(
            instructions.Sections.Select(section => section.Title),
            manifest.Sections.Where(section => !section.IsTodo).Select(section => section.CleanTitle));
    }
}
