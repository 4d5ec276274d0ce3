using GardeVo.QuareVik.App.Services;

namespace GardeVo.QuareVik.App.ViewModels;

/// <summary>
/// One attachment of an attachment report row, with its local file when linked.
/// </summary>
public sealed class AttachmentReportAttachmentViewModel
{
    public AttachmentReportAttachmentViewModel(AttachmentComplianceAttachment attachment)
    {
        FileName = attachment.FileName;
        IsLinked = attachment.IsLinked;
        LocalPath = attachment.LocalPath;
    }

    public string FileName { get; }

    public bool IsLinked { get; }

    public string LocalPath { get; }
}
