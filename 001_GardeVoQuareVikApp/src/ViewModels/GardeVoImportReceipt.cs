namespace GardeVo.QuareVik.App.ViewModels;

/// <summary>
/// Record of one import; Warnings may be empty but the shown code sets no default for it.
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
    DateTimeOffset ImportedAtUtc
);
