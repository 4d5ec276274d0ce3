using GardeVo.QuareVik.App.Services;

namespace GardeVo.QuareVik.App.ViewModels;

/// <summary>
/// One back-dated adjustment flag; Section and RowIndex open the flagged record.
/// </summary>
public sealed class BackDatedFlagViewModel
{
    public BackDatedFlagViewModel(BackDatedFlag flag)
    {
        Section = flag.Section;
        RowIndex = flag.RowIndex;
    }

    public string Section { get; }

    public int RowIndex { get; }
}
