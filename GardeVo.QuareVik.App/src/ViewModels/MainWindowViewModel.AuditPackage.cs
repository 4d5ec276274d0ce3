/*
 * Builds one self-contained offline audit page. Report tables, the batch timeline and help
 * articles are serialized to JSON, with snapshot labels swapped for observation ids. The JSON is
 * then placed in a script global ahead of a gzipped viewer page embedded in the assembly.
 * BuildAuditPackageJson gathers the data and calls ExportHelpArticles. BuildAuditHtml takes JSON,
 * possibly already encrypted, and chooses the global's name from the encrypted flag.
 */
using System;
using System.IO;
using System.Linq;
using Avalonia.Controls;
using GardeVo.QuareVik.Core;
using GardeVo.QuareVik.Import;
using CommunityToolkit.Mvvm.Input;
using System.Reflection;
using System.Text.Json;
using System.Security.Cryptography;
using Duende.IdentityModel.OidcClient;
using System.Net.Http.Json;
using System.Security.Claims;
using Microsoft.Win32;
using GardeVo.QuareVik.App;
using System.IO.Compression;
using Avalonia.Media.Imaging;

namespace GardeVo.QuareVik.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    private string BuildAuditPackageJson()
    {
        // ToDictionary throws if two observations share a label, so labels must be unique.
        var observations = _snapshotObservations.ToDictionary(o => o.Label);
        var timeline = _currentBatchTimeline == null ? null : _currentBatchTimeline.ToDictionary(s => s.Key, s => s.Value.ToDictionary(r => r.Key, r => r.Value.Select(v =>
        {
            // An unknown label leaves obs null, so the entry keeps the raw label as snapshot, with
            // null label, index and date.
            observations.TryGetValue(v.Snapshot, out var obs);
            return new
            {
                snapshot = obs?.Id ?? v.Snapshot,
                snapshotLabel = obs?.Label,
                index = obs?.Index,
                date = obs?.Date,
                data = v.Data,
                changeType = v.ChangeType,
                changedFields = v.ChangedFields
            };
        })));
        // Only the _firstSeen and _snapshot fields are rewritten to observation ids; other fields
        // and unmatched labels pass through unchanged. A missing timeline serializes as null.
        return JsonSerializer.Serialize(new
        {
            tables = _latestReportData.Tables.ToDictionary(t => t.Key, t => new
            {
                headers = t.Value.Headers,
                piiColumns = t.Value.PiiColumns,
                rows = t.Value.Rows.Select(row => row.ToDictionary(field => field.Key, field =>
                    field.Key is "_firstSeen" or "_snapshot" && observations.TryGetValue(field.Value, out var obs)
                        ? obs.Id
                        : field.Value))
            }),
            timeline,
            snapshotLabels = _snapshotObservations.Select(o => o.Id),
            helpArticles = ExportHelpArticles()
        }, SavedSearchJsonOptions);
    }

    private HelpArticle[] ExportHelpArticles()
    {
        // Package articles replace published ones when set. Each instruction section becomes an
        // article with id desktop-0, desktop-1 and so on, its body followed by a blank line and
        // one bullet per line.
        return (_packageArticles ?? _publishedArticles).Concat(HelpInstructionSections.Select((section, index) => new HelpArticle($"desktop-{index}", section.Title, "", section.Body + "\n\n" + string.Join("\n", section.Bullets), ""))).ToArray();
    }

    private static string BuildAuditHtml(string json, bool encrypted)
    {
        using var stream = typeof(MainWindowViewModel).Assembly.GetManifestResourceStream("GardeVo.QuareVik.App.Data.audit-runtime.html.gz")
            ?? throw new InvalidOperationException("Offline audit viewer is unavailable.");
        using var gzip = new GZipStream(stream, CompressionMode.Decompress);
        using var reader = new StreamReader(gzip);
        var placeholder = encrypted ? "__ENCRYPTED_PAYLOAD__" : "__STANDALONE_REPORT_DATA__";
        return "<!doctype html><html lang=\"en\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\"><title>QuareVik Offline Audit</title>" +
            "<script>window." + placeholder + "=" + json.Replace("<", "\\u003c", StringComparison.Ordinal) + ";</script>" + reader.ReadToEnd();
    }
}
