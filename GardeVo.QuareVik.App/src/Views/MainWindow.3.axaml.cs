using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using GardeVo.QuareVik.Core.Entities;
using GardeVo.QuareVik.App.Services;
using GardeVo.QuareVik.App.ViewModels;
using GardeVo.QuareVik.Reports;
using GardeVo.QuareVik.Storage;

namespace GardeVo.QuareVik.App.Views;

public partial class MainWindow : Window
{
    // The rest moved to src/MainWindow.Files.cs. The resolver stands in src/MainWindow.axaml.cs;
    // the GardeVo dialog makes its own service for the chosen server.
    private static readonly BatchImportSourceResolver BatchImportSourceResolver = new();
    private static readonly GardeVoPartnerImportService GardeVoPartnerImportService = new(null, null, null);
}
