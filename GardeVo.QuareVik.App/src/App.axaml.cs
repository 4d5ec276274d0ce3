/*
 * Builds the dependency-injection container from layered configuration, then opens the main window
 * with its view model taken from that container. After the window is shown, two background tasks
 * start. The first runs the storage startup check and, only if that succeeds, the database
 * migration. The second, when enabled by an environment variable, polls until the window reports
 * its first paint. The static ServiceProvider is the state these steps share, so it must be
 * assigned before either task reads it.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using GardeVo.QuareVik.Import.Configuration;
using GardeVo.QuareVik.Storage.Services;
using GardeVo.QuareVik.Storage.Configuration;
using GardeVo.QuareVik.Storage.Persistence;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using GardeVo.QuareVik.Reports.Configuration;
using GardeVo.QuareVik.App.Configuration;
using GardeVo.QuareVik.Core.Configuration;
using GardeVo.QuareVik.Core.Services;
using ApplicationException = GardeVo.QuareVik.Core.Exceptions.ApplicationException;

namespace GardeVo.QuareVik.App;

/// <summary>
/// Application logic
/// </summary>
public class App : Application
{
    /// <summary>
    /// Assigned in OnFrameworkInitializationCompleted; RunStartupCheckAsync dereferences it with
    /// the null-forgiving operator, so it must be set before that method is called.
    /// </summary>
    internal static ServiceProvider? ServiceProvider;
 
    
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }
    
    /// <summary>
    /// Sets up dependency injection container
    /// </summary>
    internal static ServiceProvider InitContainer()
    {
        // Later sources override earlier ones for the same key: the required base JSON file (a
        // missing file throws), the optional Development file, environment variables, then
        // command-line arguments. Skip(1) drops the executable path that GetCommandLineArgs
        // returns first.
        var config = new ConfigurationBuilder()
            .AddJsonFile("appsettings.json", optional: false, reloadOnChange: false)
            .AddJsonFile("appsettings.Development.json", optional: true, reloadOnChange: false)
            .AddEnvironmentVariables()
            .AddCommandLine(Environment.GetCommandLineArgs().Skip(1).ToArray())
            .Build();
        
        var builder = new HostApplicationBuilder();
        // The builder's default sources are removed so that only the configuration built above
        // applies, rather than having the defaults layered in a second time.
        builder.Configuration.Sources.Clear();
        builder.Configuration.AddConfiguration(config);
        builder.AddSecureConfigurationDefaults();
        builder.Services.AddQuareVikCoreServices();
        builder.Services.AddQuareVikCoreConfiguration();
        builder.Services.AddQuareVikImport();
        builder.Services.AddQuareVikApp();
        builder.Services.AddQuareVikReports();
        builder.Services.AddQuareVikStorage();

        // Only the service collection is turned into a provider; no host is built or run here.
        return builder.Services.BuildServiceProvider();
    }
    
    public override void OnFrameworkInitializationCompleted()
    {
        ServiceProvider = InitContainer();
        
        // The container is already built when this check throws, so a non-desktop lifetime fails
        // after configuration has loaded.
        if (ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime desktop)
        {
            throw new ApplicationException("This application only supports desktop style application lifetime.");
        }

        // Setting DataContext after construction triggers MainWindow.OnDataContextChanged, which
        // attaches the window's picker and dialog callbacks to this view model.
        var window = new MainWindow
        {
            DataContext = ServiceProvider.GetRequiredService<ViewModels.MainWindowViewModel>()
        };
        window.Activate();
        window.Show();
        
        desktop.MainWindow = window;

        var startupLogger = ServiceProvider.GetRequiredService<ILoggerService>();
        // Fire-and-forget, so the UI is not blocked; the task catches and logs its own failures.
        _ = RunStartupCheckAsync(startupLogger);

        // Also fire-and-forget; it returns at once unless the launch-profile variable is set.
        _ = RunLaunchPerformanceProbeAsync(window, startupLogger);

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Logs main-thread time from app init to the first paint, when <c>QUAREVIK_LAUNCH_PROFILE=1</c> is set.
    /// </summary>
    private async Task RunLaunchPerformanceProbeAsync(MainWindow window, ILoggerService logger)
    {
        // Only the exact string "1" enables the probe; values such as "true" or "01" leave it off.
        if (Environment.GetEnvironmentVariable("QUAREVIK_LAUNCH_PROFILE") is not "1")
        {
            return;
        }

        logger.LogInformation("Launch: UI init completed (OnFrameworkInitializationCompleted).");

        // ms counts delay intervals rather than measured time, so the logged figure is
        // approximate: a paint seen on the fifth poll logs 80 ms.
        var ms = 0;
        while (true)
        {
            await Task.Delay(16);
            ms += 16;
            if (window.PerformanceMetrics.FirstPaintCompletedAt.HasValue)
            {
                logger.LogInformation(
                    "Launch: first paint at wall-clock ~{Ms} ms after init end (MainWindow.PerformanceMetrics)",
                    ms);

                break;
            }

            // The probe gives up after 120_000 counted ms, which is 7,500 polls of 16 ms.
            if (ms < 120_000)
            {
                continue;
            }

            logger.LogWarning("Launch: first paint not observed within 120 s.");
            return;
        }
    }
    
    /// <summary>
    /// Runs application data storage setup tasks in the background
    /// </summary>
    internal static async Task RunStartupCheckAsync(ILoggerService logger)
    {
        // The migration runs only after the storage check succeeds; a failed check is logged and
        // returns before the migration starts.
        try
        {
            var startupCheck = ServiceProvider!.GetRequiredService<IApplicationDataStartupCheck>();
            await startupCheck.RunAsync();
        }
        catch (Exception? exception)
        {
            logger.LogError(exception, "Application startup storage check failed.");
            return;
        }

        // A migration failure is logged and not rethrown, so the application keeps running.
        try
        {
            var databaseStartupMigration = ServiceProvider!.GetRequiredService<IDatabaseStartupMigration>();
            await databaseStartupMigration.RunAsync();
        }
        catch (Exception? exception)
        {
            logger.LogError(exception, "Application startup database migration failed.");
        }
    }
}
