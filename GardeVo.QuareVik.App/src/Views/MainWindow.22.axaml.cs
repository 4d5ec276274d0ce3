/*
 * Sets up the main window, with the editor view model bound to the whole window and a separate
 * view model bound to the report workspace panel.
 */
using Avalonia.Controls;
using GardeVo.QuareVik.App.ViewModels;
using GardeVo.QuareVik.Core.Reports;

namespace GardeVo.QuareVik.App.Views;

public partial class MainWindow : Window
{
    public MainWindow(CanonicalEditorViewModel viewModel)
        : this(viewModel, null)
    {
    }

    public MainWindow(CanonicalEditorViewModel viewModel, ReportWorkspaceViewModel? reportViewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        // With no report view model given, the workspace gets a preview instance rather than
        // inheriting the editor's context.
        ReportWorkspace.DataContext = reportViewModel ?? ReportWorkspaceViewModel.CreatePreview();
    }
}
