/*
 * Builds the controls for the main window's status rows, summary rows, plain text items and option
 * check boxes in code. Each data template ignores its arguments and calls a static builder, so
 * every item gets a fresh control tree. Values reach the controls only through bindings by
 * property name, resolved against whatever item the hosting list assigns as the data context.
 * Colours come from shared immutable brushes, item-supplied brushes or the QuareVikText resource.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace GardeVo.QuareVik.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Immutable brushes can be shared by every row that uses them, instead of allocating one brush
    /// per control.
    /// </summary>
    private static readonly IBrush MutedBrush = new ImmutableSolidColorBrush(Color.FromUInt32(0xFF64748B));
    private static readonly IBrush HintBrush = new ImmutableSolidColorBrush(Color.FromUInt32(0xFF94A3B8));

    // Row with a status dot, a label, a monospaced value and a hint.
    private static readonly IDataTemplate StatusRowTemplate =
        new FuncDataTemplate<object>((_, _) => BuildStatusRow());

    // Row with a name and a coloured status text.
    private static readonly IDataTemplate SummaryRowTemplate =
        new FuncDataTemplate<object>((_, _) => BuildSummaryRow());

    /// <summary>
    /// Shows the item's DisplayText as a bare text block with no styling of its own.
    /// </summary>
    private static readonly IDataTemplate TextItemTemplate =
        new FuncDataTemplate<object>((_, _) => BuildTextItem());

    /// <summary>
    /// Each call returns a new WrapPanel, so every list using this template gets its own panel, and
    /// options flow onto further lines when the width runs out.
    /// </summary>
    private static readonly FuncTemplate<Panel?> PrimaryOptionsPanelTemplate =
        new FuncTemplate<Panel?>(() => new WrapPanel());

    /// <summary>
    /// The primary and secondary option lists both use the same check box builder, so their items
    /// look and behave alike.
    /// </summary>
    private static readonly IDataTemplate PrimaryOptionTemplate =
        new FuncDataTemplate<object>((_, _) => BuildOptionCheckBox());

    private static readonly FuncTemplate<Panel?> SecondaryOptionsPanelTemplate =
        new FuncTemplate<Panel?>(() => new WrapPanel());

    private static readonly IDataTemplate SecondaryOptionTemplate =
        new FuncDataTemplate<object>((_, _) => BuildOptionCheckBox());

    private static Control BuildStatusRow()
    {
        // Only the label column is star-sized, so when space is short the label shrinks and gets
        // its ellipsis while the dot, value and hint keep their full widths.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"),
            ColumnSpacing = 8,
            Margin = new Thickness(0, 3, 0, 3)
        };

        var dot = new Ellipse
        {
            Width = 10,
            Height = 10,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The dot's colour comes from the item itself, so each row can show a different status
        // colour.
        dot.Bind(Shape.FillProperty, new Binding("StatusBrush"));
        grid.Children.Add(dot);

        var label = new TextBlock
        {
            FontSize = 12,
            Foreground = MutedBrush,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Grid.SetColumn(label, 1);
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        grid.Children.Add(label);

        var value = new TextBlock
        {
            FontSize = 12,
            FontFamily = new FontFamily("Menlo,Consolas,monospace")
        };
        Grid.SetColumn(value, 2);
        value.Bind(TextBlock.TextProperty, new Binding("Value"));
        // The foreground follows the QuareVikText resource found from this control's place in the
        // tree, so it resolves once the row is attached and updates when the resource changes.
        value.Bind(TextBlock.ForegroundProperty, value.GetResourceObservable("QuareVikText"));
        grid.Children.Add(value);

        var hint = new TextBlock
        {
            FontSize = 12,
            Foreground = HintBrush
        };
        Grid.SetColumn(hint, 3);
        hint.Bind(TextBlock.TextProperty, new Binding("Hint"));
        grid.Children.Add(hint);

        return grid;
    }

    private static Control BuildSummaryRow()
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 10,
            Margin = new Thickness(0, 4, 0, 4)
        };

        var name = new TextBlock
        {
            FontSize = 12,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        // The name follows the shared text resource, like the status row's value, while the status
        // text beside it takes its colour from the item.
        name.Bind(TextBlock.ForegroundProperty, name.GetResourceObservable("QuareVikText"));
        grid.Children.Add(name);

        var status = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.Bold
        };
        Grid.SetColumn(status, 1);
        status.Bind(TextBlock.TextProperty, new Binding("StatusText"));
        status.Bind(TextBlock.ForegroundProperty, new Binding("StatusBrush"));
        grid.Children.Add(status);

        return grid;
    }

    private static Control BuildTextItem()
    {
        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, new Binding("DisplayText"));
        return text;
    }

    private static Control BuildOptionCheckBox()
    {
        // The right and bottom margins keep neighbouring check boxes apart inside the wrapping
        // panel.
        var checkBox = new CheckBox
        {
            Margin = new Thickness(0, 0, 12, 3)
        };
        // Avalonia binds IsChecked two-way by default, so ticking the box writes back to the
        // item's IsSelected.
        checkBox.Bind(CheckBox.IsCheckedProperty, new Binding("IsSelected"));
        checkBox.Bind(ContentControl.ContentProperty, new Binding("Name"));
        return checkBox;
    }
}
