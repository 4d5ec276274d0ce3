using Avalonia;
using Avalonia.Headless;
using Avalonia.Themes.Fluent;
using GardeVo.QuareVik.Tests.App;

[assembly: AvaloniaTestApplication(typeof(TestAppBuilder))]

namespace GardeVo.QuareVik.Tests.App;

/// <summary>
/// Headless Avalonia for [AvaloniaFact] tests: the Fluent theme the program uses, without App's
/// desktop start-up.
/// </summary>
public sealed class TestAppBuilder : Application
{
    public override void Initialize() => Styles.Add(new FluentTheme());

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<TestAppBuilder>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
