using GardeVo.QuareVik.Storage.Persistence;
using GardeVo.QuareVik.Storage.Services;
using Microsoft.Extensions.DependencyInjection;

namespace GardeVo.QuareVik.Storage.Configuration;

public static class StorageServiceCollectionExtensions
{
    public static IServiceCollection AddQuareVikStorage(this IServiceCollection services)
    {
        services.AddSingleton<IApplicationDataStartupCheck, ApplicationDataStartupCheck>();
        services.AddSingleton<IDatabaseStartupMigration, WorkspaceSchemaMigration>();
        return services;
    }
}
