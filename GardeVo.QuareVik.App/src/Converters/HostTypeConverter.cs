/*
 * Collapses host types for display. Voip, Avi and Aespa all show as Access, any other host type
 * passes through unchanged, and values that are not host types yield DoNothing.
 */
using Avalonia.Data.Converters;
using GardeVo.QuareVik.Storage.FileItems;

namespace GardeVo.QuareVik.App.Converters;

public class HostTypeConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not NetworkHostType netType)
        {
            return BindingOperations.DoNothing;
        }

        return netType switch
        {
            NetworkHostType.Voip or NetworkHostType.Avi or NetworkHostType.Aespa => NetworkHostType.Access,
            _ => netType
        };
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        BindingOperations.DoNothing;
}
