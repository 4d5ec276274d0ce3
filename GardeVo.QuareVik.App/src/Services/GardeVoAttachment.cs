namespace GardeVo.QuareVik.App.Services;

/// <summary>
/// Asks GardeVo to attach this QuareVik install to one organisation. The fingerprint may be null
/// when no workspace is open.
/// </summary>
public sealed record GardeVoAttachmentRequest(
    int GardeVoOrganisationId,
    Guid ClientInstanceId,
    string? WorkspaceFingerprint);

/// <summary>
/// The link between this install and one GardeVo organisation; exports and disconnects name it.
/// </summary>
public sealed record GardeVoAttachment(
    Guid AttachmentId,
    Guid XeroTenantId,
    GardeVoAttachmentStatus Status);
