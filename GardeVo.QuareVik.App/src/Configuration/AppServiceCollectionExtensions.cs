/*
 * Registers the app's services with dependency injection: AddSecureConfigurationDefaults hands the
 * builder back unchanged, and AddQuareVikApp adds the story service and the main window view model
 * as singletons, returning the collection for chaining.
 */
using GardeVo.QuareVik.App.Services;
using GardeVo.QuareVik.App.ViewModels;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace GardeVo.QuareVik.App.Configuration;

public static class AppServiceCollectionExtensions
{
    /// <summary>The settings' defaults are those of appsettings.json; nothing is added to them.</summary>
    public static HostApplicationBuilder AddSecureConfigurationDefaults(this HostApplicationBuilder builder) => builder;

    public static IServiceCollection AddQuareVikApp(this IServiceCollection services)
    {
        // The factory takes IConfiguration from the container when the service is first resolved.
        services.AddSingleton<INarrativeAiStoryService>(provider => new NarrativeAiStoryService(provider.GetRequiredService<IConfiguration>()));
        services.AddSingleton<MainWindowViewModel>();
        return services;
    }
}
