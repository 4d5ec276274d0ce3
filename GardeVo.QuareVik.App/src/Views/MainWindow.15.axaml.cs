/*
 * Builds the control tree for one tracking-usage group: a bordered card holding a clickable header
 * row and a list of the group's line items below it. Bindings without an explicit source resolve
 * against the DataContext the card inherits. The header button instead looks up its command on the
 * element named "Root" and passes the group itself as the parameter. The line item list only takes
 * part in layout while the group's IsExpanded is true, and each item's visual comes from
 * BuildTrackingUsageLineItem.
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
using GardeVo.QuareVik.App.ViewModels;
using CommunityToolkit.Mvvm.Input;
using GardeVo.QuareVik.Core.Models;

namespace GardeVo.QuareVik.App.Views;

public partial class MainWindow : Window
{
    private Control BuildTrackingUsageGroup()
    {
        var card = new Border
        {
            Background = new ImmutableSolidColorBrush(0xFFFFFFFF),
            BorderBrush = new ImmutableSolidColorBrush(0xFFE2E8F0),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(8),
            Margin = new Thickness(0, 0, 0, 8)
        };

        var layout = new StackPanel { Spacing = 6 };
        card.Child = layout;

        var rowButton = new Button();
        rowButton.Classes.Add("row");
        // The ElementName lookup reaches the window-level DataContext from inside an item. It
        // needs an element named "Root" in the same name scope, otherwise the button gets no
        // command.
        rowButton.Bind(Button.CommandProperty, new Binding("DataContext.ToggleTrackingGroupCommand") { ElementName = "Root" });
        // A path-less Binding yields the current DataContext itself, so the command receives the
        // group object and knows which group was clicked.
        rowButton.Bind(Button.CommandParameterProperty, new Binding());
        layout.Children.Add(rowButton);

        // The fixed columns take 130+90+110 px and the star columns share the rest 2:1. For
        // example, a 730 px row minus 32 px of spacing and 330 px fixed leaves 368 px: about 245
        // px for the title and 123 px for the details.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("2*,*,130,90,110"),
            ColumnSpacing = 8,
            MinHeight = 32
        };
        rowButton.Content = row;

        var title = new TextBlock
        {
            FontSize = 13,
            FontWeight = FontWeight.Bold,
            Foreground = new ImmutableSolidColorBrush(0xFF111827),
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        // No column is set here, so the title falls into column 0.
        row.Children.Add(title);

        var details = new StackPanel { Spacing = 1 };
        Grid.SetColumn(details, 1);
        row.Children.Add(details);

        var subtitle = new TextBlock
        {
            FontSize = 12,
            Foreground = new ImmutableSolidColorBrush(0xFF64748B),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        subtitle.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
        details.Children.Add(subtitle);

        var warning = new TextBlock
        {
            FontSize = 10,
            FontWeight = FontWeight.Bold,
            Foreground = new ImmutableSolidColorBrush(0xFFB45309),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        warning.Bind(TextBlock.TextProperty, new Binding("WarningText"));
        // While HasWarning is false the warning takes no space, leaving the subtitle alone in the
        // column.
        warning.Bind(Visual.IsVisibleProperty, new Binding("HasWarning"));
        details.Children.Add(warning);

        var code = new TextBlock
        {
            FontSize = 12,
            FontFamily = new FontFamily("Menlo,Consolas,Monospace"),
            Foreground = new ImmutableSolidColorBrush(0xFF334155),
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(code, 2);
        code.Bind(TextBlock.TextProperty, new Binding("Code"));
        row.Children.Add(code);

        var quantity = new TextBlock
        {
            FontSize = 12,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(quantity, 3);
        quantity.Bind(TextBlock.TextProperty, new Binding("QuantityText"));
        row.Children.Add(quantity);

        var total = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(total, 4);
        total.Bind(TextBlock.TextProperty, new Binding("TotalText"));
        row.Children.Add(total);

        var lineItems = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<TrackingUsageLineItemViewModel>((item, _) => BuildTrackingUsageLineItem())
        };
        lineItems.Bind(ItemsControl.ItemsSourceProperty, new Binding("LineItems"));
        // While collapsed, the list is excluded from layout and the card shrinks to just the
        // header row.
        lineItems.Bind(Visual.IsVisibleProperty, new Binding("IsExpanded"));
        layout.Children.Add(lineItems);

        return card;
    }
}
