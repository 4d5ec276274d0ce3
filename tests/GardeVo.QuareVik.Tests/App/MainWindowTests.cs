/*
 * Runs in a headless Avalonia app and checks two things. First, a MainWindow given a
 * MainWindowViewModel as its DataContext fills in every delegate hook of the view model for
 * pickers, dialogs and shell actions. Second, the XML import preview dialog for a file that is not
 * valid XML shows a single Cancel button, and clicking it completes the confirmation task with
 * false.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using GardeVo.QuareVik.App;
using GardeVo.QuareVik.App.ViewModels;
using GardeVo.QuareVik.Import;

namespace GardeVo.QuareVik.Tests.App;

public sealed class MainWindowTests
{
    [AvaloniaFact]
    public void WindowAppOpens_SetsEveryPickerAndDialogOfItsViewModel()
    {
        var viewModel = new MainWindowViewModel();
        // The window is never shown, so the assertion expects construction with the DataContext
        // alone to set the delegates.
        _ = new MainWindow { DataContext = viewModel };

        // The array is typed Delegate?, so an unset hook reaches Assert.NotNull as null, and
        // Assert.All reports every such entry.
        Assert.All(new Delegate?[]
        {
            viewModel.PickXmlFileAsync, viewModel.PickBatchXmlFilesAsync, viewModel.PickBatchXmlFilesForModeAsync,
            viewModel.RequestImportWorkflowModeAsync, viewModel.ImportFromGardeVoAsync, viewModel.PickCsvSectionFilesAsync,
            viewModel.PickXmlSectionFilesAsync, viewModel.PickCsvDestinationAsync, viewModel.PickJsonDestinationAsync,
            viewModel.PickDocumentDestinationAsync, viewModel.PickZipDestinationAsync, viewModel.RequestProtectedExportPassphraseAsync,
            viewModel.ConfirmXmlImportPreviewAsync, viewModel.PickSavedSearchJsonFileAsync, viewModel.PickProtectedPackageFileAsync,
            viewModel.PickAttachmentFolderAsync, viewModel.PickWorkspaceDatabaseAsync, viewModel.RequestWorkspaceNameAsync,
            viewModel.ConfirmDeleteWorkspaceAsync, viewModel.OpenLocalFileAsync, viewModel.RevealLocalFileAsync,
            viewModel.OpenExternalUriAsync, viewModel.CopyTextAsync, viewModel.RequestQuitApplication
        }, Assert.NotNull);
    }

    [AvaloniaFact]
    public async Task XmlPreviewOfAnInvalidFile_OffersOnlyCancel_AndIsNotConfirmed()
    {
        var viewModel = new MainWindowViewModel();
        var window = new MainWindow { DataContext = viewModel };
        // Unlike the first test, the window is shown, and the dialog it opens is then looked up
        // among its OwnedWindows.
        window.Show();

        // The task is not awaited here: it stays pending while the dialog is open and is awaited
        // only after the click.
        var confirmed = viewModel.ConfirmXmlImportPreviewAsync!(
            new XmlImportPreviewRequest("backup.xml", 2048, new XmlScanResult { IsValidXml = false, ErrorMessage = "Unexpected end of file." }),
            CancellationToken.None);
        // Assert.Single fails if no dialog or more than one opened.
        var buttons = Assert.Single(window.OwnedWindows).GetLogicalDescendants().OfType<Button>().ToList();

        Assert.Equal(["Cancel"], buttons.Select(button => button.Content));
        buttons[0].RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // WaitAsync bounds the wait, so a dialog that never completes fails the test with a
        // timeout instead of hanging it.
        Assert.False(await confirmed.WaitAsync(TimeSpan.FromSeconds(10)));
    }
}
