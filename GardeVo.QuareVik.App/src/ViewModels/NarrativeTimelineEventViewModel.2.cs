/*
 * Wraps one narrative timeline event for display by copying its fields and working out the shown
 * sentence once, in the constructor. The event's own tokens are merged with any imported tokens,
 * and imported entries win on a shared key. The merged map and the PII flag then go to
 * NarrativeTimelineService.MaskSentence. The same flag is also kept in a field, so ContactLabel
 * can hide the contact name whenever it is read.
 */
using GardeVo.QuareVik.App.Services;

namespace GardeVo.QuareVik.App.ViewModels;

public sealed class NarrativeTimelineEventViewModel
{
    /// <summary>
    /// Set only in the constructor, like Sentence. Showing or hiding PII therefore needs a new
    /// instance, or the label and the sentence would disagree.
    /// </summary>
    private readonly bool _showPii;

    public NarrativeTimelineEventViewModel(
        NarrativeTimelineEvent timelineEvent,
        bool showPii,
        IReadOnlyDictionary<string, string>? importedTokens = null)
    {
        _showPii = showPii;
        // The merge must happen before masking, so that imported tokens take part in MaskSentence.
        var tokens = MergeTokens(timelineEvent.Tokens, importedTokens);
        Id = timelineEvent.Id;
        Timestamp = timelineEvent.Timestamp;
        // Invariant culture keeps the year-month-day text the same whatever the user's locale is.
        Date = timelineEvent.Date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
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

    public string? RecordId { get; }

    public int RowIndex { get; }

    public string Identifier { get; }

    public string ContactName { get; }

    /// <summary>
    /// A null, empty or whitespace name shows "-" whatever the flag says. Any other name appears
    /// only when PII display is on and is masked otherwise.
    /// </summary>
    public string ContactLabel => string.IsNullOrWhiteSpace(ContactName) ? "-" : _showPii ? ContactName : "••••••";

    public string EventType { get; }

    public string EventTypeLabel { get; }

    public string Sentence { get; }

    public string Source { get; }

    /// <summary>
    /// Hyphens become spaces and then each word is title-cased, e.g. "bank-import" becomes "Bank
    /// Import".
    /// </summary>
    public string SourceLabel =>
        System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToTitleCase(Source.Replace('-', ' '));

    /// <summary>
    /// When there is nothing to import, the local dictionary itself is returned without a copy.
    /// Otherwise it is copied into an ordinal-keyed dictionary and the imported pairs overwrite it,
    /// so on a duplicate key the imported replacement wins.
    /// </summary>
    private static IReadOnlyDictionary<string, string> MergeTokens(
        IReadOnlyDictionary<string, string> localTokens,
        IReadOnlyDictionary<string, string>? importedTokens)
    {
        if (importedTokens is null || importedTokens.Count == 0)
        {
            return localTokens;
        }

        var merged = new Dictionary<string, string>(localTokens, StringComparer.Ordinal);
        foreach (var (original, replacement) in importedTokens)
        {
            merged[original] = replacement;
        }

        return merged;
    }
}
