using Avalonia;
using Avalonia.Headless;
using Avalonia.Media;
using Avalonia.Themes.Fluent;
using GardeVo.QuareVik.Tests.App;

[assembly: AvaloniaTestApplication(typeof(TestAppBuilder))]

namespace GardeVo.QuareVik.Tests.App;

/// <summary>
/// The headless application [AvaloniaFact] tests run on: the Fluent theme and the brushes
/// App.axaml declares. The program's own App is not used, because it refuses any lifetime but
/// the classic desktop one.
/// </summary>
public sealed class TestAppBuilder
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<TestApplication>()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

public sealed class TestApplication : Application
{
    public override void Initialize()
    {
        Styles.Add(new FluentTheme());
        foreach (var (key, color) in new[] { ("QuareVikText", "#173F5F"), ("QuareVikMutedText", "#4A6175"), ("QuareVikSoftText", "#6B7F90"), ("QuareVikSubtlePanel", "#EEF3F8"), ("QuareVikCardBorder", "#D7E0EA") })
        {
            Resources[key] = new SolidColorBrush(Color.Parse(color));
        }
    }
}
