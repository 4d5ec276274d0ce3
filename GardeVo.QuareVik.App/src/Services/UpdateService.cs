using System.Net.Http.Json;
using Microsoft.Extensions.Configuration;

namespace GardeVo.QuareVik.App.Services;

/// <summary>
/// Asks the update server named by the UpdateCheck:Endpoint setting (appsettings.json, or the
/// UpdateCheck__Endpoint environment variable) about the newest release, and sets
/// <see cref="AppFeatureFlags"/> from the answer. With no endpoint set, nothing is checked.
/// </summary>
public static class UpdateService
{
    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(10) };

    public static async Task CheckForUpdatesAsync()
    {
        var endpoint = new ConfigurationBuilder()
            .AddJsonFile("appsettings.json", optional: true, reloadOnChange: false)
            .AddEnvironmentVariables()
            .Build()["UpdateCheck:Endpoint"];
        if (string.IsNullOrWhiteSpace(endpoint))
        {
            return;
        }

        var installed = typeof(UpdateService).Assembly.GetName().Version!;
        UpdateAnswer? answer;
        try
        {
            answer = await Client.GetFromJsonAsync<UpdateAnswer>($"{endpoint}?installedVersion={installed}");
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
        {
            // Offline or no answer: the flags keep their last state, so Settings still opens.
            return;
        }

        // Enabled only when a newer release reports this installed version as incompatible.
        AppFeatureFlags.Save(answer is not null &&
                             Version.Parse(answer.LatestVersion) > installed &&
                             answer.InstalledVersionIncompatible);
    }

    private sealed record UpdateAnswer(string LatestVersion, bool InstalledVersionIncompatible);
}
