/*
 * Hosts a navigation rail, a page header and a content area, and swaps the content whenever a
 * section is picked. The view models and services come in through the constructor and are reused
 * on every switch, so their state outlives navigation while each view is rebuilt fresh. Opening
 * the window starts the equipment load. A finished import reloads the equipment and moves the rail
 * back to the equipment section. The export button opens a separate window for whatever document
 * SelectedDocument holds, and does nothing while it is null.
 */
#pragma warning disable CS0105
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using CommunityToolkit.Mvvm.ComponentModel;
using GardeVo.QuareVik.App.Models;
using GardeVo.QuareVik.App.Services;
using GardeVo.QuareVik.Domain.Enums;
using System;
using System.Collections.Generic;
using Avalonia.Interactivity;
using Avalonia.Controls.Primitives;
using GardeVo.QuareVik.Domain.Entities;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Styling;

namespace GardeVo.QuareVik.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Registers SelectedDocument as an Avalonia styled property so it can be bound or styled; its
    /// default is null, which keeps the export button inert until a document is set.
    /// </summary>
    public static readonly StyledProperty<Document?> SelectedDocumentProperty =
        AvaloniaProperty.Register<MainWindow, Document?>(nameof(SelectedDocument));
    
    private readonly EquipmentListViewModel _equipmentList;
    private readonly ImportExportViewModel _importExport;
    private readonly TransactionViewModel _transactions;
    private readonly NavigationService _navigation;
    private readonly UserPreferencesService _preferences;

    public MainWindow(
        EquipmentListViewModel equipmentList,
        NavigationViewModel navigation,
        ImportExportViewModel importExport,
        TransactionViewModel transactions,
        NavigationService navigationService,
        UserPreferencesService preferences)
    {
        _equipmentList = equipmentList;
        _importExport = importExport;
        _transactions = transactions;
        _navigation = navigationService;
        _preferences = preferences;

        // Loads the XAML that creates the named controls NavRail, ExportImagesButton and
        // ContentArea, so it must run before the handlers below are attached to them.
        InitializeComponent();

        // Wire up navigation rail
        NavRail.SectionSelected += OnSectionSelected;

        // Wire up export button
        ExportImagesButton.Click += OnExportImages;

        // Show equipment list by default
        ContentArea.Content = new EquipmentListView { DataContext = _equipmentList };
    }

    private void OnSectionSelected(object? sender, SectionChangedEventArgs args)
    {
        // Queued at Background priority, so the handler returns at once and the view is rebuilt
        // only after pending higher-priority dispatcher work; a section not matched by the switch
        // leaves both content and header unchanged.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                                                    {
                                                        switch (args.Section)
                                                        {
                                                            case NavigationSection.Equipment:
                                                                ContentArea.Content = new EquipmentListView { DataContext = _equipmentList };
                                                                PageHeader.Icon = "\uE774";
                                                                PageHeader.PacketName = "GardeVo QuareVik";
                                                                PageHeader.Title = "Equipment List";
                                                                break;
                                                            case NavigationSection.Import:
                                                                var importView = new ImportView { DataContext = _importExport };
                                                                // Attached to each newly built import view. It
                                                                // starts an equipment reload without awaiting it and
                                                                // selects the equipment section on the rail, so the
                                                                // list shown next is bound to the view model being
                                                                // refreshed.
                                                                importView.ImportCompleted += _ =>
                                                                {
                                                                    _ = _equipmentList.LoadCommand.ExecuteAsync(null);
                                                                    NavRail.SelectSection(NavigationSection.Equipment);
                                                                };
                                                                ContentArea.Content = importView;
                                                                PageHeader.Icon = "\uEBC6";
                                                                PageHeader.PacketName = "GardeVo QuareVik";
                                                                PageHeader.Title = "Import";
                                                                break;
                                                            case NavigationSection.Transactions:
                                                                ContentArea.Content = new TransactionListView { DataContext = _transactions };
                                                                PageHeader.Icon = "\uE8C4";
                                                                PageHeader.PacketName = "GardeVo QuareVik";
                                                                PageHeader.Title = "Recent Transactions";
                                                                break;
                                                            case NavigationSection.Settings:
                                                                // Gets no DataContext; it receives the preferences
                                                                // service through Initialize before it is placed in
                                                                // the content area.
                                                                var settingsView = new SettingsView();
                                                                settingsView.Initialize(_preferences);
                                                                ContentArea.Content = settingsView;
                                                                PageHeader.Icon = "\uE713";
                                                                PageHeader.PacketName = "GardeVo QuareVik";
                                                                PageHeader.Title = "Settings";
                                                                break;
                                                        }
                                                    },
                                                    Avalonia.Threading.DispatcherPriority.Background);
    }

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        // Starts after the base handler and is not awaited, so opening is not blocked. The
        // constructor already bound the equipment view to this same view model, so that view shows
        // the data once loading fills it.
        _ = _equipmentList.LoadCommand.ExecuteAsync(null);
    }

    private void OnExportImages(object? sender, RoutedEventArgs e)
    {
        if (SelectedDocument is null) return;

        // Deferred at Background priority like section changes; the window is created only when
        // the queued work runs.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                                                    {
                                                        // Reads SelectedDocument when the queued action
                                                        // runs, not at click time. Setting Owner ties the
                                                        // export window to this one, and Show opens it
                                                        // without blocking this window.
                                                        var exportWindow = new ExportImagesWindow(SelectedDocument);
                                                        exportWindow.Owner = this;
                                                        exportWindow.Show();
                                                    },
                                                    Avalonia.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// Plain wrapper over the styled property, so code and bindings read and write the same stored
    /// value.
    /// </summary>
    public Document? SelectedDocument
    {
        get => GetValue(SelectedDocumentProperty);
        set => SetValue(SelectedDocumentProperty, value);
    }
}
