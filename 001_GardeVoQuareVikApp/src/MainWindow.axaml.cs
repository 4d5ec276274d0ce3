using Avalonia.Controls;

namespace GardeVo.QuareVik.App;

/// <summary>
/// Main Window
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Internal, so only code in this assembly, such as App, creates the window.
    /// </summary>
    internal MainWindow()
    {
        InitializeComponent();
    }
}
