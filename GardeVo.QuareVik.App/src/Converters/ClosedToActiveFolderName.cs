/*
 * Multi-binding converter that turns a tree item type and a closed flag into a folder icon key. It
 * needs exactly two values. It yields DoNothing unless the first value is Folder and the second is
 * a bool, so non-folder items keep their existing icon.
 */
using Avalonia.Data.Converters;
using GardeVo.QuareVik.Storage.FileItems;

namespace GardeVo.QuareVik.App.Converters;

public class ClosedToActiveFolderName : IMultiValueConverter
{
    public object Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
    {
        if (values.Count != 2)
        {
            return BindingOperations.DoNothing;
        }

        if (values[0] is not TreeItemType type ||
            values[1] is not bool closed ||
            type != TreeItemType.Folder)
        {
            return BindingOperations.DoNothing;
        }

        return closed ? "ClosedFolder" : "OpenFolder";
    }

    public object[] ConvertBack(object? value, Type[] targetTypes, object? parameter, CultureInfo culture)
    {
        return [BindingOperations.DoNothing];
    }
}
