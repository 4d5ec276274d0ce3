/*
 * Builds one clickable timeline row: a Button with the "row" and "timeline-row" classes whose
 * content is a four-column Grid of text blocks. Each text block binds to a property of the row's
 * own data context. The click command comes from the element named "Root", so the row can reach a
 * command that is not on its item. The serviceProvider argument is not read, and each call returns
 * a new Button tree.
 */
using System;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace GardeVo.QuareVik.App.Views;

public partial class MainWindow : Window
{
    private partial class XamlClosure_4
    {
        public static object Build_74(IServiceProvider serviceProvider)
        {
            var row = new Button();
            row.Classes.Add("row");
            row.Classes.Add("timeline-row");
            // The binding looks up the element named "Root" and reads the command from its
            // DataContext, because the row's own DataContext is the entry, not the object that
            // holds OpenTimelineEntryCommand.
            row.Bind(Button.CommandProperty, new Binding("DataContext.OpenTimelineEntryCommand") { ElementName = "Root" });
            // A Binding with no path yields the row's whole DataContext, so the command receives
            // the clicked entry itself.
            row.Bind(Button.CommandParameterProperty, new Binding());

            // The fixed columns take 72, 82 and 116 pixels, and the star column takes the rest.
            // For example, a 400-pixel row leaves 400-72-82-116 = 130 pixels for the title stack.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(72.0, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(1.0, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(82.0, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(116.0, GridUnitType.Pixel))
                }
            };
            row.Content = grid;

            var timeText = new TextBlock();
            // Grid.SetColumn is never called for this block, so it stays in column 0, the default.
            grid.Children.Add(timeText);
            timeText.Bind(TextBlock.TextProperty, new Binding("TimeLabel"));
            timeText.FontFamily = new FontFamily("monospace");
            timeText.FontSize = 12.0;
            timeText.FontWeight = FontWeight.Bold;
            timeText.Foreground = Brush.Parse("#111827");
            timeText.VerticalAlignment = VerticalAlignment.Center;

            var textStack = new StackPanel();
            grid.Children.Add(textStack);
            Grid.SetColumn(textStack, 1);
            textStack.Spacing = 1.0;

            var titleText = new TextBlock();
            textStack.Children.Add(titleText);
            titleText.Bind(TextBlock.TextProperty, new Binding("Title"));
            titleText.FontSize = 13.0;
            titleText.FontWeight = FontWeight.SemiBold;
            titleText.Foreground = Brush.Parse("#111827");
            // Ellipsis trimming cuts long titles off at the star column's width instead of letting
            // the text run past it; the subtitle does the same.
            titleText.TextTrimming = TextTrimming.CharacterEllipsis;

            var subtitleText = new TextBlock();
            textStack.Children.Add(subtitleText);
            subtitleText.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
            subtitleText.FontSize = 11.0;
            subtitleText.Foreground = Brush.Parse("#64748B");
            subtitleText.TextTrimming = TextTrimming.CharacterEllipsis;

            var infoText = new TextBlock();
            grid.Children.Add(infoText);
            Grid.SetColumn(infoText, 2);
            infoText.Bind(TextBlock.TextProperty, new Binding("Info"));
            infoText.FontSize = 12.0;
            infoText.Foreground = Brush.Parse("#334155");
            // Right alignment pushes the text to the right edge of its fixed-width column.
            infoText.HorizontalAlignment = HorizontalAlignment.Right;
            infoText.VerticalAlignment = VerticalAlignment.Center;

            var valueText = new TextBlock();
            grid.Children.Add(valueText);
            Grid.SetColumn(valueText, 3);
            valueText.Bind(TextBlock.TextProperty, new Binding("ValueLabel"));
            valueText.FontSize = 12.0;
            valueText.FontWeight = FontWeight.Bold;
            valueText.Foreground = Brush.Parse("#B91C1C");
            valueText.HorizontalAlignment = HorizontalAlignment.Right;
            valueText.VerticalAlignment = VerticalAlignment.Center;

            return row;
        }
    }
}
