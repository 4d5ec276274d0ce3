/*
 * Builds one row of an entry list in code: a five-column grid with a clickable name/path button, a
 * status label, a size label, and Open and Reveal buttons. Text bindings read Name, Path, Status,
 * Size and Exists from the row's own DataContext. Commands are looked up on the DataContext of the
 * element named "Root", and each one receives the row's item as its parameter. The constructor
 * only loads the window's markup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace GardeVo.QuareVik.App.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// In "*,120,80,74,74", the name/path column takes whatever width is left after the fixed 120
    /// (status), 80 (size) and 74+74 (buttons) columns. The 5-unit bottom margin spaces stacked
    /// rows apart.
    /// </summary>
    private static Control BuildEntryRow()
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,120,80,74,74"),
            ColumnSpacing = 8,
            Margin = new Thickness(0, 0, 0, 5)
        };

        var rowButton = new Button
        {
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(4)
        };
        rowButton.Classes.Add("row");
        // ElementName "Root" makes the binding reach past the row item to the window-level
        // DataContext, where SelectEntryCommand lives. The empty Binding on the next line passes
        // the row item itself as the command parameter.
        rowButton.Bind(Button.CommandProperty, new Binding("DataContext.SelectEntryCommand") { ElementName = "Root" });
        rowButton.Bind(Button.CommandParameterProperty, new Binding());

        var textPanel = new StackPanel { Spacing = 1 };

        var nameText = new TextBlock
        {
            FontFamily = new FontFamily("Consolas, Menlo, monospace"),
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            Foreground = new ImmutableSolidColorBrush(0xFF111827),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        // Character-ellipsis trimming cuts off long names and paths so they do not widen the star
        // column.
        nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
        textPanel.Children.Add(nameText);

        var pathText = new TextBlock
        {
            FontSize = 10,
            Foreground = new ImmutableSolidColorBrush(0xFF64748B),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        pathText.Bind(TextBlock.TextProperty, new Binding("Path"));
        textPanel.Children.Add(pathText);

        rowButton.Content = textPanel;
        grid.Children.Add(rowButton);

        var statusText = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.Bold,
            Foreground = new ImmutableSolidColorBrush(0xFF166534),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        // The row button sets no column, so it stays in column 0. Each later control is placed
        // explicitly in columns 1 to 4.
        Grid.SetColumn(statusText, 1);
        statusText.Bind(TextBlock.TextProperty, new Binding("Status"));
        grid.Children.Add(statusText);

        var sizeText = new TextBlock
        {
            FontSize = 11,
            Foreground = new ImmutableSolidColorBrush(0xFF64748B),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(sizeText, 2);
        sizeText.Bind(TextBlock.TextProperty, new Binding("Size"));
        grid.Children.Add(sizeText);

        var openButton = new Button { Content = "Open" };
        Grid.SetColumn(openButton, 3);
        openButton.Classes.Add("command");
        openButton.Bind(Button.CommandProperty, new Binding("DataContext.OpenEntryCommand") { ElementName = "Root" });
        openButton.Bind(Button.CommandParameterProperty, new Binding());
        // Open and Reveal are both hidden while the entry's Exists is false, so they can be
        // clicked only for existing entries.
        openButton.Bind(Visual.IsVisibleProperty, new Binding("Exists"));
        grid.Children.Add(openButton);

        var revealButton = new Button { Content = "Reveal" };
        Grid.SetColumn(revealButton, 4);
        revealButton.Classes.Add("command");
        revealButton.Bind(Button.CommandProperty, new Binding("DataContext.RevealEntryCommand") { ElementName = "Root" });
        revealButton.Bind(Button.CommandParameterProperty, new Binding());
        revealButton.Bind(Visual.IsVisibleProperty, new Binding("Exists"));
        grid.Children.Add(revealButton);

        // Every binding is resolved against whatever DataContext the returned grid is given.
        return grid;
    }
}
