/*
 * Exposes an async bindable command that passes its cancellation token to
 * ExportTransactionTrailAsync and awaits that call.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Security.Claims;
using System.Text.Json;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GardeVo.QuareVik.App.Services;
using GardeVo.QuareVik.Core;
using GardeVo.QuareVik.Export;
using GardeVo.QuareVik.Import;
using GardeVo.QuareVik.Reports;
using GardeVo.QuareVik.Storage;

namespace GardeVo.QuareVik.App.ViewModels;

public partial class MainWindowViewModel
{
    /// <summary>
    /// The toolkit generates an ExportTransactionTrailCsvCommand property from this method,
    /// dropping the Async suffix; because the method takes a token, the generated command can be
    /// cancelled.
    /// </summary>
    [RelayCommand]
    private async Task ExportTransactionTrailCsvAsync(
        CancellationToken cancellationToken)
    {
        await ExportTransactionTrailAsync(cancellationToken);
    }
}
