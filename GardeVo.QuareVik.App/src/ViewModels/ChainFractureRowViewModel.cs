using GardeVo.QuareVik.App.Services;

namespace GardeVo.QuareVik.App.ViewModels;

/// <summary>
/// One chain fracture; SourceTable and RowIndex open the record it was found on.
/// </summary>
public sealed class ChainFractureRowViewModel
{
    public ChainFractureRowViewModel(ChainFracture fracture)
    {
        SourceTable = fracture.SourceTable;
        RowIndex = fracture.RowIndex;
    }

    public string SourceTable { get; }

    public int RowIndex { get; }
}
