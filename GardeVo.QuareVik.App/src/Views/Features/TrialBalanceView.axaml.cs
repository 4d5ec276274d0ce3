namespace GardeVo.QuareVik.App.Views.Features;

using Avalonia.Controls;

/// <summary>
/// Code-behind for the Trial Balance browse overlay. The
/// view is pure presentation; every action routes through the view model.
/// </summary>
public partial class TrialBalanceView : UserControl
{
    /// <summary>Initializes a new instance of the <see cref="TrialBalanceView"/> class.</summary>
    public TrialBalanceView()
    {
        // Loads the markup-defined tree; without this call the control renders empty and no
        // bindings exist.
        this.InitializeComponent();
    }
}
