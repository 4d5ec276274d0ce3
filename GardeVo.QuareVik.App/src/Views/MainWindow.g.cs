#pragma warning disable 1591
namespace GardeVo.QuareVik.App.Views
{
    public partial class MainWindow : Avalonia.Controls.Window
    {
        private partial class XamlClosure_4
        {
            public static object Build_62(System.IServiceProvider param)
            {
                var checkBox = new Avalonia.Controls.CheckBox();
                checkBox.Bind(
                    Avalonia.Controls.Primitives.ToggleButton.IsCheckedProperty,
                    new Avalonia.Data.Binding("ViewEditorMetadata"));
                checkBox.Bind(
                    Avalonia.Controls.ContentControl.ContentProperty,
                    new Avalonia.Data.Binding("View"));
                checkBox.Margin = new Avalonia.Thickness(0.0, 0.0, 12.0, 4.0);
                return checkBox;
            }
        }
    }
}
#pragma warning restore 1591
