using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace GardeVo.QuareVik.App.Views;

public partial class MainWindow
{
    private static class ListTemplates
    {
        public static Control BuildEntryRow()
        {
            var button = new Button
            {
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(0, 0, 0, 4),
                Padding = new Thickness(6)
            };
            button.Bind(Button.CommandProperty, new Binding("DataContext.OpenEntryCommand") { ElementName = "Root" });
            button.Bind(Button.CommandParameterProperty, new Binding());

            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("80,100,90,*,*,90,90,90"),
                ColumnSpacing = 8
            };
            button.Content = grid;

            var code = AddCell(grid, 0, "Code");
            code.FontWeight = FontWeight.SemiBold;
            code.Foreground = Brush.Parse("#111827");
            code.TextTrimming = TextTrimming.CharacterEllipsis;

            var date = AddCell(grid, 1, "Date");
            date.Foreground = Brush.Parse("#64748B");

            var category = AddCell(grid, 2, "Category");
            category.Foreground = Brush.Parse("#64748B");
            category.TextTrimming = TextTrimming.CharacterEllipsis;

            var description = AddCell(grid, 3, "Description");
            description.Foreground = Brush.Parse("#334155");
            description.TextTrimming = TextTrimming.CharacterEllipsis;

            var details = AddCell(grid, 4, "Details");
            details.Foreground = Brush.Parse("#334155");
            details.TextTrimming = TextTrimming.CharacterEllipsis;

            AddCell(grid, 5, "Quantity").HorizontalAlignment = HorizontalAlignment.Right;
            AddCell(grid, 6, "Amount").HorizontalAlignment = HorizontalAlignment.Right;
            AddCell(grid, 7, "Total").HorizontalAlignment = HorizontalAlignment.Right;

            return button;
        }

        public static Control BuildEntriesPanel()
        {
            return new WrapPanel();
        }

        public static Control BuildOptionCheckBox()
        {
            var checkBox = new CheckBox
            {
                Margin = new Thickness(0, 0, 12, 4)
            };
            checkBox.Bind(CheckBox.IsCheckedProperty, new Binding("IsSelected"));
            checkBox.Bind(ContentControl.ContentProperty, new Binding("Label"));
            return checkBox;
        }

        public static Control BuildOptionsPanel()
        {
            return new WrapPanel();
        }

        private static TextBlock AddCell(Grid grid, int column, string path)
        {
            var text = new TextBlock
            {
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center
            };
            text.Bind(TextBlock.TextProperty, new Binding(path));
            Grid.SetColumn(text, column);
            grid.Children.Add(text);
            return text;
        }
    }
}
