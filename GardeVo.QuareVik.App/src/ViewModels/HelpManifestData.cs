namespace GardeVo.QuareVik.App.ViewModels;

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
