/*
 * These nested classes support the main window's code-built modal dialogs. Each class holds the
 * dialog's Window in Dialog and, except the message dialog, a result field. Each creates buttons
 * whose click handlers write a result and then close the dialog. Because Close is called through a
 * null-conditional, Dialog must be assigned before any click, or the result is set but the window
 * stays open.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using GardeVo.QuareVik.App.Services;
using GardeVo.QuareVik.App.ViewModels;
using GardeVo.QuareVik.Import;

namespace GardeVo.QuareVik.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Holds the state of the import workflow choice dialog.
    /// </summary>
    private sealed class ImportWorkflowDialogState
    {
        /// <summary>
        /// Starts null and becomes non-null only through an option button, so null covers Cancel
        /// and closing the window any other way.
        /// </summary>
        public ImportWorkflowMode? DialogResult;
        public Window? Dialog;

        /// <summary>
        /// The button is built with a working click handler even when isVisible is false, so a
        /// hidden option can still be shown later.
        /// </summary>
        internal Button CreateOptionButton(string title, string detail, ImportWorkflowMode mode, bool isVisible = true)
        {
            var button = new Button
            {
                IsVisible = isVisible,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(12, 9),
            };
            var content = new StackPanel { Spacing = 2 };
            content.Children.Add(new TextBlock
            {
                Text = title,
                FontWeight = FontWeight.Bold,
                Foreground = new SolidColorBrush(Color.Parse("#111827")),
            });
            content.Children.Add(new TextBlock
            {
                Text = detail,
                TextWrapping = TextWrapping.Wrap,
                Foreground = new SolidColorBrush(Color.Parse("#64748B")),
            });
            button.Content = content;
            // The lambda captures mode, so each button reports its own workflow. The result is
            // written before Close so it is already set once the window has closed.
            button.Click += (_, _) =>
            {
                DialogResult = mode;
                Dialog?.Close();
            };
            return button;
        }

        internal Button CreateCancelButton()
        {
            var button = new Button
            {
                Content = "Cancel",
                HorizontalAlignment = HorizontalAlignment.Right,
                MinWidth = 92,
                Padding = new Thickness(12, 7),
            };
            button.Click += (_, _) =>
            {
                // Reset explicitly so that an option picked earlier on the same state object does
                // not survive a cancel.
                DialogResult = null;
                Dialog?.Close();
            };
            return button;
        }
    }

    /// <summary>
    /// Holds the state of a message dialog with a single OK button.
    /// </summary>
    private sealed class MessageDialogState
    {
        public Window? Dialog;

        internal Button CreateOkButton()
        {
            var button = new Button
            {
                Content = "OK",
                HorizontalAlignment = HorizontalAlignment.Right,
                MinWidth = 82,
                Padding = new Thickness(12, 7),
            };
            // Only closes the window, because a message dialog has no result to record.
            button.Click += (_, _) => Dialog?.Close();
            return button;
        }
    }

    /// <summary>
    /// Holds the state of the passphrase prompt.
    /// </summary>
    private sealed class PassphraseDialogState
    {
        public string? DialogResult;
        /// <summary>
        /// Must be assigned to the dialog's TextBox before AcceptPassphrase runs, or reading Text
        /// throws.
        /// </summary>
        public TextBox Passphrase = null!;
        public Window? Dialog;

        internal void ClearResult()
        {
            DialogResult = null;
        }

        internal void AcceptPassphrase()
        {
            // The text is copied as is. A null Text looks the same as a cleared or cancelled
            // result.
            DialogResult = Passphrase.Text;
        }

        /// <summary>
        /// setResult is meant to be ClearResult or AcceptPassphrase. It runs before Close, so it
        /// reads the TextBox while the dialog is still open.
        /// </summary>
        internal Button CreateButton(string text, Action setResult)
        {
            var button = new Button { Content = text, MinWidth = 82 };
            button.Click += (_, _) =>
            {
                setResult();
                Dialog?.Close();
            };
            return button;
        }
    }

    /// <summary>
    /// Holds the state of the workspace name prompt.
    /// </summary>
    private sealed class WorkspaceNameDialogState
    {
        public string? DialogResult;
        /// <summary>
        /// Must be set before AcceptWorkspaceName, for the same reason as the passphrase box.
        /// </summary>
        public TextBox WorkspaceName = null!;
        public Window? Dialog;

        internal void ClearResult()
        {
            DialogResult = null;
        }

        internal void AcceptWorkspaceName()
        {
            DialogResult = WorkspaceName.Text;
        }

        /// <summary>
        /// Works the same way as the passphrase dialog's button factory: the result is set first,
        /// then the window closes.
        /// </summary>
        internal Button CreateButton(string text, Action setResult)
        {
            var button = new Button { Content = text, MinWidth = 82 };
            button.Click += (_, _) =>
            {
                setResult();
                Dialog?.Close();
            };
            return button;
        }
    }

    /// <summary>
    /// Holds the state of a yes/no confirmation dialog.
    /// </summary>
    private sealed class ConfirmationDialogState
    {
        /// <summary>
        /// Defaults to false, so closing the window without pressing either button counts as a no.
        /// </summary>
        public bool DialogResult;
        public Window? Dialog;

        internal Button CreateButton(string text, bool result)
        {
            var button = new Button { Content = text, MinWidth = 82 };
            button.Click += (_, _) =>
            {
                DialogResult = result;
                Dialog?.Close();
            };
            return button;
        }
    }
}
