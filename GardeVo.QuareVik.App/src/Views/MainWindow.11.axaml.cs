/*
 * Loads the main window's layout from markup and hooks handlers for when it opens and starts
 * closing.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using GardeVo.QuareVik.App.Models;
using GardeVo.QuareVik.App.ViewModels;
using GardeVo.QuareVik.Core.Services;
using GardeVo.QuareVik.Export.Services;
using GardeVo.QuareVik.Import.Services;

namespace GardeVo.QuareVik.App.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        // Attaching in the constructor, before the window is shown, ensures the Opened handler is
        // registered when that event fires.
        Opened += OnWindowOpened;
        Closing += OnWindowClosing;
    }
}
