/*
 * Turns JSON files embedded in the assembly into immutable view-model data for the guide, feature
 * analysis, audit and explore narratives, welcome and help screens. Each public loader works on
 * its own: it opens one named manifest resource, parses it with JsonDocument, walks the nested
 * arrays and builds lists of view models. Scalar fields go through ReadString and ReadInt, so a
 * missing or mistyped scalar becomes "" or 0. Array properties are read with GetProperty, so a
 * missing array throws. No state is shared, so the loaders can be called in any order and more
 * than once.
 */
using System.Text.Json;

namespace GardeVo.QuareVik.App.ViewModels;

/// <summary>
/// Holds one help section as loaded by LoadHelpInstructionsBundled; the bullets list is kept as
/// passed in, not copied.
/// </summary>
public sealed class HelpInstructionSectionViewModel(string title, string body, IReadOnlyList<string> bullets)
{
    public string Title { get; } = title;
    public string Body { get; } = body;
    public IReadOnlyList<string> Bullets { get; } = bullets;
}

public static class FeatureGuideLoader
{
    /// <summary>
    /// These resource names are looked up exactly as written, so they must match the embedded
    /// resource names the build produces.
    /// </summary>
    private const string FeatureGuideResourceName = "GardeVo.QuareVik.App.Data.features-by-persona.json";
    private const string FeatureAnalysisResourceName = "GardeVo.QuareVik.App.Data.feature-analysis.json";
    private const string AuditExploreNarrativesResourceName = "GardeVo.QuareVik.App.Data.audit-explore-narratives.json";
    private const string StandaloneWelcomeResourceName = "GardeVo.QuareVik.App.Data.standalone-welcome.json";
    private const string HelpInstructionsResourceName = "GardeVo.QuareVik.App.Data.help-instructions.json";
    private const string HelpManifestResourceName = "GardeVo.QuareVik.App.Data.help-sections-manifest.json";

    public static FeatureGuideData LoadBundled()
    {
        // GetManifestResourceStream returns null when no resource has this name, and that becomes
        // an InvalidOperationException that names the missing resource.
        using var stream = typeof(FeatureGuideLoader).Assembly.GetManifestResourceStream(FeatureGuideResourceName)
            ?? throw new InvalidOperationException(
                $"Bundled feature guide resource '{FeatureGuideResourceName}' was not found.");

        // The JsonDocument is disposed when the method returns; every value is copied out as a
        // string or int first, so the returned objects hold no JsonElement tied to the disposed
        // document.
        using var document = JsonDocument.Parse(stream);
        var root = document.RootElement;
        var personas = new List<FeatureGuidePersonaViewModel>();

        // "personas" and each persona's "features" are required: GetProperty throws
        // KeyNotFoundException when the property is absent, and EnumerateArray throws when the
        // value is not an array.
        foreach (var personaElement in root.GetProperty("personas").EnumerateArray())
        {
            var features = new List<FeatureGuideFeatureViewModel>();
            foreach (var featureElement in personaElement.GetProperty("features").EnumerateArray())
            {
                features.Add(new FeatureGuideFeatureViewModel(
                    ReadString(featureElement, "source"),
                    ReadString(featureElement, "text")));
            }

            // A persona whose features array is empty is skipped, so the result holds only
            // personas with something to show; three personas with one empty give a list of two.
            if (features.Count == 0)
            {
                continue;
            }

            personas.Add(new FeatureGuidePersonaViewModel(
                ReadString(personaElement, "id"),
                ReadString(personaElement, "label"),
                ReadString(personaElement, "intro"),
                features));
        }

        // "crossCutting" is optional and only its length is kept; when it is absent or not an
        // array the count is 0 rather than an error.
        var crossCuttingCount = root.TryGetProperty("crossCutting", out var crossCutting) &&
                                crossCutting.ValueKind == JsonValueKind.Array
            ? crossCutting.GetArrayLength()
            : 0;

        return new FeatureGuideData(
            ReadString(root, "contentHash"),
            ReadInt(root, "totalUnique"),
            crossCuttingCount,
            personas);
    }

    public static IReadOnlyList<FeatureAnalysisSectionViewModel> LoadFeatureAnalysisBundled()
    {
        using var stream = typeof(FeatureGuideLoader).Assembly.GetManifestResourceStream(FeatureAnalysisResourceName)
            ?? throw new InvalidOperationException(
                $"Bundled feature analysis resource '{FeatureAnalysisResourceName}' was not found.");

        using var document = JsonDocument.Parse(stream);
        var sections = new List<FeatureAnalysisSectionViewModel>();
        foreach (var sectionElement in document.RootElement.GetProperty("sections").EnumerateArray())
        {
            var subsections = new List<FeatureAnalysisSubsectionViewModel>();
            foreach (var subsectionElement in sectionElement.GetProperty("subsections").EnumerateArray())
            {
                var items = new List<string>();
                foreach (var itemElement in subsectionElement.GetProperty("items").EnumerateArray())
                {
                    // A JSON null item becomes "", so every position in the array still yields an
                    // entry.
                    items.Add(itemElement.GetString() ?? "");
                }

                subsections.Add(new FeatureAnalysisSubsectionViewModel(
                    ReadString(subsectionElement, "title"),
                    items));
            }

            sections.Add(new FeatureAnalysisSectionViewModel(
                ReadString(sectionElement, "title"),
                subsections));
        }

        return sections;
    }

