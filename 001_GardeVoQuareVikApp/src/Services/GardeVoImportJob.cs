using GardeVo.QuareVik.Import;
using System.Collections.Generic;
using System.Net.Http;

namespace GardeVo.QuareVik.App.Services;

/// <summary>
/// A downloaded import package. It keeps both the zip path and the extracted directory, alongside
/// the manifest text.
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

public sealed record GardeVoConnectionProgress(string Stage, string Detail);
