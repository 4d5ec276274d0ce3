/*
 * Builds a read-only display row from a narrative timeline event: it copies the event's fields,
 * formats the date as yyyy-MM-dd, and masks the sentence through
 * NarrativeTimelineService.MaskSentence. The masking uses the event's own tokens merged with any
 * imported ones. The showPii flag is kept so that the contact label is also masked when read.
 */
using System.Collections.Generic;
using System.Globalization;
using GardeVo.QuareVik.App.Services;

namespace GardeVo.QuareVik.App.ViewModels;

public sealed class NarrativeTimelineEventViewModel
{
    private readonly bool _showPii;

    public NarrativeTimelineEventViewModel(NarrativeTimelineEvent timelineEvent, bool showPii, IReadOnlyDictionary<string, string>? importedTokens = null)
    {
        _showPii = showPii;
        // Tokens are merged before masking, so an imported replacement for a token takes effect in
        // the sentence.
        var tokens = MergeTokens(timelineEvent.Tokens, importedTokens);
        Id = timelineEvent.Id;
        Timestamp = timelineEvent.Timestamp;
        Date = timelineEvent.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        Section = timelineEvent.Section;
        RecordId = timelineEvent.RecordId;
        RowIndex = timelineEvent.RowIndex;
        Identifier = timelineEvent.Identifier;
        ContactName = timelineEvent.ContactName;
        EventType = timelineEvent.EventType;
        EventTypeLabel = timelineEvent.EventTypeLabel;
        Sentence = NarrativeTimelineService.MaskSentence(timelineEvent.Sentence, timelineEvent.ContactName, tokens, showPii);
        Source = timelineEvent.Source;
    }

    public string Id { get; }
    public string Timestamp { get; }
    public string Date { get; }
    public string Section { get; }
    public string RecordId { get; }
    public int RowIndex { get; }
    public string? Identifier { get; }
    public string? ContactName { get; }
    /// <summary>
    /// A null or blank name shows "-" whatever showPii is; otherwise the real name or a fixed dot
    /// mask is shown.
    /// </summary>
    public string ContactLabel => string.IsNullOrWhiteSpace(ContactName) ? "-" : _showPii ? ContactName : "••••••";
    public string EventType { get; }
    public string EventTypeLabel { get; }
    public string Sentence { get; }
    public string Source { get; }
    /// <summary>
    /// Hyphens become spaces before title-casing, so a source of "csv-import" reads "Csv Import".
    /// </summary>
    public string SourceLabel => CultureInfo.InvariantCulture.TextInfo.ToTitleCase(Source.Replace('-', ' '));

    private static IReadOnlyDictionary<string, string> MergeTokens(IReadOnlyDictionary<string, string> localTokens, IReadOnlyDictionary<string, string>? importedTokens)
    {
        // With nothing to import, the local dictionary itself is returned, not a copy.
        if (importedTokens is null || importedTokens.Count == 0)
        {
            return localTokens;
        }

        // The copy uses ordinal keys, and imported values overwrite local ones on a clash: local
        // {A:x} with imported {A:y, B:z} gives {A:y, B:z}.
        var tokens = new Dictionary<string, string>(localTokens, StringComparer.Ordinal);
        foreach (var (token, value) in importedTokens)
        {
            tokens[token] = value;
        }

        return tokens;
    }
}
