/*
 * Builds a check box whose ticked state follows and updates the data context's
 * IsRunScheduleEnabled flag, with a label taken from the Translations.RowInsert text.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using GardeVo.QuareVik.App.ViewModels.FileController;

namespace GardeVo.QuareVik.App.Views;

public partial class MainWindow : Window
{
    private partial class XamlClosure_4
    {
        public static object Build_21(IServiceProvider e)
        {
            var checkBox = new CheckBox();
            // TwoWay makes a click write the new value back to the flag.
            checkBox.Bind(ToggleButton.IsCheckedProperty,
                new Binding(nameof(ManageRunSchedulesViewModel.IsRunScheduleEnabled)) { Mode = BindingMode.TwoWay });
            // OneWay lets text changes flow only from the source to the label.
            checkBox.Bind(ContentControl.ContentProperty,
                new Binding("Translations.RowInsert") { Mode = BindingMode.OneWay });
            ((Layoutable)checkBox).Margin = new Thickness(0, 0, 12, 4);
            return checkBox;
        }
    }
}
