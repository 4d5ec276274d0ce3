/*
 * Declares immutable records for a standalone viewer's payloads. A viewer payload nests keyed
 * tables, an optional narrative block and help articles. An encrypted payload carries ciphertext
 * with its salt, IV, expiry and optional permission flags.
 */
using System.Net.Http;
using System.IO.Compression;
using System.Text.Json;
using Avalonia.Media;
using GardeVo.QuareVik.Core.Services;
using GardeVo.QuareVik.Storage.Services;

namespace GardeVo.QuareVik.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    private sealed record NarrativeSharePayload(
        string Type,
        int Version,
        IReadOnlyDictionary<string, string> Tokens);

    /// <summary>
    /// Rows are dictionaries rather than arrays, so a cell is found by key instead of column
    /// position; PiiColumns is a separate list kept alongside Headers.
    /// </summary>
    private sealed record JsonTablePayload(
        IReadOnlyList<string> Headers,
        IReadOnlyList<IReadOnlyDictionary<string, string>> Rows,
        IReadOnlyList<string> PiiColumns);

    private sealed record StandaloneViewerPayload(
        IReadOnlyDictionary<string, JsonTablePayload> Report,
        StandaloneNarrativeAiPayload? NarrativeAi,
        IReadOnlyList<HelpArticle> HelpArticles);

    private sealed record StandaloneNarrativeAiPayload(
        string Title,
        bool IncludeHistoryNotes,
        IReadOnlyDictionary<string, string> Prompts,
        IReadOnlyList<string> Sentences);

    /// <summary>
    /// The flags are nullable, so an absent value stays null rather than becoming false.
    /// </summary>
    private sealed record StandaloneEncryptedPayload(
        string Ciphertext,
        string Salt,
        string Iv,
        string Expiry,
        bool? AllowExport,
        StandaloneProtectedPermissions? Permissions);

    private sealed partial record StandaloneProtectedPermissions(
        bool? ReviewAnnotations,
        bool? Imports,
        bool? SectionCsv,
        bool? NarrativeTimelineExports,
        bool? InvoicePdf,
        bool? InvoiceDataExport,
        bool? AttachmentDownloads)
    {
        /// <summary>
        /// JsonIgnore keeps this computed value out of serialized JSON. Null and false both count
        /// as not granted, so it is true only when a flag is exactly true; all null gives false.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public bool HasAnyPermission =>
            ReviewAnnotations == true
            || Imports == true
            || SectionCsv == true
            || NarrativeTimelineExports == true
            || InvoicePdf == true
            || InvoiceDataExport == true
            || AttachmentDownloads == true;
    }
}
