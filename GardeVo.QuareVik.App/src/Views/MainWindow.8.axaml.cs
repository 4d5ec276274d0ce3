/*
 * Builds pieces of the main window's UI in code: five static factory methods each create a new
 * Avalonia control or small control tree and return it as object, without using the service
 * provider argument. Texts, brushes and geometry are attached by Binding paths, so their values
 * come from whatever DataContext the returned control ends up under. The methods share no state,
 * so they can be called in any order and each call yields separate instances.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace GardeVo.QuareVik.App.Views;

public partial class MainWindow : Window
{
    private partial class XamlClosure_4
    {
        /// <summary>
        /// Returns a card: a bound text column on the left and a round "+" badge on the right, laid
        /// out by a two-column grid.
        /// </summary>
        public static object Build_7(IServiceProvider serviceProvider)
        {
            var card = new Border();
            card.Classes.Add("card");
            card.Padding = new Thickness(18, 18, 18, 18);
            card.Margin = new Thickness(0, 0, 12, 0);

            // The Auto column takes only the width the badge needs (30 here), and the Star column
            // gets all the remaining width, so the text column grows or shrinks with the card.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(0, GridUnitType.Auto))
                }
            };
            card.Child = grid;

            var details = new StackPanel { Spacing = 12 };
            // Added without Grid.SetColumn, so it stays in column 0, the star column.
            grid.Children.Add(details);

            var identity = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("IdentityLabel"),
                FontSize = 11,
                FontWeight = FontWeight.Bold,
                Foreground = new ImmutableSolidColorBrush(0xFF8190A5)
            };
            details.Children.Add(identity);

            var altId = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("AltIdLabelValue"),
                FontSize = 23,
                FontWeight = FontWeight.Bold
            };
            // This follows the "QuareVikText" resource as it changes, unlike the fixed 0xFF-alpha
            // brushes used elsewhere on this card.
            altId.Bind(TextBlock.ForegroundProperty, altId.GetResourceObservable("QuareVikText"));
            details.Children.Add(altId);

            var genderRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6
            };
            // The row pairs a bound value with the fixed caption "vs last month" on one horizontal
            // line, 6 apart.
            details.Children.Add(genderRow);

            var gender = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("GenderLabelValue"),
                FontSize = 11,
                FontWeight = FontWeight.Bold,
                [!TextBlock.ForegroundProperty] = new Binding("GenderForeground")
            };
            genderRow.Children.Add(gender);

            genderRow.Children.Add(new TextBlock
            {
                Text = "vs last month",
                FontSize = 11,
                Foreground = new ImmutableSolidColorBrush(0xFF94A3B8)
            });

            // Fixed 30 by 30 with corner radius 15, half the size, so the bound background draws
            // as a circle.
            var status = new Border
            {
                Width = 30,
                Height = 30,
                CornerRadius = new CornerRadius(15, 15, 15, 15),
                [!Border.BackgroundProperty] = new Binding("StatusBackground")
            };
            // Placed in column 1 so it sits in the Auto column, to the right of the text.
            Grid.SetColumn(status, 1);
            grid.Children.Add(status);

            status.Child = new TextBlock
            {
                Text = "+",
                FontWeight = FontWeight.Bold,
                FontSize = 16,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = new ImmutableSolidColorBrush(0xFF0F766E)
            };

            return card;
        }

        public static object Build_8(IServiceProvider serviceProvider)
        {
            var panel = new UniformGrid();
            // Sets 12 columns at Template priority, so a local value set on this panel later takes
            // precedence over it.
            panel.SetValue(UniformGrid.ColumnsProperty, 12, BindingPriority.Template);
            return panel;
        }

        public static object Build_9(IServiceProvider serviceProvider)
        {
            // Only the text is bound; size, colour and centring are fixed here.
            var subtitle = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("Subtitle"),
                FontSize = 10,
                Foreground = new ImmutableSolidColorBrush(0xFF64748B),
                HorizontalAlignment = HorizontalAlignment.Center
            };
            return subtitle;
        }

        public static object Build_10(IServiceProvider serviceProvider)
        {
            var canvas = new Canvas();
            // Width and height are both 180 at Template priority, giving a square canvas unless a
            // local value replaces them.
            canvas.SetValue(Layoutable.WidthProperty, 180d, BindingPriority.Template);
            canvas.SetValue(Layoutable.HeightProperty, 180d, BindingPriority.Template);
            return canvas;
        }

        public static object Build_11(IServiceProvider serviceProvider)
        {
            // The shape and the fill both come from bindings, while the 2-wide stroke is fixed, so
            // adjacent shapes show a visible edge between them.
            var slice = new Avalonia.Controls.Shapes.Path
            {
                [!Avalonia.Controls.Shapes.Path.DataProperty] = new Binding("DonutGeometry"),
                [!Avalonia.Controls.Shapes.Shape.FillProperty] = new Binding("DonutFillBrush"),
                Stroke = new ImmutableSolidColorBrush(0xFFFFFFFF),
                StrokeThickness = 2
            };
            return slice;
        }
    }
}
