/*
 * Builds the HTML, plain-text and RTF exports for the main window. A standalone report is a
 * self-contained HTML page: the report tables, the optional narrative-AI data and the help
 * articles are embedded as JSON, and inline script renders them as a paged, filterable table
 * viewer. For a protected report, the caller normalizes the expiry and calls
 * ProtectStandaloneReportJson to encrypt the report JSON with a PBKDF2-derived AES-GCM key.
 * BuildProtectedStandaloneHtml then embeds the Base64 result, and the browser decrypts it with Web
 * Crypto before running the same viewer script. The narrative exports walk the same group and
 * option tree twice, once as plain text and once as RTF.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using GardeVo.QuareVik.Core;
using GardeVo.QuareVik.Reports;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GardeVo.QuareVik.Storage;
using GardeVo.QuareVik.App.Services;
using GardeVo.QuareVik.Export;

namespace GardeVo.QuareVik.App.ViewModels;

public partial class MainWindowViewModel
{
    /// <summary>
    /// Returns the full unprotected page as one string; nothing is written to disk here. The tables
    /// and the narrative data are serialized with SavedSearchJsonOptions, while the help articles
    /// use ProtectedStandaloneJsonOptions, so the two JSON shapes follow different option sets.
    /// </summary>
    private string BuildStandaloneHtml(ReportData reportData, StandaloneNarrativeAiPayload narrativeAi)
    {
        // Converts the report into a plain name-to-table map, which the page script reads back as
        // the data object.
        var payload = BuildReportJsonPayload(reportData);
        var json = JsonSerializer.Serialize(payload, SavedSearchJsonOptions);
        var narrativeAiJson = JsonSerializer.Serialize(narrativeAi, SavedSearchJsonOptions);
        // The timestamp is taken in UTC with the invariant culture, so the header reads the same
        // whatever the desktop locale. It is HTML-encoded before being placed inside the paragraph
        // element.
        var generatedAt = WebUtility.HtmlEncode(DateTimeOffset.UtcNow.ToString(
            "yyyy-MM-dd HH:mm 'UTC'",
            CultureInfo.InvariantCulture));

        var html = new StringBuilder();
        html.AppendLine("<!doctype html>");
        html.AppendLine("<html lang=\"en\">");
        html.AppendLine("<head>");
        html.AppendLine("<meta charset=\"utf-8\">");
        html.AppendLine("<meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">");
        html.AppendLine("<title>GardeVo QuareVik Standalone Report</title>");
        html.AppendLine("<style>");
        // The stylesheet includes a 900px media query that collapses the two-column grid into one
        // column, so the section list stacks above the table on narrow windows.
        html.AppendLine(":root{font-family:Inter,Arial,sans-serif;color:#111827;background:#f8fafc}body{margin:0}header{background:#ffffff;border-bottom:1px solid #dce3ec;padding:18px 24px;display:flex;align-items:flex-start;justify-content:space-between;gap:16px}h1{font-size:22px;margin:0 0 4px}p{margin:0;color:#64748b}.shell{display:grid;grid-template-columns:280px 1fr;min-height:calc(100vh - 77px)}aside{border-right:1px solid #dce3ec;background:#fff;padding:16px;overflow:auto}.content{padding:18px;overflow:auto}.section{display:block;width:100%;border:1px solid #e2e8f0;background:#f8fafc;border-radius:8px;padding:10px;margin-bottom:8px;text-align:left;cursor:pointer}.section.active{background:#eff6ff;border-color:#93c5fd}.toolbar{display:flex;gap:10px;align-items:center;margin:0 0 12px;flex-wrap:wrap}.toolbar input{padding:8px;border:1px solid #cbd5e1;border-radius:6px;min-width:260px}.toolbar button{padding:8px 10px;border:1px solid #cbd5e1;border-radius:6px;background:#fff;cursor:pointer}.ai-panel{display:none;background:#fff;border:1px solid #dce3ec;border-radius:8px;padding:12px;margin-bottom:12px}.ai-panel.visible{display:block}.ai-panel textarea{width:100%;min-height:110px;box-sizing:border-box;border:1px solid #cbd5e1;border-radius:6px;padding:8px}.ai-panel select,.ai-panel input{padding:8px;border:1px solid #cbd5e1;border-radius:6px}.meta{font-size:13px;color:#64748b;margin-bottom:12px}.table-wrap{background:#fff;border:1px solid #dce3ec;border-radius:8px;overflow:auto}table{border-collapse:collapse;width:100%;min-width:860px}th,td{border-bottom:1px solid #eef2f7;border-right:1px solid #eef2f7;padding:8px 10px;text-align:left;font-size:13px;vertical-align:top}th{background:#f8fafc;font-size:12px;color:#334155;position:sticky;top:0}.muted{color:#64748b}.empty{background:#fff;border:1px solid #dce3ec;border-radius:8px;padding:28px}@media(max-width:900px){.shell{grid-template-columns:1fr}aside{border-right:0;border-bottom:1px solid #dce3ec}.content{padding:12px}}");
        html.AppendLine("</style>");
        html.AppendLine("</head>");
        html.AppendLine("<body>");
        html.AppendLine("<header>");
        html.AppendLine("<div><h1>GardeVo QuareVik Standalone Report</h1><p>Offline report viewer generated from the desktop workspace.</p></div>");
        html.AppendLine($"<p>{generatedAt}</p>");
        html.AppendLine("</header>");
        html.AppendLine(OfflineHelpPanel);
        html.AppendLine($"<script type='application/json' id='help-articles'>{JsonSerializer.Serialize(ExportHelpArticles(), ProtectedStandaloneJsonOptions)}</script>");
        // Each element id in this markup (sections, filter, pii, prev, next, meta, table and the
        // ai-* ids) is looked up by the inline script below. Renaming one here without changing
        // the script breaks the viewer.
        html.AppendLine("<div class=\"shell\"><aside><div id=\"sections\"></div></aside><main class=\"content\"><section id=\"ai-panel\" class=\"ai-panel\"><p><strong>AI Write Story</strong></p><div class=\"toolbar\"><input id=\"ai-key\" type=\"password\" autocomplete=\"off\" placeholder=\"OpenAI API key\"><select id=\"ai-audience\"><option value=\"business-owner\">Business owner</option><option value=\"auditor\">Auditor</option><option value=\"legal\">Legal</option><option value=\"tax\">Tax</option></select><button id=\"ai-write\">Write Story</button></div><p class=\"muted\">Event structure only is sent directly to OpenAI using your key. The key is held in memory only.</p><textarea id=\"ai-story\" readonly placeholder=\"Generated story will appear here.\"></textarea></section><div class=\"toolbar\"><input id=\"filter\" type=\"search\" placeholder=\"Filter current section\"><label><input id=\"pii\" type=\"checkbox\"> Reveal PII</label><button id=\"prev\">Previous</button><button id=\"next\">Next</button></div><div id=\"meta\" class=\"meta\"></div><div id=\"table\"></div></main></div>");
        // The data blocks use type application/json, so the browser does not execute them; the
        // script reads their textContent and parses it. They must come before the inline script,
        // which runs during parsing and can only find elements already in the document.
        html.AppendLine("<script type=\"application/json\" id=\"quarevik-data\">");
        html.AppendLine(json);
        html.AppendLine("</script>");
        html.AppendLine("<script type=\"application/json\" id=\"quarevik-ai\">");
        html.AppendLine(narrativeAiJson);
        html.AppendLine("</script>");
        html.AppendLine("<script>");
        html.AppendLine("const data=JSON.parse(document.getElementById('quarevik-data').textContent);");
        html.AppendLine("const narrativeAi=JSON.parse(document.getElementById('quarevik-ai').textContent); showHelp(JSON.parse(document.getElementById('help-articles').textContent));");
        // Section names are sorted with localeCompare, so the button order does not depend on the
        // order of the serialized dictionary. The first sorted name becomes the initial section,
        // or an empty string when there are no tables.
        html.AppendLine("const names=Object.keys(data).sort((a,b)=>a.localeCompare(b));");
        html.AppendLine("let section=names[0]||'', page=0, pageSize=100;");
        html.AppendLine("const sections=document.getElementById('sections'), filter=document.getElementById('filter'), pii=document.getElementById('pii'), meta=document.getElementById('meta'), tableHost=document.getElementById('table');");
        // cell is the only path from data to innerHTML. It escapes &, <, >, double quote and
        // apostrophe, and a masked cell always shows four asterisks whatever the value. A null or
        // undefined value becomes an empty string.
        html.AppendLine("function cell(value,masked){const text=masked?'****':String(value??'');return text.replace(/[&<>\"']/g,c=>({'&':'&amp;','<':'&lt;','>':'&gt;','\"':'&quot;',\"'\":'&#39;'}[c]));}");
        // The filter is a case-insensitive substring match across every header column of a row. An
        // empty or whitespace-only query returns the unfiltered rows array itself.
        html.AppendLine("function rowsFor(table){const q=filter.value.trim().toLowerCase();if(!q)return table.rows;return table.rows.filter(row=>table.headers.some(h=>String(row[h]??'').toLowerCase().includes(q)));}");
        // The section list is rebuilt on every render, and each rebuild attaches fresh click
        // handlers to the new buttons. Clicking a section resets the page to 0. When there are no
        // names, the join yields an empty string and the empty-state message is shown instead.
        html.AppendLine("function renderSections(){sections.innerHTML=names.map(name=>`<button class=\"section ${name===section?'active':''}\" data-section=\"${cell(name,false)}\"><strong>${cell(name,false)}</strong><br><span class=\"muted\">${data[name].rows.length.toLocaleString()} rows</span></button>`).join('')||'<div class=\"empty\">No report data.</div>';sections.querySelectorAll('button').forEach(b=>b.addEventListener('click',()=>{section=b.dataset.section;page=0;render();}));}");
        // render clamps the page before slicing. For example, 250 matching rows at a page size of
        // 100 give 3 pages, and page 2 shows rows 200 to 249. A filter that matches nothing still
        // yields 1 page, through Math.max, so page becomes 0. A PII column is masked unless the
        // Reveal PII box is ticked.
        html.AppendLine("function render(){renderSections();const table=data[section];if(!table){meta.textContent='No section selected.';tableHost.innerHTML='';return;}const rows=rowsFor(table);const pages=Math.max(1,Math.ceil(rows.length/pageSize));page=Math.min(page,pages-1);const start=page*pageSize;const slice=rows.slice(start,start+pageSize);const piiColumns=new Set(table.piiColumns||[]);meta.textContent=`${section}: ${rows.length.toLocaleString()} of ${table.rows.length.toLocaleString()} rows. Page ${page+1} of ${pages}.`;document.getElementById('prev').disabled=page===0;document.getElementById('next').disabled=page>=pages-1;const head=table.headers.map(h=>`<th>${cell(h,false)}</th>`).join('');const body=slice.map(row=>`<tr>${table.headers.map(h=>`<td>${cell(row[h],!pii.checked&&piiColumns.has(h))}</td>`).join('')}</tr>`).join('');tableHost.innerHTML=`<div class=\"table-wrap\"><table><thead><tr>${head}</tr></thead><tbody>${body}</tbody></table></div>`;}");
        // Next only increments the page and relies on the clamp inside render to stop past the
        // last page. Changing the filter resets to page 0, because the old page number may not
        // exist in the smaller result.
        html.AppendLine("filter.addEventListener('input',()=>{page=0;render();});pii.addEventListener('change',render);document.getElementById('prev').addEventListener('click',()=>{page=Math.max(0,page-1);render();});document.getElementById('next').addEventListener('click',()=>{page++;render();});render();");
        // The user message is the record title followed by the numbered event sentences. If the
        // chosen audience has no prompt, the business-owner prompt is used. The reply is streamed:
        // each chunk is decoded, split on newlines, and the trailing partial line is kept in buf
        // for the next read. Only lines starting with "data: " are used, "[DONE]" ends the loop,
        // and payloads that fail to parse are skipped. The panel is shown and wired only when
        // narrativeAi is truthy.
        html.AppendLine("async function writeAiStory(){if(!narrativeAi)return;const key=document.getElementById('ai-key').value.trim(), story=document.getElementById('ai-story');if(!key){story.value='Enter an OpenAI API key first.';return;}const audience=document.getElementById('ai-audience').value;const user=['Record: '+narrativeAi.title,'Events:',...narrativeAi.sentences.map((s,i)=>(i+1)+'. '+s)].join('\\n');story.value='Writing...';const resp=await fetch('https://api.openai.com/v1/chat/completions',{method:'POST',headers:{'Content-Type':'application/json','Authorization':'Bearer '+key},body:JSON.stringify({model:'gpt-4o-mini',max_completion_tokens:8192,messages:[{role:'system',content:narrativeAi.prompts[audience]||narrativeAi.prompts['business-owner']},{role:'user',content:user}],stream:true})});if(!resp.ok||!resp.body){story.value='OpenAI error '+resp.status;return;}story.value='';const reader=resp.body.getReader(),decoder=new TextDecoder();let buf='';while(true){const {done,value}=await reader.read();if(done)break;buf+=decoder.decode(value,{stream:true});const lines=buf.split('\\n');buf=lines.pop()||'';for(const line of lines){if(!line.startsWith('data: '))continue;const payload=line.slice(6).trim();if(payload==='[DONE]')return;try{const json=JSON.parse(payload);const text=json.choices?.[0]?.delta?.content;if(text)story.value+=text;}catch{}}}}if(narrativeAi){document.getElementById('ai-panel').classList.add('visible');document.getElementById('ai-write').addEventListener('click',()=>writeAiStory().catch(err=>{document.getElementById('ai-story').value=err.message||'AI request failed';}));}");
        html.AppendLine("</script>");
        html.AppendLine("</body>");
        html.AppendLine("</html>");
        return html.ToString();
    }

    /// <summary>
    /// Copies each table's headers, rows and PII column list into a JsonTablePayload under the same
    /// key. Keys are compared ordinally, and ToDictionary throws if two keys are equal under that
    /// comparison.
    /// </summary>
    private static IReadOnlyDictionary<string, JsonTablePayload> BuildReportJsonPayload(ReportData reportData)
    {
        return reportData.Tables.ToDictionary(
            static item => item.Key,
            static item => new JsonTablePayload(item.Value.Headers, item.Value.Rows, item.Value.PiiColumns),
            StringComparer.Ordinal);
    }

    /// <summary>
    /// Returns null for empty or whitespace-only input. A value that matches exactly four-digit
    /// year, two-digit month and two-digit day is returned in that canonical form with surrounding
    /// spaces removed. Any other text, such as a value without leading zeros, returns
    /// InvalidProtectedStandaloneExpiryDate, so callers can tell "no expiry" apart from "bad
    /// expiry".
    /// </summary>
    private static string? NormalizeProtectedStandaloneExpiryDate(string value)
    {
        var trimmed = value.Trim();
        return trimmed.Length == 0
            ? null
            : DateOnly.TryParseExact(trimmed, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
                ? date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                : InvalidProtectedStandaloneExpiryDate;
    }

    /// <summary>
    /// Encrypts the UTF-8 report JSON for the protected page. The output carries everything the
    /// page script needs except the passphrase: ciphertext with the tag appended, the salt and the
    /// IV, all in Base64, plus the expiry and the permission flags.
    /// </summary>
    private static StandaloneEncryptedPayload ProtectStandaloneReportJson(
        string reportJson,
        string passphrase,
        ProtectedPackagePermissions permissions,
        string? expiry)
    {
        // A null, empty or whitespace-only passphrase throws before any key material is created.
        ArgumentException.ThrowIfNullOrWhiteSpace(passphrase);
        var plainText = Encoding.UTF8.GetBytes(reportJson);
        // The salt and IV are freshly random on every call. Encrypting the same report twice
        // therefore gives different output, and an IV is never reused with the same derived key.
        var salt = RandomNumberGenerator.GetBytes(ProtectedStandaloneSaltSizeBytes);
        var iv = RandomNumberGenerator.GetBytes(ProtectedStandaloneIvSizeBytes);
        // The page script derives its key with PBKDF2, SHA-256, 600000 iterations and a 256-bit
        // AES-GCM key. Decryption succeeds only if the iteration constant and key size used here
        // produce the same key.
        var key = Rfc2898DeriveBytes.Pbkdf2(
            passphrase,
            salt,
            ProtectedStandaloneIterations,
            HashAlgorithmName.SHA256,
            ProtectedStandaloneKeySizeBytes);
        // GCM adds no padding, so the ciphertext is exactly as long as the plaintext.
        var cipherText = new byte[plainText.Length];
        var tag = new byte[ProtectedStandaloneTagSizeBytes];

        try
        {
            using var aesGcm = new AesGcm(key, ProtectedStandaloneTagSizeBytes);
            aesGcm.Encrypt(iv, plainText, cipherText, tag);
            // The tag is appended after the ciphertext because Web Crypto's AES-GCM decrypt
            // expects a single buffer laid out as ciphertext followed by tag.
            var ciphertextAndTag = new byte[cipherText.Length + tag.Length];
            Buffer.BlockCopy(cipherText, 0, ciphertextAndTag, 0, cipherText.Length);
            Buffer.BlockCopy(tag, 0, ciphertextAndTag, cipherText.Length, tag.Length);

            return new StandaloneEncryptedPayload(
                Convert.ToBase64String(ciphertextAndTag),
                Convert.ToBase64String(salt),
                Convert.ToBase64String(iv),
                expiry,
                permissions.AllowProtectedReExport ? true : null,
                MapStandalonePermissions(permissions));
        }
        finally
        {
            // The finally block clears the derived key and the plaintext bytes whether encryption
            // succeeds or throws.
            CryptographicOperations.ZeroMemory(key);
            CryptographicOperations.ZeroMemory(plainText);
        }
    }

    /// <summary>
    /// Turns each allowed permission into true and each disallowed one into null. When
    /// HasAnyPermission is false, the whole object is replaced by null.
    /// </summary>
    private static StandaloneProtectedPermissions? MapStandalonePermissions(ProtectedPackagePermissions permissions)
    {
        StandaloneProtectedPermissions? output = new(
            ReviewAnnotations: permissions.AllowReviewAnnotations ? true : null,
            Imports: permissions.AllowDataImports ? true : null,
            SectionCsv: permissions.AllowCsvExports ? true : null,
            NarrativeTimelineExports: permissions.AllowNarrativeTimelineExports ? true : null,
            InvoicePdf: permissions.AllowInvoicePdfExport ? true : null,
            InvoiceDataExport: permissions.AllowInvoiceDataExport ? true : null,
            AttachmentDownloads: permissions.AllowAttachmentDownloads ? true : null);

        return output.HasAnyPermission ? output : null;
    }

    private static string BuildProtectedStandaloneHtml(StandaloneEncryptedPayload payload)
    {
        var encryptedJson = JsonSerializer.Serialize(payload, ProtectedStandaloneJsonOptions)
            .Replace("<", "\\u003c", StringComparison.Ordinal);
        var html = new StringBuilder();
        html.AppendLine("<!doctype html>");
        html.AppendLine("<html lang=\"en\">");
        html.AppendLine("<head>");
        html.AppendLine("<meta charset=\"utf-8\">");
        html.AppendLine("<meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">");
        html.AppendLine("<title>GardeVo QuareVik Protected Report</title>");
        html.AppendLine("<style>");
        // The stylesheet covers two screens, the unlock panel and the viewer, because both live in
        // one page and only visibility switches between them.
        html.AppendLine(":root{font-family:Inter,Arial,sans-serif;color:#111827;background:#f8fafc}body{margin:0}.unlock{min-height:100vh;display:flex;align-items:center;justify-content:center;padding:24px;background:linear-gradient(135deg,#f8fafc,#fee2e2)}.panel{width:min(420px,100%);background:#fff;border:1px solid #e2e8f0;border-radius:12px;box-shadow:0 18px 45px rgba(15,23,42,.12);overflow:hidden}.panel-head{background:#991b1b;color:#fff;padding:22px;text-align:center}.panel-body{padding:22px}.panel h1{font-size:21px;margin:0 0 4px}.panel p{margin:0;color:#64748b}.panel-head p{color:#fee2e2}.field{display:block;font-size:13px;font-weight:600;margin:16px 0 6px}.password{width:100%;box-sizing:border-box;padding:10px;border:1px solid #cbd5e1;border-radius:8px;font-size:14px}.primary{margin-top:14px;width:100%;padding:10px 12px;border:0;border-radius:8px;background:#991b1b;color:white;font-weight:700;cursor:pointer}.error{display:none;margin-top:12px;background:#fef2f2;border:1px solid #fecaca;border-radius:8px;padding:9px;color:#991b1b;font-size:13px}.hidden{display:none}:root{font-family:Inter,Arial,sans-serif;color:#111827;background:#f8fafc}header{background:#ffffff;border-bottom:1px solid #dce3ec;padding:18px 24px;display:flex;align-items:flex-start;justify-content:space-between;gap:16px}h2{font-size:22px;margin:0 0 4px}.shell{display:grid;grid-template-columns:280px 1fr;min-height:calc(100vh - 77px)}aside{border-right:1px solid #dce3ec;background:#fff;padding:16px;overflow:auto}.content{padding:18px;overflow:auto}.section{display:block;width:100%;border:1px solid #e2e8f0;background:#f8fafc;border-radius:8px;padding:10px;margin-bottom:8px;text-align:left;cursor:pointer}.section.active{background:#eff6ff;border-color:#93c5fd}.toolbar{display:flex;gap:10px;align-items:center;margin:0 0 12px;flex-wrap:wrap}.toolbar input{padding:8px;border:1px solid #cbd5e1;border-radius:6px;min-width:260px}.toolbar button{padding:8px 10px;border:1px solid #cbd5e1;border-radius:6px;background:#fff;cursor:pointer}.ai-panel{display:none;background:#fff;border:1px solid #dce3ec;border-radius:8px;padding:12px;margin-bottom:12px}.ai-panel.visible{display:block}.ai-panel textarea{width:100%;min-height:110px;box-sizing:border-box;border:1px solid #cbd5e1;border-radius:6px;padding:8px}.ai-panel select,.ai-panel input{padding:8px;border:1px solid #cbd5e1;border-radius:6px}.meta{font-size:13px;color:#64748b;margin-bottom:12px}.table-wrap{background:#fff;border:1px solid #dce3ec;border-radius:8px;overflow:auto}table{border-collapse:collapse;width:100%;min-width:860px}th,td{border-bottom:1px solid #eef2f7;border-right:1px solid #eef2f7;padding:8px 10px;text-align:left;font-size:13px;vertical-align:top}th{background:#f8fafc;font-size:12px;color:#334155;position:sticky;top:0}.muted{color:#64748b}.empty{background:#fff;border:1px solid #dce3ec;border-radius:8px;padding:28px}@media(max-width:900px){.shell{grid-template-columns:1fr}aside{border-right:0;border-bottom:1px solid #dce3ec}.content{padding:12px}}");
        html.AppendLine("</style>");
        html.AppendLine("</head>");
        html.AppendLine("<body>");
        // The unlock form is the only screen visible at first. The error box stays hidden until a
        // failed or expired unlock sets it to display:block.
        html.AppendLine("<section id=\"unlock\" class=\"unlock\"><div class=\"panel\"><div class=\"panel-head\"><h1>Protected Report</h1><p>GardeVo QuareVik standalone file</p></div><form id=\"unlock-form\" class=\"panel-body\"><p>This report is password protected.</p><label class=\"field\" for=\"password\">Password</label><input id=\"password\" class=\"password\" type=\"password\" autocomplete=\"current-password\" autofocus><button class=\"primary\" type=\"submit\">Unlock Report</button><div id=\"error\" class=\"error\">Incorrect password. Please try again.</div></form></div></section>");
        // The viewer section starts with the hidden class and reuses the ids of the unprotected
        // page, so the same rendering script works against it.
        html.AppendLine("<section id=\"viewer\" class=\"hidden\"><header><div><h2>GardeVo QuareVik Protected Report</h2><p>Offline protected report viewer.</p></div><p>Protected</p></header><div class=\"shell\"><aside><div id=\"sections\"></div></aside><main class=\"content\"><section id=\"ai-panel\" class=\"ai-panel\"><p><strong>AI Write Story</strong></p><div class=\"toolbar\"><input id=\"ai-key\" type=\"password\" autocomplete=\"off\" placeholder=\"OpenAI API key\"><select id=\"ai-audience\"><option value=\"business-owner\">Business owner</option><option value=\"auditor\">Auditor</option><option value=\"legal\">Legal</option><option value=\"tax\">Tax</option></select><button id=\"ai-write\">Write Story</button></div><p class=\"muted\">Event structure only is sent directly to OpenAI using your key. The key is held in memory only.</p><textarea id=\"ai-story\" readonly placeholder=\"Generated story will appear here.\"></textarea></section><div class=\"toolbar\"><input id=\"filter\" type=\"search\" placeholder=\"Filter current section\"><label><input id=\"pii\" type=\"checkbox\"> Reveal PII</label><button id=\"prev\">Previous</button><button id=\"next\">Next</button></div><div id=\"meta\" class=\"meta\"></div><div id=\"table\"></div></main></div></section>");
        html.AppendLine(OfflineHelpPanel);
        html.AppendLine($"<script>window.__ENCRYPTED_PAYLOAD__={encryptedJson};</script>");
        html.AppendLine("<script>");
        // fromBase64 turns each decoded character into one byte. isExpired treats the expiry as
        // lasting through the end of that day in UTC, and a missing expiry never expires. A wrong
        // password makes crypto.subtle.decrypt reject, because the GCM tag check fails.
        html.AppendLine("const encryptedPayload=window.__ENCRYPTED_PAYLOAD__;function fromBase64(b64){const bin=atob(b64);const bytes=new Uint8Array(bin.length);for(let i=0;i<bin.length;i++)bytes[i]=bin.charCodeAt(i);return bytes;}function isExpired(expiry){if(!expiry)return false;return new Date()>new Date(expiry+'T23:59:59.999Z');}async function deriveKey(password,salt){const enc=new TextEncoder();const material=await crypto.subtle.importKey('raw',enc.encode(password),'PBKDF2',false,['deriveKey']);return crypto.subtle.deriveKey({name:'PBKDF2',salt,iterations:600000,hash:'SHA-256'},material,{name:'AES-GCM',length:256},false,['decrypt']);}async function decryptPayload(password){const key=await deriveKey(password,fromBase64(encryptedPayload.salt));const data=fromBase64(encryptedPayload.ciphertext);const iv=fromBase64(encryptedPayload.iv);const plain=await crypto.subtle.decrypt({name:'AES-GCM',iv},key,data);return new TextDecoder().decode(plain);}");
        // The viewer state starts empty here and is filled in only after a successful unlock. The
        // input listeners are attached now, but render is not called until the data exists.
        html.AppendLine("let data={}, narrativeAi=null, names=[], section='', page=0, pageSize=100;const sections=document.getElementById('sections'), filter=document.getElementById('filter'), pii=document.getElementById('pii'), meta=document.getElementById('meta'), tableHost=document.getElementById('table');function cell(value,masked){const text=masked?'****':String(value??'');return text.replace(/[&<>\"']/g,c=>({'&':'&amp;','<':'&lt;','>':'&gt;','\"':'&quot;',\"'\":'&#39;'}[c]));}function rowsFor(table){const q=filter.value.trim().toLowerCase();if(!q)return table.rows;return table.rows.filter(row=>table.headers.some(h=>String(row[h]??'').toLowerCase().includes(q)));}function renderSections(){sections.innerHTML=names.map(name=>`<button class=\"section ${name===section?'active':''}\" data-section=\"${cell(name,false)}\"><strong>${cell(name,false)}</strong><br><span class=\"muted\">${data[name].rows.length.toLocaleString()} rows</span></button>`).join('')||'<div class=\"empty\">No report data.</div>';sections.querySelectorAll('button').forEach(b=>b.addEventListener('click',()=>{section=b.dataset.section;page=0;render();}));}function render(){renderSections();const table=data[section];if(!table){meta.textContent='No section selected.';tableHost.innerHTML='';return;}const rows=rowsFor(table);const pages=Math.max(1,Math.ceil(rows.length/pageSize));page=Math.min(page,pages-1);const start=page*pageSize;const slice=rows.slice(start,start+pageSize);const piiColumns=new Set(table.piiColumns||[]);meta.textContent=`${section}: ${rows.length.toLocaleString()} of ${table.rows.length.toLocaleString()} rows. Page ${page+1} of ${pages}.`;document.getElementById('prev').disabled=page===0;document.getElementById('next').disabled=page>=pages-1;const head=table.headers.map(h=>`<th>${cell(h,false)}</th>`).join('');const body=slice.map(row=>`<tr>${table.headers.map(h=>`<td>${cell(row[h],!pii.checked&&piiColumns.has(h))}</td>`).join('')}</tr>`).join('');tableHost.innerHTML=`<div class=\"table-wrap\"><table><thead><tr>${head}</tr></thead><tbody>${body}</tbody></table></div>`;}filter.addEventListener('input',()=>{page=0;render();});pii.addEventListener('change',render);document.getElementById('prev').addEventListener('click',()=>{page=Math.max(0,page-1);render();});document.getElementById('next').addEventListener('click',()=>{page++;render();});");
        // The AI logic matches the unprotected page. Wiring is deferred into setupAi because
        // narrativeAi is known only after decryption.
        html.AppendLine("async function writeAiStory(){if(!narrativeAi)return;const key=document.getElementById('ai-key').value.trim(), story=document.getElementById('ai-story');if(!key){story.value='Enter an OpenAI API key first.';return;}const audience=document.getElementById('ai-audience').value;const user=['Record: '+narrativeAi.title,'Events:',...narrativeAi.sentences.map((s,i)=>(i+1)+'. '+s)].join('\\n');story.value='Writing...';const resp=await fetch('https://api.openai.com/v1/chat/completions',{method:'POST',headers:{'Content-Type':'application/json','Authorization':'Bearer '+key},body:JSON.stringify({model:'gpt-4o-mini',max_completion_tokens:8192,messages:[{role:'system',content:narrativeAi.prompts[audience]||narrativeAi.prompts['business-owner']},{role:'user',content:user}],stream:true})});if(!resp.ok||!resp.body){story.value='OpenAI error '+resp.status;return;}story.value='';const reader=resp.body.getReader(),decoder=new TextDecoder();let buf='';while(true){const {done,value}=await reader.read();if(done)break;buf+=decoder.decode(value,{stream:true});const lines=buf.split('\\n');buf=lines.pop()||'';for(const line of lines){if(!line.startsWith('data: '))continue;const payload=line.slice(6).trim();if(payload==='[DONE]')return;try{const json=JSON.parse(payload);const text=json.choices?.[0]?.delta?.content;if(text)story.value+=text;}catch{}}}}function setupAi(){if(!narrativeAi)return;document.getElementById('ai-panel').classList.add('visible');document.getElementById('ai-write').addEventListener('click',()=>writeAiStory().catch(err=>{document.getElementById('ai-story').value=err.message||'AI request failed';}));}");
        // The expiry is checked before any decryption attempt, and it replaces the default error
        // text. The decrypted JSON may be a wrapper holding report, helpArticles and narrativeAi,
        // or a bare table map, which parsed.report||parsed accepts. Any failure in decryption,
        // parsing or setup lands in the catch and shows the incorrect-password message.
        html.AppendLine("document.getElementById('unlock-form').addEventListener('submit',async event=>{event.preventDefault();const error=document.getElementById('error');error.style.display='none';error.textContent='Incorrect password. Please try again.';if(isExpired(encryptedPayload.expiry)){error.textContent='This protected report has expired.';error.style.display='block';return;}try{const json=await decryptPayload(document.getElementById('password').value);const parsed=JSON.parse(json);data=parsed.report||parsed;showHelp(parsed.helpArticles||[]);narrativeAi=parsed.narrativeAi||null;names=Object.keys(data).sort((a,b)=>a.localeCompare(b));section=names[0]||'';document.getElementById('unlock').classList.add('hidden');document.getElementById('viewer').classList.remove('hidden');setupAi();render();}catch{error.style.display='block';}});");
        html.AppendLine("</script>");
        html.AppendLine("</body>");
        html.AppendLine("</html>");
        return html.ToString();
    }

    /// <summary>
    /// Converts the welcome markdown to plain text. For example, "## Title\r\n\r\n\r\n**Note**"
    /// becomes "## Title\n\n\n**Note**" after newline normalization, then "Title\n\n\nNote" after
    /// the heading and bold markers are removed. The blank-line collapse finally gives
    /// "Title\n\nNote". Null or whitespace input returns an empty string.
    /// </summary>
    private static string RenderStandaloneWelcomeBody(string body)
    {
        if (string.IsNullOrWhiteSpace(body))
        {
            return string.Empty;
        }

        var normalized = body.Replace("\r\n", "\n", StringComparison.Ordinal).Trim();
        // The multiline flag makes ^ match at the start of each line. Only markers of exactly two
        // or three hashes followed by whitespace are removed.
        var stripped = Regex.Replace(normalized, @"(?m)^###\s+", "");
        stripped = Regex.Replace(stripped, @"(?m)^##\s+", "");
        stripped = stripped.Replace("**", "", StringComparison.Ordinal);
        // Runs of three or more newlines collapse to one blank line, which also cleans up gaps
        // left by the earlier removals.
        return Regex.Replace(stripped, @"\n{3,}", "\n\n").Trim();
    }

    /// <summary>
    /// Writes each group's label, blurb and option count, then each option with an indented
    /// narrative and dependency line. The "Best for" line appears only when it has non-blank text.
    /// TrimEnd removes the newline left by the final AppendLine.
    /// </summary>
    private static string BuildAuditExploreNarrativesPlainText(IEnumerable<AuditExploreNarrativeGroupViewModel> groups)
    {
        var builder = new StringBuilder();
        builder.AppendLine("GardeVo QuareVik - Audit, Reports & Explore Narratives");
        foreach (var group in groups)
        {
            builder.AppendLine();
            builder.AppendLine(group.Label);
            builder.AppendLine(group.Blurb);
            builder.AppendLine(group.OptionCountText);
            foreach (var option in group.Options)
            {
                builder.AppendLine();
                builder.AppendLine($"- {option.Title}");
                builder.AppendLine($"  {option.Narrative}");
                builder.AppendLine($"  {option.DependsOnText}");
                if (!string.IsNullOrWhiteSpace(option.BestFor))
                {
                    builder.AppendLine($"  Best for: {option.BestFor}");
                }
            }
        }

        return builder.ToString().TrimEnd();
    }

    /// <summary>
    /// Follows the same group and option walk as the plain-text version. It adds a subtitle, bold
    /// titles and italic detail lines, and puts an empty line after each group. The header opens a
    /// group that declares font table f0 as Arial and sets 11-point text, since fs22 counts
    /// half-points. The closing brace appended at the end must match it, or the RTF is malformed.
    /// </summary>
    private static string BuildAuditExploreNarrativesRtf(IEnumerable<AuditExploreNarrativeGroupViewModel> groups)
    {
        var builder = new StringBuilder();
        builder.Append("{\\rtf1\\ansi\\deff0{\\fonttbl{\\f0 Arial;}}");
        builder.Append("\\f0\\fs22 ");
        AppendRtfLine(builder, "GardeVo QuareVik - Audit, Reports & Explore Narratives", boldLine: true);
        AppendRtfLine(builder, "Deterministic user-facing copy for Audit Tools, Reports, and Explore Xero Data.");
        AppendRtfLine(builder, string.Empty);
        foreach (var group in groups)
        {
            AppendRtfLine(builder, group.Label, boldLine: true);
            AppendRtfLine(builder, group.Blurb);
            AppendRtfLine(builder, group.OptionCountText, italicLine: true);
            foreach (var option in group.Options)
            {
                AppendRtfLine(builder, "- " + option.Title, boldLine: true);
                AppendRtfLine(builder, option.Narrative);
                AppendRtfLine(builder, option.DependsOnText, italicLine: true);
                if (!string.IsNullOrWhiteSpace(option.BestFor))
                {
                    AppendRtfLine(builder, "Best for: " + option.BestFor, italicLine: true);
                }
            }
            AppendRtfLine(builder, string.Empty);
        }

        builder.Append('}');
        return builder.ToString();
    }
}
