/*
 * Loads the main window from its XAML and wires a text element so that clicking it runs the view
 * model's shutdown. A static helper also builds a button row in code. The row's grid cells bind to
 * an item's title, subtitle and six values. Clicking the row sends that item to the window's
 * open-row command.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using GardeVo.QuareVik.App.ViewModels;

namespace GardeVo.QuareVik.App.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        var close = this.FindControl<TextBlock>("ShutdownText");
        if (close is null) { Close(); close = this.FindControl<TextBlock>("ShutdownText"); }
        // DataContext is read when the click happens, not at construction, so a view model
        // assigned later is the one used.
        if (close is not null) close.PointerPressed += async (_, __) => await ((MainViewModel)DataContext!).ShutdownAsync();
    }
    private void InitializeComponent() => Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);

    private static Button BuildRow()
    {
        var row = new Button { Margin = new Thickness(0, 0, 0, 4) };
        row.Classes.Add("row");
        // The row's own DataContext is the item, so the command is looked up through the element
        // named Root.
        row.Bind(Button.CommandProperty, new Binding("DataContext.OpenRowCommand") { ElementName = "Root" });
        // An empty binding passes the row's item itself as the parameter.
        row.Bind(Button.CommandParameterProperty, new Binding());

        // The star column takes whatever width is left after the seven fixed columns (610) and
        // seven 8-pixel gaps (56).
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,80,90,90,90,80,90,90"),
            ColumnSpacing = 8,
            MinHeight = 28
        };
        row.Content = grid;

        var title = RowCell("Title", 0, 12, 0xFF1F2937);
        title.FontWeight = FontWeight.SemiBold;
        title.TextTrimming = TextTrimming.CharacterEllipsis;
        grid.Children.Add(title);

        var subtitle = RowCell("Subtitle", 1, 11, 0xFF64748B);
        subtitle.TextTrimming = TextTrimming.CharacterEllipsis;
        grid.Children.Add(subtitle);

        string[] values = { "Value1", "Value2", "Value3", "Value4", "Value5", "Value6" };
        // Columns 2 through 7 map to values[0] through values[5]; for example, column 2 shows
        // Value1.
        for (var column = 2; column < 8; column++)
        {
            var value = RowCell(values[column - 2], column, 11, 0xFF334155);
            value.HorizontalAlignment = HorizontalAlignment.Right;
            grid.Children.Add(value);
        }

        return row;
    }

    /// <summary>
    /// The colour is a packed ARGB value, so a leading FF makes it opaque. The path is resolved
    /// against the cell's DataContext.
    /// </summary>
    private static TextBlock RowCell(string path, int column, double fontSize, uint color)
    {
        var cell = new TextBlock
        {
            FontSize = fontSize,
            Foreground = new ImmutableSolidColorBrush(color),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(cell, column);
        cell.Bind(TextBlock.TextProperty, new Binding(path));
        return cell;
    }
}
