using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace GardeVo.QuareVik.App.Services;

/// <summary>
/// One export job. WindowStartCursor may be null, but WindowEndCursor is always required.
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
