/*
 * Defines the main window and builds, in code, the visual tree for one side-menu entry. Each entry
 * is a selectable button showing a section's icon, title, subtitle and badge, followed by a search
 * button, a section action button and a list of section summaries. Per-section values come from
 * the entry's own DataContext. Commands, the action text and the summary list come from the
 * window's DataContext through ancestor bindings. The tools panel and the summaries show only
 * while the section item's IsExpanded is true.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using GardeVo.QuareVik.App.ViewModels;

namespace GardeVo.QuareVik.App.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        // Loads the window's markup, so named controls and resources exist before any other code
        // touches them.
        InitializeComponent();
    }

    /// <summary>
    /// Builds one side-menu entry. Its DataContext is a section item. Every "DataContext.*" binding
    /// below resolves against the enclosing main window instead.
    /// </summary>
    private static Control BuildNavigationItem()
    {
        var root = new StackPanel();

        // Navigation entry
        var navButton = new Button();
        root.Children.Add(navButton);
        navButton.Classes.Add("nav");
        // Adds the "selected" style class while IsSelected is true and removes it when it turns
        // false, so the highlight follows the view model without a converter.
        navButton.BindClass("selected", new Binding("IsSelected"), null);
        // The entry's DataContext is its section item, so window-level commands are reached
        // through the enclosing main window.
        navButton.Bind(Button.CommandProperty, new Binding("DataContext.SelectSectionCommand") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(MainWindow) } });
        // A binding with no path yields the DataContext itself, so SelectSectionCommand receives
        // the clicked section item as its parameter.
        navButton.Bind(Button.CommandParameterProperty, new Binding());
        navButton.Margin = new Thickness(0, 0, 0, 3);

        // The Auto columns fit the icon and badge to their content, and the star column gives the
        // text whatever width is left.
        var navGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            ColumnSpacing = 8
        };
        navButton.Content = navGrid;

        var navIconPath = new Path();
        navIconPath.Bind(Path.DataProperty, new Binding("IconData"));
        // A resource observable re-applies the brush whenever the resource behind this key
        // changes, unlike a one-time lookup.
        navIconPath.Bind(Shape.StrokeProperty, navIconPath.GetResourceObservable("QuareVikSoftText"));
        navIconPath.StrokeThickness = 1.8;
        // The zero alpha byte makes the fill transparent, so the icon shape draws only its stroke.
        navIconPath.Fill = new ImmutableSolidColorBrush(0x00FFFFFF);

        // The icon geometry is drawn in a fixed 24 by 24 coordinate space. The Viewbox below
        // scales it to 15 by 15, a factor of 0.625, so stroke widths shrink by the same factor.
        var navIconCanvas = new Canvas { Width = 24, Height = 24 };
        navIconCanvas.Children.Add(navIconPath);

        var navIcon = new Viewbox
        {
            Width = 15,
            Height = 15,
            VerticalAlignment = VerticalAlignment.Center,
            Child = navIconCanvas
        };
        navGrid.Children.Add(navIcon);

        var textPanel = new StackPanel { Spacing = 0 };
        Grid.SetColumn(textPanel, 1);
        navGrid.Children.Add(textPanel);

        var titleText = new TextBlock();
        titleText.Bind(TextBlock.TextProperty, new Binding("Title"));
        titleText.FontWeight = FontWeight.SemiBold;
        titleText.FontSize = 12;
        titleText.TextWrapping = TextWrapping.NoWrap;
        textPanel.Children.Add(titleText);

        var subtitleText = new TextBlock();
        subtitleText.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
        subtitleText.FontSize = 10;
        subtitleText.Opacity = 0.72;
        // Trimming applies when the star column is narrower than the subtitle, so long subtitles
        // end in an ellipsis instead of widening the entry.
        subtitleText.TextTrimming = TextTrimming.CharacterEllipsis;
        textPanel.Children.Add(subtitleText);

        var badgeText = new TextBlock();
        Grid.SetColumn(badgeText, 2);
        badgeText.Bind(TextBlock.TextProperty, new Binding("BadgeText"));
        badgeText.FontSize = 10;
        badgeText.Opacity = 0.72;
        badgeText.VerticalAlignment = VerticalAlignment.Top;
        badgeText.Margin = new Thickness(8, 2, 0, 0);
        navGrid.Children.Add(badgeText);

        // Expanded section tools
        var sectionPanel = new StackPanel();
        root.Children.Add(sectionPanel);
        // Binds against the section item, so each entry expands independently of the others.
        sectionPanel.Bind(Visual.IsVisibleProperty, new Binding("IsExpanded"));
        sectionPanel.Margin = new Thickness(8, 0, 0, 8);
        sectionPanel.Spacing = 5;

        var searchButton = new Button();
        sectionPanel.Children.Add(searchButton);
        searchButton.Classes.Add("section");
        // The search command lives on the window's view model and takes no parameter, so every
        // entry's search button triggers the same action.
        searchButton.Bind(Button.CommandProperty, new Binding("DataContext.OpenSearchCommand") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(MainWindow) } });
        searchButton.Padding = new Thickness(8, 7, 8, 7);
        searchButton.HorizontalContentAlignment = HorizontalAlignment.Stretch;

        var searchGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            ColumnSpacing = 8
        };
        searchButton.Content = searchGrid;

        var searchIconPath = new Path
        {
            Data = Geometry.Parse("M 10 4 A 6 6 0 1 0 10 16 A 6 6 0 1 0 10 4 M 15 15 L 21 21")
        };
        // Uses the same 24 by 24 canvas and Viewbox pattern as the navigation icon, scaled here to
        // 13 by 13.
        searchIconPath.Bind(Shape.StrokeProperty, searchIconPath.GetResourceObservable("QuareVikMutedText"));
        searchIconPath.StrokeThickness = 2;
        searchIconPath.Fill = new ImmutableSolidColorBrush(0x00FFFFFF);

        var searchIconCanvas = new Canvas { Width = 24, Height = 24 };
        searchIconCanvas.Children.Add(searchIconPath);

        var searchIcon = new Viewbox
        {
            Width = 13,
            Height = 13,
            VerticalAlignment = VerticalAlignment.Center,
            Child = searchIconCanvas
        };
        searchGrid.Children.Add(searchIcon);

        var searchText = new TextBlock
        {
            Text = "Search all sections...",
            FontSize = 11
        };
        Grid.SetColumn(searchText, 1);
        searchText.Bind(TextBlock.ForegroundProperty, searchText.GetResourceObservable("QuareVikSoftText"));
        searchText.VerticalAlignment = VerticalAlignment.Center;
        searchText.TextTrimming = TextTrimming.CharacterEllipsis;
        searchGrid.Children.Add(searchText);

        var shortcutBorder = new Border();
        Grid.SetColumn(shortcutBorder, 2);
        // Both brushes follow their resource keys, so the shortcut badge restyles together with
        // the rest of the window.
        shortcutBorder.Bind(Border.BackgroundProperty, shortcutBorder.GetResourceObservable("QuareVikSubtlePanel"));
        shortcutBorder.Bind(Border.BorderBrushProperty, shortcutBorder.GetResourceObservable("QuareVikCardBorder"));
        shortcutBorder.BorderThickness = new Thickness(1);
        shortcutBorder.CornerRadius = new CornerRadius(5);
        shortcutBorder.Padding = new Thickness(5, 2, 5, 2);
        shortcutBorder.VerticalAlignment = VerticalAlignment.Center;
        searchGrid.Children.Add(shortcutBorder);

        // This text is only a visual hint. Nothing in this method registers a key binding for it.
        var shortcutText = new TextBlock
        {
            Text = "Ctrl+K",
            FontSize = 9
        };
        shortcutText.Bind(TextBlock.ForegroundProperty, shortcutText.GetResourceObservable("QuareVikMutedText"));
        shortcutBorder.Child = shortcutText;

        var actionButton = new Button();
        sectionPanel.Children.Add(actionButton);
        actionButton.Classes.Add("section");
        actionButton.Bind(Button.CommandProperty, new Binding("DataContext.SectionActionCommand") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(MainWindow) } });
        // These fixed brushes do not follow resources, unlike the other brushes in this entry, so
        // they stay the same under any resource set.
        actionButton.Background = new ImmutableSolidColorBrush(0xFFFFF1F2);
        actionButton.BorderBrush = new ImmutableSolidColorBrush(0xFFFECACA);
        actionButton.MinHeight = 30;
        actionButton.Padding = new Thickness(8, 4, 8, 4);
        actionButton.HorizontalContentAlignment = HorizontalAlignment.Center;

        var actionText = new TextBlock();
        // The caption comes from the window's view model, so every expanded entry shows the same
        // action text.
        actionText.Bind(TextBlock.TextProperty, new Binding("DataContext.SectionActionText") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(MainWindow) } });
        actionText.FontSize = 10;
        actionText.Foreground = new ImmutableSolidColorBrush(0xFFDC2626);
        actionText.HorizontalAlignment = HorizontalAlignment.Center;
        actionButton.Content = actionText;

        // Section summaries
        var summaries = new ItemsControl();
        root.Children.Add(summaries);
        // Every entry binds to the same window-level collection, so each expanded section lists
        // the same summaries.
        summaries.Bind(ItemsControl.ItemsSourceProperty, new Binding("DataContext.SectionSummaries") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(MainWindow) } });
        summaries.Bind(Visual.IsVisibleProperty, new Binding("IsExpanded"));
        summaries.Margin = new Thickness(8, 0, 0, 6);
        // Builds each summary row through BuildSectionSummaryItem. The template applies only to
        // items of type SectionSummaryViewModel.
        summaries.ItemTemplate = new FuncDataTemplate<SectionSummaryViewModel>((_, _) => BuildSectionSummaryItem());

        // The caller, such as an item template, owns the returned panel. A new tree is built on
        // each call, so entries share no controls.
        return root;
    }
}
