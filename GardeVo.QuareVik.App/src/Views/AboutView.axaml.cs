/*
 * About page code-behind that moves the license text box's caret to the start when it opens.
 */
using Avalonia.Interactivity;

namespace GardeVo.QuareVik.App.Views;

public partial class AboutView : UserControl
{
    public AboutView()
    {
        InitializeComponent();
    }

    private void LicenseOpened(object? sender, RoutedEventArgs e)
    {
        ((TextBox?)sender)?.CaretToStart();
    }
}
