using System.Collections.ObjectModel;

namespace GardeVo.QuareVik.App.Extensions;

/// <summary>
/// Provides extension methods for sorting generic lists.
/// </summary>
public static class SortingExtensions
{
    #region Invokers

    /// <summary>
    /// Sorts the provided list using the provided key.
    /// </summary>
    /// <param name="list">The list to sort.</param>
    /// <param name="keyName">The name of the key.</param>
    /// <param name="ascending">True if ascending, false if descending.</param>
    /// <typeparam name="T">The type of elements in the list.</typeparam>
    /// <returns>The sorted list.</returns>
    public static ObservableCollection<T> Sort<T>(
        this ObservableCollection<T> list,
        string keyName,
        bool ascending)
        where T : PropertyChangedViewModelBase
    {
        try
        {
            // The sorted order is copied into an array first. Without this the lazy ordering would
            // be re-evaluated while the moves below reorder the list.
            var sorted = ascending
                ? list.OrderBy(x => GetSortKey(x, keyName)).ToArray()
                : list.OrderByDescending(x => GetSortKey(x, keyName)).ToArray();

            // The list is reordered in place with Move, so bound views keep their items. After
            // step i, positions 0 to i match the sorted order. Example: [C,A,B] ascending moves A
            // to 0, giving [A,C,B], then B to 1, giving [A,B,C].
            for (var i = 0; i < sorted.Length; i++)
            {
                if (!list[i].Equals(sorted[i]))
                {
                    list.Move(list.IndexOf(sorted[i]), i);
                }
            }

            return list;
        }
        catch (Exception e)
        {
            Log.Error(e, "Error occurred when sorting.");
        }

        return [];
    }

    /// <summary>
    /// Sorts the provided list using the provided key.
    /// </summary>
    /// <param name="list">The list to sort.</param>
    /// <param name="keyName">The name of the key.</param>
    /// <param name="ascending">True if ascending, false if descending.</param>
    /// <typeparam name="T">The type of elements in the list.</typeparam>
    /// <returns>The sorted list.</returns>
    public static ObservableCollection<T> Sort<T>(
        this ObservableCollection<T> list,
        Enum? keyName,
        bool ascending)
        where T : PropertyChangedViewModelBase
    {
        // A null key leaves the list in its current order.
        if (keyName is null)
        {
            return list;
        }

        try
        {
            var sorted = ascending
                ? list.OrderBy(x => GetSortKey(x, keyName)).ToArray()
                : list.OrderByDescending(x => GetSortKey(x, keyName)).ToArray();

            for (var i = 0; i < sorted.Length; i++)
            {
                if (!list[i].Equals(sorted[i]))
                {
                    list.Move(list.IndexOf(sorted[i]), i);
                }
            }

            return list;
        }
        catch (Exception e)
        {
            Log.Error(e, "Error occurred when sorting.");
        }

        return [];
    }

    #endregion

    #region Getters

    /// <summary>
    /// Reads the public property whose name matches the enum member, so a member Name reads
    /// item.Name. A missing property gives null, which the default comparer orders before non-null
    /// keys. Both sorts keep throwOnError false, so a lookup error is logged and the item gets a
    /// null key.
    /// </summary>
    private static object? GetSortKey<T>(T item, Enum? key, bool throwOnError = false)
    {
        if (key is null)
        {
            return key;
        }

        try
        {
            var type = item.GetType();
            // A combined flags value prints as several names joined by commas, matches no
            // property, and therefore sorts as null.
            var prop = type.GetProperty(key.ToString());
            var targetValue = prop?.GetValue(item, null);

            return targetValue;
        }
        catch (Exception e)
        {
            Log.Error(e, "Error occurred getting a sorting key.");
            
            if (throwOnError)
            {
                throw;
            }
        }

        return null;
    }

    /// <summary>
    /// The same lookup by a plain property name. The match is case-sensitive, so "name" does not
    /// find Name.
    /// </summary>
    private static object? GetSortKey<T>(T item, string key, bool throwOnError = false)
    {
        try
        {
            var type = item.GetType();
            var prop = type.GetProperty(key);
            var targetValue = prop?.GetValue(item, null);

            return targetValue;
        }
        catch (Exception e)
        {
            Log.Error(e, "Error occurred getting a sorting key.");
            
            if (throwOnError)
            {
                throw;
            }
        }

        return null;
    }

    #endregion
}
