/*
 * Hosts the main application shell. It applies keyboard shortcuts from settings, sends the mouse
 * side buttons to table navigation and Ctrl+wheel to grid zoom, and reloads the shell once the
 * window has loaded. Closing is intercepted so unsaved work can be saved or the close called off,
 * and a flag lets the second, programmatic Close go through. After closing, the startup
 * coordinator is advanced and, unless quitting, a window matching the selected subject is opened
 * and passed with this one to a lifetime workflow.
 */
using System;
using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using GardeVo.QuareVik.App.Navigation;
using GardeVo.QuareVik.App.ViewModels;
using GardeVo.QuareVik.App.ViewModels.Dialogs;
using GardeVo.QuareVik.App.Views.Controls;

using AppStartup = GardeVo.QuareVik.App.Startup.StartupCoordinator;

namespace GardeVo.QuareVik.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Set just before the programmatic Close, so that the re-entered OnClosing returns at once
    /// instead of cancelling again.
    /// </summary>
    private bool _allowClose;

    public MainWindow()
    {
        InitializeComponent();
        KeyBindings.FromOptions(MainShellViewModel.Shortcuts, App.Settings.Settings.Value.KeyBindings);
        KeyDown += OnKeyDown;
        var session = WorkspaceContext.Current;
        if (session is not null)
            Title = $"GardeVo QuareVik – {session.ClientName}";
        Closing += OnClosing;
        Loaded += OnLoaded;
        Closed += OnClosed;
        // Tunnel routing lets the window see these events before child controls do. Events already
        // handled still arrive, but the handlers then return early themselves.
        AddHandler(PointerPressedEvent, OnShellPointerPressed, RoutingStrategies.Tunnel, handledEventsToo: true);
        AddHandler(PointerWheelChangedEvent, OnShellPointerWheelChanged, RoutingStrategies.Tunnel, handledEventsToo: true);
    }

    private async void OnLoaded(object? sender, RoutedEventArgs e)
    {
        var shell = this.FindControl<MainShell>("Shell");
        if (shell is not null)
            await shell.ReloadAsync();
    }

    private async void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // The bindings are passed as a delegate rather than a value, so they are read when it
        // runs, not fixed when the window is built.
        if (await KeyBindings.TryInvokeAsync(e, MainShellViewModel.Shortcuts, () => App.Settings.Settings.Value.KeyBindings))
            e.Handled = true;
    }

    private async void OnShellPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (e.Handled)
            return;

        var point = e.GetCurrentPoint(this);
        // Handled is true only when navigation succeeded, leaving other presses to continue
        // routing.
        if (point.Properties.PointerUpdateKind == PointerUpdateKind.XButton1Pressed)
        {
            e.Handled = await TableNavigation.TryNavigateBackAsync();
        }
        else if (point.Properties.PointerUpdateKind == PointerUpdateKind.XButton2Pressed)
        {
            e.Handled = await TableNavigation.TryNavigateForwardAsync();
        }
    }

    private async void OnShellPointerWheelChanged(object? sender, PointerWheelEventArgs e)
    {
        if (e.Handled || !e.KeyModifiers.HasFlag(KeyModifiers.Control))
            return;

        // Every Ctrl+wheel event is consumed here. Positive Y zooms in, and zero or negative Y
        // zooms out.
        e.Handled = true;
        if (e.Delta.Y > 0)
            await TableZoom.ZoomInActiveGridAsync();
        else
            await TableZoom.ZoomOutActiveGridAsync();
    }

    private async void OnClosing(object? sender, CancelEventArgs e)
    {
        if (_allowClose)
            return;

        // Cancel must be set before the first await, because the event has finished by the time
        // the save completes.
        e.Cancel = true;

        if (DataContext is MainShellViewModel shell)
        {
            var result = await shell.MainMenu.TrySaveAsync();
            // Any result other than Cancel closes the window. Without a MainShellViewModel, it
            // closes without saving.
            if (result == CrudResult.Cancel)
                return;
        }

        _allowClose = true;
        Close();
    }

    private async void OnClosed(object? sender, EventArgs e)
    {
        await AppStartup.ActivateNextAsync();
        if (AppStartup.QuitRequested)
            return;

        var subject = AppStartup.SelectedSubject;
        if (subject?.SubjectType == SubjectType.Newsletter)
        {
            NewsletterWindow window = new();
            window.Show();
            new LifetimeWorkflow(this, window).OnClosed();
            return;
        }

        if (subject?.SubjectType == SubjectType.FundraisingCampaign)
        {
            FundraisingCampaignWindow window = new();
            window.Show();
            new LifetimeWorkflow(this, window).OnClosed();
            return;
        }

        // Any other subject type, or a null subject, opens a constituent window.
        ConstituentWindow constituentWindow = new(subject);
        constituentWindow.Show();
        new LifetimeWorkflow(this, constituentWindow).OnClosed();
    }
}
