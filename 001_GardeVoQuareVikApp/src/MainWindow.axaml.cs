using Avalonia.Controls;
using Avalonia.Media;

namespace GardeVo.QuareVik.App;

/// <summary>
/// Main Window
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Internal, so only code in this assembly, such as App, creates the window.
    /// </summary>
    internal MainWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Launch timings that App's launch profile reads.
    /// </summary>
    public WindowPerformanceMetrics PerformanceMetrics { get; } = new();

    public override void Render(DrawingContext context)
    {
        base.Render(context);
        PerformanceMetrics.FirstPaintCompletedAt ??= DateTimeOffset.Now;
    }
}

public sealed class WindowPerformanceMetrics
{
    /// <summary>Set once, when the window first renders.</summary>
    public DateTimeOffset? FirstPaintCompletedAt { get; internal set; }
}
