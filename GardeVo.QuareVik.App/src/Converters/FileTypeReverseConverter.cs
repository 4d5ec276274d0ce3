/*
 * Negates a bool binding value. Anything that is not a bool yields DoNothing, so the target keeps
 * its current value, and converting back is a no-op.
 */
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;

namespace GardeVo.QuareVik.App.Converters;

public class FileTypeReverseConverter : IValueConverter
{
    /// <inheritdoc />
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not bool isVisualizer)
        {
            return BindingOperations.DoNothing;
        }
        return !isVisualizer;
    }

    object IValueConverter.ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        BindingOperations.DoNothing;
}
