namespace GardeVo.QuareVik.App.ViewModels;

/// <summary>
/// One row of the attachment folder browser: the root, a section folder, a parent-record folder
/// (depths 0 to 2) or a file (depth 3). A file counts as linked when it has a local path.
/// </summary>
public sealed class AttachmentFolderBrowserNodeViewModel
{
    public AttachmentFolderBrowserNodeViewModel(
        string id,
        string name,
        int depth,
        bool isFolder,
        bool isExpanded,
        int childCount,
        string section,
        string parentName,
        string fileName,
        string mimeType,
        long contentLength,
        string xeroId,
        string localPath)
    {
        Id = id;
        Name = name;
        Depth = depth;
        IsFolder = isFolder;
        IsExpanded = isExpanded;
        ChildCount = childCount;
        Section = section;
        ParentName = parentName;
        FileName = fileName;
        MimeType = mimeType;
        ContentLength = contentLength;
        XeroId = xeroId;
        LocalPath = localPath;
    }

    public string Id { get; }

    public string Name { get; }

    public int Depth { get; }

    public bool IsFolder { get; }

    public bool IsFile => !IsFolder;

    public bool IsExpanded { get; }

    public int ChildCount { get; }

    public string Section { get; }

    public string ParentName { get; }

    public string FileName { get; }

    public string MimeType { get; }

    public long ContentLength { get; }

    public string XeroId { get; }

    public string LocalPath { get; }

    public bool IsLinked => !string.IsNullOrWhiteSpace(LocalPath);
}
