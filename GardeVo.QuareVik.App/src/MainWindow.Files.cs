/*
 * Builds the main window's file dialogs and pickers and hands results back to callers as streams,
 * local paths or booleans. Each confirmation dialog is built in code and shown modally over this
 * window. It reports through a captured result flag that a local Close function sets before
 * closing the window, so closing it any other way leaves the flag false. Pickers use the window's
 * Avalonia storage provider, check the cancellation token only after the picker returns, and open
 * a stream only when a file was chosen. Opening, revealing and launching go through the macOS open
 * command.
 */
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using GardeVo.QuareVik.App.Services;
using GardeVo.QuareVik.App.ViewModels;
using GardeVo.QuareVik.Reports;
using GardeVo.QuareVik.Storage;

namespace GardeVo.QuareVik.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns true only when the user presses Delete and the token was not cancelled, either
    /// before the dialog opened or while it was showing. The dialog itself deletes nothing; the
    /// caller acts on the result.
    /// </summary>
    private async Task<bool> ConfirmDeleteWorkspaceAsync(string displayName, string databasePath, CancellationToken cancellationToken)
    {
        // An already-cancelled token skips building and showing the dialog.
        if (cancellationToken.IsCancellationRequested) return false;

        var dialogResult = false;
        // Declared before the buttons so their Close callbacks can reach the window; it is
        // assigned once the content tree exists, before any click can fire, hence the
        // null-conditional call in Close.
        Window? dialog = null;

        void Close(bool result)
        {
            dialogResult = result;
            dialog?.Close();
        }

        var root = new StackPanel
        {
            Margin = new Avalonia.Thickness(18),
            Spacing = 12
        };
        root.Children.Add(new TextBlock
        {
            Text = $"Delete \"{displayName}\"?",
            FontSize = 18,
            FontWeight = FontWeight.Bold
        });
        root.Children.Add(new TextBlock
        {
            Text = "This removes the encrypted workspace database and key from this Mac. Exports and source files outside the workspace folder are not deleted.",
            TextWrapping = TextWrapping.Wrap
        });
        root.Children.Add(new TextBlock
        {
            Text = databasePath,
            FontSize = 11,
            Foreground = new SolidColorBrush(Color.Parse("#64748B")),
            TextWrapping = TextWrapping.Wrap
        });
        root.Children.Add(new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
            Spacing = 8,
            Children =
            {
                CreateDialogButton("Cancel", primary: false, () => Close(false)),
                CreateDialogButton("Delete", primary: true, () => Close(true))
            }
        });

        dialog = new Window
        {
            Title = "Delete Workspace",
            Width = 500,
            Height = 230,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = root
        };

        // ShowDialog completes when the window closes, whether through a button or the title bar;
        // the title bar leaves dialogResult false.
        await dialog.ShowDialog(this);
        return !cancellationToken.IsCancellationRequested && dialogResult;
    }

    /// <summary>
    /// Uses the same modal pattern as the delete confirmation, with header, body and button rows
    /// built by helper methods; cancellation before or during the dialog yields false.
    /// </summary>
    private async Task<bool> ConfirmXmlImportPreviewAsync(
        XmlImportPreviewRequest request,
        CancellationToken cancellationToken)
    {
        if (cancellationToken.IsCancellationRequested) return false;

        var scan = request.ScanResult;
        var dialogResult = false;
        Window? dialog = null;

        void Close(bool result)
        {
            // Acceptance counts only when the scan found valid XML, so no button path can approve
            // an invalid file.
            dialogResult = result && scan.IsValidXml;
            dialog?.Close();
        }

        var grid = new Grid();
        // The two Auto rows size to header and buttons, and the star row gives the body all
        // leftover height, which matters because this window can be resized.
        grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        grid.RowDefinitions.Add(new RowDefinition(GridLength.Star));
        grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        grid.Children.Add(CreateXmlPreviewHeader(request));
        grid.Children.Add(CreateXmlPreviewBody(request));
        grid.Children.Add(CreateXmlPreviewButtons(scan, Close));

        dialog = new Window
        {
            Title = scan.IsValidXml ? "XML File Preview" : "Invalid File",
            Width = 620,
            Height = 620,
            CanResize = true,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = grid
        };

        await dialog.ShowDialog(this);
        return !cancellationToken.IsCancellationRequested && dialogResult;
    }

    /// <summary>
    /// Divides by 1024 until the value is below 1024 or the largest unit is reached; for example
    /// 1536 divides once to 1.5 and prints "1.5 KB", while 900 stays "900 B". Number separators
    /// follow the current culture.
    /// </summary>
    private static string FormatFileSize(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        // Clamping to zero keeps a negative count out of the loop, so it is printed in bytes.
        double value = Math.Max(bytes, 0);
        var unitIndex = 0;

        // The index cap stops scaling at TB, so larger values keep growing there, e.g. 1024^5
        // bytes shows as "1,024.0 TB".
        while (value >= 1024 && unitIndex < units.Length - 1)
        {
            value /= 1024;
            unitIndex++;
        }

        // Plain bytes are printed from the original integer with no decimals; scaled units keep
        // one decimal place.
        return unitIndex == 0
            ? $"{bytes:N0} {units[unitIndex]}"
            : $"{value:N1} {units[unitIndex]}";
    }

    /// <summary>
    /// Asks for a ZIP save location and opens it for writing; the caller owns and must dispose the
    /// returned stream, and null means the picker was dismissed or the token was cancelled.
    /// </summary>
    private async Task<Stream?> PickZipDestinationAsync(string suggestedFileName, CancellationToken cancellationToken)
    {
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Export Attachment ZIP",
            SuggestedFileName = suggestedFileName,
            DefaultExtension = "zip",
            FileTypeChoices =
            [
                new FilePickerFileType("ZIP archive")
                {
                    Patterns = ["*.zip"],
                    MimeTypes = ["application/zip"],
                    AppleUniformTypeIdentifiers = ["public.zip-archive"]
                }
            ]
        });

        // The token is checked only after the picker closes, since the picker call takes no token;
        // a cancelled request opens nothing.
        if (file is null || cancellationToken.IsCancellationRequested) return null;
        return await file.OpenWriteAsync();
    }

    /// <summary>
    /// Lets the user choose one JSON file and returns its name with an open read stream that the
    /// caller owns; the All filter still allows files with other extensions.
    /// </summary>
    private async Task<PickedSectionImportFile?> PickSavedSearchJsonFileAsync(CancellationToken cancellationToken)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Import Saved Searches",
            AllowMultiple = false,
            FileTypeFilter =
            [
                new FilePickerFileType("Saved searches JSON")
                {
                    Patterns = ["*.json"],
                    MimeTypes = ["application/json"],
                    AppleUniformTypeIdentifiers = ["public.json"]
                },
                FilePickerFileTypes.All
            ]
        });

        // An empty selection means the picker was dismissed.
        var file = files.Count > 0 ? files[0] : null;

        if (file is null || cancellationToken.IsCancellationRequested) return null;
        var fileName = file.Name;
        var stream = await file.OpenReadAsync();
        return new PickedSectionImportFile(fileName, stream);
    }

    /// <summary>
    /// Follows the saved-search picker's flow, but filters on the protected package extension while
    /// still allowing any file.
    /// </summary>
    private async Task<PickedSectionImportFile?> PickProtectedPackageFileAsync(CancellationToken cancellationToken)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Open Protected QuareVik Package",
            AllowMultiple = false,
            FileTypeFilter =
            [
                new FilePickerFileType("QuareVik protected package")
                {
                    Patterns = ["*.nxgprotected"],
                    MimeTypes = ["application/vnd.gardevo.quarevik-protected+json", "application/json"],
                    AppleUniformTypeIdentifiers = ["public.json"]
                },
                FilePickerFileTypes.All
            ]
        });

        var file = files.Count > 0 ? files[0] : null;
        if (file is null || cancellationToken.IsCancellationRequested) return null;

        var fileName = file.Name;
        var stream = await file.OpenReadAsync();
        return new PickedSectionImportFile(fileName, stream);
    }

    /// <summary>
    /// Returns the chosen folder's local file-system path, or null when nothing was picked, the
    /// token was cancelled or the folder has no local path.
    /// </summary>
    private async Task<string?> PickAttachmentFolderAsync(CancellationToken cancellationToken)
    {
        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Link Attachments Folder",
            AllowMultiple = false
        });

        if (folders.Count == 0 || cancellationToken.IsCancellationRequested) return null;
        return folders[0].TryGetLocalPath();
    }

    /// <summary>
    /// Returns the local path of the chosen database file rather than a stream, so the caller opens
    /// it itself; null covers dismissal, cancellation and items without a local path.
    /// </summary>
    private async Task<string?> PickWorkspaceDatabaseAsync(CancellationToken cancellationToken)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Open QuareVik Workspace",
            AllowMultiple = false,
            FileTypeFilter =
            [
                new FilePickerFileType("QuareVik workspace")
                {
                    Patterns = ["*.sqlite", "*.db"]
                },
                FilePickerFileTypes.All
            ]
        });

        if (files.Count == 0 || cancellationToken.IsCancellationRequested) return null;
        return files[0].TryGetLocalPath();
    }

    /// <summary>
    /// Passes the path to open with no flags, so macOS opens it in its default application.
    /// </summary>
    private static Task OpenLocalFileAsync(string path)
    {
        return StartMacOpenAsync(path, false);
    }

    private static Task RevealLocalFileAsync(string path)
    {
        return StartMacOpenAsync(path, true);
    }

    /// <summary>
    /// The open command also accepts URLs, so the same launcher hands them to the default handler.
    /// </summary>
    private static Task OpenExternalUriAsync(string uri)
    {
        return StartMacOpenAsync(uri, false);
    }

    private async Task CopyTextAsync(string text)
    {
        // Does nothing when the window has no clipboard available.
        if (Clipboard is not null) await Clipboard.SetTextAsync(text);
    }

    /// <summary>
    /// Starts the open command directly, with each argument as a separate list entry, so spaces or
    /// quotes in the path need no escaping. The returned task is already complete, and nothing
    /// waits for the process to exit or checks its result.
    /// </summary>
    private static Task StartMacOpenAsync(string path, bool reveal)
    {
        var psi = new ProcessStartInfo
        {
            FileName = "open",
            UseShellExecute = false
        };
        // Adding -R ahead of the path makes macOS reveal the file in its folder instead of opening
        // it.
        if (reveal) psi.ArgumentList.Add("-R");
        psi.ArgumentList.Add(path);
        Process.Start(psi);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Builds a rounded, bordered box with a bold title over wrapped body text, using one
    /// foreground colour for both lines. All three colours arrive as strings for Color.Parse, such
    /// as "#64748B". Being internal and static, it needs no window instance.
    /// </summary>
    internal static Border CreateCallout(string title, string body, string background, string border, string foreground)
    {
        var panel = new StackPanel { Spacing = 4 };
        panel.Children.Add(new TextBlock
        {
            Text = title,
            FontWeight = FontWeight.Bold,
            Foreground = new SolidColorBrush(Avalonia.Media.Color.Parse(foreground))
        });
        panel.Children.Add(new TextBlock
        {
            Text = body,
            TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(Avalonia.Media.Color.Parse(foreground))
        });
        return new Border
        {
            Background = new SolidColorBrush(Avalonia.Media.Color.Parse(background)),
            BorderBrush = new SolidColorBrush(Avalonia.Media.Color.Parse(border)),
            BorderThickness = new Avalonia.Thickness(1),
            CornerRadius = new Avalonia.CornerRadius(8),
            Padding = new Avalonia.Thickness(12),
            Child = panel
        };
    }
}
