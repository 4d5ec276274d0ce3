/*
 * Builds in code the control tree for one group of global search results, with no XAML. The tree
 * expects a data context that exposes Title, Summary and Results: a header row shows the first two
 * beside a "View all in section" button, and an items list below renders each result. Brush
 * resources are bound through resource observables, so the colours follow resource changes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using GardeVo.QuareVik.App.ViewModels;

namespace GardeVo.QuareVik.App.Views;

public partial class MainWindow : Window
{
    private static Control BuildGlobalSearchGroup()
    {
        var root = new StackPanel();

        var header = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(16, 8, 16, 8)
        };
        header.Bind(Border.BackgroundProperty, header.GetResourceObservable("QuareVikSubtlePanel"));
        header.Bind(Border.BorderBrushProperty, header.GetResourceObservable("QuareVikCardBorder"));
        root.Children.Add(header);

        // The "*,Auto" columns let the title take the leftover width while the button in column 1
        // keeps its natural size at the right edge.
        var headerGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 12
        };
        header.Child = headerGrid;

        var titlePanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 7,
            VerticalAlignment = VerticalAlignment.Center
        };
        headerGrid.Children.Add(titlePanel);

        var title = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.Bold
        };
        title[!TextBlock.TextProperty] = new Binding("Title");
        title.Bind(TextBlock.ForegroundProperty, title.GetResourceObservable("QuareVikText"));
        titlePanel.Children.Add(title);

        var summary = new TextBlock
        {
            FontSize = 10
        };
        summary[!TextBlock.TextProperty] = new Binding("Summary");
        summary.Bind(TextBlock.ForegroundProperty, summary.GetResourceObservable("QuareVikMutedText"));
        titlePanel.Children.Add(summary);

        var viewAllButton = new Button
        {
            Padding = new Thickness(4, 2, 4, 2)
        };
        Grid.SetColumn(viewAllButton, 1);
        viewAllButton.Classes.Add("card-content");
        // The command lives on the data context of the element named Root, not on this group's own
        // context, so the binding looks it up by element name.
        viewAllButton[!Button.CommandProperty] = new Binding("DataContext.ViewAllInSectionCommand") { ElementName = "Root" };
        // A path-less Binding passes this group's data context itself as the command parameter,
        // which tells the command which section to expand.
        viewAllButton[!Button.CommandParameterProperty] = new Binding();
        headerGrid.Children.Add(viewAllButton);

        var buttonContent = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 5
        };
        viewAllButton.Content = buttonContent;

        buttonContent.Children.Add(new TextBlock
        {
            Text = "View all in section",
            FontSize = 10,
            FontWeight = FontWeight.SemiBold,
            Foreground = new ImmutableSolidColorBrush(0xFF2563EB)
        });
        buttonContent.Children.Add(new TextBlock
        {
            Text = "→",
            FontSize = 11,
            Foreground = new ImmutableSolidColorBrush(0xFF2563EB)
        });

        var results = new ItemsControl();
        results[!ItemsControl.ItemsSourceProperty] = new Binding("Results");
        // The template ignores its arguments, so each built control gets its result only through
        // the inherited DataContext, and it applies only to GlobalSearchResultViewModel items.
        results.ItemTemplate = new FuncDataTemplate<GlobalSearchResultViewModel>((_, _) => BuildGlobalSearchResult());
        root.Children.Add(results);

        return root;
    }
}
