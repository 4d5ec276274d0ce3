/*
 * Startup page control whose constructor only loads its XAML layout.
 */
using Avalonia.Controls;

namespace GardeVo.QuareVik.App.Views;

public partial class StartupView : UserControl
{
    public StartupView()
    {
        InitializeComponent();
    }
}
