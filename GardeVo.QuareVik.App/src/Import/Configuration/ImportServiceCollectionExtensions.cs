/*
 * AddQuareVikImport registers nothing and returns the same collection, so calls can still be
 * chained.
 */
using Microsoft.Extensions.DependencyInjection;

namespace GardeVo.QuareVik.Import.Configuration;

public static class ImportServiceCollectionExtensions
{
    public static IServiceCollection AddQuareVikImport(this IServiceCollection services)
    {
        return services;
    }
}
