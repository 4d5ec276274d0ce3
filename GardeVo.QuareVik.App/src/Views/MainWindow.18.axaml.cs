/*
 * Sets up the window's layout, then hooks window-wide keyboard and drag-and-drop handlers and
 * starts an admin check once the window opens.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using CommunityToolkit.Mvvm.Input;
using GardeVo.QuareVik.App.Models;
using GardeVo.QuareVik.App.ViewModels;
using GardeVo.QuareVik.Export;
using GardeVo.QuareVik.Reports;
using System;
using Avalonia.Platform.Storage;
using GardeVo.QuareVik.Core;

namespace GardeVo.QuareVik.App.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        // Tunnel routing with handledEventsToo set to true makes OnGlobalKeyDown see key presses
        // before child controls, even ones those controls mark handled.
        AddHandler(KeyDownEvent, OnGlobalKeyDown, RoutingStrategies.Tunnel, true);
        AddHandler(DragDrop.DragOverEvent, OnDragOver);
        AddHandler(DragDrop.DropEvent, OnDrop);
        // Waiting for Opened means EnsureAdminAsync runs only after the window is shown.
        Opened += async (_, _) => await EnsureAdminAsync();
    }
}
