/*
 * Picks an icon key from a connection state: "ImageAlert" only for Invalid, and "Check" for every
 * other state. A value that is not a ConnectionState yields DoNothing.
 */
using Avalonia.Data.Converters;

namespace GardeVo.QuareVik.App.Converters;

public class IsValidVpnAppearanceConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not ConnectionState state)
        {
            return BindingOperations.DoNothing;
        }

        return state switch
        {
            ConnectionState.Invalid => "ImageAlert",
            _ => "Check"
        };

    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        BindingOperations.DoNothing;
}
