/*
 * Turns bundled JSON help and guide content, plus ledger, exception and search records from the
 * core library, into read-only objects the UI can bind to. FeatureGuideLoader opens each embedded
 * resource by its fixed manifest name and throws if the resource is missing. It parses the
 * resource with JsonDocument and walks arrays that must be present, while optional scalar fields
 * are read leniently and fall back to an empty string or zero. The ledger and exception view
 * models copy their source records once and add labels formatted with the invariant culture. The
 * search view models trim each matched field to a short excerpt split around the hit, so the match
 * can be highlighted.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GardeVo.QuareVik.App.Auth;
using GardeVo.QuareVik.App.Services;
using GardeVo.QuareVik.Core;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Duende.IdentityModel.OidcClient;

namespace GardeVo.QuareVik.App.ViewModels;

/// <summary>
/// Result of LoadAuditExploreNarrativesBundled. OptionCount comes from the JSON's own optionCount
/// field and is not counted from Groups, so the two figures can differ.
/// </summary>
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
    /// Interpolation formats with the current culture. For example, 1 gives "1 option", 0 gives "0
    /// options", and 1200 under an en-US culture gives "1,200 options".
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
    /// An empty list reads "Depends on: none". The list ["a","b"] reads "Depends on: a, b".
    /// </summary>
    public string DependsOnText => DependsOn.Count == 0
        ? "Depends on: none"
        : "Depends on: " + string.Join(", ", DependsOn);
}

public sealed class StandaloneWelcomeData
{
    public StandaloneWelcomeData(string title, string body)
    {
        Title = title;
        Body = body;
    }

    public string Title { get; }

    public string Body { get; }
}

public sealed class HelpManifestData
{
    public HelpManifestData(string lastSynced, IReadOnlyList<HelpManifestSectionViewModel> sections)
    {
        LastSynced = lastSynced;
        Sections = sections;
    }

    public string LastSynced { get; }

    public IReadOnlyList<HelpManifestSectionViewModel> Sections { get; }

    /// <summary>
    /// Recomputed on every read by scanning Sections. It is not cached.
    /// </summary>
    public int TodoCount => Sections.Count(section => section.IsTodo);
}

public sealed class HelpManifestSectionViewModel
{
    public HelpManifestSectionViewModel(string id, string title)
    {
        Id = id;
        Title = title;
    }

    public string Id { get; }

    public string Title { get; }

    public bool IsTodo => Title.Contains("(TODO)", StringComparison.OrdinalIgnoreCase);

    public string CleanTitle => Title.Replace(" (TODO)", "", StringComparison.OrdinalIgnoreCase);

    public string StatusText => IsTodo ? "Stub" : "Documented";
}

public sealed class HelpInstructionData
{
    public HelpInstructionData(string source, IReadOnlyList<HelpInstructionSectionViewModel> sections)
    {
        Source = source;
        Sections = sections;
    }

    public string Source { get; }

    public IReadOnlyList<HelpInstructionSectionViewModel> Sections { get; }
}

public sealed class HelpInstructionSectionViewModel
{
    public HelpInstructionSectionViewModel(string title, string body, IReadOnlyList<string> bullets)
    {
        Title = title;
        Body = body;
        Bullets = bullets;
    }

    public string Title { get; }

    public string Body { get; }

    public IReadOnlyList<string> Bullets { get; }
}

/// <summary>
/// Stateless. Every call reopens and reparses its resource, so callers that need the data more than
/// once should keep the result.
/// </summary>
public static class FeatureGuideLoader
{
    /// <summary>
    /// These must match the logical names of the embedded resources exactly. A mismatch is found
    /// only at run time, as the InvalidOperationException thrown by the matching loader.
    /// </summary>
    private const string FeatureGuideResourceName = "GardeVo.QuareVik.App.Data.features-by-persona.json";
    private const string FeatureAnalysisResourceName = "GardeVo.QuareVik.App.Data.feature-analysis.json";
    private const string AuditExploreNarrativesResourceName = "GardeVo.QuareVik.App.Data.audit-explore-narratives.json";
    private const string StandaloneWelcomeResourceName = "GardeVo.QuareVik.App.Data.standalone-welcome.json";
    private const string HelpInstructionsResourceName = "GardeVo.QuareVik.App.Data.help-instructions.json";
    private const string HelpManifestResourceName = "GardeVo.QuareVik.App.Data.help-sections-manifest.json";

    /// <summary>
    /// GetProperty throws when "personas" or a persona's "features" is missing, and EnumerateArray
    /// throws when either one is not an array. Missing string fields become empty strings instead.
    /// </summary>
    public static FeatureGuideData LoadBundled()
    {
        using Stream stream = typeof(FeatureGuideLoader).Assembly.GetManifestResourceStream(FeatureGuideResourceName)
            ?? throw new InvalidOperationException($"Bundled feature guide resource '{FeatureGuideResourceName}' was not found.");
        using JsonDocument document = JsonDocument.Parse(stream);

        JsonElement root = document.RootElement;
        var personas = new List<FeatureGuidePersonaViewModel>();
        foreach (JsonElement persona in root.GetProperty("personas").EnumerateArray())
        {
            var features = new List<FeatureGuideFeatureViewModel>();
            foreach (JsonElement feature in persona.GetProperty("features").EnumerateArray())
            {
                features.Add(new FeatureGuideFeatureViewModel(ReadString(feature, "source"), ReadString(feature, "text")));
            }

            // A persona with no features is dropped from the result entirely, unlike the empty
            // sections and groups kept by the other loaders.
            if (features.Count > 0)
            {
                personas.Add(new FeatureGuidePersonaViewModel(
                    ReadString(persona, "id"),
                    ReadString(persona, "label"),
                    ReadString(persona, "intro"),
                    features));
            }
        }

        // totalUnique is taken as stored, defaulting to 0. For crossCutting only the element count
        // is kept, and it is 0 when the property is absent or is not an array.
        return new FeatureGuideData(
            ReadString(root, "contentHash"),
            ReadInt(root, "totalUnique"),
            root.TryGetProperty("crossCutting", out JsonElement crossCutting) && crossCutting.ValueKind == JsonValueKind.Array
                ? crossCutting.GetArrayLength()
                : 0,
            personas);
    }

    /// <summary>
    /// Builds a three-level tree of sections, subsections and items, in the order they appear in
    /// the JSON. Every level's array property is required.
    /// </summary>
    public static IReadOnlyList<FeatureAnalysisSectionViewModel> LoadFeatureAnalysisBundled()
    {
        using Stream stream = typeof(FeatureGuideLoader).Assembly.GetManifestResourceStream(FeatureAnalysisResourceName)
            ?? throw new InvalidOperationException($"Bundled feature analysis resource '{FeatureAnalysisResourceName}' was not found.");
        using JsonDocument document = JsonDocument.Parse(stream);

        var sections = new List<FeatureAnalysisSectionViewModel>();
        foreach (JsonElement section in document.RootElement.GetProperty("sections").EnumerateArray())
        {
            var subsections = new List<FeatureAnalysisSubsectionViewModel>();
            foreach (JsonElement subsection in section.GetProperty("subsections").EnumerateArray())
            {
                var items = new List<string>();
                foreach (JsonElement item in subsection.GetProperty("items").EnumerateArray())
                {
                    // A JSON null item becomes an empty string. GetString throws for numbers,
                    // booleans or objects, so items must be strings or null.
                    items.Add(item.GetString() ?? "");
                }

                subsections.Add(new FeatureAnalysisSubsectionViewModel(ReadString(subsection, "title"), items));
            }

            sections.Add(new FeatureAnalysisSectionViewModel(ReadString(section, "title"), subsections));
        }

        return sections;
    }

    /// <summary>
    /// Every option must carry a "dependsOn" array, even if it is empty. An empty array later shows
    /// as "Depends on: none".
    /// </summary>
    public static AuditExploreNarrativeData LoadAuditExploreNarrativesBundled()
    {
        using Stream stream = typeof(FeatureGuideLoader).Assembly.GetManifestResourceStream(AuditExploreNarrativesResourceName)
            ?? throw new InvalidOperationException($"Bundled audit/explore narratives resource '{AuditExploreNarrativesResourceName}' was not found.");
        using JsonDocument document = JsonDocument.Parse(stream);

        JsonElement root = document.RootElement;
        var groups = new List<AuditExploreNarrativeGroupViewModel>();
        foreach (JsonElement group in root.GetProperty("groups").EnumerateArray())
        {
            var options = new List<AuditExploreNarrativeOptionViewModel>();
            foreach (JsonElement option in group.GetProperty("options").EnumerateArray())
            {
                var dependsOn = new List<string>();
                foreach (JsonElement dependency in option.GetProperty("dependsOn").EnumerateArray())
                {
                    // Null dependencies become empty strings, so they still appear in
                    // DependsOnText as blank entries between commas.
                    dependsOn.Add(dependency.GetString() ?? "");
                }

                options.Add(new AuditExploreNarrativeOptionViewModel(
                    ReadString(option, "id"),
                    ReadString(option, "title"),
                    ReadString(option, "narrative"),
                    dependsOn,
                    ReadString(option, "bestFor")));
            }

            groups.Add(new AuditExploreNarrativeGroupViewModel(
                ReadString(group, "id"),
                ReadString(group, "label"),
                ReadString(group, "blurb"),
                options));
        }

        return new AuditExploreNarrativeData(
            ReadString(root, "contentHash"),
            ReadInt(root, "optionCount"),
            groups);
    }

    /// <summary>
    /// Both fields are optional. A missing or non-string title or body yields an empty string, not
    /// an exception.
    /// </summary>
    public static StandaloneWelcomeData LoadStandaloneWelcomeBundled()
    {
        using Stream stream = typeof(FeatureGuideLoader).Assembly.GetManifestResourceStream(StandaloneWelcomeResourceName)
            ?? throw new InvalidOperationException($"Bundled standalone welcome resource '{StandaloneWelcomeResourceName}' was not found.");
        using JsonDocument document = JsonDocument.Parse(stream);

        JsonElement root = document.RootElement;
        return new StandaloneWelcomeData(
            ReadString(root, "title"),
            ReadString(root, "body"));
    }

    public static HelpManifestData LoadHelpManifestBundled()
    {
        using Stream stream = typeof(FeatureGuideLoader).Assembly.GetManifestResourceStream(HelpManifestResourceName)
            ?? throw new InvalidOperationException($"Bundled help manifest resource '{HelpManifestResourceName}' was not found.");
        using JsonDocument document = JsonDocument.Parse(stream);

        JsonElement root = document.RootElement;

        var sections = new List<HelpManifestSectionViewModel>();
        foreach (JsonElement section in root.GetProperty("sections").EnumerateArray())
        {
            sections.Add(new HelpManifestSectionViewModel(ReadString(section, "id"), ReadString(section, "title")));
        }

        return new HelpManifestData(ReadString(root, "lastSynced"), sections);
    }

    /// <summary>
    /// Each section requires a "bullets" array. Title and body fall back to empty strings.
    /// </summary>
    public static HelpInstructionData LoadHelpInstructionsBundled()
    {
        using Stream stream = typeof(FeatureGuideLoader).Assembly.GetManifestResourceStream(HelpInstructionsResourceName)
            ?? throw new InvalidOperationException($"Bundled help instructions resource '{HelpInstructionsResourceName}' was not found.");
        using JsonDocument document = JsonDocument.Parse(stream);

        JsonElement root = document.RootElement;
        var sections = new List<HelpInstructionSectionViewModel>();
        foreach (JsonElement section in root.GetProperty("sections").EnumerateArray())
        {
            var bullets = new List<string>();
            foreach (JsonElement bullet in section.GetProperty("bullets").EnumerateArray())
            {
                bullets.Add(bullet.GetString() ?? "");
            }

            sections.Add(new HelpInstructionSectionViewModel(
                ReadString(section, "title"),
                ReadString(section, "body"),
                bullets));
        }

        return new HelpInstructionData(ReadString(root, "source"), sections);
    }

    /// <summary>
    /// Returns "" when the property is absent or is not a JSON string. For example, {"id": 5} or
    /// {"id": null} both give "".
    /// </summary>
    private static string ReadString(JsonElement element, string name)
    {
        return element.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? ""
            : "";
    }

    /// <summary>
    /// Returns 0 when the property is absent or its number does not fit an Int32. For example, 3.5
    /// or 3000000000 both give 0.
    /// </summary>
    private static int ReadInt(JsonElement element, string name)
    {
        return element.TryGetProperty(name, out JsonElement value) && value.TryGetInt32(out int result)
            ? result
            : 0;
    }
}

public sealed partial class GeneralLedgerAccountViewModel : ObservableObject
{
    /// <summary>
    /// The entries are wrapped once here and never refreshed, so the view model is a snapshot of
    /// the account. EntryCount is taken from the source list and matches Entries.Count.
    /// </summary>
    public GeneralLedgerAccountViewModel(GeneralLedgerAccount account)
    {
        Code = account.Code;
        Name = account.Name;
        Type = account.Type;
        AccountClass = account.AccountClass;
        TotalDebits = account.TotalDebits;
        TotalCredits = account.TotalCredits;
        ClosingBalance = account.ClosingBalance;
        Entries = account.Entries.Select(entry => new GeneralLedgerEntryViewModel(entry)).ToList();
        EntryCount = account.Entries.Count;
    }

    public string Code { get; }

    public string Name { get; }

    public string Type { get; }

    public string AccountClass { get; }

    public decimal TotalDebits { get; }

    /// <summary>
    /// The invariant "N2" format always uses a comma for grouping and a dot for decimals, whatever
    /// the user's locale. For example, 1234.5 becomes "1,234.50".
    /// </summary>
    public string TotalDebitsLabel => TotalDebits.ToString("N2", CultureInfo.InvariantCulture);

    public decimal TotalCredits { get; }

    public string TotalCreditsLabel => TotalCredits.ToString("N2", CultureInfo.InvariantCulture);

    public decimal ClosingBalance { get; }

    public string ClosingBalanceLabel => ClosingBalance.ToString("N2", CultureInfo.InvariantCulture);

    public int EntryCount { get; }

    public string EntryCountLabel => EntryCount.ToString("N0", CultureInfo.InvariantCulture);

    /// <summary>
    /// The CommunityToolkit source generator turns this field into an IsExpanded property that
    /// raises change notifications. That is why the class is partial.
    /// </summary>
    [ObservableProperty]
    private bool isExpanded;

    public IReadOnlyList<GeneralLedgerEntryViewModel> Entries { get; }
}

public sealed class GeneralLedgerEntryViewModel
{
    public GeneralLedgerEntryViewModel(GeneralLedgerEntry entry)
    {
        JournalNumber = entry.JournalNumber;
        // A blank date shows as "-". Any other value is reformatted for display by the core
        // JournalCalendarDate helper.
        JournalDate = string.IsNullOrWhiteSpace(entry.JournalDate)
            ? "-"
            : GardeVo.QuareVik.Core.JournalCalendarDate.Display(entry.JournalDate);
        SourceType = entry.SourceType;
        Reference = entry.Reference;
        Description = string.IsNullOrWhiteSpace(entry.Description) ? "-" : entry.Description;
        Debit = entry.Debit;
        Credit = entry.Credit;
        NetAmount = entry.NetAmount;
        SourceSection = entry.SourceSection;
        RowIndex = entry.RowIndex;
    }

    public string JournalNumber { get; }

    public string JournalDate { get; }

    public string SourceType { get; }

    public string Reference { get; }

    public string Description { get; }

    public decimal Debit { get; }

    /// <summary>
    /// Zero or negative debits render as blank, so a row shows only its populated side. CreditLabel
    /// below works the same way.
    /// </summary>
    public string DebitLabel => Debit > 0 ? Debit.ToString("N2", CultureInfo.InvariantCulture) : "";

    public decimal Credit { get; }

    public string CreditLabel => Credit > 0 ? Credit.ToString("N2", CultureInfo.InvariantCulture) : "";

    public decimal NetAmount { get; }

    /// <summary>
    /// Unlike the debit and credit labels, the net amount is always shown, including "0.00" and
    /// negative values.
    /// </summary>
    public string NetAmountLabel => NetAmount.ToString("N2", CultureInfo.InvariantCulture);

    public string SourceSection { get; }

    public int RowIndex { get; }
}

public sealed class GlExceptionRowViewModel
{
    public GlExceptionRowViewModel(GlExceptionRow row)
    {
        JournalNumber = row.JournalNumber;
        JournalDate = string.IsNullOrWhiteSpace(row.JournalDate) ? "-" : row.JournalDate;
        AccountCode = row.AccountCode;
        AccountName = row.AccountName;
        Description = string.IsNullOrWhiteSpace(row.Description) ? "-" : row.Description;
        Reference = row.Reference;
        SourceType = row.SourceType;
        Amount = row.Amount;
        // Exception type codes are mapped to their display labels and joined with "; ". A code not
        // found in TypeInfos is shown as the raw code.
        ExceptionTypes = string.Join("; ", row.ExceptionTypes.Select(LabelFor));
        Severity = row.Severity;
        SourceSection = row.SourceSection;
        RowIndex = row.RowIndex;
    }

    public string JournalNumber { get; }

    public string JournalDate { get; }

    public string AccountCode { get; }

    public string AccountName { get; }

    /// <summary>
    /// Trim removes the stray space when either part is empty. For example, code "" with name
    /// "Cash" gives "Cash".
    /// </summary>
    public string AccountLabel => $"{AccountCode} {AccountName}".Trim();

    public string Description { get; }

    public string Reference { get; }

    public string SourceType { get; }

    public decimal Amount { get; }

    /// <summary>
    /// The sign becomes a suffix on the absolute value. For example, -250 gives "250.00 Cr", 250
    /// gives "250.00 Dr", and 0 gives "0.00 Dr".
    /// </summary>
    public string AmountLabel => $"{Math.Abs(Amount).ToString("N2", CultureInfo.InvariantCulture)} {(Amount < 0 ? "Cr" : "Dr")}";

    public string ExceptionTypes { get; }

    public string Severity { get; }

    /// <summary>
    /// ToTitleCase changes "high" to "High" but leaves all-capital words such as "HIGH" unchanged.
    /// </summary>
    public string SeverityLabel => CultureInfo.InvariantCulture.TextInfo.ToTitleCase(Severity);

    public string SourceSection { get; }

    public int RowIndex { get; }

    /// <summary>
    /// Does a linear search of TypeInfos for each code, falling back to the code itself when
    /// nothing matches.
    /// </summary>
    private static string LabelFor(string type) =>
        GlExceptionService.TypeInfos.FirstOrDefault(info => info.Type == type)?.Label ?? type;
}

public sealed partial class GlobalSearchResultViewModel : ViewModelBase
{
    /// <summary>
    /// Only the first three matched fields are kept. MatchedFields and MatchSummary are both built
    /// from that same trimmed set, so they never mention a fourth field.
    /// </summary>
    public GlobalSearchResultViewModel(GlobalSearchMatch match)
    {
        Section = match.Section;
        RowIndex = match.RowIndex;
        Summary = match.Summary;
        DisplayFields = match.Fields
            .Take(3)
            .Select(field => new GlobalSearchFieldViewModel(field))
            .ToList();
        MatchedFields = DisplayFields.Select(field => $"{field.Label}: {field.PlainText}").ToList();
        MatchSummary = string.Join(" | ", MatchedFields);
    }

    public string Section { get; }

    public int RowIndex { get; }

    public string Summary { get; }

    public IReadOnlyList<string> MatchedFields { get; }

    public IReadOnlyList<GlobalSearchFieldViewModel> DisplayFields { get; }

    public string MatchSummary { get; }

    /// <summary>
    /// Generates a notifying IsSelected property, which the UI can use to track the highlighted
    /// result.
    /// </summary>
    [ObservableProperty]
    private bool isSelected;
}

public sealed class GlobalSearchFieldViewModel
{
    public GlobalSearchFieldViewModel(GlobalSearchFieldMatch field)
    {
        // Values of 80 characters or fewer are shown whole. A longer value gets a window of up to
        // 80 characters that starts 20 characters before the match, or at 0 if the match is nearer
        // the start.
        Label = MainWindowViewModel.DisplayHeaderLabel(field.Header);
        int excerptStart = field.Value.Length > 80
            ? Math.Max(0, field.MatchStart - 20)
            : 0;
        int excerptEnd = Math.Min(field.Value.Length, excerptStart + 80);
        // Clamping keeps the slice bounds ordered and inside the window. A match running past the
        // window is cut at excerptEnd, and an end before the start gives an empty Match.
        int matchStart = Math.Clamp(field.MatchStart, excerptStart, excerptEnd);
        int matchEnd = Math.Clamp(field.MatchEnd, matchStart, excerptEnd);

        // Ellipses mark text cut from either side. For a value of length 200 with a match from 100
        // to 105, the window is 80 to 160, so Prefix is "..." plus characters 80–99 and Suffix is
        // characters 105–159 plus "...".
        Prefix = (excerptStart > 0 ? "..." : "") + field.Value[excerptStart..matchStart];
        Match = field.Value[matchStart..matchEnd];
        Suffix = field.Value[matchEnd..excerptEnd] + (excerptEnd < field.Value.Length ? "..." : "");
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
    /// <summary>
    /// Section is the internal key used to group results, and DisplayName is the heading shown to
    /// the user. TotalRows counts every row in the section, not only the matches.
    /// </summary>
    public GlobalSearchSectionGroupViewModel(string section, string displayName, int totalRows, IReadOnlyList<GlobalSearchResultViewModel> results)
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

    /// <summary>
    /// A "+" is added from five results upward. For example, 5 results over 1200 rows gives "5+
    /// matches of 1,200" and 1 result gives "1 match of 1,200", formatted with the current culture.
    /// </summary>
    public string MatchCountText => $"{Results.Count:N0}{(Results.Count >= 5 ? "+" : "")} {(Results.Count == 1 ? "match" : "matches")} of {TotalRows:N0}";
}
