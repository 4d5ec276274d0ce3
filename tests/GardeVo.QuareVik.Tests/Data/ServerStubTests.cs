/*
 * Runs the help and update server stubs in-process and points the view model and the update
 * service at them. Each test starts a stub on a free port, then runs its body inside
 * WithEnvironmentAsync, which sets the update endpoint and a fresh app data folder for that body
 * and clears both afterwards. The help test drives the save and refresh commands against the
 * stub's article store. The update tests run a check and then reload the feature flags from the
 * app data folder.
 */
using GardeVo.QuareVik.App.Services;
using GardeVo.QuareVik.App.ViewModels;
using HelpServerStub;
using Microsoft.AspNetCore.Builder;
using UpdateServerStub;

namespace GardeVo.QuareVik.Tests.Data;

// The update check and the Help cache read their endpoint and data folder from environment
// variables, so these tests run alone.
[CollectionDefinition(nameof(ServerStubTests), DisableParallelization = true)]
public class ServerStubCollection;

[Collection(nameof(ServerStubTests))]
public class ServerStubTests
{
    /// <summary>
    /// Port 0 lets the system pick a free port, so the real address is only known after the start;
    /// Single expects exactly one bound URL.
    /// </summary>
    private static async Task<(WebApplication App, Uri Address)> StartAsync(WebApplication app)
    {
        await app.StartAsync();
        return (app, new Uri(app.Urls.Single()));
    }

    [Fact]
    public async Task Help_WrongTokenIsRefused_ThenSavedAndEditedArticlesComeBackOnRefresh()
    {
        var (app, address) = await StartAsync(HelpServer.Create(["--port", "0", "--admin-token", "secret"]));
        await using var _ = app;
        // No update endpoint is needed here, only a clean app data folder.
        await WithEnvironmentAsync(null, async () =>
        {
            var viewModel = new MainWindowViewModel { HelpEndpoint = new Uri(address, "/articles").ToString() };
            // Sets the token, the title and a body derived from the title in one tuple assignment,
            // then saves, so each step differs only in the token and title.
            async Task SaveAsync(string token, string title)
            {
                (viewModel.HelpAdminToken, viewModel.DraftTitle, viewModel.DraftBody) = (token, title, "Body of " + title);
                await viewModel.SaveHelpCommand.ExecuteAsync(null);
            }

            // A wrong admin token is rejected with HTTP 401 and nothing is stored, as the refresh
            // then finds no published articles.
            await SaveAsync("wrong", "First");
            Assert.StartsWith("Could not save article.", viewModel.HelpArticleStatus);
            Assert.Contains("401", viewModel.HelpArticleStatus);
            await viewModel.RefreshHelpCommand.ExecuteAsync(null);
            Assert.Equal("Loaded 0 published articles.", viewModel.HelpArticleStatus);

            // A successful save reloads the list itself, since the status reports one article
            // without a separate refresh.
            await SaveAsync("secret", "First");
            Assert.Equal("Loaded 1 published articles.", viewModel.HelpArticleStatus);
            var saved = Assert.Single(viewModel.PublishedArticles);
            Assert.Equal("First", saved.Title);

            // With an article selected, the save updates it: the list still holds one entry with
            // the same Id and the new title and body.
            viewModel.SelectedHelpArticle = saved;
            await SaveAsync("secret", "Edited");
            var refreshed = Assert.Single(viewModel.PublishedArticles);
            Assert.Equal(saved.Id, refreshed.Id);
            Assert.Equal("Edited", refreshed.Title);
            Assert.Equal("Body of Edited", refreshed.Body);
            Assert.NotEmpty(refreshed.UpdatedAt);
        });
    }

    [Fact]
    public async Task UpdateCheck_ANewReleaseThatStillSupportsThisVersionLeavesTheFlagsOff()
    {
        var (app, address) = await StartAsync(UpdateServer.Create(["--port", "0", "--latest-version", "2.0.0", "--minimum-version", "1.0.0"]));
        await using var _ = app;
        await WithEnvironmentAsync(new Uri(address, "/api/updates/latest").ToString(), async () =>
        {
            // The stub reports a newer release with a minimum of 1.0.0; after the check, the flags
            // read back from the app data folder are off.
            await UpdateService.CheckForUpdatesAsync();
            AppFeatureFlags.Load();
            Assert.False(AppFeatureFlags.AreEnabled);
        });
    }

    [Fact]
    public async Task UpdateCheck_UnreachableServerKeepsTheLastFlags()
    {
        // This server is disposed by hand inside the test body rather than with await using,
        // because the second check needs it gone.
        var (app, address) = await StartAsync(UpdateServer.Create(["--port", "0", "--latest-version", "2.0.0", "--minimum-version", "1.5.0"]));
        var endpoint = new Uri(address, "/api/updates/latest").ToString();
        await WithEnvironmentAsync(endpoint, async () =>
        {
            // Only the first check, against a minimum of 1.5.0, reaches the server; after the
            // dispose the second check cannot, and it must leave the stored flags as they were.
            await UpdateService.CheckForUpdatesAsync();
            await app.DisposeAsync();

            await UpdateService.CheckForUpdatesAsync();
            AppFeatureFlags.Load();
            Assert.True(AppFeatureFlags.AreEnabled);
        });
    }

    private static async Task WithEnvironmentAsync(string? endpoint, Func<Task> test)
    {
        var folder = Directory.CreateTempSubdirectory("quarevik-flags-").FullName;
        // In .NET configuration a double underscore stands for the separator of a nested key in an
        // environment variable, and null removes the variable. Both variables are process-wide,
        // which is why the collection runs without parallelism.
        Environment.SetEnvironmentVariable("UpdateCheck__Endpoint", endpoint);
        Environment.SetEnvironmentVariable("GARDEVO_QUAREVIK_APPDATA", folder);
        try
        {
            await test();
        }
        finally
        {
            // The variables are cleared to null rather than restored, and the folder is deleted,
            // so flags written by one test do not reach the next.
            Environment.SetEnvironmentVariable("UpdateCheck__Endpoint", null);
            Environment.SetEnvironmentVariable("GARDEVO_QUAREVIK_APPDATA", null);
            Directory.Delete(folder, true);
        }
    }
}
