/*
 * Main application window; its constructor only loads the controls declared in its paired markup.
 */
using Avalonia.Controls;
using GardeVo.QuareVik.App.ViewModels;

namespace GardeVo.QuareVik.App.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }
}
