using System;

namespace GardeVo.QuareVik.Core;

/// <summary>
/// Describes the persisted metadata for a workspace.
/// </summary>
public sealed record WorkspaceMetadata
{
    /// <summary>
    /// Gets or sets the workspace identifier.
    /// </summary>
    public required string WorkspaceId { get; init; }

    /// <summary>
    /// Gets or sets the display name.
    /// </summary>
    public required string DisplayName { get; init; }

    /// <summary>
    /// Gets or sets the created date.
    /// </summary>
    public required DateTimeOffset CreatedAt { get; init; }

    /// <summary>
    /// Gets or sets the updated date.
    /// </summary>
    public DateTimeOffset UpdatedAt { get; init; }

    /// <summary>
    /// Gets or sets the source filename.
    /// </summary>
    public string? SourceFileName { get; init; }

    /// <summary>
    /// Gets or sets the import kind.
    /// </summary>
    public string? ImportKind { get; init; }

    /// <summary>
    /// Gets or sets the snapshot count.
    /// </summary>
    public int SnapshotCount { get; init; }

    /// <summary>
    /// Gets or sets the latest import summary.
    /// </summary>
    public string? LatestImportSummary { get; init; }

    /// <summary>
    /// Gets or sets whether PII is visible.
    /// </summary>
    public bool IsPiiVisible { get; init; }

    /// <summary>
    /// Gets or sets whether the privacy notice has been acknowledged.
    /// </summary>
    public bool IsPrivacyNoticeAcknowledged { get; init; }

    /// <summary>
    /// Creates a new workspace metadata object.
    /// </summary>
    public static WorkspaceMetadata Create(
        string displayName,
        string? sourceFileName = null,
        string? importKind = null,
        int snapshotCount = 0,
        string? latestImportSummary = null)
    {
        // One timestamp is read and used for both fields, so a new workspace has CreatedAt equal
        // to UpdatedAt exactly.
        var now = DateTimeOffset.UtcNow;
        // The id is a fresh GUID written as 32 hex digits with no hyphens. A negative snapshot
        // count is clamped to 0, so -2 becomes 0. PII visibility and privacy-notice
        // acknowledgement both start as false.
        return new WorkspaceMetadata
        {
            WorkspaceId = Guid.NewGuid().ToString("N"),
            DisplayName = displayName,
            CreatedAt = now,
            UpdatedAt = now,
            SourceFileName = sourceFileName,
            ImportKind = importKind,
            SnapshotCount = Math.Max(0, snapshotCount),
            LatestImportSummary = latestImportSummary
        };
    }
}
