/*
 * Supports two features: exporting attachment records and building the narrative-timeline AI
 * story. On the attachment side it builds placeholder text and CSV manifest rows, maps MIME types
 * to file extensions, makes ZIP entry names unique, hashes files and assembles the compliance
 * report from the checked UI filters. On the narrative side it masks sentences through
 * NarrativeTimelineService, merges event tokens with tokens imported from a share payload,
 * sanitises sentences before they go into AI prompts, and exports the finished story as text or
 * markdown. The narrative helpers call BuildNarrativeTimelineReport again on each use, so each
 * result reflects the current timeline state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.Input;

using GardeVo.QuareVik.App.Services;
using GardeVo.QuareVik.Core;
using GardeVo.QuareVik.Export;
using GardeVo.QuareVik.Import;
using GardeVo.QuareVik.Reports;
using GardeVo.QuareVik.Storage;

namespace GardeVo.QuareVik.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
	/// <summary>
	/// Builds the text written in place of an attachment that was not downloaded. Each field is
	/// looked up under the listed keys, so a row with only "Name" still fills Original Filename. A
	/// missing value becomes "Unknown", or "N/A" for the URL, and lines are joined with "\n" on
	/// every platform.
	/// </summary>
	private static string BuildAttachmentStructurePlaceholder(IReadOnlyDictionary<string, string> row, string xeroId, string mimeType, string contentLength)
	{
		return string.Join(
			"\n",
			$"Original Filename: {FirstNonEmpty(FirstAttachmentValue(row, ["FileName", "Name"]), "Unknown")}",
			$"XeroId: {xeroId}",
			$"MimeType: {FirstNonEmpty(mimeType, "Unknown")}",
			$"ContentLength: {FirstNonEmpty(contentLength, "Unknown")} bytes",
			$"Parent Section: {FirstNonEmpty(FirstAttachmentValue(row, ["ParentSection"]), "Unknown")}",
			$"Parent Id: {FirstNonEmpty(FirstAttachmentValue(row, ["ParentId", "ParentID"]), "Unknown")}",
			$"Parent Name: {FirstNonEmpty(FirstAttachmentValue(row, ["ParentName"]), "Unknown")}",
			$"Xero API URL: {FirstNonEmpty(FirstAttachmentValue(row, ["Url"]), "N/A")}",
			"",
			"Note: This file is a placeholder. The actual attachment must be",
			"downloaded from the Xero API using authenticated access.");
	}

	/// <summary>
	/// Produces one CSV line of eleven quoted cells, so the caller's header must use the same
	/// column order. The placeholder flag is written as lowercase "true"/"false". A missing MIME
	/// type becomes application/octet-stream, and other missing values become empty quoted cells.
	/// </summary>
	private static string AttachmentStructureManifestRow(
		IReadOnlyDictionary<string, string> row,
		string section,
		string xeroId,
		string originalFileName,
		string archivePath,
		string localPath,
		bool placeholder)
	{
		return string.Join(",",
			CsvCell(section),
			CsvCell(xeroId),
			CsvCell(originalFileName),
			CsvCell(archivePath),
			CsvCell(localPath),
			CsvCell(placeholder ? "true" : "false"),
			CsvCell(FirstNonEmpty(FirstAttachmentValue(row, ["MimeType", "ContentType"]), "application/octet-stream")),
			CsvCell(FirstAttachmentValue(row, ["ContentLength", "Size"])),
			CsvCell(FirstAttachmentValue(row, ["ParentId", "ParentID"])),
			CsvCell(FirstAttachmentValue(row, ["ParentName"])),
			CsvCell(FirstAttachmentValue(row, ["Url"])));
	}

	/// <summary>
	/// Exact matches are tried first, then substring fallbacks in order. For example,
	/// "application/x-pdf" gives "pdf", any type containing "excel" gives "xlsx", "image/bmp" gives
	/// "bmp" (the text after "image/"), and anything else gives "bin". mimeType must not be null
	/// because Trim is called on it directly.
	/// </summary>
	private static string MimeToExtension(string mimeType)
	{
		var normalized = mimeType.Trim().ToLowerInvariant();
		return normalized switch
		{
			"application/pdf" => "pdf",
			"text/csv" => "csv",
			"text/plain" => "txt",
			"application/json" => "json",
			"image/jpeg" or "image/jpg" => "jpg",
			"image/png" => "png",
			"image/gif" => "gif",
			"image/webp" => "webp",
			"application/vnd.ms-excel" => "xls",
			"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet" => "xlsx",
			"application/msword" => "doc",
			"application/vnd.openxmlformats-officedocument.wordprocessingml.document" => "docx",
			_ when normalized.Contains("pdf", StringComparison.Ordinal) => "pdf",
			_ when normalized.Contains("spreadsheet", StringComparison.Ordinal) || normalized.Contains("excel", StringComparison.Ordinal) => "xlsx",
			_ when normalized.StartsWith("image/", StringComparison.Ordinal) => normalized["image/".Length..],
			_ => "bin"
		};
	}

	/// <summary>
	/// Turns the checked section and status toggles into case-sensitive name sets. It passes these
	/// to the report service along with the current mode, search text and _attachmentMatches.
	/// </summary>
	private AttachmentComplianceReport BuildAttachmentComplianceReport()
	{
		var visibleSections = AttachmentReportSections
			.Where(static section => section.IsSelected)
			.Select(static section => section.Name)
			.ToHashSet(StringComparer.Ordinal);
		var selectedStatuses = AttachmentReportStatuses
			.Where(static status => status.IsSelected)
			.Select(static status => status.Name)
			.ToHashSet(StringComparer.Ordinal);

		return _attachmentComplianceReportService.Build(
			CurrentReportData,
			SelectedAttachmentReportMode,
			visibleSections,
			selectedStatuses,
			AttachmentReportSearchText,
			_attachmentMatches);
	}

	/// <summary>
	/// Blank input gives "". Text that parses under the invariant culture, with no offset treated
	/// as local time, is reformatted as yyyy-MM-dd. Unparsable text is returned unchanged.
	/// </summary>
	private static string FormatReportDate(string value)
	{
		if (string.IsNullOrWhiteSpace(value))
		{
			return "";
		}

		return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var parsed)
			? parsed.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
			: value;
	}

	/// <summary>
	/// Blank input becomes "-". Characters invalid in file names on the current OS become '_'. Both
	/// slash kinds are replaced explicitly because the invalid set differs per platform, and this
	/// keeps the result a single segment that cannot create ZIP subfolders.
	/// </summary>
	private static string SafeZipSegment(string value)
	{
		var safe = string.IsNullOrWhiteSpace(value) ? "-" : value.Trim();
		foreach (var invalid in Path.GetInvalidFileNameChars())
		{
			safe = safe.Replace(invalid, '_');
		}

		return safe.Replace('/', '_').Replace('\\', '_');
	}

	/// <summary>
	/// usedEntries.Add both tests and records the name, so only the returned name is added. The
	/// suffix always attaches to the original stem: "docs/a.pdf" collides, then "docs/a-2.pdf" is
	/// tried, then "docs/a-3.pdf", with no stacking of suffixes.
	/// </summary>
	private static string UniqueZipEntry(string entryName, ISet<string> usedEntries)
	{
		var uniqueName = entryName;
		var folder = Path.GetDirectoryName(entryName)?.Replace('\\', '/') ?? "";
		var fileName = Path.GetFileNameWithoutExtension(entryName);
		var extension = Path.GetExtension(entryName);
		var suffix = 2;

		while (!usedEntries.Add(uniqueName))
		{
			uniqueName = string.IsNullOrWhiteSpace(folder)
				? $"{fileName}-{suffix}{extension}"
				: $"{folder}/{fileName}-{suffix}{extension}";
			suffix++;
		}

		return uniqueName;
	}

	/// <summary>
	/// Returns a snapshot list of the selected rows. When none are selected it returns the
	/// AttachmentReportRows collection itself.
	/// </summary>
	private IEnumerable<AttachmentReportRowViewModel> SelectedOrVisibleAttachmentReportRows()
	{
		var selected = AttachmentReportRows.Where(static row => row.IsSelected).ToList();
		return selected.Count > 0 ? selected : AttachmentReportRows;
	}

	/// <summary>
	/// Streams the file rather than reading it into memory, and returns 64 lowercase hex
	/// characters.
	/// </summary>
	private static async Task<string> Sha256FileAsync(string path, CancellationToken cancellationToken)
	{
		await using var stream = File.OpenRead(path);
		var hash = await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false);
		return Convert.ToHexString(hash).ToLowerInvariant();
	}

	/// <summary>
	/// A value starting with =, +, -, @, tab or CR gets a leading apostrophe so spreadsheets read
	/// it as text. Embedded quotes are then doubled and the value is wrapped in quotes: -5 becomes
	/// "'-5", and a"b becomes "a""b". Null gives an empty quoted cell.
	/// </summary>
	private static string CsvCell(string value)
	{
		var safeValue = value ?? "";
		if (safeValue.Length > 0 && "=+-@\t\r".Contains(safeValue[0], StringComparison.Ordinal))
		{
			safeValue = "'" + safeValue;
		}

		return "\"" + safeValue.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
	}

	/// <summary>
	/// Tab and line-break characters become spaces, so a value cannot split a column or row; no
	/// quoting is applied.
	/// </summary>
	private static string TsvCell(string value)
	{
		return (value ?? "").Replace('\t', ' ').Replace("\r", " ", StringComparison.Ordinal).Replace("\n", " ", StringComparison.Ordinal);
	}

	/// <summary>
	/// The match is case-sensitive, so "Sales" or any unknown type maps to "Other".
	/// </summary>
	private static string TransactionTrailTypeLabel(string type)
	{
		return type switch
		{
			"sales" => "Sales",
			"purchases" => "Purchases",
			"bank" => "Bank",
			"manual" => "Manual",
			_ => "Other"
		};
	}

	/// <summary>
	/// Uses the event's own tokens with any imported tokens laid over them. ShowNarrativePii is
	/// passed through to MaskSentence.
	/// </summary>
	private string RenderNarrativeSentence(NarrativeTimelineEvent timelineEvent)
	{
		return NarrativeTimelineService.MaskSentence(timelineEvent.Sentence, timelineEvent.ContactName, MergeNarrativeTokens(timelineEvent.Tokens), ShowNarrativePii);
	}

	/// <summary>
	/// Gathers tokens from every event of a freshly built timeline. When PII is hidden, any [C:…]
	/// or [U:…] markers still present after masking are replaced with six bullets.
	/// </summary>
	private string RenderNarrativeStoryText(string text)
	{
		var timeline = BuildNarrativeTimelineReport();
		var rendered = NarrativeTimelineService.MaskSentence(text, "", MergeNarrativeTokens(timeline.Events), ShowNarrativePii);
		if (ShowNarrativePii)
		{
			return rendered;
		}

		return Regex.Replace(rendered, @"\[(?:C|U):[^\]]+\]", "••••••");
	}

	/// <summary>
	/// Returns "" when the timeline has no events, which the preview treats as the empty case.
	/// </summary>
	private string BuildNarrativeStoryPrompt()
	{
		var prompt = BuildNarrativeStoryPromptParts();
		return prompt is null ? "" : "System:\n" + prompt.Value.SystemPrompt + "\n\nUser:\n" + prompt.Value.UserPrompt;
	}

	private (string Mode, string SystemPrompt, string UserPrompt)? BuildNarrativeStoryPromptParts()
	{
		var timeline = BuildNarrativeTimelineReport();
		if (timeline.Events.Count == 0)
		{
			return null;
		}

		// An unknown audience falls back to "business-owner", so that key must exist in
		// NarrativeAiSystemPrompts or the indexer throws.
		var mode = NarrativeAiSystemPrompts.ContainsKey(SelectedNarrativeStoryAudience) ? SelectedNarrativeStoryAudience : "business-owner";
		var systemPrompt = NarrativeAiSystemPrompts[mode];
		var focusLabel = string.IsNullOrWhiteSpace(NarrativeTimelineFocusedRecordId)
			? "Narrative Timeline - Dataset"
			: NarrativeTimelineFocusLabel;
		var eventLines = new StringBuilder();
		eventLines.AppendLine("Record: " + focusLabel);
		eventLines.AppendLine("Events:");
		// Events are numbered from 1 and each sentence is sanitised first. The final newline is
		// trimmed off the user prompt.
		for (var index = 0; index < timeline.Events.Count; index++)
		{
			eventLines.Append(CultureInfo.InvariantCulture, $"{index + 1}. ");
			eventLines.AppendLine(SanitiseSentenceForAi(timeline.Events[index].Sentence, IncludeNarrativeHistoryNotesInStory));
		}

		return (mode, systemPrompt, eventLines.ToString().TrimEnd());
	}

	/// <summary>
	/// A prompt longer than 900 characters is cut to 900 and given "..." at the end. An empty
	/// prompt shows the hint text instead.
	/// </summary>
	private void UpdateNarrativeStoryPromptPreview()
	{
		var prompt = BuildNarrativeStoryPrompt();
		NarrativeStoryPromptPreview = string.IsNullOrWhiteSpace(prompt)
			? "Generate a local prompt from the current Narrative Timeline events."
			: prompt.Length <= 900 ? prompt : prompt[..900] + "...";
	}

	private static string SanitiseSentenceForAi(string sentence, bool includeHistoryNotes)
	{
		// [U:…] markers are replaced in every sentence. Only sentences starting "History note on "
		// get further processing.
		var result = Regex.Replace(sentence, @"\[U:[^\]]+\]", "a user");
		if (!result.StartsWith("History note on ", StringComparison.OrdinalIgnoreCase))
		{
			return result;
		}

		// Splits at the first ": ", so everything after it is treated as the note body.
		var colon = result.IndexOf(": ", StringComparison.Ordinal);
		// A history sentence without ": " is returned with only its user markers replaced.
		if (colon < 0)
		{
			return result;
		}

		if (!includeHistoryNotes)
		{
			return result[..colon] + ": (history note present)";
		}

		var header = result[..colon];
		var note = result[(colon + ": ".Length)..];
		// Contacts, email addresses and phone-like digit groups in the note body are replaced
		// before it is capped at 500 characters. The header before the colon is kept unchanged.
		note = Regex.Replace(note, @"\[C:[^\]]+\]", "a contact");
		note = Regex.Replace(note, @"[a-zA-Z0-9._%+\-]+@[a-zA-Z0-9.\-]+\.[a-zA-Z]{2,}", "[email]");
		note = Regex.Replace(note, @"\b(?:\+\d{1,3}[\s.\-]?)?\(?\d{1,4}\)?[\s.\-]?\d{3,4}[\s.\-]?\d{3,4}\b", "[phone]");
		if (note.Length > 500)
		{
			note = note[..500] + "...";
		}

		return header + ": " + note;
	}

	/// <summary>
	/// Checks run in order: permission, attached save picker, then non-empty story. Each failure
	/// sets StatusMessage and returns without writing. ConfigureAwait(true) keeps the continuations
	/// on the caller's context, where StatusMessage is set. contentFactory runs only after a
	/// destination is chosen, and await using disposes the destination when the method exits.
	/// </summary>
	private async Task ExportNarrativeStoryDocumentAsync(string formatLabel, string extension, string mimeType, Func<string> contentFactory, CancellationToken cancellationToken)
	{
		if (!EnsureProtectedPermission(_protectedPackagePermissions.AllowNarrativeTimelineExports, $"Narrative Timeline AI story {formatLabel} export"))
		{
			return;
		}

		if (PickDocumentDestinationAsync is null)
		{
			StatusMessage = $"Narrative Timeline AI story {formatLabel} export is unavailable until a save picker is attached.";
			return;
		}

		if (string.IsNullOrWhiteSpace(NarrativeStoryText))
		{
			StatusMessage = $"Generate a Narrative Timeline AI story before exporting {formatLabel}.";
			return;
		}

		var suggestedFileName = $"narrative-ai-story-{DateTime.Now:yyyyMMdd-HHmmss}.{extension}";
		await using var destination = await PickDocumentDestinationAsync(suggestedFileName, $"Export Narrative Timeline AI story {formatLabel}", extension, mimeType, cancellationToken).ConfigureAwait(true);
		if (destination is null)
		{
			StatusMessage = $"Narrative Timeline AI story {formatLabel} export cancelled.";
			return;
		}

		var bytes = Encoding.UTF8.GetBytes(contentFactory());
		await destination.WriteAsync(bytes, cancellationToken).ConfigureAwait(true);
		StatusMessage = $"Exported Narrative Timeline AI story {formatLabel}.";
	}

	/// <summary>
	/// Uses NarrativeStoryDisplayText, so the exported text follows the current display. Trailing
	/// whitespace is trimmed and exactly one newline is appended.
	/// </summary>
	private string BuildNarrativeStoryTextDocument()
	{
		var builder = new StringBuilder();
		builder.AppendLine("Narrative Timeline AI Story");
		builder.AppendLine($"Audience: {SelectedNarrativeStoryAudience}");
		builder.AppendLine($"Generated: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
		builder.AppendLine();
		builder.AppendLine(NarrativeStoryDisplayText);
		return builder.ToString().TrimEnd() + Environment.NewLine;
	}

	/// <summary>
	/// Same layout as the text document but with markdown heading and list syntax; the timestamp
	/// uses local time.
	/// </summary>
	private string BuildNarrativeStoryMarkdownDocument()
	{
		var builder = new StringBuilder();
		builder.AppendLine("# Narrative Timeline AI Story");
		builder.AppendLine();
		builder.AppendLine($"- Audience: {SelectedNarrativeStoryAudience}");
		builder.AppendLine($"- Generated: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
		builder.AppendLine();
		builder.AppendLine(NarrativeStoryDisplayText);
		return builder.ToString().TrimEnd() + Environment.NewLine;
	}

	/// <summary>
	/// Imported tokens override local ones with the same key. When nothing has been imported, the
	/// local dictionary is returned as is, without a copy.
	/// </summary>
	private IReadOnlyDictionary<string, string> MergeNarrativeTokens(IReadOnlyDictionary<string, string> localTokens)
	{
		if (_importedNarrativeTokens.Count == 0)
		{
			return localTokens;
		}

		var merged = new Dictionary<string, string>(localTokens, StringComparer.Ordinal);
		foreach (var (token, value) in _importedNarrativeTokens)
		{
			merged[token] = value;
		}

		return merged;
	}

	/// <summary>
	/// Later events overwrite earlier values for the same token key.
	/// </summary>
	private static IReadOnlyDictionary<string, string> MergeNarrativeTokens(IEnumerable<NarrativeTimelineEvent> events)
	{
		var merged = new Dictionary<string, string>(StringComparer.Ordinal);
		foreach (var timelineEvent in events)
		{
			foreach (var (token, value) in timelineEvent.Tokens)
			{
				merged[token] = value;
			}
		}

		return merged;
	}

	/// <summary>
	/// Accepts raw JSON, percent-encoded JSON or a link containing ntshare=. It returns null for
	/// malformed JSON, a Type other than "quarevik-narrative-share", a Version below 1, or missing
	/// Tokens.
	/// </summary>
	private static NarrativeSharePayload? ParseNarrativeSharePayload(string input)
	{
		var json = ExtractNarrativeShareJson(input);
		if (string.IsNullOrWhiteSpace(json))
		{
			return null;
		}

		try
		{
			var payload = JsonSerializer.Deserialize<NarrativeSharePayload>(json, SavedSearchJsonOptions);
			if (payload is null
				|| !string.Equals(payload.Type, "quarevik-narrative-share", StringComparison.Ordinal)
				|| payload.Version < 1
				|| payload.Tokens is null)
			{
				return null;
			}

			// Entries with a blank key or value are dropped before the payload is rebuilt.
			var tokens = payload.Tokens
				.Where(static item => !string.IsNullOrWhiteSpace(item.Key) && !string.IsNullOrWhiteSpace(item.Value))
				.ToDictionary(static item => item.Key, static item => item.Value, StringComparer.Ordinal);
			return new NarrativeSharePayload(payload.Type, payload.Version, tokens);
		}
		catch (JsonException)
		{
			return null;
		}
	}

	/// <summary>
	/// For example, "…?ntshare=%7B%7D&amp;x=1" is cut at '&amp;' or '#' and unescaped to "{}".
	/// Input starting with "%7B" is unescaped whole, and anything else is returned trimmed. input
	/// must not be null.
	/// </summary>
	private static string ExtractNarrativeShareJson(string input)
	{
		var trimmed = input.Trim();
		var marker = "ntshare=";
		var markerIndex = trimmed.IndexOf(marker, StringComparison.Ordinal);
		if (markerIndex >= 0)
		{
			var encoded = trimmed[(markerIndex + marker.Length)..];
			var end = encoded.IndexOfAny(['&', '#']);
			if (end >= 0)
			{
				encoded = encoded[..end];
			}

			return Uri.UnescapeDataString(encoded);
		}

		if (trimmed.StartsWith("%7B", StringComparison.OrdinalIgnoreCase))
		{
			return Uri.UnescapeDataString(trimmed);
		}

		return trimmed;
	}

	/// <summary>
	/// Returns null when there are no events. Otherwise it sanitises at most the first 2000 events,
	/// and the payload carries the full audience-to-prompt map rather than only the selected
	/// prompt.
	/// </summary>
	private StandaloneNarrativeAiPayload? BuildStandaloneNarrativeAiPayload()
	{
		var timeline = BuildNarrativeTimelineReport();
		if (timeline.Events.Count == 0)
		{
			return null;
		}

		var focusLabel = string.IsNullOrWhiteSpace(NarrativeTimelineFocusedRecordId)
			? "Narrative Timeline - Dataset"
			: NarrativeTimelineFocusLabel;
		var events = timeline.Events
			.Take(2000)
			.Select(timelineEvent => SanitiseSentenceForAi(timelineEvent.Sentence, IncludeNarrativeHistoryNotesInStory))
			.ToList();

		return new StandaloneNarrativeAiPayload(
			focusLabel,
			IncludeNarrativeHistoryNotesInStory,
			NarrativeAiSystemPrompts,
			events);
	}
}
