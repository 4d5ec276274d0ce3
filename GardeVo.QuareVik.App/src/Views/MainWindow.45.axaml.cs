/*
 * Builds three row layouts for the main window in code: a six-column table row, a label-and-value
 * pair and a label-and-amount line. Each text is bound through CreateBinding, which wraps one
 * property descriptor from the XamlIlHelpers calls in a compiled binding to the row's data
 * context. Border and muted-text brushes are looked up by resource key through observables, so
 * they follow changes to those resources. CreateTableCell gives all table cells the same font size
 * and padding; each caller then adds its own wrapping, alignment or weight.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;
using GardeVo.QuareVik.App;

namespace GardeVo.QuareVik.App.Views;

public partial class MainWindow : Avalonia.Controls.Window
{
    private partial class XamlClosure_4
    {
        public static object Build_129(IServiceProvider e)
        {
            // The star weights add up to 7.2, so the first column gets 2.4 / 7.2, one third of the
            // free width, and the second gets 0.7 / 7.2, about a tenth.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("2.4*,0.7*,*,1.2*,0.9*,*")
            };

            var firstCell = CreateTableCell(CompiledAvaloniaXaml.XamlIlHelpers.hwp(), 0);
            // Wrapping lets long text raise the row height instead of being cut off at the column
            // edge.
            firstCell.TextWrapping = TextWrapping.Wrap;
            grid.Children.Add(firstCell);

            var secondCell = CreateTableCell(CompiledAvaloniaXaml.XamlIlHelpers.hwr(), 1);
            // Right alignment keeps the right edges of numbers in this column lined up from row to
            // row.
            secondCell.TextAlignment = TextAlignment.Right;
            grid.Children.Add(secondCell);

            var thirdCell = CreateTableCell(CompiledAvaloniaXaml.XamlIlHelpers.hwt(), 2);
            thirdCell.TextAlignment = TextAlignment.Right;
            grid.Children.Add(thirdCell);

            var fourthCell = CreateTableCell(CompiledAvaloniaXaml.XamlIlHelpers.hwv(), 3);
            fourthCell.TextWrapping = TextWrapping.Wrap;
            grid.Children.Add(fourthCell);

            var fifthCell = CreateTableCell(CompiledAvaloniaXaml.XamlIlHelpers.hwx(), 4);
            fifthCell.TextWrapping = TextWrapping.Wrap;
            grid.Children.Add(fifthCell);

            var lastCell = CreateTableCell(CompiledAvaloniaXaml.XamlIlHelpers.hwz(), 5);
            // The last column is both semi-bold and right-aligned, setting its value apart from
            // the other cells.
            lastCell.FontWeight = FontWeight.SemiBold;
            lastCell.TextAlignment = TextAlignment.Right;
            grid.Children.Add(lastCell);

            // A thickness of 0,1,0,0 draws only a one-pixel top edge around the whole grid.
            var border = new Border
            {
                BorderThickness = new Thickness(0, 1, 0, 0),
                Child = grid
            };
            // Binding to the resource observable instead of reading the brush once lets the edge
            // color follow later changes to that resource.
            border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("QuareVikCardBorder"));
            return border;
        }

        public static object Build_130(IServiceProvider e)
        {
            // The label column is fixed at 130 pixels and the value takes the rest, so values line
            // up across rows whatever the label length.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("130,*"),
                ColumnSpacing = 10,
                Margin = new Thickness(0, 0, 0, 7)
            };

            var label = new TextBlock
            {
                FontSize = 11,
                FontWeight = FontWeight.Bold
            };
            label.Bind(TextBlock.TextProperty, CreateBinding(CompiledAvaloniaXaml.XamlIlHelpers.hxf()));
            label.Bind(TextBlock.ForegroundProperty, label.GetResourceObservable("QuareVikMutedText"));
            grid.Children.Add(label);

            var value = new TextBlock
            {
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap
            };
            // The label stays in column 0 by default, so only the value needs a column set.
            Grid.SetColumn(value, 1);
            value.Bind(TextBlock.TextProperty, CreateBinding(CompiledAvaloniaXaml.XamlIlHelpers.hxh()));
            grid.Children.Add(value);

            return grid;
        }

        public static object Build_131(IServiceProvider e)
        {
            // The Auto column takes the width of the amount and the label gets what is left.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Margin = new Thickness(0, 0, 0, 7)
            };

            var label = new TextBlock
            {
                FontSize = 12
            };
            label.Bind(TextBlock.TextProperty, CreateBinding(CompiledAvaloniaXaml.XamlIlHelpers.hxn()));
            label.Bind(TextBlock.ForegroundProperty, label.GetResourceObservable("QuareVikMutedText"));
            grid.Children.Add(label);

            var amount = new TextBlock
            {
                FontSize = 13,
                FontWeight = FontWeight.Bold,
                TextAlignment = TextAlignment.Right
            };
            Grid.SetColumn(amount, 1);
            amount.Bind(TextBlock.TextProperty, CreateBinding(CompiledAvaloniaXaml.XamlIlHelpers.hxp()));
            grid.Children.Add(amount);

            return grid;
        }

        /// <summary>
        /// Padding is 10 left and right and 9 top and bottom. Callers set wrapping, alignment and
        /// weight after this returns.
        /// </summary>
        private static TextBlock CreateTableCell(IPropertyInfo property, int column)
        {
            var cell = new TextBlock
            {
                FontSize = 12,
                Padding = new Thickness(10, 9, 10, 9)
            };
            Grid.SetColumn(cell, column);
            cell.Bind(TextBlock.TextProperty, CreateBinding(property));
            return cell;
        }

        /// <summary>
        /// The path has one property step and no source is set, so it reads from the data context.
        /// The INotifyPropertyChanged accessor refreshes the text when that object raises
        /// PropertyChanged.
        /// </summary>
        private static CompiledBinding CreateBinding(IPropertyInfo property)
        {
            var path = new CompiledBindingPathBuilder()
                .Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build();
            return new CompiledBinding(path);
        }
    }
}
