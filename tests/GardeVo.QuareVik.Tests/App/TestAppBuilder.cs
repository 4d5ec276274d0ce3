using Avalonia;
using Avalonia.Headless;
using GardeVo.QuareVik.Tests.App;

[assembly: AvaloniaTestApplication(typeof(TestAppBuilder))]

namespace GardeVo.QuareVik.Tests.App;

/// <summary>
/// The headless application [AvaloniaFact] tests run on: the program's App with its App.axaml,
/// without its start, which refuses any lifetime but the classic desktop one.
/// </summary>
public sealed class TestAppBuilder
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<TestApplication>()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

public sealed class TestApplication : global::GardeVo.QuareVik.App.App
{
    public override void OnFrameworkInitializationCompleted()
    {
    }
}
