/*
 * Turns a bool binding value into "Editor" for true or "Viewer" for false. Non-bool input yields
 * DoNothing, which leaves the target unchanged, and converting back also does nothing.
 */
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;

namespace GardeVo.QuareVik.App.Converters;

public class EditorOrViewerValueConverter : IValueConverter
{
    /// <inheritdoc />
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not bool isEditor)
        {
            return BindingOperations.DoNothing;
        }

        return isEditor ? "Editor" : "Viewer";
    }

    object IValueConverter.ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        BindingOperations.DoNothing;
}
