/*
 * Builds the main window and, in code, the two row templates it exposes: detail rows with a
 * personal-data badge and link rows with an open button. Both builders start from BuildRowFrame,
 * which returns a bordered three-column grid with the label and value already placed, then add
 * their own control in the last column. Every binding resolves against the row's data context,
 * except the button's command.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using GardeVo.QuareVik.App.ViewModels;

namespace GardeVo.QuareVik.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// One brush instance is shared by every badge instead of being allocated per row.
    /// </summary>
    private static readonly IBrush PiiBadgeBrush = new ImmutableSolidColorBrush(0xFFB91C1C);

    /// <summary>
    /// The template ignores both of its arguments, so each call builds a new control tree and the
    /// item reaches it only through DataContext bindings.
    /// </summary>
    internal static readonly FuncDataTemplate<object> DetailRowTemplate = new((_, _) => BuildDetailRow());
    internal static readonly FuncDataTemplate<object> LinkRowTemplate = new((_, _) => BuildLinkRow());

    public MainWindow()
    {
        InitializeComponent();
    }

    // Label/value row with a badge for personal data.
    private static Control BuildDetailRow()
    {
        var (border, grid) = BuildRowFrame();

        var piiBadge = new TextBlock
        {
            Text = "PII",
            FontSize = 10,
            FontWeight = FontWeight.Bold,
            Foreground = PiiBadgeBrush
        };
        Grid.SetColumn(piiBadge, 2);
        // The badge shows only when the row item's IsPii is true.
        piiBadge.Bind(Visual.IsVisibleProperty, new Binding("IsPii"));
        grid.Children.Add(piiBadge);

        return border;
    }

    // Label/value row with a button that opens the value as a link.
    private static Control BuildLinkRow()
    {
        var (border, grid) = BuildRowFrame();

        var openButton = new Button
        {
            Content = "Open URL",
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(openButton, 2);
        openButton.Classes.Add("command");
        // The row's DataContext is the item, so the command is looked up on the data context of
        // the element named Root instead.
        openButton.Bind(Button.CommandProperty, new Binding("DataContext.OpenUrlCommand") { ElementName = "Root" });
        // A binding with no path passes the whole row item as the command parameter.
        openButton.Bind(Button.CommandParameterProperty, new Binding());
        openButton.Bind(Visual.IsVisibleProperty, new Binding("IsUrl"));
        grid.Children.Add(openButton);

        return border;
    }

    private static (Border Border, Grid Grid) BuildRowFrame()
    {
        var border = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(0, 8, 0, 8)
        };
        border.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("QuareVikCardBorder"));

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("180,*,Auto"),
            ColumnSpacing = 12
        };
        border.Child = grid;

        // With no column set, the label sits in column 0, and longer text is cut with an ellipsis.
        var label = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.Bold,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        label.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("QuareVikMutedText"));
        grid.Children.Add(label);

        var value = new TextBlock
        {
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap
        };
        Grid.SetColumn(value, 1);
        value.Bind(TextBlock.TextProperty, new Binding("Value"));
        value.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("QuareVikText"));
        grid.Children.Add(value);

        // The grid is returned alongside the border so each caller can add its column-2 control.
        return (border, grid);
    }
}
