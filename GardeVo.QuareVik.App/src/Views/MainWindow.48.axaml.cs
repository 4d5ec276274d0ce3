/*
 * Builds the visual elements for items in the main window, with each static method returning a
 * new, unparented control tree. Build_137 makes a clickable timeline row whose text comes from the
 * item's properties and whose command comes from the element named Root. Build_138 makes a
 * horizontal panel, and Build_139 makes a fixed-width label.
 */
using System;

using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace GardeVo.QuareVik.App.Views;

public partial class MainWindow : Window
{
    private partial class XamlClosure_4
    {
        public static object Build_137(IServiceProvider e)
        {
            var row = new Button();
            row.Classes.Add("row");
            row.Classes.Add("timeline-row");
            // ElementName makes the path resolve against the Root element rather than the row's
            // item, so every row shares the command from Root's DataContext.
            row.Bind(Button.CommandProperty, new Binding("DataContext.OpenTimelineEntryCommand") { ElementName = "Root" });
            // An empty binding yields the row's own DataContext, so the command receives the
            // clicked item as its parameter.
            row.Bind(Button.CommandParameterProperty, new Binding());

            var grid = new Grid();
            row.Content = grid;
            // The fixed columns take 90 + 120 + 110 = 320 pixels, plus three gaps of 8 for 344
            // pixels in total; in a 600-pixel row the description column gets the remaining 256.
            grid.ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(90, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(120, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(110, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
            };
            grid.ColumnSpacing = 8;

            // Without Grid.SetColumn, the time text stays in column 0.
            var time = new TextBlock();
            grid.Children.Add(time);
            time.Bind(TextBlock.TextProperty, new Binding("TimeText"));
            time.FontSize = 11;
            // A dynamic resource lets the colour follow later changes to the resource.
            time.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("QuareVikSoftText"));
            time.VerticalAlignment = VerticalAlignment.Center;

            var primary = new StackPanel();
            grid.Children.Add(primary);
            Grid.SetColumn(primary, 1);
            primary.Spacing = 1;

            var primaryTitle = new TextBlock();
            primary.Children.Add(primaryTitle);
            primaryTitle.Bind(TextBlock.TextProperty, new Binding("PrimaryTitle"));
            primaryTitle.FontSize = 11;
            primaryTitle.FontWeight = FontWeight.Bold;
            // Ellipsis trimming keeps long titles inside the fixed 120-pixel column.
            primaryTitle.TextTrimming = TextTrimming.CharacterEllipsis;

            var primarySubtitle = new TextBlock();
            primary.Children.Add(primarySubtitle);
            primarySubtitle.Bind(TextBlock.TextProperty, new Binding("PrimarySubtitle"));
            primarySubtitle.FontSize = 9;
            primarySubtitle.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("QuareVikMutedText"));

            var secondary = new StackPanel();
            grid.Children.Add(secondary);
            Grid.SetColumn(secondary, 2);
            secondary.Spacing = 1;

            var secondaryTitle = new TextBlock();
            secondary.Children.Add(secondaryTitle);
            secondaryTitle.Bind(TextBlock.TextProperty, new Binding("SecondaryTitle"));
            secondaryTitle.FontSize = 10;
            secondaryTitle.FontWeight = FontWeight.Bold;
            secondaryTitle.TextTrimming = TextTrimming.CharacterEllipsis;

            var secondarySubtitle = new TextBlock();
            secondary.Children.Add(secondarySubtitle);
            secondarySubtitle.Bind(TextBlock.TextProperty, new Binding("SecondarySubtitle"));
            secondarySubtitle.FontSize = 10;
            secondarySubtitle.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("QuareVikMutedText"));
            secondarySubtitle.TextTrimming = TextTrimming.CharacterEllipsis;

            var description = new TextBlock();
            grid.Children.Add(description);
            Grid.SetColumn(description, 3);
            description.Bind(TextBlock.TextProperty, new Binding("Description"));
            description.FontSize = 11;
            // Wrapping in the star column makes long descriptions add height to the row instead of
            // being clipped.
            description.TextWrapping = TextWrapping.Wrap;

            return row;
        }

        public static object Build_138(IServiceProvider e)
        {
            var panel = new StackPanel();
            // Template priority sets orientation as a default, and a local value set on the panel
            // still overrides it.
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
            return panel;
        }

        public static object Build_139(IServiceProvider e)
        {
            var label = new TextBlock();
            label.Bind(TextBlock.TextProperty, new Binding("Label"));
            // The fixed width of 150 keeps the controls after each label aligned, and trimming
            // cuts longer labels with an ellipsis.
            label.Width = 150;
            label.FontSize = 11;
            label.FontWeight = FontWeight.Bold;
            label.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("QuareVikMutedText"));
            label.TextTrimming = TextTrimming.CharacterEllipsis;
            return label;
        }
    }
}
