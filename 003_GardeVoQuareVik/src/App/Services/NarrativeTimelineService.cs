using System.Text.Json;
using GardeVo.QuareVik.Core;

namespace GardeVo.QuareVik.App.Services;

/// <summary>
/// TotalUnfiltered is the event count before filtering, and ByType maps event types to counts.
/// </summary>
public sealed record NarrativeTimelineReport(
    IReadOnlyList<NarrativeTimelineEvent> Events,
    int TotalUnfiltered,
    IReadOnlyDictionary<string, int> ByType,
    bool HasSnapshots);

/// <summary>
/// Haystack is a string alongside the display fields, and Tokens maps names to values.
/// </summary>
public sealed record NarrativeTimelineEvent(
    string Id,
    string Timestamp,
    DateTimeOffset Date,
    string Section,
    string RecordId,
    int RowIndex,
    string Identifier,
    string ContactName,
    string EventType,
    string EventTypeLabel,
    string Sentence,
    string Source,
    string Haystack,
    IReadOnlyDictionary<string, string> Tokens);

public sealed record NarrativeEventTypeInfo(string Type, string Label);
