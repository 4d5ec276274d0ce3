/*
 * Builds, in code, the item panels and item templates for two lists in the main window: action
 * buttons and option check boxes. Both lists place their items in a wrap panel. Each action button
 * shows its item's Category, Title and Detail, and runs a command taken from the element named
 * Root. Each option check box is bound to its item's IsSelected and Name.
 */
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using GardeVo.QuareVik.App.ViewModels;
using GardeVo.QuareVik.Core.Models;

namespace GardeVo.QuareVik.App.Views;

public partial class MainWindow : Window
{
    private static FuncTemplate<Panel?> CreateActionItemsPanel()
    {
        // A new WrapPanel is made for each items control, so items flow onto the next row when the
        // width runs out.
        return new FuncTemplate<Panel?>(() => new WrapPanel());
    }

    private static FuncDataTemplate<object> CreateActionItemTemplate()
    {
        // Both lambda arguments are ignored; the item's values reach the controls only through
        // bindings to their DataContext.
        return new FuncDataTemplate<object>((_, _) =>
        {
            var button = new Button
            {
                Margin = new Thickness(0, 0, 6, 6),
                Padding = new Thickness(7, 5, 7, 5)
            };
            // The button's own DataContext is its item, so the command is looked up on the
            // DataContext of the element named Root.
            button.Bind(Button.CommandProperty, new Binding("DataContext.RunActionCommand") { ElementName = "Root" });
            // The "." path passes the whole item, so the command knows which action was clicked.
            button.Bind(Button.CommandParameterProperty, new Binding("."));

            var content = new StackPanel { Spacing = 1 };

            var caption = new TextBlock
            {
                FontSize = 10,
                FontWeight = FontWeight.Bold,
                Foreground = new ImmutableSolidColorBrush(0xFF475569)
            };
            caption.Bind(TextBlock.TextProperty, new Binding("Category"));
            content.Children.Add(caption);

            // Long titles are cut at 140 pixels with an ellipsis, so they cannot widen the button.
            var title = new TextBlock
            {
                FontSize = 12,
                Foreground = new ImmutableSolidColorBrush(0xFF111827),
                MaxWidth = 140,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            content.Children.Add(title);

            var detail = new TextBlock
            {
                FontSize = 10,
                Foreground = new ImmutableSolidColorBrush(0xFF64748B)
            };
            detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
            content.Children.Add(detail);

            button.Content = content;
            return button;
        });
    }

    private static FuncTemplate<Panel?> CreateOptionItemsPanel()
    {
        return new FuncTemplate<Panel?>(() => new WrapPanel());
    }

    private static FuncDataTemplate<object> CreateOptionItemTemplate()
    {
        return new FuncDataTemplate<object>((_, _) =>
        {
            var checkBox = new CheckBox
            {
                Margin = new Thickness(0, 0, 12, 4)
            };
            checkBox.Bind(CheckBox.IsCheckedProperty, new Binding("IsSelected"));
            checkBox.Bind(CheckBox.ContentProperty, new Binding("Name"));
            return checkBox;
        });
    }
}
