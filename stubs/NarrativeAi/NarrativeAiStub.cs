// Stand-in for an OpenAI-compatible chat completions API (POST /v1/chat/completions, streamed as
// server-sent events). There is no model: it streams back, word by word, a plain draft built from
// the events in the request's user message ("Record: ..." and numbered "N. sentence" lines).
// With --api-key it accepts only that key and refuses any other with 401 as OpenAI does; without
// it any non-blank key is accepted. Listens on 127.0.0.1 only, on --port (0 picks a free port).
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace GardeVo.QuareVik.Stubs.NarrativeAi;

public static partial class NarrativeAiStub
{
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var port = builder.Configuration.GetValue("port", 0);
        var acceptedKey = builder.Configuration["api-key"];
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        var app = builder.Build();

        app.MapPost("/v1/chat/completions", async (HttpContext context) =>
        {
            var header = context.Request.Headers.Authorization.ToString();
            var key = header.StartsWith("Bearer ", StringComparison.Ordinal) ? header["Bearer ".Length..].Trim() : "";
            if (key.Length == 0 || (!string.IsNullOrEmpty(acceptedKey) && key != acceptedKey))
            {
                await Results.Json(new { error = new { message = "Incorrect API key provided.", type = "invalid_request_error", code = "invalid_api_key" } },
                    statusCode: StatusCodes.Status401Unauthorized).ExecuteAsync(context);
                return;
            }

            using var body = await JsonDocument.ParseAsync(context.Request.Body);
            var userContent = body.RootElement.GetProperty("messages").EnumerateArray()
                .LastOrDefault(message => message.GetProperty("role").GetString() == "user").GetProperty("content").GetString() ?? "";
            var model = body.RootElement.TryGetProperty("model", out var modelElement) ? modelElement.GetString() : null;

            var id = $"chatcmpl-{Guid.NewGuid():N}";
            context.Response.ContentType = "text/event-stream";
            async Task SendAsync(object delta, string? finishReason)
            {
                var chunk = JsonSerializer.Serialize(new
                {
                    id, @object = "chat.completion.chunk", created = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), model,
                    choices = new[] { new { index = 0, delta, finish_reason = finishReason } }
                });
                await context.Response.WriteAsync($"data: {chunk}\n\n", context.RequestAborted);
                await context.Response.Body.FlushAsync(context.RequestAborted);
            }

            await SendAsync(new { role = "assistant", content = "" }, null);
            foreach (Match word in Words().Matches(Draft(userContent)))
                await SendAsync(new { content = word.Value }, null);
            await SendAsync(new { }, "stop");
            await context.Response.WriteAsync("data: [DONE]\n\n", context.RequestAborted);
        });
        return app;
    }

    /// <summary>Retells the numbered events in order, under the record they belong to.</summary>
    private static string Draft(string userContent)
    {
        var lines = userContent.Split('\n', StringSplitOptions.TrimEntries);
        var record = lines.FirstOrDefault(line => line.StartsWith("Record:", StringComparison.Ordinal))?["Record:".Length..].Trim();
        var events = lines.Select(line => EventLine().Match(line)).Where(match => match.Success).Select(match => match.Groups[1].Value.TrimEnd('.')).ToList();
        var draft = new StringBuilder();
        draft.Append(string.IsNullOrEmpty(record) ? "Draft story" : record).Append("\n\n");
        if (events.Count == 0) return draft.Append("No events were given to tell.").ToString();
        draft.Append($"This draft retells {events.Count} recorded event{(events.Count == 1 ? "" : "s")} in order.\n\n");
        for (var index = 0; index < events.Count; index++)
        {
            var connector = index == 0 ? "First, " : index == events.Count - 1 ? "Finally, " : "Then, ";
            draft.Append(connector).Append(events[index]).Append(index == events.Count - 1 ? "." : ". ");
        }
        return draft.ToString();
    }

    [GeneratedRegex(@"\S+\s*")]
    private static partial Regex Words();

    [GeneratedRegex(@"^\d+\.\s+(.+)$")]
    private static partial Regex EventLine();
}
