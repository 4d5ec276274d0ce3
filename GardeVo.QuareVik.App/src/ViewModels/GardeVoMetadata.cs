namespace GardeVo.QuareVik.App.ViewModels;

/// <summary>
/// The GardeVoMetadata section of a workspace as the metadata form edits it: the business, the
/// reviewer and the review scope. Dates are YYYY-MM-DD text.
/// </summary>
public sealed class GardeVoMetadata
{
    public string BusinessLegalName { get; set; } = "";

    public string ReviewerFirstName { get; set; } = "";

    public string ReviewerLastName { get; set; } = "";

    public string ReviewerEmail { get; set; } = "";

    public string ReviewerPhone { get; set; } = "";

    public string ScopePeriodStart { get; set; } = "";

    public string ScopePeriodEnd { get; set; } = "";

    public string ScopeNoteToGardeVo { get; set; } = "";
}
