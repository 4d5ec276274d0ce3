/*
 * Builds, in code, a card for one report entry: a bordered Border holding a vertical StackPanel
 * with a nine-column totals grid, a notes line and a list of invoices. All text comes from
 * Bindings whose paths resolve against the data context the card receives, so no data is read
 * here. The local function AddValue uses the captured totals grid and places one right-aligned
 * value in each column it is given. Each invoice item is drawn by a fresh control from Build_67.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using GardeVo.QuareVik.App.ViewModels;

namespace GardeVo.QuareVik.App.Views;

public partial class MainWindow : Window
{
    private partial class XamlClosure_4
    {
        /// <summary>
        /// Returns the root Border as object; serviceProvider is only passed on to Build_67 for the
        /// item template.
        /// </summary>
        public static object Build_66(IServiceProvider serviceProvider)
        {
            // The bottom margin of 8 separates consecutive cards when they are stacked.
            var card = new Border
            {
                Background = new ImmutableSolidColorBrush(4294967295u),
                BorderBrush = new ImmutableSolidColorBrush(4293060848u),
                BorderThickness = new Thickness(1.0, 1.0, 1.0, 1.0),
                CornerRadius = new CornerRadius(6.0, 6.0, 6.0, 6.0),
                Padding = new Thickness(8.0, 8.0, 8.0, 8.0),
                Margin = new Thickness(0.0, 0.0, 0.0, 8.0)
            };

            var content = new StackPanel { Spacing = 7.0 };
            card.Child = content;

            // Column 0 stretches while the eight fixed columns take 740 px plus 8 gaps of 8 px, so
            // column 0 gets whatever width is left after 804 px.
            var totals = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(1.0, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(80.0, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(80.0, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(90.0, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(90.0, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(90.0, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(110.0, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(110.0, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(90.0, GridUnitType.Pixel))
                },
                ColumnSpacing = 8.0
            };
            content.Children.Add(totals);

            // No Grid.SetColumn is called on the heading, so it stays in column 0, the stretching
            // column.
            var heading = new StackPanel { Spacing = 1.0 };
            totals.Children.Add(heading);

            var title = new TextBlock
            {
                FontSize = 13.0,
                FontWeight = FontWeight.SemiBold,
                Foreground = new ImmutableSolidColorBrush(4279310375u),
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            // Because of the ellipsis trimming, a long invoice text is cut to fit column 0 instead
            // of pushing the value columns aside.
            title.Bind(TextBlock.TextProperty, new Binding("Invoice"));
            heading.Children.Add(title);

            var subtitle = new TextBlock
            {
                FontSize = 11.0,
                Foreground = new ImmutableSolidColorBrush(4284773515u),
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            subtitle.Bind(TextBlock.TextProperty, new Binding("Customer"));
            heading.Children.Add(subtitle);

            // Null arguments leave the TextBlock's default brush and weight. Each call appends to
            // totals, so the calls below put exactly one value in each of columns 1 to 8.
            void AddValue(int column, string path, IBrush? foreground = null, FontWeight? fontWeight = null)
            {
                var value = new TextBlock
                {
                    FontSize = 12.0,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(value, column);
                value.Bind(TextBlock.TextProperty, new Binding(path));
                if (fontWeight.HasValue)
                    value.FontWeight = fontWeight.Value;
                if (foreground != null)
                    value.Foreground = foreground;
                totals.Children.Add(value);
            }

            AddValue(1, "Standard");
            AddValue(2, "Performance");
            AddValue(3, "InvoicedHours");
            AddValue(4, "InvoicedHoursPremium");
            AddValue(5, "InvoicedHoursHoliday");
            AddValue(6, "InvoicedHoursUnavailable");
            // Only the last two columns override styling: sick hours get their own brush, and the
            // expenses amount gets a brush and bold weight.
            AddValue(7, "InvoicedHoursSick", new ImmutableSolidColorBrush(4290321436u));
            AddValue(8, "ExpensesAmount", new ImmutableSolidColorBrush(4281549141u), FontWeight.Bold);

            // Notes sits below the grid in the outer stack, so it spans the card's full width.
            var notes = new TextBlock
            {
                FontSize = 11.0,
                FontWeight = FontWeight.Bold,
                Foreground = new ImmutableSolidColorBrush(4284773515u)
            };
            notes.Bind(TextBlock.TextProperty, new Binding("Notes"));
            content.Children.Add(notes);

            // The template lambda ignores both its item and name-scope arguments, so every item
            // gets an identical control that relies on its own bindings for data.
            var invoices = new ItemsControl
            {
                ItemTemplate = new FuncDataTemplate<PaymentPerformanceInvoiceViewModel>(
                    (_, _) => (Control)Build_67(serviceProvider))
            };
            // Bound by path rather than set, so the list follows whatever Invoices the data
            // context exposes.
            invoices.Bind(ItemsControl.ItemsSourceProperty,
                          new Binding(nameof(PaymentPerformanceReportViewModel.Invoices)));
            content.Children.Add(invoices);

            return card;
        }
    }
}
