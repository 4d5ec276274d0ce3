/*
 * Holds lists of included and excluded filter strings; disposing releases nothing.
 */
using GardeVo.QuareVik.App.Messages;

namespace GardeVo.QuareVik.App.ViewModels;

public sealed class FilterCollection : IDisposable
{
    public List<string> IncludedFilters { get; } = [];
    public List<string> ExcludedFilters { get; } = [];

    public void Dispose()
    {
    }
}
