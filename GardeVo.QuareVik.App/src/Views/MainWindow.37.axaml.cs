/*
 * Builds, in code, the control trees that display summary cards and a nested feature analysis.
 * Each builder returns a new tree whose text is bound by property name to whatever DataContext it
 * receives, so one tree serves any item it is given. The section's ItemsControl makes one
 * subsection tree per item in Subsections, and each subsection makes one bullet line per item in
 * Points, with each ItemsControl setting the item as the DataContext of its generated child.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using GardeVo.QuareVik.App.ViewModels;

namespace GardeVo.QuareVik.App.Views;

public partial class MainWindow : Window
{
    /// <summary>Summary card: small caption, headline value and a wrapped note.</summary>
    internal static Control BuildSummaryCard()
    {
        var panel = new StackPanel { Spacing = 4 };

        var caption = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.Bold,
            Foreground = new ImmutableSolidColorBrush(0xFF64748B)
        };
        // Binding names are resolved only when a DataContext arrives, not when the card is built,
        // so the compiler cannot check them against the view model.
        caption.Bind(TextBlock.TextProperty, new Binding("Label"));
        panel.Children.Add(caption);

        var value = new TextBlock
        {
            FontSize = 20,
            FontWeight = FontWeight.Bold,
            Foreground = new ImmutableSolidColorBrush(0xFF111827)
        };
        value.Bind(TextBlock.TextProperty, new Binding("Value"));
        panel.Children.Add(value);

        var note = new TextBlock
        {
            FontSize = 11,
            Foreground = new ImmutableSolidColorBrush(0xFF64748B),
            TextWrapping = TextWrapping.Wrap
        };
        note.Bind(TextBlock.TextProperty, new Binding("Detail"));
        panel.Children.Add(note);

        // A right margin of 10 and no left margin leave a gap only after the card, which spaces
        // cards that are placed in a row.
        return new Border
        {
            Background = new ImmutableSolidColorBrush(0xFFF8FAFC),
            BorderBrush = new ImmutableSolidColorBrush(0xFFE2E8F0),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12),
            Margin = new Thickness(0, 0, 10, 0),
            Child = panel
        };
    }

    /// <summary>Feature analysis section: title over its subsections, with a bottom rule.</summary>
    internal static Control BuildFeatureAnalysisSection()
    {
        var panel = new StackPanel { Spacing = 10 };

        var title = new TextBlock
        {
            FontWeight = FontWeight.Bold,
            FontSize = 15,
            Foreground = new ImmutableSolidColorBrush(0xFF111827),
            TextWrapping = TextWrapping.Wrap
        };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        panel.Children.Add(title);

        var subsections = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<FeatureAnalysisSubsectionViewModel>((_, _) => BuildFeatureAnalysisSubsection())
        };
        subsections.Bind(ItemsControl.ItemsSourceProperty, new Binding("Subsections"));
        panel.Children.Add(subsections);

        // Thickness(0,0,0,1) draws only the bottom edge, which forms the rule under the section.
        // Bottom padding keeps the last subsection clear of that rule.
        return new Border
        {
            BorderBrush = new ImmutableSolidColorBrush(0xFFE2E8F0),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(0, 0, 0, 14),
            Margin = new Thickness(0, 0, 0, 16),
            Child = panel
        };
    }

    /// <summary>Subsection heading followed by its bulleted points.</summary>
    private static Control BuildFeatureAnalysisSubsection()
    {
        var panel = new StackPanel
        {
            Spacing = 5,
            Margin = new Thickness(0, 0, 0, 10)
        };

        var heading = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            FontSize = 13,
            Foreground = new ImmutableSolidColorBrush(0xFF334155),
            TextWrapping = TextWrapping.Wrap
        };
        heading.Bind(TextBlock.TextProperty, new Binding("Title"));
        panel.Children.Add(heading);

        var points = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildBulletLine())
        };
        points.Bind(ItemsControl.ItemsSourceProperty, new Binding("Points"));
        panel.Children.Add(points);

        return panel;
    }

    /// <summary>One bullet point: marker in an auto column, wrapped text beside it.</summary>
    private static Control BuildBulletLine()
    {
        // Auto sizes the first column to the marker, and * gives the text the remaining width so
        // that it wraps to fit.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            ColumnSpacing = 8,
            Margin = new Thickness(0, 0, 0, 3)
        };

        grid.Children.Add(new TextBlock
        {
            Text = "•",
            Foreground = new ImmutableSolidColorBrush(0xFF991B1B),
            FontSize = 13
        });

        var text = new TextBlock
        {
            Foreground = new ImmutableSolidColorBrush(0xFF475569),
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap
        };
        // Without this the text would overlap the marker in column 0, which is the default column.
        Grid.SetColumn(text, 1);
        // A Binding with no path binds to the DataContext itself, so a string point shows its own
        // characters as the text.
        text.Bind(TextBlock.TextProperty, new Binding());
        grid.Children.Add(text);

        return grid;
    }
}
