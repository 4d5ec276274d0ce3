using Avalonia.Interactivity;

namespace GardeVo.QuareVik.App.Views;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Link clicks go through the shared GardeVo.OnLinkClick handler.
    /// </summary>
    private void OnWebClick(object? sender, RoutedEventArgs e)
    {
        GardeVo.OnLinkClick(sender, e);
    }
}
