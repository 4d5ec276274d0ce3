/*
 * Turns keyboard shortcuts and button clicks in the main window into view model commands, zoom
 * service calls and messenger broadcasts. The constructor loads the markup first, then subscribes
 * the window-wide key handler and wires the rewire button. The Ctrl+0, Ctrl+plus and Ctrl+minus
 * shortcuts call the same zoom click handlers as the toolbar, so both paths go through the same
 * ZoomService checks.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Platform;
using Avalonia.Input;
using Avalonia.Interactivity;
using CommunityToolkit.Mvvm.Messaging;
using GardeVo.QuareVik.App.Messages;
using GardeVo.QuareVik.App.Services;
using GardeVo.QuareVik.App.ViewModels;

namespace GardeVo.QuareVik.App.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();

        // Keyboard shortcuts: Ctrl+B (conversion), Ctrl+0/+/- (zoom).
        KeyDown += OnGlobalKeyDown;

        // Wiring runs only once, here, so it depends on the DataContext already being set after
        // InitializeComponent.
        WireRewireButton();
        EnsureTemplateCtvsBindings();
    }

    /// <summary>
    /// Runs the view model's rewire command when the rewire button is clicked.
    /// </summary>
    private void WireRewireButton()
    {
        // Without a MainWindowViewModel or the named button, the method returns and the click
        // stays unwired; the view model captured here stays in use even if DataContext later
        // changes.
        if (DataContext is not MainWindowViewModel vm) return;
        var rewireBtn = this.FindControl<Button>("RewireConversionBtn");
        if (rewireBtn is null) return;
        rewireBtn.Click += (_, _) =>
        {
            if (vm.RewireConversionCommand?.CanExecute(null) == true)
                vm.RewireConversionCommand.Execute(null);
        };
    }

    /// <summary>
    /// Check box used for a selectable item: checked state and label are bound to the item.
    /// </summary>
    private static CheckBox BuildSelectionCheckBox()
    {
        var checkBox = new CheckBox();
        // These bindings name no source, so they resolve against the check box's DataContext,
        // which is the item it is shown for.
        checkBox.Bind(ToggleButton.IsCheckedProperty, new Binding("IsSelected"));
        checkBox.Bind(ContentControl.ContentProperty, new Binding("Label"));
        checkBox.Margin = new Thickness(0, 0, 12, 4);
        return checkBox;
    }

    private void OnGlobalKeyDown(object? sender, KeyEventArgs e)
    {
        // Other modifiers are not excluded, so Ctrl+Shift+B still runs the command.
        var ctrl = (e.KeyModifiers & KeyModifiers.Control) != 0;
        if (!ctrl) return;

        // Ctrl+0 / Ctrl++ / Ctrl+-: zoom controls.
        if (e.Key == Key.D0 || e.Key == Key.NumPad0)
        {
            ZoomResetTop_Click(sender, e);
            e.Handled = true; return;
        }
        if (e.Key == Key.OemPlus || e.Key == Key.Add)
        {
            ZoomInTop_Click(sender, e);
            e.Handled = true; return;
        }
        if (e.Key == Key.OemMinus || e.Key == Key.Subtract)
        {
            ZoomOutTop_Click(sender, e);
            e.Handled = true; return;
        }

        if (e.Key != Key.B) return;
        if (DataContext is not MainWindowViewModel vm) return;
        // The key is marked handled only when the command ran, so when the command cannot execute,
        // Ctrl+B passes on to other handlers.
        if (vm.ProcessCommand?.CanExecute(null) == true)
        {
            vm.ProcessCommand.Execute(null);
            e.Handled = true;
        }
    }

    private void ZoomInTop_Click(object? sender, RoutedEventArgs e)
    {
        // Zooming in is skipped when the service reports it cannot; Reset below is called without
        // a check.
        if (!ZoomService.CanZoomIn) return;
        ZoomService.ZoomIn();
    }

    private void ZoomOutTop_Click(object? sender, RoutedEventArgs e)
    {
        if (!ZoomService.CanZoomOut) return;
        ZoomService.ZoomOut();
    }

    private void ZoomResetTop_Click(object? sender, RoutedEventArgs e)
    {
        ZoomService.Reset();
    }

    /// <summary>
    /// The result of Send is discarded; the window only broadcasts the message and keeps no
    /// reference to any recipient.
    /// </summary>
    private void RunManager_Click(object? sender, RoutedEventArgs e) =>
        _ = WeakReferenceMessenger.Default.Send(new OpenRunManagerMessage());
}
