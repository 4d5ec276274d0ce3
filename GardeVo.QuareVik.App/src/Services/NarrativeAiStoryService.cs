/*
 * Streams one chat completion and returns the whole story, handing each piece of text to an
 * optional callback as it arrives. The constructors differ only in how the HttpClient and its base
 * address are made, and each ends in the primary constructor. GenerateStoryAsync posts a single
 * streaming request, reads the event stream line by line and appends every non-empty delta. A
 * refused request becomes an HttpRequestException whose message ErrorMessage pulls from the API's
 * error body.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Configuration;

namespace GardeVo.QuareVik.App.Services;

/// <summary>
/// Streams a narrative story from an OpenAI-compatible chat completions API (server-sent events).
/// The API's base address is the NarrativeAi:BaseUrl setting; without it the OpenAI API is used.
/// </summary>
public sealed class NarrativeAiStoryService(HttpClient httpClient) : INarrativeAiStoryService
{
    public const string BaseUrlSetting = "NarrativeAi:BaseUrl";
    public static readonly Uri DefaultBaseUrl = new("https://api.openai.com/v1/");
    private const string Model = "gpt-4o-mini";
    private const int MaxCompletionTokens = 8192;

    /// <summary>
    /// Uses the default base address with a new HttpClient owned by this instance.
    /// </summary>
    public NarrativeAiStoryService() : this(DefaultBaseUrl)
    {
    }

    /// <summary>
    /// A missing, empty or whitespace-only setting falls back to the default. Any other value must
    /// be an absolute URI, or new Uri throws here.
    /// </summary>
    public NarrativeAiStoryService(IConfiguration configuration)
        : this(string.IsNullOrWhiteSpace(configuration[BaseUrlSetting]) ? DefaultBaseUrl : new Uri(configuration[BaseUrlSetting]!))
    {
    }

    /// <summary>
    /// For example, a base path of /v1 becomes /v1/, so the request goes to /v1/chat/completions
    /// rather than /chat/completions.
    /// </summary>
    public NarrativeAiStoryService(Uri baseUrl)
        // The trailing slash keeps the base path when "chat/completions" is appended.
        : this(new HttpClient { BaseAddress = baseUrl.AbsoluteUri.EndsWith('/') ? baseUrl : new Uri(baseUrl.AbsoluteUri + "/") })
    {
    }

    /// <summary>
    /// The key travels as a bearer token on this request only, not on the shared client.
    /// Cancellation stops both the send and each line read.
    /// </summary>
    public async Task<string> GenerateStoryAsync(string apiKey, string systemPrompt, string userContent,
        Func<string, Task>? onToken, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "chat/completions")
        {
            Headers = { Authorization = new AuthenticationHeaderValue("Bearer", apiKey), Accept = { new MediaTypeWithQualityHeaderValue("text/event-stream") } },
            Content = JsonContent.Create(new
            {
                model = Model,
                max_completion_tokens = MaxCompletionTokens,
                stream = true,
                messages = new[] { new { role = "system", content = systemPrompt }, new { role = "user", content = userContent } }
            })
        };
        // ResponseHeadersRead returns as soon as the headers arrive, so tokens can be read while
        // the server is still writing the body.
        using var response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            // The API's own error message (for example a refused key) is what the user sees.
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            // The status code is also set on the exception, so callers can branch on it without
            // parsing the message.
            throw new HttpRequestException($"The AI service refused the request ({(int)response.StatusCode} {response.ReasonPhrase}): {ErrorMessage(body)}",
                null, response.StatusCode);
        }

        var story = new StringBuilder();
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        using var reader = new StreamReader(stream, Encoding.UTF8);
        while (await reader.ReadLineAsync(cancellationToken) is { } line)
        {
            // Only "data:" lines carry chunks; comments, event names and blank separators are
            // skipped, and "[DONE]" ends the stream.
            if (!line.StartsWith("data:", StringComparison.Ordinal)) continue;
            // Trim accepts both "data: {...}" and "data:{...}".
            var payload = line["data:".Length..].Trim();
            if (payload == "[DONE]") break;
            // A payload that is not JSON makes Parse throw a JsonException, which leaves this
            // method.
            using var chunk = JsonDocument.Parse(payload);
            // Chunks without a first choice, a delta or text are skipped, for example a role-only
            // opening chunk or a final chunk with a null content.
            if (!chunk.RootElement.TryGetProperty("choices", out var choices) || choices.GetArrayLength() == 0 ||
                !choices[0].TryGetProperty("delta", out var delta) || !delta.TryGetProperty("content", out var content) ||
                content.GetString() is not { Length: > 0 } text)
            {
                continue;
            }
            story.Append(text);
            // The callback is awaited before the next line is read, so callers see tokens in
            // stream order.
            if (onToken is not null) await onToken(text);
        }
        // A stream that closes without "[DONE]" still returns what was gathered.
        return story.ToString();
    }

    /// <summary>
    /// Prefers error.message from a JSON body. Otherwise it uses the trimmed raw body, or "no
    /// details given" when the body is blank.
    /// </summary>
    private static string ErrorMessage(string body)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            if (document.RootElement.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.Object &&
                error.TryGetProperty("message", out var message) && message.GetString() is { Length: > 0 } text)
            {
                return text;
            }
        }
        catch (JsonException)
        {
        }
        return string.IsNullOrWhiteSpace(body) ? "no details given" : body.Trim();
    }
}
