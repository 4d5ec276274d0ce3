namespace GardeVo.QuareVik.App.ViewModels;

/// <summary>
/// Record of one import; Warnings may be empty but the shown code sets no default for it.
/// SourceInstanceId and SourceApiBaseUrl name the GardeVo server the pack came from; receipts
/// saved before they existed read back as null.
/// </summary>
public sealed record GardeVoImportReceipt(
    int GardeVoOrganisationId,
    int XeroOrganisationId,
    Guid XeroTenantId,
    string OrganisationName,
    Guid AttachmentId,
    Guid ExportJobId,
    string ExportMode,
    string ArtifactHash,
    string ZipPath,
    string ExtractedDirectory,
    string ManifestJson,
    string WindowStartCursor,
    string WindowEndCursor,
    IReadOnlyList<string> Warnings,
    DateTimeOffset ImportedAtUtc,
    string? SourceInstanceId = null,
    string? SourceApiBaseUrl = null
);
