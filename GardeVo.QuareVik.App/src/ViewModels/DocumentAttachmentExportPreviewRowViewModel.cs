namespace GardeVo.QuareVik.App.ViewModels;

/// <summary>
/// One row of the document attachment export preview: a contact folder (depth 0) or a month under
/// it (depth 1), with its attachment count split into local files and missing ones.
/// </summary>
public sealed class DocumentAttachmentExportPreviewRowViewModel
{
    public DocumentAttachmentExportPreviewRowViewModel(
        string id,
        string name,
        int depth,
        bool isFolder,
        bool isExpanded,
        int attachmentCount,
        int localCount,
        int missingCount)
    {
        Id = id;
        Name = name;
        Depth = depth;
        IsFolder = isFolder;
        IsExpanded = isExpanded;
        AttachmentCount = attachmentCount;
        LocalCount = localCount;
        MissingCount = missingCount;
    }

    public string Id { get; }

    public string Name { get; }

    public int Depth { get; }

    public bool IsFolder { get; }

    public bool IsExpanded { get; }

    public int AttachmentCount { get; }

    public int LocalCount { get; }

    public int MissingCount { get; }
}
