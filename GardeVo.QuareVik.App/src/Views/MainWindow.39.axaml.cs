/*
 * Builds the audit explore narrative section of the main window in code rather than markup, using
 * Avalonia controls whose text comes from bindings. The section's bindings resolve against
 * whatever DataContext it inherits where it is placed. Its Options collection feeds an
 * ItemsControl that calls the card builder once for each option item. Both builders are static and
 * share only the monospace font constant.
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
    /// <summary>
    /// Avalonia reads this comma-separated list as fallbacks and uses the first font that is
    /// installed. It is used for the badge and for each option's code line.
    /// </summary>
    private const string MonospaceFontFamilies = "Consolas, Menlo, monospace";

    /// <summary>
    /// Builds the audit explore narrative section: a header with title, description and badge,
    /// followed by one card per narrative option.
    /// </summary>
    private static Control CreateAuditExploreNarrativeSection()
    {
        var titleText = new TextBlock
        {
            FontWeight = FontWeight.Bold,
            FontSize = 15,
            Foreground = new ImmutableSolidColorBrush(0xFF111827u),
            TextWrapping = TextWrapping.Wrap
        };
        // The binding has no explicit source, so "Title" is looked up on the inherited DataContext
        // of the finished section.
        titleText.Bind(TextBlock.TextProperty, new Binding("Title"));

        var descriptionText = new TextBlock
        {
            FontSize = 12,
            Foreground = new ImmutableSolidColorBrush(0xFF475569u),
            TextWrapping = TextWrapping.Wrap
        };
        descriptionText.Bind(TextBlock.TextProperty, new Binding("Description"));

        var headingPanel = new StackPanel { Spacing = 3 };
        headingPanel.Children.Add(titleText);
        headingPanel.Children.Add(descriptionText);

        var badgeText = new TextBlock
        {
            FontSize = 10,
            FontFamily = new FontFamily(MonospaceFontFamilies),
            Foreground = new ImmutableSolidColorBrush(0xFF334155u)
        };
        badgeText.Bind(TextBlock.TextProperty, new Binding("Badge"));

        var badge = new Border
        {
            Background = new ImmutableSolidColorBrush(0xFFE2E8F0u),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(8, 3, 8, 3),
            VerticalAlignment = VerticalAlignment.Top,
            Child = badgeText
        };
        // Places the badge in the Auto column so it is only as wide as its text. Without this the
        // badge would sit in column 0 on top of the heading.
        Grid.SetColumn(badge, 1);

        // "*,Auto" gives the heading all the width the badge leaves, so long titles and
        // descriptions wrap instead of pushing the badge off-screen.
        var headerGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 10
        };
        headerGrid.Children.Add(headingPanel);
        headerGrid.Children.Add(badge);

        var optionsList = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<AuditExploreNarrativeOptionViewModel>(
                (_, _) => CreateAuditExploreNarrativeOptionCard())
        };
        // ItemsControl follows collection change notifications, so option cards can appear or
        // disappear without rebuilding the section.
        optionsList.Bind(ItemsControl.ItemsSourceProperty, new Binding("Options"));

        var contentPanel = new StackPanel { Spacing = 10 };
        contentPanel.Children.Add(headerGrid);
        contentPanel.Children.Add(optionsList);

        // A bottom-only border draws a divider under the section. The padding keeps the options
        // above that line, and the margin separates the line from the content below.
        return new Border
        {
            BorderBrush = new ImmutableSolidColorBrush(0xFFE2E8F0u),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(0, 0, 0, 16),
            Margin = new Thickness(0, 0, 0, 18),
            Child = contentPanel
        };
    }

    /// <summary>
    /// Builds the card shown for a single narrative option.
    /// </summary>
    private static Control CreateAuditExploreNarrativeOptionCard()
    {
        var titleText = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            FontSize = 13,
            Foreground = new ImmutableSolidColorBrush(0xFF111827u),
            TextWrapping = TextWrapping.Wrap
        };
        titleText.Bind(TextBlock.TextProperty, new Binding("Title"));

        var descriptionText = new TextBlock
        {
            FontSize = 12,
            Foreground = new ImmutableSolidColorBrush(0xFF475569u),
            TextWrapping = TextWrapping.Wrap
        };
        descriptionText.Bind(TextBlock.TextProperty, new Binding("Description"));

        var codeText = new TextBlock
        {
            FontSize = 10,
            Foreground = new ImmutableSolidColorBrush(0xFF64748Bu),
            FontFamily = new FontFamily(MonospaceFontFamilies),
            TextWrapping = TextWrapping.Wrap
        };
        codeText.Bind(TextBlock.TextProperty, new Binding("Code"));

        var bestForText = new TextBlock
        {
            FontSize = 11,
            Foreground = new ImmutableSolidColorBrush(0xFF991B1Bu),
            TextWrapping = TextWrapping.Wrap
        };
        // StringFormat adds a prefix to the bound value, so a BestFor of "triage" is shown as
        // "Best for: triage".
        bestForText.Bind(TextBlock.TextProperty, new Binding("BestFor") { StringFormat = "Best for: {0}" });

        var cardPanel = new StackPanel { Spacing = 6 };
        cardPanel.Children.Add(titleText);
        cardPanel.Children.Add(descriptionText);
        cardPanel.Children.Add(codeText);
        cardPanel.Children.Add(bestForText);

        // The bottom margin spaces consecutive cards in the list.
        return new Border
        {
            Background = new ImmutableSolidColorBrush(0xFFF8FAFCu),
            BorderBrush = new ImmutableSolidColorBrush(0xFFE2E8F0u),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12),
            Margin = new Thickness(0, 0, 0, 10),
            Child = cardPanel
        };
    }
}
