/*
 * Tests the app's startup wiring with GARDEVO_QUAREVIK_APPDATA pointed at a fresh temp folder,
 * which is restored and deleted after each test. One test builds the real container and runs its
 * storage check and then its database migration, expecting a Workspaces folder under that root.
 * The other puts fakes into the static App.ServiceProvider and expects RunStartupCheckAsync to log
 * one error and skip the migration when the check throws. Sharing the ServerStubTests collection
 * keeps xUnit from running these tests alongside that collection's other tests.
 */
using GardeVo.QuareVik.App.ViewModels;
using GardeVo.QuareVik.Core.Services;
using GardeVo.QuareVik.Storage.Persistence;
using GardeVo.QuareVik.Storage.Services;
using GardeVo.QuareVik.Tests.Data;
using Microsoft.Extensions.DependencyInjection;
using QuareVikApp = GardeVo.QuareVik.App.App;

namespace GardeVo.QuareVik.Tests.App;

[Collection(nameof(ServerStubTests))]
public sealed class ProgramStartTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("quarevik-start-").FullName;
    /// <summary>
    /// Field initializers run before the constructor body, so this reads the old value before the
    /// constructor replaces it.
    /// </summary>
    private readonly string? _previousRoot = Environment.GetEnvironmentVariable("GARDEVO_QUAREVIK_APPDATA");

    public ProgramStartTests() => Environment.SetEnvironmentVariable("GARDEVO_QUAREVIK_APPDATA", _root);

    public void Dispose()
    {
        // A null previous value removes the variable again. ServiceProvider is cleared because the
        // second test sets it.
        Environment.SetEnvironmentVariable("GARDEVO_QUAREVIK_APPDATA", _previousRoot);
        QuareVikApp.ServiceProvider = null;
        Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public async Task TheProgramsContainer_ResolvesTheWindowsViewModel_AndItsStartupSteps()
    {
        // The using disposes the provider when the test ends.
        using var provider = QuareVikApp.InitContainer();

        Assert.NotNull(provider.GetRequiredService<MainWindowViewModel>());
        await provider.GetRequiredService<IApplicationDataStartupCheck>().RunAsync();
        await provider.GetRequiredService<IDatabaseStartupMigration>().RunAsync();
        // The folder appearing under the temp root is what ties the services to the environment
        // variable.
        Assert.True(Directory.Exists(Path.Combine(_root, "Workspaces")));
    }

    [Fact]
    public async Task AFailedStorageCheck_IsLogged_AndTheMigrationDoesNotRun()
    {
        var migration = new RecordingMigration();
        var logger = new RecordingLogger();
        // The test expects RunStartupCheckAsync to resolve the check and the migration from this
        // static provider.
        QuareVikApp.ServiceProvider = new ServiceCollection()
            .AddSingleton<IApplicationDataStartupCheck, FailingCheck>()
            .AddSingleton<IDatabaseStartupMigration>(migration)
            .BuildServiceProvider();

        // The await must not throw, so the IOException from the check has to be caught and logged
        // inside.
        await QuareVikApp.RunStartupCheckAsync(logger);

        Assert.False(migration.Ran);
        // Only the message is recorded, so this pins the exact text, not the exception.
        Assert.Equal("Application startup storage check failed.", Assert.Single(logger.Errors));
    }

    private sealed class FailingCheck : IApplicationDataStartupCheck
    {
        /// <summary>
        /// It throws when called instead of returning a faulted task, so the failure happens before
        /// any await.
        /// </summary>
        public Task RunAsync(CancellationToken cancellationToken = default) => throw new IOException("read-only");
    }

    private sealed class RecordingMigration : IDatabaseStartupMigration
    {
        public bool Ran { get; private set; }

        public Task RunAsync(CancellationToken cancellationToken = default)
        {
            Ran = true;
            return Task.CompletedTask;
        }
    }

    private sealed class RecordingLogger : ILoggerService
    {
        public List<string> Errors { get; } = [];

        public void LogInformation(string message, params object?[] args) { }

        public void LogWarning(string message, params object?[] args) { }

        /// <summary>
        /// Keeps the message alone and drops the exception and args.
        /// </summary>
        public void LogError(Exception? exception, string message, params object?[] args) => Errors.Add(message);
    }
}
