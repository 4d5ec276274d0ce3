/*
 * Builds a report column header from a property name and the config view model's HasPlan, HasHvac,
 * HasElectrical and HasWater flags. It needs exactly two values, of those two types and in that
 * order. Any mismatch, or a null result from GetColumnHeader, yields DoNothing so the column keeps
 * its current header.
 */
using Avalonia.Data.Converters;
using GardeVo.QuareVik.Storage.FileItems;

namespace GardeVo.QuareVik.App.Converters;

public class HeaderToDisplayNameConverter : IMultiValueConverter
{
    public object Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
    {
        if (values.Count != 2)
        {
            return BindingOperations.DoNothing;
        }
        
        if (values[0] is not NetworkReportPropertyName reportPropertyName)
        {
            return BindingOperations.DoNothing;
        }

        if (values[1] is not NetworkReportConfigViewModel reportViewModel)
        {
            return BindingOperations.DoNothing;
        }

        return reportPropertyName.GetColumnHeader(reportViewModel.HasPlan, 
                                                  reportViewModel.HasHvac, 
                                                  reportViewModel.HasElectrical, 
                                                  reportViewModel.HasWater) ?? BindingOperations.DoNothing;
    }

    public object[] ConvertBack(object? value, Type[] targetTypes, object? parameter, CultureInfo culture) =>
        [BindingOperations.DoNothing];
}
