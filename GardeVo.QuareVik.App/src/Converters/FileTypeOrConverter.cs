/*
 * Acts as a logical OR over a multi-binding. It returns true when any bound value is a true bool,
 * and false otherwise, including for an empty list or non-bool values.
 */
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;

namespace GardeVo.QuareVik.App.Converters;

public class FileTypeOrConverter : IMultiValueConverter
{
    public object Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
    {
        if (values.Any(v => v is bool b && b))
        {
            return true;
        }
        return false;
    }

    public object[] ConvertBack(object? value, Type[] targetTypes, object? parameter, CultureInfo culture) =>
        [BindingOperations.DoNothing];
}
