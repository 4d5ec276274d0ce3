/*
 * Builds MainWindow's modal dialogs and file pickers for importing, exporting and naming things.
 * The GardeVo import dialog lays out its controls, hands them to a GardeVoImportDialogState that
 * runs sign-in and download, and returns that state's result once the window closes. The section
 * pickers open a read stream for each chosen file, and the save pickers open one write stream,
 * leaving disposal to the caller. The text prompts return what was typed through small setter
 * callbacks. Each method that takes a token returns null or an empty list when it is already
 * cancelled, when it is cancelled during the dialog, or when the user dismisses it.
 */
using System.Collections.ObjectModel;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using GardeVo.QuareVik.App.Services;
using GardeVo.QuareVik.App.ViewModels;
using Border = Avalonia.Controls.Border;
using Button = Avalonia.Controls.Button;
using ComboBox = Avalonia.Controls.ComboBox;
using Grid = Avalonia.Controls.Grid;
using StackPanel = Avalonia.Controls.StackPanel;
using TextBlock = Avalonia.Controls.TextBlock;
using TextBox = Avalonia.Controls.TextBox;
using Thickness = Avalonia.Thickness;

namespace GardeVo.QuareVik.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Shows a modal dialog that signs in to a GardeVo server through the system browser, lists
    /// the account's connected organisations, downloads the chosen one's latest audited pack and
    /// returns its files with the receipt, or null when nothing was imported or the token was
    /// cancelled. The server is the profile passed in, or one the catalog picks.
    /// </summary>
    private async Task<GardeVoImportSelection?> RequestGardeVoImportAsync(GardeVoSourceEndpointProfile? profile, CancellationToken cancellationToken)
    {
        // The window is shown modally over this window and is closed by the state's import and
        // cancel handlers or by the window chrome.
        var dialog = new Window
        {
            Title = "Import from GardeVo",
            Width = 720,
            Height = 560,
            MinWidth = 620,
            MinHeight = 500,
            CanResize = true,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };

        // Shared by reference with the state and the picker, so the state's Clear and Add calls
        // show up in the picker without rebinding.
        var organisations = new ObservableCollection<GardeVoOrganisation>();
        // A receipt's profile comes first; without one, the local development profile when the
        // catalog enables it, else the catalog's first production server.
        profile ??= GardeVoSourceEndpointCatalog.LocalDevelopmentEnabled
            ? GardeVoSourceEndpointCatalog.NzLocalDevelopment
            : GardeVoSourceEndpointCatalog.ProductionProfiles[0];

        var title = new TextBlock { Text = "Import from GardeVo", FontSize = 22, FontWeight = FontWeight.Bold };
        var subtitle = new TextBlock
        {
            Text = "Sign in securely, choose a GardeVo/Xero organisation, then download its latest verified audited data pack.",
            TextWrapping = TextWrapping.Wrap
        };
        // Replaced by the state after a successful sign-in.
        var accountStatus = new TextBlock { Text = "Not signed in", TextWrapping = TextWrapping.Wrap };
        var organisationPicker = new ComboBox
        {
            ItemsSource = organisations,
            IsEnabled = false,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            PlaceholderText = "Choose an organisation"
        };
        // The initial note is overwritten by SetBusy messages, progress stages and errors.
        var operationStatus = new TextBlock
        {
            Text = "Your GardeVo password and MFA remain in the system browser.",
            TextWrapping = TextWrapping.Wrap
        };
        // Indeterminate and hidden until SetBusy(true) shows it during a network call.
        var progressBar = new ProgressBar { IsIndeterminate = true, IsVisible = false, Height = 4 };
        var signInButton = new Button { Content = "Sign in with GardeVo", HorizontalAlignment = HorizontalAlignment.Left, Padding = new Thickness(14, 8) };
        // Starts disabled; SetBusy and the selection handler enable it only after sign-in and with
        // an organisation selected.
        var importButton = new Button
        {
            Content = "Download & Import Audited Pack",
            IsEnabled = false,
            HorizontalAlignment = HorizontalAlignment.Right,
            Padding = new Thickness(14, 8)
        };
        var cancelButton = new Button { Content = "Cancel", HorizontalAlignment = HorizontalAlignment.Right, Padding = new Thickness(14, 8) };

        // The state gets the same control instances placed in the layout below, so its handlers
        // change what is on screen.
        var state = new GardeVoImportDialogState
        {
            ImportButton = importButton,
            OrganisationPicker = organisationPicker,
            CancellationToken = cancellationToken,
            Organisations = organisations,
            AccountStatus = accountStatus,
            OperationStatus = operationStatus,
            Dialog = dialog,
            ProgressBar = progressBar,
            SignInButton = signInButton,
            CancelButton = cancelButton,
            Profile = profile,
            GardeVoPartnerImportService = new(profile.ApiBaseUri)
        };
        // Handlers are attached only after the state is fully initialized, because each of them
        // reads its fields.
        organisationPicker.SelectionChanged += state.OrganisationPicker_SelectionChanged;
        signInButton.Click += state.SignInButton_Click;
        importButton.Click += state.ImportButton_Click;
        cancelButton.Click += state.CancelButton_Click;

        // A three-row grid with auto, star and auto rows keeps the title at the top, the cards in
        // the stretching middle and the buttons at the bottom.
        dialog.Content = new Border
        {
            Padding = new Thickness(26),
            Child = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,*,Auto"),
                Children =
                {
                    new StackPanel
                    {
                        Spacing = 8,
                        Children = { title, subtitle }
                    },
                    new StackPanel
                    {
                        [Grid.RowProperty] = 1,
                        Spacing = 16,
                        Margin = new Thickness(0, 24, 0, 20),
                        Children =
                        {
                            new Border
                            {
                                Classes = { "card" },
                                Padding = new Thickness(16),
                                Child = new StackPanel
                                {
                                    Spacing = 10,
                                    Children =
                                    {
                                        new TextBlock { Text = "GardeVo account", FontWeight = FontWeight.Bold },
                                        accountStatus,
                                        signInButton
                                    }
                                }
                            },
                            new Border
                            {
                                Classes = { "card" },
                                Padding = new Thickness(16),
                                Child = new StackPanel
                                {
                                    Spacing = 10,
                                    Children =
                                    {
                                        new TextBlock { Text = "Xero organisation", FontWeight = FontWeight.Bold },
                                        organisationPicker
                                    }
                                }
                            },
                            operationStatus,
                            progressBar
                        }
                    },
                    new StackPanel
                    {
                        [Grid.RowProperty] = 2,
                        Orientation = Orientation.Horizontal,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Spacing = 10,
                        Children = { cancelButton, importButton }
                    }
                }
            }
        };

        // Completes only when the dialog closes, whether by successful import, cancel or the
        // window's close button.
        await dialog.ShowDialog(this);
        // A cancelled token wins over any result, so a completed import is discarded if the token
        // was cancelled while the dialog was open.
        return cancellationToken.IsCancellationRequested ? null : state.Result;
    }

    /// <summary>
    /// Keeps one id per user profile in a text file under the application data folder, creating the
    /// folder when needed. A stored id is reused when it parses and is not the empty Guid.
    /// Otherwise a fresh one is written in the hyphenated D format, replacing a missing or
    /// unreadable file.
    /// </summary>
    private static Guid GetOrCreateQuareVikClientInstanceId()
    {
        var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GardeVo", "QuareVik");
        var path = Path.Combine(directory, "client-instance-id.txt");
        if (File.Exists(path) && Guid.TryParse(File.ReadAllText(path), out var existing) && existing != Guid.Empty)
        {
            return existing;
        }

        Directory.CreateDirectory(directory);
        var value = Guid.NewGuid();
        File.WriteAllText(path, value.ToString("D"));
        return value;
    }

    /// <summary>
    /// Shows the message with a single OK button, which closes the dialog through the helper and
    /// does nothing else.
    /// </summary>
    private async Task ShowBatchImportErrorAsync(string message)
    {
        var dialog = new Window
        {
            Title = "Batch Import",
            Width = 460,
            Height = 210,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new Border
            {
                Padding = new Avalonia.Thickness(22),
                Background = Avalonia.Media.Brushes.White,
                Child = new StackPanel
                {
                    Spacing = 14,
                    Children =
                    {
                        new TextBlock { Text = "Batch import source could not be opened", FontSize = 18, FontWeight = Avalonia.Media.FontWeight.Bold, Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#111827")) },
                        new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#475569")) },
                        DialogButtons("OK", () => { })
                    }
                }
            }
        };
        await dialog.ShowDialog(this);
    }

    private async Task<IReadOnlyList<PickedSectionImportFile>> PickCsvSectionFilesAsync(CancellationToken cancellationToken)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Import CSV Sections",
            AllowMultiple = true,
            FileTypeFilter =
            [
                new FilePickerFileType("CSV section files")
                {
                    Patterns = ["*.csv"],
                    MimeTypes = ["text/csv"],
                    AppleUniformTypeIdentifiers = ["public.comma-separated-values-text"]
                },
                FilePickerFileTypes.All
            ]
        });
        // Both section pickers share the same stream-opening step, differing only in title and
        // file filter.
        return await PickSectionImportFilesAsync(files, cancellationToken);
    }

    private async Task<IReadOnlyList<PickedSectionImportFile>> PickXmlSectionFilesAsync(CancellationToken cancellationToken)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Import XML Sections",
            AllowMultiple = true,
            FileTypeFilter =
            [
                new FilePickerFileType("XML section files")
                {
                    Patterns = ["*.xml"],
                    MimeTypes = ["application/xml", "text/xml"],
                    AppleUniformTypeIdentifiers = ["public.xml"]
                },
                FilePickerFileTypes.All
            ]
        });
        return await PickSectionImportFilesAsync(files, cancellationToken);
    }

    private static async Task<IReadOnlyList<PickedSectionImportFile>> PickSectionImportFilesAsync(
        IReadOnlyList<IStorageFile> files,
        CancellationToken cancellationToken)
    {
        // Nothing is opened when the picker was dismissed or the token is already cancelled; the
        // caller gets an empty list.
        if (files.Count == 0 || cancellationToken.IsCancellationRequested)
        {
            return Array.Empty<PickedSectionImportFile>();
        }

        var pickedFiles = new List<PickedSectionImportFile>();
        foreach (var file in files)
        {
            // Streams open one after another and are returned open, in pick order, so the receiver
            // must dispose them.
            var stream = await file.OpenReadAsync();
            pickedFiles.Add(new PickedSectionImportFile(file.Name, stream));
        }
        return pickedFiles;
    }

    private async Task<Stream?> PickCsvDestinationAsync(string suggestedFileName, CancellationToken cancellationToken)
    {
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Export CSV",
            SuggestedFileName = suggestedFileName,
            DefaultExtension = "csv",
            FileTypeChoices =
            [
                new FilePickerFileType("CSV file")
                {
                    Patterns = ["*.csv"],
                    MimeTypes = ["text/csv"],
                    AppleUniformTypeIdentifiers = ["public.comma-separated-values-text"]
                }
            ]
        });
        // Cancellation is checked after the picker returns, so a token cancelled while the picker
        // was open yields null and no stream is opened, even if a file was chosen.
        if (file is null || cancellationToken.IsCancellationRequested)
        {
            return null;
        }

        return await file.OpenWriteAsync();
    }

    private async Task<Stream?> PickJsonDestinationAsync(string suggestedFileName, CancellationToken cancellationToken)
    {
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Export Saved Searches",
            SuggestedFileName = suggestedFileName,
            DefaultExtension = "json",
            FileTypeChoices =
            [
                new FilePickerFileType("JSON file")
                {
                    Patterns = ["*.json"],
                    MimeTypes = ["application/json"],
                    AppleUniformTypeIdentifiers = ["public.json"]
                }
            ]
        });
        if (file is null || cancellationToken.IsCancellationRequested)
        {
            return null;
        }
        return await file.OpenWriteAsync();
    }

    /// <summary>
    /// Builds the filter from the extension, so "md" gives a filter named "MD file" with the
    /// pattern "*.md".
    /// </summary>
    private async Task<Stream?> PickDocumentDestinationAsync(
        string suggestedFileName,
        string title,
        string extension,
        string mimeType,
        CancellationToken cancellationToken)
    {
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = title,
            SuggestedFileName = suggestedFileName,
            DefaultExtension = extension,
            FileTypeChoices =
            [
                new FilePickerFileType(extension.ToUpperInvariant() + " file")
                {
                    Patterns = ["*." + extension],
                    MimeTypes = [mimeType],
                    AppleUniformTypeIdentifiers = extension switch
                    {
                        "md" => ["net.daringfireball.markdown"],
                        "txt" => ["public.plain-text"],
                        "nxgprotected" => ["public.json"],
                        _ => ["public.data"]
                    }
                }
            ]
        });
        if (file is null || cancellationToken.IsCancellationRequested)
        {
            return null;
        }
        return await file.OpenWriteAsync();
    }

    /// <summary>
    /// Shows a masked passphrase prompt. Export returns the box text as entered, possibly empty;
    /// Cancel or closing the window returns null.
    /// </summary>
    private async Task<string?> RequestProtectedExportPassphraseAsync(CancellationToken cancellationToken)
    {
        if (cancellationToken.IsCancellationRequested)
        {
            return null;
        }
        // Set by the button callbacks, which run before the helper closes the window, so it holds
        // the final choice once ShowDialog returns.
        string? dialogResult = null;
        var passphrase = new TextBox { PasswordChar = '*', Watermark = "Export passphrase", MinWidth = 320 };
        var dialog = new Window
        {
            Title = "Protected Export Passphrase",
            Width = 420,
            Height = 190,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new StackPanel
            {
                Margin = new Thickness(18),
                Spacing = 12,
                Children =
                {
                    new TextBlock { Text = "Enter a passphrase for this protected export.", TextWrapping = TextWrapping.Wrap },
                    passphrase,
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Spacing = 8,
                        Children =
                        {
                            Button("Cancel", () => dialogResult = null),
                            Button("Export", () => dialogResult = passphrase.Text)
                        }
                    }
                }
            }
        };
        await dialog.ShowDialog(this);
        return cancellationToken.IsCancellationRequested ? null : dialogResult;
    }

    /// <summary>
    /// The box starts with the current name. Save returns the text as typed, with no trimming or
    /// empty check, while Cancel, closing the window or a cancelled token returns null.
    /// </summary>
    private async Task<string?> RequestWorkspaceNameAsync(string title, string currentName, CancellationToken cancellationToken)
    {
        if (cancellationToken.IsCancellationRequested)
        {
            return null;
        }
        string? dialogResult = null;
        var name = new TextBox { Text = currentName, Watermark = "Workspace name", MinWidth = 340 };
        var dialog = new Window
        {
            Title = title,
            Width = 460,
            Height = 190,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new StackPanel
            {
                Margin = new Thickness(18),
                Spacing = 12,
                Children =
                {
                    new TextBlock { Text = "Name this workspace.", TextWrapping = TextWrapping.Wrap },
                    name,
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Spacing = 8,
                        Children =
                        {
                            Button("Cancel", () => dialogResult = null),
                            Button("Save", () => dialogResult = name.Text)
                        }
                    }
                }
            }
        };
        await dialog.ShowDialog(this);
        return cancellationToken.IsCancellationRequested ? null : dialogResult;
    }
}
