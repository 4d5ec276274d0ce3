/*
 * Builds one clickable row for a list of entries: a left-aligned button whose content is a
 * nine-column grid of text cells bound to the row item's properties. The button's command is found
 * on the data context of the element named "Root", and its parameter is the row item itself.
 * CreateCell makes the eight single-value cells, and the last column stacks a note above an
 * optional flag line.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace GardeVo.QuareVik.App.Views;

public partial class MainWindow : Window
{
    private partial class XamlClosure_4
    {
        public static object Build_63(IServiceProvider serviceProvider)
        {
            // The row's own data context is the item, so the command is reached through the named
            // element's DataContext instead.
            var commandBinding = new Binding("DataContext.OpenEntryCommand") { ElementName = "Root" };
            // Without a name scope from the provider, the binding keeps no scope; the weak
            // reference holds the scope without keeping it alive.
            if (serviceProvider?.GetService(typeof(INameScope)) is INameScope nameScope)
            {
                commandBinding.NameScope = new WeakReference<INameScope>(nameScope);
            }

            var button = new Button
            {
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 0, 0, 7),
                Padding = new Thickness(8, 8, 8, 8)
            };
            button.Bind(Button.CommandProperty, commandBinding);
            // An empty-path binding yields the current data context, so clicking passes the whole
            // row item to the command.
            button.Bind(Button.CommandParameterProperty, new Binding());

            // Columns 0, 1 and 4 to 7 are fixed at 620 pixels, plus eight 8-pixel gaps, for 684
            // pixels in all; what is left is split 1:1:2 among Party, Description and the detail
            // column.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("110,90,*,*,100,100,80,140,2*"),
                ColumnSpacing = 8
            };
            button.Content = grid;

            grid.Children.Add(CreateCell("Reference", 0, 0xFFB91C1C, bold: true));
            grid.Children.Add(CreateCell("Date", 1, 0xFF334155));
            grid.Children.Add(CreateCell("Party", 2, 0xFF111827, bold: true));
            grid.Children.Add(CreateCell("Description", 3, 0xFF334155));
            grid.Children.Add(CreateCell("Amount", 4, 0xFF64748B, alignRight: true));
            grid.Children.Add(CreateCell("Tax", 5, 0xFF64748B, alignRight: true));
            grid.Children.Add(CreateCell("Quantity", 6, 0xFF334155, alignRight: true));
            grid.Children.Add(CreateCell("Status", 7, 0xFF92400E));

            var detailPanel = new StackPanel
            {
                Spacing = 1,
                VerticalAlignment = VerticalAlignment.Center
            };
            // Column 8 is the 2* column, the widest flexible one.
            Grid.SetColumn(detailPanel, 8);
            grid.Children.Add(detailPanel);

            var noteText = new TextBlock
            {
                FontSize = 12,
                Foreground = new ImmutableSolidColorBrush(0xFF334155),
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            noteText.Bind(TextBlock.TextProperty, new Binding("Note"));
            detailPanel.Children.Add(noteText);

            var flagText = new TextBlock
            {
                FontSize = 10,
                FontWeight = FontWeight.Bold,
                Foreground = new ImmutableSolidColorBrush(0xFF166534),
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            flagText.Bind(TextBlock.TextProperty, new Binding("Flag"));
            // When HasFlag is false the flag line is hidden, so the panel shows only the note.
            flagText.Bind(Visual.IsVisibleProperty, new Binding("HasFlag"));
            detailPanel.Children.Add(flagText);

            return button;
        }

        private static TextBlock CreateCell(string path, int column, uint color, bool bold = false, bool alignRight = false)
        {
            var textBlock = new TextBlock
            {
                FontSize = 12,
                Foreground = new ImmutableSolidColorBrush(color),
                VerticalAlignment = VerticalAlignment.Center
            };
            if (bold)
            {
                textBlock.FontWeight = FontWeight.Bold;
            }
            // Right-aligned cells are never trimmed, while left-aligned cells end in an ellipsis
            // when the text is wider than their column.
            if (alignRight)
            {
                textBlock.HorizontalAlignment = HorizontalAlignment.Right;
            }
            else
            {
                textBlock.TextTrimming = TextTrimming.CharacterEllipsis;
            }
            textBlock.Bind(TextBlock.TextProperty, new Binding(path));
            // The index must fall within the grid's nine columns, 0 to 8.
            Grid.SetColumn(textBlock, column);
            return textBlock;
        }
    }
}
