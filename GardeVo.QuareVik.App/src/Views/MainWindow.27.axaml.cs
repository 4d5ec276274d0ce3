/*
 * Builds a new five-column row on each call, with text taken from bindings to Title, Subtitle,
 * Income, Expense and Balance on the row's data context. Title and subtitle stack in the first
 * column, the three amounts sit right-aligned in the last three, and the star column between them
 * stays empty.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace GardeVo.QuareVik.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Creates new controls every time, because an Avalonia control can have only one parent, so
    /// one row cannot be placed in two containers.
    /// </summary>
    private static Grid BuildSummaryRow()
    {
        // Column 1 is star-sized and empty, so it takes all leftover width and pushes the three
        // fixed 120-pixel amount columns to the right edge.
        var rootGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(100.0, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(1.0, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(120.0, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(120.0, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(120.0, GridUnitType.Pixel))
            },
            Margin = new Thickness(0.0, 0.0, 0.0, 7.0)
        };

        var header = new StackPanel
        {
            Spacing = 1.0
        };

        var titleText = new TextBlock
        {
            FontSize = 13.0,
            FontWeight = FontWeight.SemiBold,
            Foreground = new ImmutableSolidColorBrush(0xFF111827u)
        };
        titleText.Bind(TextBlock.TextProperty, new Binding("Title"));
        header.Children.Add(titleText);

        var subtitleText = new TextBlock
        {
            FontSize = 11.0,
            Foreground = new ImmutableSolidColorBrush(0xFF6B7280u),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        subtitleText.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
        header.Children.Add(subtitleText);

        // No column is set, so the header stays in column 0 and gets only 100 pixels, which is why
        // the subtitle trims with an ellipsis.
        rootGrid.Children.Add(header);

        var incomeText = new TextBlock
        {
            FontSize = 12.0,
            Foreground = new ImmutableSolidColorBrush(0xFF166534u),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Right alignment in fixed-width columns makes figures end at the same edge in rows of
        // equal width.
        Grid.SetColumn(incomeText, 2);
        incomeText.Bind(TextBlock.TextProperty, new Binding("Income"));
        rootGrid.Children.Add(incomeText);

        var expenseText = new TextBlock
        {
            FontSize = 12.0,
            Foreground = new ImmutableSolidColorBrush(0xFFB91C1Cu),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(expenseText, 3);
        expenseText.Bind(TextBlock.TextProperty, new Binding("Expense"));
        rootGrid.Children.Add(expenseText);

        var balanceText = new TextBlock
        {
            FontSize = 12.0,
            FontWeight = FontWeight.Bold,
            Foreground = new ImmutableSolidColorBrush(0xFF111827u),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(balanceText, 4);
        balanceText.Bind(TextBlock.TextProperty, new Binding("Balance"));
        rootGrid.Children.Add(balanceText);

        return rootGrid;
    }
}
