/*
 * Collects the data sources for an import: a mode-selection dialog first, then a picker suited to
 * that mode, then read streams wrapped for the caller. Single-file import returns one file plus
 * its local path when there is one. Batch import returns a list that is empty when the user backs
 * out, the token is cancelled or the mode is not a batch mode; it is also empty after an I/O,
 * permission or JSON error, which is shown in an error dialog. Folder and manifest sources are
 * resolved to disk paths by BatchImportSourceResolver and opened with File.OpenRead, while loosely
 * picked files are opened through the storage provider. One mode dialog serves both the full
 * import menu and the batch-only choice.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.Input;
using GardeVo.QuareVik.App.Services;
using GardeVo.QuareVik.App.ViewModels;

namespace GardeVo.QuareVik.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns the picked file's name, a read stream the caller owns, and its local path, which can
    /// be null for items without one while the stream is still returned.
    /// </summary>
    private async Task<PickedXmlFile?> PickXmlFileAsync(CancellationToken cancellationToken)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Import Xero XML Backup",
            AllowMultiple = false,
            FileTypeFilter =
            [
                new FilePickerFileType("Xero XML backup")
                {
                    Patterns = ["*.xml"],
                    MimeTypes = ["application/xml", "text/xml"],
                    AppleUniformTypeIdentifiers = ["public.xml"]
                },
                FilePickerFileTypes.All
            ]
        });

        var file = files.Count > 0 ? files[0] : null;
        if (file == null || cancellationToken.IsCancellationRequested)
        {
            return null;
        }

        var stream = await file.OpenReadAsync();
        return new PickedXmlFile(file.Name, file.TryGetLocalPath(), stream);
    }

    private async Task<IReadOnlyList<PickedBatchXmlFile>> PickBatchXmlFilesAsync(CancellationToken cancellationToken)
    {
        // The batch-only dialog hides the non-batch choices, so a click yields one of the three
        // batch modes, and null means the user closed the dialog.
        var mode = await RequestBatchImportSourceModeAsync(cancellationToken);
        if (mode == null || cancellationToken.IsCancellationRequested)
        {
            return [];
        }

        return await PickBatchXmlFilesForModeAsync(mode.Value, cancellationToken);
    }

    /// <summary>
    /// Dispatches to the picker for the chosen batch mode; any other mode falls to the default arm
    /// and yields an empty list.
    /// </summary>
    private async Task<IReadOnlyList<PickedBatchXmlFile>> PickBatchXmlFilesForModeAsync(
        ImportWorkflowMode mode,
        CancellationToken cancellationToken)
    {
        try
        {
            // The awaits sit inside the try, so errors thrown while resolving or opening files,
            // including those from OpenBatchSourceFiles, reach the catch below.
            return mode switch
            {
                ImportWorkflowMode.BatchFolder => await PickBatchFolderAsync(cancellationToken),
                ImportWorkflowMode.BatchManifest => await PickBatchManifestAsync(cancellationToken),
                ImportWorkflowMode.BatchXmlFiles => await PickLooseBatchXmlFilesAsync(cancellationToken),
                _ => []
            };
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            // Only I/O, access and JSON errors are caught, reported in a dialog and turned into an
            // empty result; any other exception propagates to the caller.
            await ShowBatchImportErrorAsync(exception.Message);
            return [];
        }
    }

    /// <summary>
    /// Lets the user pick one folder and opens every source file the resolver reports for it.
    /// </summary>
    private async Task<IReadOnlyList<PickedBatchXmlFile>> PickBatchFolderAsync(CancellationToken cancellationToken)
    {
        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Batch Import Folder Or Accounts101 Datapack",
            AllowMultiple = false
        });
        if (folders.Count == 0 || cancellationToken.IsCancellationRequested)
        {
            return [];
        }

        var folderPath = folders[0].TryGetLocalPath();
        // A folder with no local path cannot be resolved on disk, so it yields an empty list
        // rather than an error.
        if (string.IsNullOrWhiteSpace(folderPath))
        {
            return [];
        }

        var sourceFiles = BatchImportSourceResolver.ResolveFolder(folderPath);

        return OpenBatchSourceFiles(sourceFiles);
    }

    /// <summary>
    /// Follows the folder flow, but starts from a single manifest file whose local path is handed
    /// to the resolver.
    /// </summary>
    private async Task<IReadOnlyList<PickedBatchXmlFile>> PickBatchManifestAsync(CancellationToken cancellationToken)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Batch Import Accounts101 Manifest",
            AllowMultiple = false,
            FileTypeFilter =
            [
                new FilePickerFileType("Accounts101 manifest")
                {
                    Patterns = ["*.json"],
                    MimeTypes = ["application/json"],
                    AppleUniformTypeIdentifiers = ["public.json"]
                },
                FilePickerFileTypes.All
            ]
        });
        var file = files.Count > 0 ? files[0] : null;
        if (file == null || cancellationToken.IsCancellationRequested)
        {
            return [];
        }

        var filePath = file.TryGetLocalPath();
        // A manifest without a local path is treated like a dismissed picker and returns an empty
        // list.
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return [];
        }

        var sourceFiles = BatchImportSourceResolver.ResolveManifest(filePath);

        return OpenBatchSourceFiles(sourceFiles);
    }

    /// <summary>
    /// Allows multiple selection and opens each chosen file through the storage provider, so no
    /// local path is needed.
    /// </summary>
    private async Task<IReadOnlyList<PickedBatchXmlFile>> PickLooseBatchXmlFilesAsync(CancellationToken cancellationToken)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Batch Import Xero XML Backups",
            AllowMultiple = true,
            FileTypeFilter =
            [
                new FilePickerFileType("Xero XML backups")
                {
                    Patterns = ["*.xml"],
                    MimeTypes = ["application/xml", "text/xml"],
                    AppleUniformTypeIdentifiers = ["public.xml"]
                },
                FilePickerFileTypes.All
            ]
        });
        if (files.Count == 0 || cancellationToken.IsCancellationRequested)
        {
            return [];
        }

        var pickedFiles = new List<PickedBatchXmlFile>();
        foreach (var file in files)
        {
            // Streams are opened one at a time in the order the picker returned the files; each
            // one added to the list belongs to the caller.
            var stream = await file.OpenReadAsync();
            pickedFiles.Add(new PickedBatchXmlFile(file.Name, stream));
        }

        return pickedFiles;
    }

    /// <summary>
    /// Opens each resolved path and labels it with the source's display name. ToList opens every
    /// file before returning, so open failures are thrown here, inside the caller's try. A deferred
    /// sequence would throw later, during enumeration, outside that catch.
    /// </summary>
    private static IReadOnlyList<PickedBatchXmlFile> OpenBatchSourceFiles(IReadOnlyList<BatchImportSourceFile> sourceFiles)
    {
        return sourceFiles
            .Select(sourceFile => new PickedBatchXmlFile(sourceFile.DisplayName, File.OpenRead(sourceFile.Path)))
            .ToList();
    }

    /// <summary>
    /// Shows the full import menu, with all seven choices visible.
    /// </summary>
    private Task<ImportWorkflowMode?> RequestImportWorkflowModeAsync(CancellationToken cancellationToken)
    {
        return RequestImportWorkflowModeSelectionAsync(cancellationToken, batchOnly: false);
    }

    /// <summary>
    /// Shows only the folder, manifest and loose-file choices, in a shorter window.
    /// </summary>
    private Task<ImportWorkflowMode?> RequestBatchImportSourceModeAsync(CancellationToken cancellationToken)
    {
        return RequestImportWorkflowModeSelectionAsync(cancellationToken, batchOnly: true);
    }

    /// <summary>
    /// Shows a modal chooser and returns the mode of the clicked button. It returns null when the
    /// dialog is closed through Cancel or the title bar, or when the token is cancelled while it is
    /// open.
    /// </summary>
    private async Task<ImportWorkflowMode?> RequestImportWorkflowModeSelectionAsync(
        CancellationToken cancellationToken,
        bool batchOnly)
    {
        ImportWorkflowMode? dialogResult = null;
        // Declared apart from its assignment so the Cancel command and click handlers created
        // inside the initializer can refer to the window; they only run after the assignment
        // completes.
        Window? dialog = null;
        // In batch-only mode four of the seven buttons are hidden, so the window's height and
        // minimum height are smaller.
        dialog = new Window
        {
            Title = batchOnly ? "Batch Import Source" : "Import Data",
            Width = 660,
            Height = batchOnly ? 470 : 640,
            MinWidth = 580,
            MinHeight = batchOnly ? 430 : 560,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new Border
            {
                Padding = new Avalonia.Thickness(24),
                Background = Brushes.White,
                Child = new ScrollViewer
                {
                    VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
                    HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
                    Content = new StackPanel
                    {
                        Spacing = 16,
                        Children =
                        {
                            new TextBlock
                            {
                                Text = batchOnly ? "Choose batch import source" : "Choose import type",
                                FontSize = 20,
                                FontWeight = FontWeight.Bold,
                                Foreground = new SolidColorBrush(Color.Parse("#111827"))
                            },
                            new TextBlock
                            {
                                Text = batchOnly
                                    ? "Import a GardeVo/Accounts101 datapack folder, a manifest.json file, or loose Xero XML backup files."
                                    : "Choose how you want to bring Xero backup data into this workspace.",
                                TextWrapping = TextWrapping.Wrap,
                                Foreground = new SolidColorBrush(Color.Parse("#475569"))
                            },
                            CreateWorkflowModeButton(
                                title: "Import from GardeVo",
                                detail: "Sign in and download a verified, audited data pack directly into this workspace.",
                                mode: ImportWorkflowMode.GardeVo,
                                visible: !batchOnly),
                            CreateWorkflowModeButton(
                                title: "Single XML backup",
                                detail: "Import one full Xero XML backup file, with or without journal data.",
                                mode: ImportWorkflowMode.SingleXml,
                                visible: !batchOnly),
                            CreateWorkflowModeButton(
                                title: "Folder / datapack",
                                detail: "Use this for exported folders with manifest.json and snapshots/*/backupset.xml, or any folder of XML files.",
                                mode: ImportWorkflowMode.BatchFolder,
                                visible: true),
                            CreateWorkflowModeButton(
                                title: "Manifest JSON",
                                detail: "Select manifest.json directly and import the backupset XML files it describes.",
                                mode: ImportWorkflowMode.BatchManifest,
                                visible: true),
                            CreateWorkflowModeButton(
                                title: "Bulk XML files",
                                detail: "Select multiple standalone Xero XML backup files, including full and incremental backups.",
                                mode: ImportWorkflowMode.BatchXmlFiles,
                                visible: true),
                            CreateWorkflowModeButton(
                                title: "CSV section files",
                                detail: "Import individual CSV files by Xero section.",
                                mode: ImportWorkflowMode.CsvSections,
                                visible: !batchOnly),
                            CreateWorkflowModeButton(
                                title: "XML section files",
                                detail: "Import individual XML files by Xero section.",
                                mode: ImportWorkflowMode.XmlSections,
                                visible: !batchOnly),
                            new Button
                            {
                                Content = "Cancel",
                                HorizontalAlignment = HorizontalAlignment.Right,
                                Padding = new Avalonia.Thickness(18, 8),
                                Command = new RelayCommand(() => dialog?.Close())
                            }
                        }
                    }
                }
            }
        };

        await dialog.ShowDialog(this);

        // A cancellation that arrives while the dialog is open discards the user's choice.
        return cancellationToken.IsCancellationRequested ? null : dialogResult;

        // Hidden buttons stay in the tree but take no layout space, which keeps one button list
        // for both variants; a click records the mode and closes the window, letting ShowDialog
        // return.
        Button CreateWorkflowModeButton(string title, string detail, ImportWorkflowMode mode, bool visible)
        {
            var button = new Button
            {
                IsVisible = visible,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Padding = new Avalonia.Thickness(16, 12),
                Content = new StackPanel
                {
                    Spacing = 4,
                    Children =
                    {
                        new TextBlock
                        {
                            Text = title,
                            FontWeight = FontWeight.SemiBold
                        },
                        new TextBlock
                        {
                            Text = detail,
                            TextWrapping = TextWrapping.Wrap
                        }
                    }
                }
            };
            button.Click += (_, _) =>
            {
                // The result is set before Close so it is already in place when ShowDialog
                // resumes.
                dialogResult = mode;
                dialog?.Close();
            };
            return button;
        }
    }
}
