namespace GardeVo.QuareVik.App.Services;

/// <summary>
/// What a viewer of a protected package may do. Every flag defaults to false, so a package that
/// does not mention a permission does not grant it.
/// </summary>
public sealed record ProtectedPackagePermissions
{
    /// <summary>
    /// Every permission granted: the state of an ordinary desktop workspace.
    /// </summary>
    public static ProtectedPackagePermissions FullAccess { get; } = new()
    {
        AllowReviewAnnotations = true,
        AllowDataImports = true,
        AllowCsvExports = true,
        AllowDocumentExports = true,
        AllowNarrativeTimelineExports = true,
        AllowAttachmentDownloads = true,
        AllowAttachmentEvidenceExport = true,
        AllowProtectedReExport = true,
        AllowInvoicePdfExport = true,
        AllowInvoiceDataExport = true
    };

    public bool AllowReviewAnnotations { get; init; }

    public bool AllowDataImports { get; init; }

    public bool AllowCsvExports { get; init; }

    /// <summary>PDF, XLSX and standalone HTML report exports.</summary>
    public bool AllowDocumentExports { get; init; }

    public bool AllowNarrativeTimelineExports { get; init; }

    public bool AllowAttachmentDownloads { get; init; }

    public bool AllowAttachmentEvidenceExport { get; init; }

    /// <summary>Protected, protected HTML and JSON re-export.</summary>
    public bool AllowProtectedReExport { get; init; }

    public bool AllowInvoicePdfExport { get; init; }

    public bool AllowInvoiceDataExport { get; init; }
}
