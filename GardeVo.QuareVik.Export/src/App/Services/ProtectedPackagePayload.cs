using GardeVo.QuareVik.App.ViewModels;
using GardeVo.QuareVik.Core;

namespace GardeVo.QuareVik.App.Services;

/// <summary>
/// The content of a protected package, serialized as JSON and encrypted whole, so the
/// permissions cannot be changed without the passphrase.
/// </summary>
public sealed record ProtectedPackagePayload
{
    public string WorkspaceName { get; init; } = "";

    public string WorkspaceState { get; init; } = "";

    public DateTimeOffset ExportedAt { get; init; }

    public required ProtectedPackagePermissions Permissions { get; init; }

    public required ReportData ReportData { get; init; }

    /// <summary>Section → record key → versions; null when audit history was left out.</summary>
    public IReadOnlyDictionary<string, IReadOnlyDictionary<string, IReadOnlyList<RecordVersion>>>? Timeline { get; init; }

    public IReadOnlyList<SnapshotObservation>? Observations { get; init; }

    public IReadOnlyDictionary<string, string> Settings { get; init; } = new Dictionary<string, string>();

    /// <summary>The help articles that travel with the package; null when it carries none.</summary>
    public IReadOnlyList<HelpArticle>? HelpArticles { get; init; }
}
