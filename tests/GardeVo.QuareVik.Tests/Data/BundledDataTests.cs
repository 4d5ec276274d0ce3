using System.Text.Json;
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

        var features = guide.Personas.SelectMany(persona => persona.Features).Select(feature => feature.Text).Distinct().Count();
        Assert.Equal(guide.TotalUnique, features + guide.CrossCuttingCount);
        Assert.Equal(narratives.OptionCount, narratives.Groups.Sum(group => group.Options.Count));
    }

    [Fact]
    public void HelpData_LoadsFromTheAssembly()
    {
        var manifest = FeatureGuideLoader.LoadHelpManifestBundled();
        var instructions = FeatureGuideLoader.LoadHelpInstructionsBundled();

        Assert.NotEmpty(manifest.LastSynced);
        Assert.NotEmpty(instructions.Source);
        Assert.All(instructions.Sections, section => Assert.NotEmpty(section.Bullets));
        // Every documented manifest section has its instructions; the rest are marked (TODO).
        Assert.Equal(
            instructions.Sections.Select(section => section.Title),
            manifest.Sections.Where(section => !section.IsTodo).Select(section => section.CleanTitle));
    }

    [Fact]
    public void PublishedHelp_ReadsAsArticlesWithIdAndTitle()
    {
        // The view model reads this resource the same way (web defaults) and refuses the whole set
        // when an article lacks an id or title or has a null summary or body.
        using var stream = typeof(global::GardeVo.QuareVik.App.Services.UpdateService).Assembly.GetManifestResourceStream("GardeVo.QuareVik.App.Data.published-help.json");
        var articles = JsonSerializer.Deserialize<HelpArticle[]>(stream!, new JsonSerializerOptions(JsonSerializerDefaults.Web));

        Assert.NotEmpty(articles!);
        Assert.All(articles!, article =>
        {
            Assert.False(string.IsNullOrWhiteSpace(article.Id));
            Assert.False(string.IsNullOrWhiteSpace(article.Title));
            Assert.NotNull(article.Summary);
            Assert.NotNull(article.Body);
        });
    }
}
