/*
 * Immutable records describe one report row and the files attached to it, with each row holding
 * its attachments as a read-only list.
 */
using System.Collections.Generic;

namespace GardeVo.QuareVik.App.Services;

/// <summary>
/// Nothing ties HasAttachments to the Attachments list, so whoever builds a row must set both to
/// agree.
/// </summary>
public sealed record AttachmentComplianceRecord(
    string Section,
    int RowIndex,
    string Name,
    string Date,
    string Status,
    string Total,
    bool HasAttachments,
    IReadOnlyList<AttachmentComplianceAttachment> Attachments,
    string ContactName);

public sealed record AttachmentComplianceAttachment(
    string FileName,
    string MimeType,
    long ContentLength,
    string XeroId,
    string ParentDate,
    bool IsLinked,
    string LocalPath);
