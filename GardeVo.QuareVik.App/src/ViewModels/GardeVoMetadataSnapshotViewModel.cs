/*
 * Holds one metadata snapshot row as ready-made display strings: title, subtitle, change type,
 * versions, completion time and source. Nothing is parsed or formatted here, so callers must pass
 * text already shaped for the view.
 */
namespace GardeVo.QuareVik.App.ViewModels;

public sealed class GardeVoMetadataSnapshotViewModel
{
    public GardeVoMetadataSnapshotViewModel(
        string title,
        string subtitle,
        string changeType,
        string versions,
        string completedUtc,
        string sourceLabel)
    {
        Title = title;
        Subtitle = subtitle;
        ChangeType = changeType;
        Versions = versions;
        CompletedUtc = completedUtc;
        SourceLabel = sourceLabel;
    }

    public string Title { get; }
    public string Subtitle { get; }
    public string ChangeType { get; }
    public string Versions { get; }
    public string CompletedUtc { get; }
    public string SourceLabel { get; }
}
