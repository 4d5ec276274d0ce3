/*
 * Runs NarrativeAiStoryService against NarrativeAiStub, a local web app started on a free port
 * with a fixed API key. One test points the service at the stub through the BaseUrlSetting
 * configuration value and checks that the streamed deltas add up to the returned story. The other
 * test passes the base Uri directly with a wrong key and expects an HTTP error.
 */
using System.Net;
using GardeVo.QuareVik.App.Services;
using GardeVo.QuareVik.Stubs.NarrativeAi;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;

namespace GardeVo.QuareVik.Tests.Narrative;

public sealed class NarrativeAiStoryServiceTests
{
    private const string Key = "sk-local-test";
    /// <summary>
    /// Two numbered events about one invoice; the second event is expected to reappear in the story
    /// after "Finally,".
    /// </summary>
    private const string Events = "Record: Invoice INV-0001\nEvents:\n1. Invoice INV-0001 was raised for 1,150.00\n2. A payment of 1,150.00 was applied to INV-0001";

    [Fact]
    public async Task GenerateStory_AtTheConfiguredBaseUrl_StreamsDeltasAndReturnsTheWholeText()
    {
        // await using stops and disposes the stub web app when the test ends.
        await using var stub = await StartAsync();
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { [NarrativeAiStoryService.BaseUrlSetting] = stub.Urls.First() + "/v1" })
            .Build();
        var deltas = new List<string>();

        var story = await new NarrativeAiStoryService(configuration).GenerateStoryAsync(Key, "Write for a business owner.", Events,
            delta => { deltas.Add(delta); return Task.CompletedTask; }, CancellationToken.None);

        // More than one delta shows the text arrived in pieces, and joined together they equal the
        // returned story.
        Assert.True(deltas.Count > 1);
        Assert.Equal(story, string.Concat(deltas));
        Assert.Contains("Finally, A payment of 1,150.00 was applied to INV-0001.", story);
    }

    [Fact]
    public async Task GenerateStory_RefusedKey_ThrowsAnErrorCarryingTheServiceMessage()
    {
        await using var stub = await StartAsync();
        var streamed = false;

        // The view model shows the message of any exception other than a cancellation.
        var error = await Assert.ThrowsAsync<HttpRequestException>(() => new NarrativeAiStoryService(new Uri(stub.Urls.First() + "/v1/"))
            .GenerateStoryAsync("sk-wrong", "Write for an auditor.", Events, _ => { streamed = true; return Task.CompletedTask; }, CancellationToken.None));

        // The 401 status and the stub's error text both travel on the HttpRequestException, and
        // the delta callback never runs.
        Assert.Equal(HttpStatusCode.Unauthorized, error.StatusCode);
        Assert.Contains("Incorrect API key provided.", error.Message);
        Assert.False(streamed);
    }

    private static async Task<WebApplication> StartAsync()
    {
        // Port 0 lets the operating system pick a free port, and stub.Urls then reports the
        // address that was actually bound.
        var app = NarrativeAiStub.Build(["--port", "0", "--api-key", Key]);
        await app.StartAsync();
        return app;
    }
}
