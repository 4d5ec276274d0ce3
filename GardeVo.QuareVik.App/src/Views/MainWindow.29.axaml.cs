/*
 * Hands the window's DiffEditor to its MainWindowViewModel whenever the data context changes, then
 * runs ApplyHighlighting for that view model.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using GardeVo.QuareVik.App.ViewModels;

namespace GardeVo.QuareVik.App.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);

        // A null or different data context skips both steps, so nothing is wired.
        if (DataContext is not MainWindowViewModel viewModel)
        {
            return;
        }

        viewModel.SetEditor(DiffEditor);
        ApplyHighlighting(viewModel);
    }
}
