/*
 * Shows "NULL" only for an AespaDeviceType other than None. Null, None, or a value of any other
 * type gives "N/A", and converting back does nothing.
 */
using Avalonia.Data.Converters;

namespace GardeVo.QuareVik.App.Converters;

public class AespaToHardLineProviderConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is AespaDeviceType aespaDeviceType && aespaDeviceType != AespaDeviceType.None
            ? "NULL"
            : "N/A";

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        BindingOperations.DoNothing;
}
