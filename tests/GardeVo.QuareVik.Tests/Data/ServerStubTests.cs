using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using GardeVo.QuareVik.App.Services;
using GardeVo.QuareVik.App.ViewModels;
using HelpServerStub;
using Microsoft.AspNetCore.Builder;
using UpdateServerStub;

namespace GardeVo.QuareVik.Tests.Data;

// The update check reads its endpoint and data folder from environment variables, so these tests
// run alone.
[CollectionDefinition(nameof(ServerStubTests), DisableParallelization = true)]
public class ServerStubCollection;

[Collection(nameof(ServerStubTests))]
public class ServerStubTests
{
    private sealed record HelpCollection(HelpArticle[] Articles);

    private static async Task<(WebApplication App, Uri Address)> StartAsync(WebApplication app)
    {
        await app.StartAsync();
        return (app, new Uri(app.Urls.Single()));
    }

    private static HttpRequestMessage Write(HttpMethod method, Uri uri, string token, string title)
    {
        // The same request the view model's SaveHelpAsync sends.
        var request = new HttpRequestMessage(method, uri);
        request.Headers.Add("X-Admin-Token", token);
        request.Content = JsonContent.Create(new { title, summary = "", body = "Body of " + title });
        return request;
    }

    [Fact]
    public async Task Help_SavedArticlesComeBackOnRefresh()
    {
        var (app, address) = await StartAsync(HelpServer.Create(["--port", "0", "--admin-token", "secret"]));
        await using var _ = app;
        using var client = new HttpClient();
        var articles = new Uri(address, "/articles");

        (await client.SendAsync(Write(HttpMethod.Post, articles, "secret", "First"))).EnsureSuccessStatusCode();
        var saved = (await client.GetFromJsonAsync<HelpCollection>(articles))!.Articles.Single();
        (await client.SendAsync(Write(HttpMethod.Put, new Uri(articles + "/" + Uri.EscapeDataString(saved.Id)), "secret", "Edited"))).EnsureSuccessStatusCode();
        var refreshed = (await client.GetFromJsonAsync<HelpCollection>(articles))!.Articles.Single();

        Assert.Equal(saved.Id, refreshed.Id);
        Assert.Equal("Edited", refreshed.Title);
        Assert.Equal("Body of Edited", refreshed.Body);
        Assert.NotEmpty(refreshed.UpdatedAt);
    }

    [Fact]
    public async Task Help_WrongAdminTokenIsRefusedAndStoresNothing()
    {
        var (app, address) = await StartAsync(HelpServer.Create(["--port", "0", "--admin-token", "secret"]));
        await using var _ = app;
        using var client = new HttpClient();
        var articles = new Uri(address, "/articles");

        var response = await client.SendAsync(Write(HttpMethod.Post, articles, "wrong", "First"));

        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
        Assert.Empty((await client.GetFromJsonAsync<HelpCollection>(articles))!.Articles);
    }

    [Theory]
    [InlineData("1.5.0", true)]   // the new release no longer supports 1.0.0.0
    [InlineData("1.0.0", false)]  // a new release, but 1.0.0.0 is still supported
    public async Task UpdateCheck_SetsTheFlagsFromTheAnswer(string minimumVersion, bool enabled)
    {
        var (app, address) = await StartAsync(UpdateServer.Create(["--port", "0", "--latest-version", "2.0.0", "--minimum-version", minimumVersion]));
        await using var _ = app;
        await WithEnvironmentAsync(new Uri(address, "/api/updates/latest").ToString(), async () =>
        {
            await UpdateService.CheckForUpdatesAsync();
            AppFeatureFlags.Load();
            Assert.Equal(enabled, AppFeatureFlags.AreEnabled);
        });
    }

    [Fact]
    public async Task UpdateCheck_UnreachableServerKeepsTheLastFlags()
    {
        var (app, address) = await StartAsync(UpdateServer.Create(["--port", "0", "--latest-version", "2.0.0", "--minimum-version", "1.5.0"]));
        var endpoint = new Uri(address, "/api/updates/latest").ToString();
        await WithEnvironmentAsync(endpoint, async () =>
        {
            await UpdateService.CheckForUpdatesAsync();
            await app.DisposeAsync();

            await UpdateService.CheckForUpdatesAsync();
            AppFeatureFlags.Load();
            Assert.True(AppFeatureFlags.AreEnabled);
        });
    }

    private static async Task WithEnvironmentAsync(string endpoint, Func<Task> test)
    {
        var folder = Directory.CreateTempSubdirectory("quarevik-flags-").FullName;
        Environment.SetEnvironmentVariable("UpdateCheck__Endpoint", endpoint);
        Environment.SetEnvironmentVariable("GARDEVO_QUAREVIK_APPDATA", folder);
        try
        {
            await test();
        }
        finally
        {
            Environment.SetEnvironmentVariable("UpdateCheck__Endpoint", null);
            Environment.SetEnvironmentVariable("GARDEVO_QUAREVIK_APPDATA", null);
            Directory.Delete(folder, true);
        }
    }
}
