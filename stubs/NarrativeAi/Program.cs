// Stand-in for an OpenAI-compatible chat completions API, for QuareVik's Narrative Timeline AI
// story on this machine. See NarrativeAiStub.cs.
// Usage: dotnet run --project stubs/NarrativeAi -- --port 5084 [--api-key <key>]
await GardeVo.QuareVik.Stubs.NarrativeAi.NarrativeAiStub.Build(args).RunAsync();
