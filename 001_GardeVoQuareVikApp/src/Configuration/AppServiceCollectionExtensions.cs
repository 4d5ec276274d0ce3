using GardeVo.QuareVik.App.Services;
using GardeVo.QuareVik.App.ViewModels;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace GardeVo.QuareVik.App.Configuration;

public static class AppServiceCollectionExtensions
{
    /// <summary>
    /// Settings whose name ends in "Endpoint" or "BaseUrl" may not be plain-HTTP addresses, except on
    /// this machine (loopback), so that tokens and report data never travel in plain text.
    /// </summary>
    public static HostApplicationBuilder AddSecureConfigurationDefaults(this HostApplicationBuilder builder)
    {
        foreach (var (key, value) in builder.Configuration.AsEnumerable())
        {
            if (string.IsNullOrWhiteSpace(value) ||
                !(key.EndsWith("Endpoint", StringComparison.OrdinalIgnoreCase) || key.EndsWith("BaseUrl", StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            if (Uri.TryCreate(value, UriKind.Absolute, out var uri) &&
                uri.Scheme == Uri.UriSchemeHttp && !uri.IsLoopback)
            {
                throw new InvalidOperationException($"Setting {key} must be an HTTPS address or a loopback address.");
            }
        }

        return builder;
    }

    public static IServiceCollection AddQuareVikApp(this IServiceCollection services)
    {
        services.AddSingleton<INarrativeAiStoryService>(provider => new NarrativeAiStoryService(provider.GetRequiredService<IConfiguration>()));
        services.AddSingleton<MainWindowViewModel>();
        return services;
    }
}
