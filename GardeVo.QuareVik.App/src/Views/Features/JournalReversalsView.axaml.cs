/*
 * Avalonia user control whose constructor loads its AXAML-defined layout through
 * InitializeComponent.
 */
using Avalonia.Controls;

namespace GardeVo.QuareVik.App.Views.Features;

public partial class JournalReversalsView : UserControl
{
    public JournalReversalsView()
    {
        InitializeComponent();
    }
}
