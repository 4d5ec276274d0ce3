using GardeVo.QuareVik.Core.Configuration;

namespace GardeVo.QuareVik.App.Services;

/// <summary>
/// The in-development features (feedback submission, bug reporting) follow the last update check:
/// they are enabled only after the update server reported a newer release that no longer supports
/// this installed version. The answer is kept in feature-flags.json in the data folder.
/// </summary>
public static class AppFeatureFlags
{
    public static bool AreEnabled { get; private set; }

    private static string FlagsFile => Path.Combine(AppDataPaths.FromEnvironment().Root, "feature-flags.json");

    /// <summary>
    /// Reads the last saved answer; before the first check, or from an unreadable file, the flags are off.
    /// </summary>
    public static void Load()
        => AreEnabled = File.Exists(FlagsFile) && bool.TryParse(File.ReadAllText(FlagsFile), out var enabled) && enabled;

    internal static void Save(bool enabled)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FlagsFile)!);
        File.WriteAllText(FlagsFile, enabled ? "true" : "false");
        AreEnabled = enabled;
    }
}
