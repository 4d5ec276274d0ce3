/*
 * Holds whether the navigation menu is pinned, as an observable property that starts pinned.
 */
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using GardeVo.QuareVik.Core;
using Microsoft.Win32;

namespace GardeVo.QuareVik.App.ViewModels;

public partial class MainWindowViewModel
{
    [ObservableProperty]
    private bool isNavigationMenuPinned = true;
}
