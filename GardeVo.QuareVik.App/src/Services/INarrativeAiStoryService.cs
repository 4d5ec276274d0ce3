namespace GardeVo.QuareVik.App.Services;

/// <summary>
/// Calls an OpenAI-compatible chat completions API for grounded incident narrative drafting.
/// </summary>
public interface INarrativeAiStoryService
{
	/// <summary>
	/// Streams a chat completion; <paramref name="onToken"/> receives only newly added token text (delta), not the full draft.
	/// Returns the full assistant response text when streaming completes.
	/// </summary>
	Task<string> GenerateStoryAsync(
		string apiKey,
		string systemPrompt,
		string userContent,
		Func<string, Task>? onToken,
		CancellationToken cancellationToken);
}