    public static AuditExploreNarrativeData LoadAuditExploreNarrativesBundled()
    {
        using var stream = typeof(FeatureGuideLoader).Assembly.GetManifestResourceStream(AuditExploreNarrativesResourceName)
            ?? throw new InvalidOperationException(
                $"Bundled audit/explore narratives resource '{AuditExploreNarrativesResourceName}' was not found.");

        using var document = JsonDocument.Parse(stream);
        var root = document.RootElement;
        var groups = new List<AuditExploreNarrativeGroupViewModel>();

        foreach (var groupElement in root.GetProperty("groups").EnumerateArray())
        {
            var options = new List<AuditExploreNarrativeOptionViewModel>();
            foreach (var optionElement in groupElement.GetProperty("options").EnumerateArray())
            {
                var dependsOn = new List<string>();
                // Every option must carry a "dependsOn" array, even an empty one, or GetProperty
                // throws; null entries become "".
                foreach (var dependency in optionElement.GetProperty("dependsOn").EnumerateArray())
                {
                    dependsOn.Add(dependency.GetString() ?? "");
                }

                options.Add(new AuditExploreNarrativeOptionViewModel(
                    ReadString(optionElement, "id"),
                    ReadString(optionElement, "title"),
                    ReadString(optionElement, "narrative"),
                    dependsOn,
                    ReadString(optionElement, "bestFor")));
            }

            groups.Add(new AuditExploreNarrativeGroupViewModel(
                ReadString(groupElement, "id"),
                ReadString(groupElement, "label"),
                ReadString(groupElement, "blurb"),
                options));
        }

        return new AuditExploreNarrativeData(
            ReadString(root, "contentHash"),
            ReadInt(root, "optionCount"),
            groups);
    }

    public static StandaloneWelcomeData LoadStandaloneWelcomeBundled()
    {
        using var stream = typeof(FeatureGuideLoader).Assembly.GetManifestResourceStream(StandaloneWelcomeResourceName)
            ?? throw new InvalidOperationException(
                $"Bundled standalone welcome resource '{StandaloneWelcomeResourceName}' was not found.");

        using var document = JsonDocument.Parse(stream);
        var root = document.RootElement;
        // The welcome file has no arrays, so a missing title or body just yields "" instead of
        // throwing.
        return new StandaloneWelcomeData(
            ReadString(root, "title"),
            ReadString(root, "body"));
    }

    public static HelpManifestData LoadHelpManifestBundled()
    {
        using var stream = typeof(FeatureGuideLoader).Assembly.GetManifestResourceStream(HelpManifestResourceName)
            ?? throw new InvalidOperationException(
                $"Bundled help manifest resource '{HelpManifestResourceName}' was not found.");

        using var document = JsonDocument.Parse(stream);
        var root = document.RootElement;
        var sections = new List<HelpManifestSectionViewModel>();
        foreach (var sectionElement in root.GetProperty("sections").EnumerateArray())
        {
            sections.Add(new HelpManifestSectionViewModel(
                ReadString(sectionElement, "id"),
                ReadString(sectionElement, "title")));
        }

        return new HelpManifestData(
            ReadString(root, "lastSynced"),
            sections);
    }

    public static HelpInstructionData LoadHelpInstructionsBundled()
    {
        using var stream = typeof(FeatureGuideLoader).Assembly.GetManifestResourceStream(HelpInstructionsResourceName)
            ?? throw new InvalidOperationException(
                $"Bundled help instructions resource '{HelpInstructionsResourceName}' was not found.");

        using var document = JsonDocument.Parse(stream);
        var root = document.RootElement;
        var sections = new List<HelpInstructionSectionViewModel>();

        foreach (var sectionElement in root.GetProperty("sections").EnumerateArray())
        {
            var bullets = new List<string>();
            foreach (var bulletElement in sectionElement.GetProperty("bullets").EnumerateArray())
            {
                // Bullets keep file order, and a null bullet becomes "" so the count matches the
                // JSON array.
                bullets.Add(bulletElement.GetString() ?? "");
            }

            sections.Add(new HelpInstructionSectionViewModel(
                ReadString(sectionElement, "title"),
                ReadString(sectionElement, "body"),
                bullets));
        }

        return new HelpInstructionData(
            ReadString(root, "source"),
            sections);
    }

    /// <summary>
    /// Returns "" when the property is absent or holds anything other than a JSON string, so {
    /// "id": 5 } or { "id": null } both read as "".
    /// </summary>
    private static string ReadString(JsonElement element, string name)
        => element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? ""
            : "";

    /// <summary>
    /// Returns 0 when the property is absent or the number does not fit an int, for example 2.5 or
    /// 3000000000.
    /// </summary>
    private static int ReadInt(JsonElement element, string name)
        => element.TryGetProperty(name, out var value) && value.TryGetInt32(out var number)
            ? number
            : 0;
}
