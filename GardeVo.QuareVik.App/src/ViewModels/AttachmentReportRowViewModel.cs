/*
 * Flattens one compliance record into display values: its fields are copied, each attachment is
 * wrapped for the list, and the linked local paths and a joined file-name string are derived once.
 * Only selection reports back to the owner. Expansion is plain view state.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using GardeVo.QuareVik.App.Services;

namespace GardeVo.QuareVik.App.ViewModels;

/// <summary>
/// One record of the attachment compliance report. Changing IsSelected calls the callback given
/// at construction, which updates the selection counts.
/// </summary>
public sealed partial class AttachmentReportRowViewModel : ViewModelBase
{
    private readonly Action? _selectionChanged;

    [ObservableProperty]
    private bool isSelected;

    /// <summary>
    /// Expansion raises property change only and calls no callback.
    /// </summary>
    [ObservableProperty]
    private bool isExpanded;

    public AttachmentReportRowViewModel(AttachmentComplianceRecord record, Action? selectionChanged = null)
    {
        Section = record.Section;
        RowIndex = record.RowIndex;
        Name = record.Name;
        Date = record.Date;
        Status = record.Status;
        // Keeps every attachment, linked or not, in the original order.
        Attachments = record.Attachments.Select(attachment => new AttachmentReportAttachmentViewModel(attachment)).ToList();
        // A path counts only if the attachment is marked linked and its path is non-blank, so
        // LinkedAttachmentCount can be below AttachmentCount. For example, 3 attachments with one
        // linked gives 3 and 1.
        LinkedAttachmentPaths = record.Attachments
            .Where(attachment => attachment.IsLinked && !string.IsNullOrWhiteSpace(attachment.LocalPath))
            .Select(attachment => attachment.LocalPath)
            .ToList();
        // Two files "a.pdf" and "b.png" give "a.pdf; b.png", and a record with no attachments
        // gives "".
        AttachmentFiles = string.Join("; ", record.Attachments.Select(attachment => attachment.FileName));
        // The generated setter calls OnIsSelectedChanged only when the value actually changes, so
        // setting the same value again does not invoke the callback.
        _selectionChanged = selectionChanged;
    }

    public string Section { get; }

    public int RowIndex { get; }

    public string Name { get; }

    public string Date { get; }

    public string Status { get; }

    public IReadOnlyList<AttachmentReportAttachmentViewModel> Attachments { get; }

    public int AttachmentCount => Attachments.Count;

    public IReadOnlyList<string> LinkedAttachmentPaths { get; }

    public int LinkedAttachmentCount => LinkedAttachmentPaths.Count;

    public bool HasLinkedAttachments => LinkedAttachmentPaths.Count > 0;

    /// <summary>
    /// File names joined with "; ".
    /// </summary>
    public string AttachmentFiles { get; }

    partial void OnIsSelectedChanged(bool value) => _selectionChanged?.Invoke();
}
