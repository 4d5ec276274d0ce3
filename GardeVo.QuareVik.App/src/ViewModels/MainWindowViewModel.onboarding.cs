/*
 * Tracks whether the getting-started banner was dismissed; each change also raises a notification
 * for ShowGettingStartedBanner.
 */
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GardeVo.QuareVik.Core;
using GardeVo.QuareVik.Reports;

namespace GardeVo.QuareVik.App.ViewModels;

public partial class MainWindowViewModel
{
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowGettingStartedBanner))]
    private bool isGettingStartedDismissed;
}
