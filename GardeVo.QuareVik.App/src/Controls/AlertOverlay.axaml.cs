/*
 * Overlay control code-behind whose constructor only loads its XAML layout.
 */
using Avalonia.Controls;

namespace GardeVo.QuareVik.App.Controls;

public partial class AlertOverlay : UserControl
{
    public AlertOverlay()
    {
        InitializeComponent();
    }
}
