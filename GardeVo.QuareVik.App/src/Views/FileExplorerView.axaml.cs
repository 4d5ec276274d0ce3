/*
 * Code-behind that turns the explorer view model's icon tooltip flag on and off as the pointer
 * enters and leaves an icon. Both handlers mark the event handled, even when the sender's data
 * context is not that view model.
 */
using GardeVo.QuareVik.App.ViewModels.Tabs;

namespace GardeVo.QuareVik.App.Views;

public partial class FileExplorerView : UserControl
{
    public FileExplorerView()
    {
        InitializeComponent();
    }

    private void OnIconPointerEntered(object? sender, Avalonia.Input.PointerEventArgs e)
    {
        if (sender is StyledElement { DataContext: FileExplorerViewModel vm })
        {
            vm.IsIconToolTipEnabled = true;
        }

        e.Handled = true;
    }

    private void OnIconPointerExited(object? sender, Avalonia.Input.PointerEventArgs e)
    {
        if (sender is StyledElement { DataContext: FileExplorerViewModel vm })
        {
            vm.IsIconToolTipEnabled = false;
        }

        e.Handled = true;
    }
}
