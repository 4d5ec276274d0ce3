/*
 * An Avalonia window whose constructor loads its companion XAML markup.
 */
using Avalonia.Controls;

namespace GardeVo.QuareVik.App.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        // Named controls declared in the markup stay unset until this runs.
        this.InitializeComponent();
    }
}
