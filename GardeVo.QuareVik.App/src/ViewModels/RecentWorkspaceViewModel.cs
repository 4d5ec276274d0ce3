/*
 * Describes a recently opened workspace and fills a blank summary or location with defaults.
 */
namespace GardeVo.QuareVik.App.ViewModels;

public sealed class RecentWorkspaceViewModel
{
    public RecentWorkspaceViewModel(string displayName, string databasePath, string? summary = null, string? locationText = null)
    {
        DisplayName = displayName;
        DatabasePath = databasePath;
        Summary = string.IsNullOrWhiteSpace(summary) ? "Encrypted local workspace" : summary;
        // With no location text, shows the name of the folder that holds the database, e.g. a path
        // ending in "Books/ledger.db" gives "Books". The raw path is used only when the directory
        // lookup returns null.
        LocationText = string.IsNullOrWhiteSpace(locationText)
            ? Path.GetFileName(Path.GetDirectoryName(databasePath) ?? databasePath)
            : locationText;
    }

    public string DisplayName { get; }

    public string DatabasePath { get; }

    public string Summary { get; }

    public string LocationText { get; }
}
