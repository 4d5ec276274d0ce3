/*
 * Two static factories each build, in code, the control tree for one list entry: one for a
 * selectable service and one for a finding. Each call creates fresh controls, sets their layout
 * and colors, and binds their text and visibility to properties of the item that becomes the
 * inherited DataContext. Only the service entry reads the name scope from the provider, because
 * its command lives on the element named "Root" and not on the item. Neither factory keeps state
 * between calls.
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
        /// <summary>
        ///     Builds the entry of a service: its name, a marker while it is selected and its support status.
        ///     Clicking the entry runs the window's command with the service as parameter.
        /// </summary>
        public static object Build_107(IServiceProvider e)
        {
            // The `as` cast yields null if the provider has no name scope, and the binding is then
            // built without one.
            var nameScope = e.GetService(typeof(INameScope)) as INameScope;

            var root = new Button();
            // The path starts at the element named "Root", which is found through the name scope,
            // and goes through its DataContext to the command. The WeakReference lets the scope be
            // collected even while the binding still exists.
            root.Bind(
                Button.CommandProperty,
                new Binding("DataContext.SelectServiceCommand")
                {
                    ElementName = "Root",
                    NameScope = nameScope is null ? null : new WeakReference<INameScope?>(nameScope)
                });
            // A binding with no path binds to the DataContext itself, so the command receives the
            // whole service item.
            root.Bind(
                Button.CommandParameterProperty,
                new Binding());
            // Stretching both the button and its content makes the grid span the full row, so the
            // status badge sits at the right edge.
            root.HorizontalAlignment = HorizontalAlignment.Stretch;
            root.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            root.Padding = new Thickness(
                8.0,
                8.0,
                8.0,
                8.0);
            root.Margin = new Thickness(
                0.0,
                0.0,
                0.0,
                6.0);

            var grid = new Grid();
            root.Content = grid;
            // The star column gives the name all width left over after the auto-sized badge. For
            // example, a 300-wide row minus 16 of padding, a 60-wide badge and 8 of spacing leaves
            // 216 for the name.
            var columns = new ColumnDefinitions();
            columns.Capacity = 2;
            columns.Add(new ColumnDefinition(new GridLength(
                1.0,
                GridUnitType.Star)));
            columns.Add(new ColumnDefinition(new GridLength(
                0.0,
                GridUnitType.Auto)));
            grid.ColumnDefinitions = columns;
            grid.ColumnSpacing = 8.0;

            // No column is set, so the panel sits in column 0, the star column.
            var stackPanel = new StackPanel();
            grid.Children.Add(stackPanel);
            stackPanel.Spacing = 2.0;

            var nameText = new TextBlock();
            stackPanel.Children.Add(nameText);
            nameText.Bind(
                TextBlock.TextProperty,
                new Binding("Name"));
            nameText.FontWeight = FontWeight.SemiBold;
            nameText.FontSize = 12.0;
            nameText.Foreground = new ImmutableSolidColorBrush(0xFF111827);
            // Wrapping lets a long name add lines and make the row taller instead of running into
            // the badge column.
            nameText.TextWrapping = TextWrapping.Wrap;

            var selectedText = new TextBlock();
            stackPanel.Children.Add(selectedText);
            selectedText.Text = "Selected";
            // The fixed marker text shows only while IsSelected is true.
            selectedText.Bind(
                Visual.IsVisibleProperty,
                new Binding("IsSelected"));
            selectedText.FontSize = 10.0;
            selectedText.Foreground = new ImmutableSolidColorBrush(0xFF991B1B);

            var statusBorder = new Border();
            grid.Children.Add(statusBorder);
            // Column 1 is the auto column, so the badge is as wide as its text.
            Grid.SetColumn(
                statusBorder,
                1);
            statusBorder.Background = new ImmutableSolidColorBrush(0xFFE2E8F0);
            statusBorder.CornerRadius = new CornerRadius(
                8.0,
                8.0,
                8.0,
                8.0);
            statusBorder.Padding = new Thickness(
                6.0,
                2.0,
                6.0,
                2.0);
            // Centering keeps the badge in the middle of the row when the name wraps to several
            // lines.
            statusBorder.VerticalAlignment = VerticalAlignment.Center;

            var statusText = new TextBlock();
            statusBorder.Child = statusText;
            statusText.Bind(
                TextBlock.TextProperty,
                new Binding("SupportStatusDisplay"));
            statusText.FontSize = 10.0;
            // The font names are tried in order, and the first one available is used.
            statusText.FontFamily = new FontFamily("Consolas, Menlo, monospace");
            statusText.Foreground = new ImmutableSolidColorBrush(0xFF334155);

            return root;
        }

        /// <summary>
        ///     Builds the entry of a finding: a bullet next to its description and its explanation.
        /// </summary>
        public static object Build_108(IServiceProvider e)
        {
            // Here the auto column comes first, so the bullet's width sets column 0 and the text
            // gets the rest.
            var root = new Grid();
            var columns = new ColumnDefinitions();
            columns.Capacity = 2;
            columns.Add(new ColumnDefinition(new GridLength(
                0.0,
                GridUnitType.Auto)));
            columns.Add(new ColumnDefinition(new GridLength(
                1.0,
                GridUnitType.Star)));
            root.ColumnDefinitions = columns;
            root.ColumnSpacing = 8.0;
            root.Margin = new Thickness(
                0.0,
                0.0,
                0.0,
                10.0);

            // The bullet sets no column, so it stays in column 0.
            var bullet = new TextBlock();
            root.Children.Add(bullet);
            bullet.Text = "•";
            bullet.Foreground = new ImmutableSolidColorBrush(0xFF991B1B);
            bullet.FontSize = 14.0;

            var stackPanel = new StackPanel();
            root.Children.Add(stackPanel);
            Grid.SetColumn(
                stackPanel,
                1);
            stackPanel.Spacing = 2.0;

            var descriptionText = new TextBlock();
            stackPanel.Children.Add(descriptionText);
            descriptionText.Bind(
                TextBlock.TextProperty,
                new Binding("FindDescription"));
            descriptionText.Foreground = new ImmutableSolidColorBrush(0xFF111827);
            descriptionText.FontSize = 13.0;
            descriptionText.TextWrapping = TextWrapping.Wrap;

            // The explanation is set smaller, lighter and in the same monospace font list as the
            // status badge, which sets it apart from the description above it.
            var explanationText = new TextBlock();
            stackPanel.Children.Add(explanationText);
            explanationText.Bind(
                TextBlock.TextProperty,
                new Binding("FindExplanation"));
            explanationText.Foreground = new ImmutableSolidColorBrush(0xFF94A3B8);
            explanationText.FontSize = 10.0;
            explanationText.FontFamily = new FontFamily("Consolas, Menlo, monospace");
            explanationText.TextWrapping = TextWrapping.Wrap;

            return root;
        }
    }
}
