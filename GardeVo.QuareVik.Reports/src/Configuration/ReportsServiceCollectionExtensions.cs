using Microsoft.Extensions.DependencyInjection;

namespace GardeVo.QuareVik.Reports.Configuration;

public static class ReportsServiceCollectionExtensions
{
    public static IServiceCollection AddQuareVikReports(this IServiceCollection services)
    {
        return services;
    }
}
