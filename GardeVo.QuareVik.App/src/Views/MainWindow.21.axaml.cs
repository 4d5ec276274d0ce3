/*
 * Defines the main Avalonia window, whose constructor builds its controls from the AXAML markup.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using GardeVo.QuareVik.App.Services;
using GardeVo.QuareVik.App.ViewModels;
using Avalonia.Platform.Storage;
using GardeVo.QuareVik.Import;
using GardeVo.QuareVik.Core.Exceptions;
using GardeVo.QuareVik.Export;
using GardeVo.QuareVik.Core.Validation;
using GardeVo.QuareVik.Storage;
using GardeVo.QuareVik.Reports;

namespace GardeVo.QuareVik.App.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        // Loads the markup; controls declared there can't be used before this call.
        InitializeComponent();
    }
}
