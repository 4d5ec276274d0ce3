/*
 * Builds in code the templates for the window's item list and option list. Each item becomes a
 * button row whose cells bind to the item's Reference, Name, Date, Amount, Description and Status,
 * and whose command is taken from the data context of the element named "Root". Options are shown
 * as check boxes in a wrap panel.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using GardeVo.QuareVik.App.ViewModels;
using GardeVo.QuareVik.Reports;

namespace GardeVo.QuareVik.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// This is an instance method because each row it builds looks up "Root" through this window's
    /// name scope.
    /// </summary>
    private FuncDataTemplate<object> CreateItemRowTemplate()
    {
        return new FuncDataTemplate<object>((_, _) => BuildItemRow());
    }

    private static FuncTemplate<Panel?> CreateOptionsPanelTemplate()
    {
        return new FuncTemplate<Panel?>(() => new WrapPanel());
    }

    private static FuncDataTemplate<object> CreateOptionTemplate()
    {
        return new FuncDataTemplate<object>((_, _) => BuildOptionCheckBox());
    }

    private Control BuildItemRow()
    {
        var button = new Button
        {
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(0, 0, 0, 7),
            Padding = new Thickness(8)
        };

        // A row's own data context is the item, so the command is read from the "Root" element
        // instead. Resolving ElementName needs a name scope. When the window has none, the binding
        // is left without one.
        var commandBinding = new Binding("DataContext.OpenItemCommand") { ElementName = "Root" };
        if (NameScope.GetNameScope(this) is { } nameScope)
        {
            commandBinding.NameScope = new WeakReference<INameScope?>(nameScope);
        }
        button.Bind(Button.CommandProperty, commandBinding);
        // An empty Binding binds to the row's own data context, so the clicked item is passed to
        // the command as its parameter.
        button.Bind(Button.CommandParameterProperty, new Binding());

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("120,100,110,110,*,120"),
            ColumnSpacing = 8
        };

        var reference = CreateRowCell("Reference", 0, 0xFF92400E);
        reference.FontWeight = FontWeight.Bold;
        reference.TextTrimming = TextTrimming.CharacterEllipsis;
        grid.Children.Add(reference);

        var name = CreateRowCell("Name", 1, 0xFF334155);
        name.FontWeight = FontWeight.Bold;
        name.TextTrimming = TextTrimming.CharacterEllipsis;
        grid.Children.Add(name);

        var date = CreateRowCell("Date", 2, 0xFF334155);
        date.HorizontalAlignment = HorizontalAlignment.Right;
        grid.Children.Add(date);

        var amount = CreateRowCell("Amount", 3, 0xFF166534);
        amount.HorizontalAlignment = HorizontalAlignment.Right;
        grid.Children.Add(amount);

        var description = CreateRowCell("Description", 4, 0xFF111827);
        description.TextTrimming = TextTrimming.CharacterEllipsis;
        grid.Children.Add(description);

        var status = CreateRowCell("Status", 5, 0xFF64748B);
        status.HorizontalAlignment = HorizontalAlignment.Right;
        grid.Children.Add(status);

        button.Content = grid;
        return button;
    }

    /// <summary>
    /// The path is bound against the row item. The color is a packed ARGB value, so the leading FF
    /// makes it opaque.
    /// </summary>
    private static TextBlock CreateRowCell(string path, int column, uint color)
    {
        var cell = new TextBlock
        {
            FontSize = 12,
            Foreground = new ImmutableSolidColorBrush(color),
            VerticalAlignment = VerticalAlignment.Center
        };
        cell.Bind(TextBlock.TextProperty, new Binding(path));
        Grid.SetColumn(cell, column);
        return cell;
    }

    private static Control BuildOptionCheckBox()
    {
        var checkBox = new CheckBox
        {
            Margin = new Thickness(0, 0, 12, 4)
        };
        // Each check box binds to its option's IsSelected and shows the option's Name.
        checkBox.Bind(CheckBox.IsCheckedProperty, new Binding("IsSelected"));
        checkBox.Bind(CheckBox.ContentProperty, new Binding("Name"));
        return checkBox;
    }
}
