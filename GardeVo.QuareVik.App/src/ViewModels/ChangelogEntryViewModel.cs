/*
 * Holds one changelog release for display: its version, date and title as given strings, plus its
 * list of item lines, all set once in the constructor.
 */
namespace GardeVo.QuareVik.App.ViewModels;

public sealed class ChangelogEntryViewModel
{
    public ChangelogEntryViewModel(string version, string date, string title, IReadOnlyList<string> items)
    {
        Version = version;
        Date = date;
        Title = title;
        Items = items;
    }

    public string Version { get; }
    public string Date { get; }
    public string Title { get; }
    public IReadOnlyList<string> Items { get; }
}
