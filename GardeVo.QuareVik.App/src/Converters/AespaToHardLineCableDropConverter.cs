/*
 * Binding converter that shows "N/A" for a null value or AespaDeviceType.None, and "1 Hard-line
 * Cable" for any other value, including values that are not device types. Converting back is a
 * no-op.
 */
using Avalonia.Data.Converters;

namespace GardeVo.QuareVik.App.Converters;

public class AespaToHardLineCableDropConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is null)
        {
            return "N/A";
        }

        if (value is AespaDeviceType aespaDeviceType && aespaDeviceType == AespaDeviceType.None)
        {
            return "N/A";
        }

        return "1 Hard-line Cable";
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        BindingOperations.DoNothing;
}
