using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Security.Claims;
using System.Text.Json;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GardeVo.QuareVik.App.Infrastructure;
using GardeVo.QuareVik.App.Models.Admin;
using GardeVo.QuareVik.App.Services;
using GardeVo.QuareVik.Core;
using GardeVo.QuareVik.Core.Analysis;
using GardeVo.QuareVik.Core.Metadata;
using GardeVo.QuareVik.Core.Merge;
using GardeVo.QuareVik.Core.Profiling;
using GardeVo.QuareVik.Core.Reporting.Output;
using GardeVo.QuareVik.Core.Routing;
using GardeVo.QuareVik.Core.Schema;
using GardeVo.QuareVik.Core.Templates;
using GardeVo.QuareVik.Core.UserProfile;
using GardeVo.QuareVik.Export;
using GardeVo.QuareVik.Import;
using GardeVo.QuareVik.Import.Reconciliation;
using GardeVo.QuareVik.Reports;
using GardeVo.QuareVik.Storage;
using GardeVo.QuareVik.Storage.Remote;

namespace GardeVo.QuareVik.App.ViewModels;

public partial class MainWindowViewModel
{
    [RelayCommand]
    private async Task ExportTransactionTrailCsvAsync(
        CancellationToken cancellationToken)
    {
        await ExportTransactionTrailCsvInternalAsync(
            openFileAfterExport: false,
            cancellationToken: cancellationToken);
    }
}
