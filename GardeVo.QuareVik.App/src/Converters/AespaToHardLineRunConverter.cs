/*
 * Maps a device type or distance value to cable text. Null or None gives "N/A", an int picks the
 * cable by length, and any other value gives one cable.
 */
using Avalonia.Data.Converters;

namespace GardeVo.QuareVik.App.Converters;

public class AespaToHardLineRunConverter : IValueConverter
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

        if (value is int distance)
        {
            // The threshold is strict: 19 gives "1 Hard-line Cable", while 20 or more gives "25 ft
            // Hard-line Cable".
            return distance < 20 ? "1 Hard-line Cable" : "25 ft Hard-line Cable";
        }

        return "1 Hard-line Cable";
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        BindingOperations.DoNothing;
}
