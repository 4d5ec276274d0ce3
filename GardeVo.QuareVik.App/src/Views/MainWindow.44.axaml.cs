/*
 * Builds, in code, a card control that shows a titled list of facts about a record. Its bindings
 * read the Title and Facts properties of whatever data context the card inherits. Each item in
 * Facts is rendered as a row by the second method, and that row binds Label and Value. Brushes are
 * looked up by resource key, so they follow changes to those resources.
 */
using System.Runtime.CompilerServices;
using global::Avalonia;
using global::Avalonia.Controls;
using global::Avalonia.Controls.Templates;
using global::Avalonia.Data;
using global::Avalonia.Media;
using GardeVo.QuareVik.App.ViewModels;

namespace GardeVo.QuareVik.App.Views;

public partial class MainWindow : Window
{
    private static Control BuildDesignedRecordSectionCard()
    {
        var card = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(14),
            Margin = new Thickness(0, 0, 0, 10)
        };
        // Binding to a resource observable, rather than reading the resource once, lets the brush
        // update when the resource value changes.
        card.Bind(Border.BackgroundProperty, card.GetResourceObservable("QuareVikPanelElevated"));
        card.Bind(Border.BorderBrushProperty, card.GetResourceObservable("QuareVikCardBorder"));

        var content = new StackPanel { Spacing = 10 };
        card.Child = content;

        var title = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.Bold
        };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        title.Bind(TextBlock.ForegroundProperty, title.GetResourceObservable("QuareVikMutedText"));
        content.Children.Add(title);

        var facts = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<DesignedRecordFactViewModel>((_, _) => BuildDesignedRecordFactRow())
        };
        facts.Bind(ItemsControl.ItemsSourceProperty, new Binding("Facts"));
        content.Children.Add(facts);

        return card;
    }

    private static Control BuildDesignedRecordFactRow()
    {
        var row = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(0, 6, 0, 6)
        };
        row.Bind(Border.BorderBrushProperty, row.GetResourceObservable("QuareVikCardBorder"));

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("170,*"),
            ColumnSpacing = 12
        };
        row.Child = grid;

        var label = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.Bold,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        label.Bind(TextBlock.ForegroundProperty, label.GetResourceObservable("QuareVikMutedText"));
        grid.Children.Add(label);

        var value = new TextBlock
        {
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap
        };
        // The label has no column set, so it stays in column 0.
        Grid.SetColumn(value, 1);
        value.Bind(TextBlock.TextProperty, new Binding("Value"));
        value.Bind(TextBlock.ForegroundProperty, value.GetResourceObservable("QuareVikText"));
        grid.Children.Add(value);

        return row;
    }
}
