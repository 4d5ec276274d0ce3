/*
 * Window code-behind that loads its markup and, when the storage summary popup closes, tells the
 * view model by running its close command.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.Input;
using GardeVo.QuareVik.App.Services;
using GardeVo.QuareVik.App.ViewModels;

namespace GardeVo.QuareVik.App.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }

    private void OnStorageSummaryPopupClosed(object? sender, EventArgs e)
    {
        // Does nothing unless the DataContext is a MainWindowViewModel, for example while it is
        // still null.
        if (DataContext is MainWindowViewModel viewModel)
        {
            viewModel.CloseStorageSummaryCommand.Execute(null);
        }
    }
}

