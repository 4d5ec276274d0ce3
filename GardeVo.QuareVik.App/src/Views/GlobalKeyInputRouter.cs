using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Presenters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;

namespace GardeVo.QuareVik.App.Views;

public static class GlobalKeyInputRouter
{
    #region Invokers

    /// <summary>
    /// Routes KeyDown events to all active EditorView instances.
    /// Only routes events that are not already handled and not from text input boxes.
    /// Only processes events if ctrl or shift is pressed.
    /// </summary>
    public static void RouteKeyDownToEditors(KeyEventArgs e)
    {
        if (e is null)
        {
            return;
        }
        
        // Events are filtered before the editor search, so most plain key presses cost nothing.
        if (ShouldSkipProcessing(e))
        {
            return;
        }
        
        ProcessEvent(e, (ed, _) => ed.ReportKeyDown(e));
    }
    
    /// <summary>
    /// Routes KeyUp events to all active EditorView instances.
    /// Only routes events that are not already handled and not from text input boxes.
    /// Only processes events if ctrl or shift is pressed.
    /// </summary>
    public static void RouteKeyUpToEditors(KeyEventArgs e)
    {
        if (e is null)
        {
            return;
        }
        
        if (ShouldSkipProcessing(e))
        {
            return;
        }
        
        ProcessEvent(e, (ed, _) => ed.ReportKeyUp(e));
    }

    public static void ProcessEvent(
        RoutedEventArgs e,
        Action<EditorView, RoutedEventArgs> action)
    {
        // Active EditorView instances under the main window are collected anew for each event, in
        // visual tree order. Without a desktop lifetime or main window the list is empty and
        // nothing is routed.
        var cached = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow?
                         .GetVisualDescendants()
                         .OfType<EditorView>()
                         .Where(ed => ed.IsActive == true)
                         .ToList()
                     ?? [];

        // Routing stops at the first editor that marks the event handled, so later editors never
        // see it. An editor that leaves it unhandled lets the next one try.
        var processed = false;
        foreach (var editorView in cached)
        {
            // Skip if already processed by an earlier editor
            if (processed)
            {
                Log.Information("Already processed, skipping");
                break;
            }

            action(editorView, e);
            processed = processed || e.Handled;
        }

        // Handled ends true only when some editor handled the event, which stops any further
        // routing of it.
        e.Handled = processed;
    }
    
    #endregion

    #region Helpers

    /// <summary>
    /// Determines if processing should be skipped.
    /// Returns true if: already handled, not visible, from text input boxes, or missing required modifiers (ctrl or shift).
    /// </summary>
    private static bool ShouldSkipProcessing(KeyEventArgs e)
    {
        // An event already handled elsewhere is not routed again, so no key press acts twice.
        if (e.Handled)
        {
            Log.Information("Handled, skipping");
            return true;
        }

        if ((Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow?.GetVisualDescendants().OfType<EditorView>().Where(ed => ed.IsActive == true) is null)
        {
            return true;
        }
        
        // Keys typed into text boxes stay there, so editor shortcuts don't take over typing.
        if (e.Source is not null && IsTextInputBox(e.Source))
        {
            Log.Information("Text input box, skipping");
            return true;
        }

        // Require at least one of the two modifier keys (ctrl or shift) to be pressed
        var hasModifier = e.KeyModifiers.HasFlag(KeyModifiers.Control) || 
                          e.KeyModifiers.HasFlag(KeyModifiers.Shift);

        // A key with neither Control nor Shift is skipped. Alt alone does not count, while
        // Ctrl+Alt does.
        return !hasModifier;
    }
    
    /// <summary>
    /// Determines if an object is a text input box (TextBox, TextBlock editing, etc.)
    /// </summary>
    private static bool IsTextInputBox(object? source)
    {
        // TextBox covers the control itself, and TextPresenter covers events sourced from its
        // inner text area.
        if (source is TextBox || source is TextPresenter)
        {
            return true;
        }

        return false;
    }
    
    #endregion
}
