using System.Net.Http.Json;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Runtime.CompilerServices;
using GardeVo.QuareVik.Export;
using GardeVo.QuareVik.Reports;
using GardeVo.QuareVik.Storage;
using Duende.IdentityModel.OidcClient;
using Duende.IdentityModel.OidcClient.Browser;
using Duende.IdentityModel.Client;

namespace GardeVo.QuareVik.App.Services;

/// <summary>
/// Cursor and AsAtUtc are optional, so a request may carry neither.
/// </summary>
public sealed record GardeVoEvidenceExportRequest(
    Guid AttachmentId,
    GardeVoEvidenceExportMode Mode,
    string? Cursor,
    DateTimeOffset? AsAtUtc,
    bool IncludeAttachments,
    bool IncludeSupplementalHistory,
    string CorrelationId);

/// <summary>
/// One export job. AttachmentId and XeroOrganisationId are nullable here although the request
/// always names an attachment. WindowStartCursor may be null, but WindowEndCursor is always
/// required.
/// </summary>
public sealed record GardeVoEvidenceExportJob(
    Guid JobId,
    Guid? AttachmentId,
    int? XeroOrganisationId,
    GardeVoExportJobStatus Status,
    GardeVoEvidenceExportMode Mode,
    string CorrelationId,
    string? WindowStartCursor,
    string WindowEndCursor,
    GardeVoEvidenceSelectionBasis SelectionBasis,
    string ArtifactHash,
    string FileName,
    string DownloadUrl,
    IReadOnlyList<string> Warnings);

/// <summary>
/// A downloaded import package. It keeps both the zip path and the extracted directory, alongside
/// the manifest text.
/// Job and organisation come from Export, while ArtifactHash and Warnings are held again here, so
/// this hash can be checked against Export.ArtifactHash.
/// </summary>
public sealed record GardeVoImportDownload(
    GardeVoOrganisation Organisation,
    GardeVoAttachment Attachment,
    GardeVoEvidenceExportJob Export,
    string ZipPath,
    string ExtractedDirectory,
    string ArtifactHash,
    string ManifestJson,
    IReadOnlyList<string> Warnings);

/// <summary>
/// Stage and Detail are plain text shown while connecting.
/// </summary>
public sealed record GardeVoConnectionProgress(
    string Stage,
    string Detail);
