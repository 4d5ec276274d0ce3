using CommunityToolkit.Mvvm.ComponentModel;

namespace GardeVo.QuareVik.App.ViewModels;

/// <summary>
/// Presentation row for a single attachment detected on a record. The
/// checkbox state marks whether the file is selected.
/// </summary>
public sealed partial class RecordAttachmentViewModel : ViewModelBase
{
    [ObservableProperty]
    private bool isSelected;

    public RecordAttachmentViewModel(
        string fileName,
        string mimeType,
        string sizeLabel,
        string? attachmentId,
        string? localPath,
        string? sourceUrl)
    {
        // Blank names and types get placeholders, so the row never shows an empty cell.
        FileName = string.IsNullOrWhiteSpace(fileName) ? "attachment" : fileName;
        MimeType = string.IsNullOrWhiteSpace(mimeType) ? "Unknown file type" : mimeType;
        SizeLabel = sizeLabel;
        AttachmentId = attachmentId;
        LocalPath = localPath;
        SourceUrl = sourceUrl;
        // New attachments start out selected, so the user opts out of files rather than opting in.
        IsSelected = true;
    }

    /// <summary>
    /// Display filename. Falls back to a generated placeholder when the source
    /// data did not name the file so the row still has something useful to
    /// show.
    /// </summary>
    public string FileName { get; }

    /// <summary>
    /// Best-effort file type label.
    /// </summary>
    public string MimeType { get; }

    /// <summary>
    /// Human-readable file size.
    /// </summary>
    public string SizeLabel { get; }

    /// <summary>
    /// Original attachment identifier, when one was present.
    /// </summary>
    public string? AttachmentId { get; }

    /// <summary>
    /// Resolved local file path, if one was found.
    /// </summary>
    public string? LocalPath { get; }

    /// <summary>
    /// Remote URL the attachment was exposed at, if any.
    /// </summary>
    public string? SourceUrl { get; }

    public bool IsLinked => !string.IsNullOrWhiteSpace(LocalPath);

    public bool HasSourceUrl => !string.IsNullOrWhiteSpace(SourceUrl);

    /// <summary>
    /// A local link takes priority over a source URL when both exist.
    /// </summary>
    public string LinkState => IsLinked
        ? "Linked locally"
        : HasSourceUrl
            ? "Available from source"
            : "File not linked";
}
