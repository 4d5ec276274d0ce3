/*
 * Code-behind for the main window. When a MainWindowViewModel becomes its DataContext, the window
 * hands its own file-picker, dialog, shell and clipboard methods to the view model as delegates.
 * Until that happens, the view model's checks for null delegates keep those actions unavailable.
 * The window also keeps the view model's theme variant in sync, and it stamps the time of its
 * first render for App's launch probe.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using GardeVo.QuareVik.App.Services;
using GardeVo.QuareVik.App.ViewModels;

namespace GardeVo.QuareVik.App;

/// <summary>
/// Main Window
/// </summary>
public partial class MainWindow : Window
{
    private static readonly BatchImportSourceResolver BatchImportSourceResolver = new();

    internal MainWindow()
    {
        InitializeComponent();
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);

        // A null DataContext or any other type leaves every callback unattached.
        if (DataContext is not MainWindowViewModel viewModel)
        {
            return;
        }

        // The current theme is pushed now because OnPropertyChanged only reports later changes.
        viewModel.UpdateEffectiveThemeVariant(ActualThemeVariant);
        viewModel.PickXmlFileAsync = PickXmlFileAsync;
        viewModel.PickBatchXmlFilesAsync = PickBatchXmlFilesAsync;
        viewModel.PickBatchXmlFilesForModeAsync = PickBatchXmlFilesForModeAsync;
        viewModel.RequestImportWorkflowModeAsync = RequestImportWorkflowModeAsync;
        viewModel.ImportFromGardeVoAsync = RequestGardeVoImportAsync;
        viewModel.PickCsvSectionFilesAsync = PickCsvSectionFilesAsync;
        viewModel.PickXmlSectionFilesAsync = PickXmlSectionFilesAsync;
        viewModel.PickCsvDestinationAsync = PickCsvDestinationAsync;
        viewModel.PickJsonDestinationAsync = PickJsonDestinationAsync;
        viewModel.PickDocumentDestinationAsync = PickDocumentDestinationAsync;
        viewModel.PickZipDestinationAsync = PickZipDestinationAsync;
        viewModel.RequestProtectedExportPassphraseAsync = RequestProtectedExportPassphraseAsync;
        viewModel.ConfirmXmlImportPreviewAsync = ConfirmXmlImportPreviewAsync;
        viewModel.PickSavedSearchJsonFileAsync = PickSavedSearchJsonFileAsync;
        viewModel.PickProtectedPackageFileAsync = PickProtectedPackageFileAsync;
        viewModel.PickAttachmentFolderAsync = PickAttachmentFolderAsync;
        viewModel.PickWorkspaceDatabaseAsync = PickWorkspaceDatabaseAsync;
        viewModel.RequestWorkspaceNameAsync = RequestWorkspaceNameAsync;
        viewModel.ConfirmDeleteWorkspaceAsync = ConfirmDeleteWorkspaceAsync;
        viewModel.OpenLocalFileAsync = OpenLocalFileAsync;
        viewModel.RevealLocalFileAsync = RevealLocalFileAsync;
        viewModel.OpenExternalUriAsync = OpenExternalUriAsync;
        viewModel.CopyTextAsync = CopyTextAsync;
        // A quit request from the view model closes this window.
        viewModel.RequestQuitApplication = Close;
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        // Only theme-variant changes are forwarded, and only while a MainWindowViewModel is
        // attached.
        if (change.Property == ActualThemeVariantProperty && DataContext is MainWindowViewModel viewModel)
        {
            viewModel.UpdateEffectiveThemeVariant(ActualThemeVariant);
        }
    }

    /// <summary>
    /// Launch timings that App's launch profile reads.
    /// </summary>
    public WindowPerformanceMetrics PerformanceMetrics { get; } = new();

    public override void Render(DrawingContext context)
    {
        base.Render(context);
        // ??= assigns only on the first render and leaves later renders untouched, so the stored
        // value marks the first paint.
        PerformanceMetrics.FirstPaintCompletedAt ??= DateTimeOffset.Now;
    }
}

/// <summary>
/// Holder that App.RunLaunchPerformanceProbeAsync polls; the setter is internal, so only this
/// assembly can stamp the time.
/// </summary>
public sealed class WindowPerformanceMetrics
{
    /// <summary>Set once, when the window first renders.</summary>
    public DateTimeOffset? FirstPaintCompletedAt { get; internal set; }
}
