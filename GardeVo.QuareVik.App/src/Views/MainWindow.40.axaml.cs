/*
 * Builds, in code rather than markup, the item views for MainWindow's lists: a card for an action
 * request, and a block for an evidence bundle file that nests one text line per report item. Each
 * builder returns a fresh control tree on every call and holds no state, so templates can call
 * them once per item. All text comes from bindings with no explicit source, which resolve against
 * the DataContext the items host gives each generated control. The file row reaches the
 * report-item builder through a FuncDataTemplate, which gives the nested list its own per-item
 * DataContext.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace GardeVo.QuareVik.App.Views;

public partial class MainWindow : Window {

    /// <summary>
    /// Static nested class, so these builders are visible only inside MainWindow and need no
    /// instance.
    /// </summary>
    private static class ItemTemplates {
        /// <summary>
        /// Lays out a bordered card whose grid uses "*,Auto": the text column takes the remaining
        /// width and the status pill in column 1 sizes to its own content.
        /// </summary>
        public static Control BuildActionRequestRow()
        {
            // The bottom margin of 8 is what separates stacked cards, since the card sets no
            // spacing of its own.
            return new Border
            {
                Background = new ImmutableSolidColorBrush(4294507260),
                BorderBrush = new ImmutableSolidColorBrush(4293060848),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10),
                Margin = new Thickness(0, 0, 0, 8),
                Child = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                    ColumnSpacing = 10,
                    Children =
                    {
                        new StackPanel
                        {
                            // Spacing of 2 keeps the title and the monospace action type visually
                            // grouped.
                            Spacing = 2,
                            Children =
                            {
                                new TextBlock
                                {
                                    // The bang indexer binds Text to DisplayTitle on the row's
                                    // DataContext; wrapping in the star column lets long titles
                                    // grow downward instead of crowding the status column.
                                    [!TextBlock.TextProperty] = new Binding("DisplayTitle"),
                                    FontWeight = FontWeight.SemiBold,
                                    FontSize = 12,
                                    Foreground = new ImmutableSolidColorBrush(4279310375),
                                    TextWrapping = TextWrapping.Wrap,
                                },
                                new TextBlock
                                {
                                    [!TextBlock.TextProperty] = new Binding("ActionType"),
                                    FontSize = 10,
                                    Foreground = new ImmutableSolidColorBrush(4284773515),
                                    FontFamily = new FontFamily("Consolas, Menlo, monospace"),
                                    TextWrapping = TextWrapping.Wrap,
                                },
                            },
                        },
                        new Border
                        {
                            [Grid.ColumnProperty] = 1,
                            Background = new ImmutableSolidColorBrush(4293060848),
                            CornerRadius = new CornerRadius(8),
                            Padding = new Thickness(8, 3),
                            VerticalAlignment = VerticalAlignment.Top,
                            Child = new TextBlock
                            {
                                [!TextBlock.TextProperty] = new Binding("Status"),
                                FontSize = 10,
                                Foreground = new ImmutableSolidColorBrush(4281549141),
                            },
                        },
                    },
                },
            };
        }

        /// <summary>
        /// Renders one bundle file, using only a bottom border as a divider, followed by a nested
        /// list of its ReportItems.
        /// </summary>
        public static Control BuildEvidenceBundleFileRow()
        {
            // Bottom padding and margin of 12 each put equal space above and below the divider
            // line.
            return new Border
            {
                BorderBrush = new ImmutableSolidColorBrush(4293060848),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(0, 0, 0, 12),
                Margin = new Thickness(0, 0, 0, 12),
                Child = new StackPanel
                {
                    Spacing = 6,
                    Children =
                    {
                        new StackPanel
                        {
                            // The horizontal stack does not wrap, so RelativePath, BundleFileType
                            // and ArchivePath stay on one line.
                            Orientation = Orientation.Horizontal,
                            Spacing = 8,
                            Children =
                            {
                                new TextBlock
                                {
                                    // These three bindings read from the file row's DataContext,
                                    // while the nested ItemsControl below gives each report line
                                    // its own item as DataContext.
                                    [!TextBlock.TextProperty] = new Binding("RelativePath"),
                                    FontWeight = FontWeight.Bold,
                                    Foreground = new ImmutableSolidColorBrush(4279310375),
                                },
                                new TextBlock
                                {
                                    [!TextBlock.TextProperty] = new Binding("BundleFileType"),
                                    Foreground = new ImmutableSolidColorBrush(4284773515),
                                },
                                new TextBlock
                                {
                                    [!TextBlock.TextProperty] = new Binding("ArchivePath"),
                                    Foreground = new ImmutableSolidColorBrush(4281549141),
                                },
                            },
                        },
                        new ItemsControl
                        {
                            [!ItemsControl.ItemsSourceProperty] = new Binding("ReportItems"),
                            ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildReportItemText()),
                        },
                    },
                },
            };
        }

        /// <summary>
        /// Reused as the nested template for every report entry, so it must not depend on a
        /// particular item type.
        /// </summary>
        public static Control BuildReportItemText()
        {
            // A Binding with no path binds Text to the DataContext itself, which is the report
            // item, and wrapping plus a bottom margin of 4 keep long entries readable.
            return new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding(),
                FontSize = 12,
                Foreground = new ImmutableSolidColorBrush(4282865001),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 4),
            };
        }
    }
}
