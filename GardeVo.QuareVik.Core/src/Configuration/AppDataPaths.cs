/*
 * Resolves the program's data folder from the environment and registers it as a singleton, so
 * every consumer shares one root and the paths built from it.
 */
using Microsoft.Extensions.DependencyInjection;

namespace GardeVo.QuareVik.Core.Configuration;

/// <summary>
/// The program's data folder and what lives in it. GARDEVO_QUAREVIK_APPDATA overrides the root,
/// and whitespace-only values are ignored.
/// </summary>
public sealed record AppDataPaths(string Root)
{
    /// <summary>
    /// Paths are only combined, never created; the logger creates the log folder itself before
    /// writing.
    /// </summary>
    public string WorkspacesFolder => Path.Combine(Root, "Workspaces");

    public string LogFile => Path.Combine(Root, "logs", "quarevik.log");

    /// <summary>
    /// When the variable is unset or set to "   ", the root becomes
    /// LocalApplicationData/GardeVo/QuareVik. Any other value is used as given, without trimming
    /// and without checking that it exists.
    /// </summary>
    public static AppDataPaths FromEnvironment()
    {
        var configuredRoot = Environment.GetEnvironmentVariable("GARDEVO_QUAREVIK_APPDATA");
        return new AppDataPaths(string.IsNullOrWhiteSpace(configuredRoot)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GardeVo", "QuareVik")
            : configuredRoot);
    }
}

public static class CoreConfigurationServiceCollectionExtensions
{
    public static IServiceCollection AddQuareVikCoreConfiguration(this IServiceCollection services)
    {
        // The factory runs on first resolution, so later changes to the variable are not seen.
        services.AddSingleton(_ => AppDataPaths.FromEnvironment());
        return services;
    }
}
