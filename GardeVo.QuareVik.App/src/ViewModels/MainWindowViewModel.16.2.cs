/*
 * Builds the narrative story exports and the standalone report pieces. A story export checks a
 * permission, a save picker and the story text, in that order, before writing UTF-8 content from a
 * caller-supplied builder such as the plain-text or Markdown one. Share input is reduced to JSON,
 * validated and turned into token maps, and imported tokens take precedence over local ones when
 * merged. The standalone HTML embeds the report tables and an optional AI payload as JSON beside
 * an inline script viewer. The protected path encrypts report JSON with a key derived from a
 * passphrase and attaches an expiry and permission flags.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using GardeVo.QuareVik.App.Services;
using GardeVo.QuareVik.Core;

namespace GardeVo.QuareVik.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Shared by the story export formats: the caller supplies the label, extension, MIME type and
    /// a content builder, and every outcome, including a refusal, is reported through StatusMessage
    /// rather than by throwing.
    /// </summary>
    private async Task ExportNarrativeStoryDocumentAsync(
        string formatLabel,
        string extension,
        string mimeType,
        Func<string> contentFactory,
        CancellationToken cancellationToken)
    {
        // A failed permission check ends the export before any picker or file is touched.
        if (!EnsureProtectedPermission(
                _protectedPackagePermissions.AllowNarrativeTimelineExports,
                $"Narrative Timeline AI story {formatLabel} export"))
        {
            return;
        }

        // Without an attached picker there is nowhere to write, so the user is told instead of
        // failing later on a null delegate.
        if (PickDocumentDestinationAsync is null)
        {
            StatusMessage =
                $"Narrative Timeline AI story {formatLabel} export is unavailable until a save picker is attached.";
            return;
        }

        if (string.IsNullOrWhiteSpace(NarrativeStoryText))
        {
            StatusMessage = $"Generate a Narrative Timeline AI story before exporting {formatLabel}.";
            return;
        }

        // The local-time stamp in yyyyMMdd-HHmmss form gives each suggested file name a sortable,
        // second-resolution suffix.
        var defaultFileName = $"narrative-ai-story-{DateTime.Now:yyyyMMdd-HHmmss}.{extension}";

        // ConfigureAwait(true) resumes on the captured context, so the StatusMessage updates after
        // each await run there, and await using disposes the destination when the method exits.
        await using var destination = await PickDocumentDestinationAsync(
            defaultFileName,
            $"Export Narrative Timeline AI story {formatLabel}",
            extension,
            mimeType,
            cancellationToken).ConfigureAwait(true);
        // A null destination means the picker returned nothing, which is treated as a user
        // cancellation rather than an error.
        if (destination is null)
        {
            StatusMessage = $"Narrative Timeline AI story {formatLabel} export cancelled.";
            return;
        }

        // The content is built only after a destination exists, so a cancelled picker never pays
        // for building the document.
        var bytes = Encoding.UTF8.GetBytes(contentFactory());
        await destination.WriteAsync(bytes, cancellationToken).ConfigureAwait(true);
        StatusMessage = $"Exported Narrative Timeline AI story {formatLabel}.";
    }

    /// <summary>
    /// Writes a short header with the audience and local generation time, then a blank line, then
    /// the displayed story text.
    /// </summary>
    private string BuildNarrativeStoryTextDocument()
    {
        var builder = new StringBuilder();
        builder.AppendLine("Narrative Timeline AI Story");
        builder.AppendLine($"Audience: {SelectedNarrativeStoryAudience}");
        builder.AppendLine($"Generated: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        builder.AppendLine();
        builder.AppendLine(NarrativeStoryDisplayText);

        // TrimEnd drops any trailing blank lines from the story, and one newline is added back, so
        // the file always ends with exactly one line break.
        return builder.ToString().TrimEnd() + Environment.NewLine;
    }

    /// <summary>
    /// Holds the same content as the text document, with the header as a Markdown heading and the
    /// metadata as a bullet list.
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
    /// Imported tokens overwrite local ones with the same key. For example, local {A:1, B:2} merged
    /// with imported {B:9} gives {A:1, B:9}.
    /// </summary>
    private IReadOnlyDictionary<string, string> MergeNarrativeTokens(
        IReadOnlyDictionary<string, string> localTokens)
    {
        // With nothing imported, the local map is returned as is, with no copy.
        if (_importedNarrativeTokens.Count == 0)
        {
            return localTokens;
        }

        // The copy uses ordinal comparison, so keys differing only in case stay separate entries.
        var merged = new Dictionary<string, string>(localTokens, StringComparer.Ordinal);
        foreach (var (token, value) in _importedNarrativeTokens)
        {
            merged[token] = value;
        }

        return merged;
    }

    /// <summary>
    /// Flattens the token maps of all events into one map; when a key repeats, the value from the
    /// later event in the sequence wins.
    /// </summary>
    private static IReadOnlyDictionary<string, string> MergeNarrativeTokens(
        IEnumerable<NarrativeTimelineEvent> events)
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
    /// Returns null for empty input, malformed JSON, a wrong type marker, a version below 1 or
    /// missing tokens, so callers need only one null check.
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

            // Entries whose key or value is empty or whitespace are dropped, and the record is
            // copied with the filtered map in place of the parsed one.
            var safeTokens = payload.Tokens
                .Where(static item => !string.IsNullOrWhiteSpace(item.Key) && !string.IsNullOrWhiteSpace(item.Value))
                .ToDictionary(static item => item.Key, static item => item.Value, StringComparer.Ordinal);
            return payload with { Tokens = safeTokens };
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Accepts three input shapes: a link with an ntshare= parameter, a percent-encoded JSON
    /// string, or raw JSON.
    /// </summary>
    private static string ExtractNarrativeShareJson(string input)
    {
        var trimmed = input.Trim();
        var pathIndex = trimmed.IndexOf("ntshare=", StringComparison.Ordinal);
        if (pathIndex >= 0)
        {
            var start = pathIndex + "ntshare=".Length;
            // Both '&' and '#' end the value; when neither appears, the value runs to the end of
            // the input.
            var end = trimmed.IndexOfAny(['&', '#'], start);
            var encoded = end < 0 ? trimmed[start..] : trimmed[start..end];
            return Uri.UnescapeDataString(encoded);
        }

        // %7B is the percent-encoded opening brace, so input starting with it is treated as an
        // encoded JSON object even without the parameter name.
        if (trimmed.StartsWith("%7B", StringComparison.OrdinalIgnoreCase))
        {
            return Uri.UnescapeDataString(trimmed);
        }

        return trimmed;
    }

    /// <summary>
    /// Returns null when the report has no events, so the HTML then carries a JSON null and the
    /// viewer keeps its AI panel hidden.
    /// </summary>
    private StandaloneNarrativeAiPayload? BuildStandaloneNarrativeAiPayload()
    {
        var report = BuildNarrativeTimelineReport();
        if (report.Events.Count == 0)
        {
            return null;
        }

        // With no focused record, a dataset-wide title is used instead of the focus label.
        var title = string.IsNullOrWhiteSpace(NarrativeTimelineFocusedRecordId)
            ? "Narrative Timeline - Dataset"
            : NarrativeTimelineFocusLabel;
        // At most 2000 events are included; a report with 2500 events sends only the first 2000
        // sentences, each passed through SanitiseSentenceForAi with the history-notes setting.
        var sentences = report.Events
            .Take(2000)
            .Select(timelineEvent => SanitiseSentenceForAi(timelineEvent.Sentence, IncludeNarrativeHistoryNotesInStory))
            .ToList();

        return new StandaloneNarrativeAiPayload(
            title,
            IncludeNarrativeHistoryNotesInStory,
            NarrativeAiSystemPrompts,
            sentences);
    }

    /// <summary>
    /// Report data and the AI payload are serialised into script elements of type application/json,
    /// which the inline script reads back with JSON.parse, so the page needs no further files.
    /// </summary>
    private static string BuildStandaloneHtml(ReportData reportData, StandaloneNarrativeAiPayload? narrativeAi)
    {
        var reportJson = JsonSerializer.Serialize(BuildReportJsonPayload(reportData), SavedSearchJsonOptions);
        var aiJson = JsonSerializer.Serialize(narrativeAi, SavedSearchJsonOptions);
        // The generation time is UTC with an invariant culture, so the header reads the same
        // whatever the exporting machine's locale.
        var generatedAt = WebUtility.HtmlEncode(DateTimeOffset.UtcNow.ToString("yyyy-MM-dd HH:mm 'UTC'", CultureInfo.InvariantCulture));
        // This HTML is intentionally self-contained: data, viewer, and optional OpenAI call all run locally.
        var builder = new StringBuilder();
        builder.AppendLine("<!doctype html>");
        builder.AppendLine("<html lang=\"en\">");
        builder.AppendLine("<head>");
        builder.AppendLine("<meta charset=\"utf-8\">");
        builder.AppendLine("<meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">");
        builder.AppendLine("<title>GardeVo QuareVik Standalone Report</title>");
        builder.AppendLine("<style>");
        builder.AppendLine(":root{font-family:Inter,Arial,sans-serif;color:#111827;background:#f8fafc}body{margin:0}header{background:#ffffff;border-bottom:1px solid #dce3ec;padding:18px 24px;display:flex;align-items:flex-start;justify-content:space-between;gap:16px}h1{font-size:22px;margin:0 0 4px}p{margin:0;color:#64748b}.shell{display:grid;grid-template-columns:280px 1fr;min-height:calc(100vh - 77px)}aside{border-right:1px solid #dce3ec;background:#fff;padding:16px;overflow:auto}.content{padding:18px;overflow:auto}.section{display:block;width:100%;border:1px solid #e2e8f0;background:#f8fafc;border-radius:8px;padding:10px;margin-bottom:8px;text-align:left;cursor:pointer}.section.active{background:#eff6ff;border-color:#93c5fd}.toolbar{display:flex;gap:10px;align-items:center;margin:0 0 12px;flex-wrap:wrap}.toolbar input{padding:8px;border:1px solid #cbd5e1;border-radius:6px;min-width:260px}.toolbar button{padding:8px 10px;border:1px solid #cbd5e1;border-radius:6px;background:#fff;cursor:pointer}.ai-panel{display:none;background:#fff;border:1px solid #dce3ec;border-radius:8px;padding:12px;margin-bottom:12px}.ai-panel.visible{display:block}.ai-panel textarea{width:100%;min-height:110px;box-sizing:border-box;border:1px solid #cbd5e1;border-radius:6px;padding:8px}.ai-panel select,.ai-panel input{padding:8px;border:1px solid #cbd5e1;border-radius:6px}.meta{font-size:13px;color:#64748b;margin-bottom:12px}.table-wrap{background:#fff;border:1px solid #dce3ec;border-radius:8px;overflow:auto}table{border-collapse:collapse;width:100%;min-width:860px}th,td{border-bottom:1px solid #eef2f7;border-right:1px solid #eef2f7;padding:8px 10px;text-align:left;font-size:13px;vertical-align:top}th{background:#f8fafc;font-size:12px;color:#334155;position:sticky;top:0}.muted{color:#64748b}.empty{background:#fff;border:1px solid #dce3ec;border-radius:8px;padding:28px}@media(max-width:900px){.shell{grid-template-columns:1fr}aside{border-right:0;border-bottom:1px solid #dce3ec}.content{padding:12px}}");
        builder.AppendLine("</style>");
        builder.AppendLine("</head>");
        builder.AppendLine("<body>");
        builder.AppendLine("<header>");
        builder.AppendLine("<div><h1>GardeVo QuareVik Standalone Report</h1><p>Offline report viewer generated from the desktop workspace.</p></div>");
        builder.AppendLine($"<p>{generatedAt}</p>");
        builder.AppendLine("</header>");
        builder.AppendLine("<div class=\"shell\"><aside><div id=\"sections\"></div></aside><main class=\"content\"><section id=\"ai-panel\" class=\"ai-panel\"><p><strong>AI Write Story</strong></p><div class=\"toolbar\"><input id=\"ai-key\" type=\"password\" autocomplete=\"off\" placeholder=\"OpenAI API key\"><select id=\"ai-audience\"><option value=\"business-owner\">Business owner</option><option value=\"auditor\">Auditor</option><option value=\"legal\">Legal</option><option value=\"tax\">Tax</option></select><button id=\"ai-write\">Write Story</button></div><p class=\"muted\">Event structure only is sent directly to OpenAI using your key. The key is held in memory only.</p><textarea id=\"ai-story\" readonly placeholder=\"Generated story will appear here.\"></textarea></section><div class=\"toolbar\"><input id=\"filter\" type=\"search\" placeholder=\"Filter current section\"><label><input id=\"pii\" type=\"checkbox\"> Reveal PII</label><button id=\"prev\">Previous</button><button id=\"next\">Next</button></div><div id=\"meta\" class=\"meta\"></div><div id=\"table\"></div></main></div>");
        builder.AppendLine("<script type=\"application/json\" id=\"quarevik-data\">");
        builder.AppendLine(reportJson);
        builder.AppendLine("</script>");
        builder.AppendLine("<script type=\"application/json\" id=\"quarevik-ai\">");
        builder.AppendLine(aiJson);
        builder.AppendLine("</script>");
        builder.AppendLine("<script>");
        builder.AppendLine("const data=JSON.parse(document.getElementById('quarevik-data').textContent);");
        builder.AppendLine("const narrativeAi=JSON.parse(document.getElementById('quarevik-ai').textContent);");
        builder.AppendLine("const names=Object.keys(data).sort((a,b)=>a.localeCompare(b));");
        // The viewer opens on the first section name in locale order, page 0, with 100 rows per
        // page.
        builder.AppendLine("let section=names[0]||'', page=0, pageSize=100;");
        builder.AppendLine("const sections=document.getElementById('sections'), filter=document.getElementById('filter'), pii=document.getElementById('pii'), meta=document.getElementById('meta'), tableHost=document.getElementById('table');");
        // cell masks a value as four asterisks when asked and HTML-escapes the five markup
        // characters before any text reaches innerHTML.
        builder.AppendLine("function cell(value,masked){const text=masked?'****':String(value??'');return text.replace(/[&<>\"']/g,c=>({'&':'&amp;','<':'&lt;','>':'&gt;','\"':'&quot;',\"'\":'&#39;'}[c]));}");
        builder.AppendLine("function rowsFor(table){const q=filter.value.trim().toLowerCase();if(!q)return table.rows;return table.rows.filter(row=>table.headers.some(h=>String(row[h]??'').toLowerCase().includes(q)));}");
        builder.AppendLine("function renderSections(){sections.innerHTML=names.map(name=>`<button class=\"section ${name===section?'active':''}\" data-section=\"${cell(name,false)}\"><strong>${cell(name,false)}</strong><br><span class=\"muted\">${data[name].rows.length.toLocaleString()} rows</span></button>`).join('')||'<div class=\"empty\">No report data.</div>';sections.querySelectorAll('button').forEach(b=>b.addEventListener('click',()=>{section=b.dataset.section;page=0;render();}));}");
        // The page index is clamped after filtering. With 250 matching rows there are 3 pages, so
        // a stale page 5 becomes page 2. A PII column is masked unless Reveal PII is checked.
        builder.AppendLine("function render(){renderSections();const table=data[section];if(!table){meta.textContent='No section selected.';tableHost.innerHTML='';return;}const rows=rowsFor(table);const pages=Math.max(1,Math.ceil(rows.length/pageSize));page=Math.min(page,pages-1);const start=page*pageSize;const slice=rows.slice(start,start+pageSize);const piiColumns=new Set(table.piiColumns||[]);meta.textContent=`${section}: ${rows.length.toLocaleString()} of ${table.rows.length.toLocaleString()} rows. Page ${page+1} of ${pages}.`;document.getElementById('prev').disabled=page===0;document.getElementById('next').disabled=page>=pages-1;const head=table.headers.map(h=>`<th>${cell(h,false)}</th>`).join('');const body=slice.map(row=>`<tr>${table.headers.map(h=>`<td>${cell(row[h],!pii.checked&&piiColumns.has(h))}</td>`).join('')}</tr>`).join('');tableHost.innerHTML=`<div class=\"table-wrap\"><table><thead><tr>${head}</tr></thead><tbody>${body}</tbody></table></div>`;}");
        // Filtering resets to the first page, and Next can overshoot because render clamps the
        // index on its next pass.
        builder.AppendLine("filter.addEventListener('input',()=>{page=0;render();});pii.addEventListener('change',render);document.getElementById('prev').addEventListener('click',()=>{page=Math.max(0,page-1);render();});document.getElementById('next').addEventListener('click',()=>{page++;render();});render();");
        // The streamed reply is read as server-sent event lines. The last partial line stays in
        // buf until more bytes arrive, [DONE] stops reading, and unparsable lines are skipped. An
        // unknown audience falls back to the business-owner prompt.
        builder.AppendLine("async function writeAiStory(){if(!narrativeAi)return;const key=document.getElementById('ai-key').value.trim(), story=document.getElementById('ai-story');if(!key){story.value='Enter an OpenAI API key first.';return;}const audience=document.getElementById('ai-audience').value;const user=['Record: '+narrativeAi.title,'Events:',...narrativeAi.sentences.map((s,i)=>(i+1)+'. '+s)].join('\\n');story.value='Writing...';const resp=await fetch('https://api.openai.com/v1/chat/completions',{method:'POST',headers:{'Content-Type':'application/json','Authorization':'Bearer '+key},body:JSON.stringify({model:'gpt-4o-mini',max_completion_tokens:8192,messages:[{role:'system',content:narrativeAi.prompts[audience]||narrativeAi.prompts['business-owner']},{role:'user',content:user}],stream:true})});if(!resp.ok||!resp.body){story.value='OpenAI error '+resp.status;return;}story.value='';const reader=resp.body.getReader(),decoder=new TextDecoder();let buf='';while(true){const {done,value}=await reader.read();if(done)break;buf+=decoder.decode(value,{stream:true});const lines=buf.split('\\n');buf=lines.pop()||'';for(const line of lines){if(!line.startsWith('data: '))continue;const payload=line.slice(6).trim();if(payload==='[DONE]')return;try{const json=JSON.parse(payload);const text=json.choices?.[0]?.delta?.content;if(text)story.value+=text;}catch{}}}}if(narrativeAi){document.getElementById('ai-panel').classList.add('visible');document.getElementById('ai-write').addEventListener('click',()=>writeAiStory().catch(err=>{document.getElementById('ai-story').value=err.message||'AI request failed';}));}");
        builder.AppendLine("</script>");
        builder.AppendLine("</body>");
        builder.AppendLine("</html>");

        return builder.ToString();
    }

    /// <summary>
    /// Each table keeps only its headers, rows and PII column list, which are the fields the viewer
    /// script reads.
    /// </summary>
    private static IReadOnlyDictionary<string, JsonTablePayload> BuildReportJsonPayload(ReportData reportData)
    {
        return reportData.Tables.ToDictionary(
            static item => item.Key,
            static item => new JsonTablePayload(item.Value.Headers, item.Value.Rows, item.Value.PiiColumns),
            StringComparer.Ordinal);
    }

    /// <summary>
    /// Empty or whitespace input returns null. Otherwise only an exact yyyy-MM-dd date is accepted
    /// and rewritten in that invariant form, so a single-digit month fails the exact parse and
    /// returns InvalidProtectedStandaloneExpiryDate.
    /// </summary>
    private static string? NormalizeProtectedStandaloneExpiryDate(string value)
    {
        var normalized = value.Trim();
        if (normalized.Length == 0)
        {
            return null;
        }

        return DateOnly.TryParseExact(
            normalized,
            "yyyy-MM-dd",
            CultureInfo.InvariantCulture,
            DateTimeStyles.None,
            out var expiryDate)
            ? expiryDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            : InvalidProtectedStandaloneExpiryDate;
    }

    private static StandaloneEncryptedPayload ProtectStandaloneReportJson(
        string reportJson,
        string passphrase,
        ProtectedPackagePermissions permissions,
        string? expiry)
    {
        // A blank passphrase throws before any key derivation or encryption work begins.
        ArgumentException.ThrowIfNullOrWhiteSpace(passphrase);

        var plaintext = Encoding.UTF8.GetBytes(reportJson);
        // A new 16-byte salt and IV from the system RNG on each call mean the same report and
        // passphrase give different output every time.
        var salt = RandomNumberGenerator.GetBytes(16);
        var iv = RandomNumberGenerator.GetBytes(ProtectedStandaloneIvSizeBytes);
        var key = Rfc2898DeriveBytes.Pbkdf2(
            passphrase,
            salt,
            ProtectedStandaloneIterations,
            HashAlgorithmName.SHA256,
            ProtectedStandaloneKeySizeBytes);
        // AES-GCM output is the same length as its input, so the ciphertext buffer matches the
        // plaintext, and the tag is a separate 16 bytes.
        var ciphertext = new byte[plaintext.Length];
        var tag = new byte[16];

        try
        {
            // The AesGcm instance is fixed to a 16-byte tag, matching the tag buffer allocated
            // above.
            using var aes = new AesGcm(key, 16);
            aes.Encrypt(iv, plaintext, ciphertext, tag);
            // The tag is appended after the ciphertext. For example, 1000 plaintext bytes become
            // 1016 bytes before Base64 encoding.
            var combined = new byte[ciphertext.Length + tag.Length];
            Buffer.BlockCopy(ciphertext, 0, combined, 0, ciphertext.Length);
            Buffer.BlockCopy(tag, 0, combined, ciphertext.Length, tag.Length);
            // Salt and IV travel in Base64 beside the ciphertext, since both are needed to derive
            // the key again and decrypt.
            return new StandaloneEncryptedPayload(
                Convert.ToBase64String(combined),
                Convert.ToBase64String(salt),
                Convert.ToBase64String(iv),
                expiry,
                permissions.AllowProtectedReExport ? true : null,
                MapStandalonePermissions(permissions));
        }
        finally
        {
            // The derived key and the plaintext bytes are zeroed in finally, so they are cleared
            // even when encryption throws.
            CryptographicOperations.ZeroMemory(key);
            CryptographicOperations.ZeroMemory(plaintext);
        }
    }

    /// <summary>
    /// Each allowed permission maps to true and each denied one to null rather than false. If
    /// HasAnyPermission reports none set, the whole object is replaced by null.
    /// </summary>
    private static StandaloneProtectedPermissions? MapStandalonePermissions(
        ProtectedPackagePermissions permissions)
    {
        var standalonePermissions = new StandaloneProtectedPermissions(
            permissions.AllowDataImports ? true : null,
            permissions.AllowCsvExports ? true : null,
            permissions.AllowNarrativeTimelineExports ? true : null,
            permissions.AllowInvoicePdfExport ? true : null,
            permissions.AllowInvoiceDataExport ? true : null,
            permissions.AllowAttachmentDownloads ? true : null);
        return standalonePermissions.HasAnyPermission ? standalonePermissions : null;
    }
}
