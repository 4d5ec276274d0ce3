/*
 * Builds the control tree for one navigation group in code, with every binding resolved against
 * the group object set as its data context. The one exception is the header command, which is read
 * from the element named Root, so the toggle uses a shared command and receives the group as its
 * parameter.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using GardeVo.QuareVik.App.ViewModels;

namespace GardeVo.QuareVik.App.Views;

public partial class MainWindow : Window
{
    // Navigation groups

    /// <summary>
    /// Builds the shell of one navigation group. A header button
    /// toggles the group through the window's view model. The group's
    /// navigation items are listed below the header.
    /// </summary>
    private Control BuildNavigationGroup()
    {
        var shell = new Border();
        shell.Classes.Add("nav-group-shell");
        // Each BindClass adds or removes its style class as the bound boolean changes, so styles
        // can react to the open state and colour flags.
        shell.BindClass("open", new Binding("IsOpen"), null);
        shell.BindClass("red", new Binding("IsRed"), null);
        shell.BindClass("green", new Binding("IsGreen"), null);
        shell.BindClass("blue", new Binding("IsBlue"), null);

        var stack = new StackPanel();
        shell.Child = stack;

        // Header: title on the left, expander glyph on the right.
        var header = new Button();
        stack.Children.Add(header);
        header.Classes.Add("nav-group");
        // ElementName and the window's name scope together let this binding read the command from
        // Root's data context instead of the group's.
        header.Bind(Button.CommandProperty, new Binding("DataContext.ToggleGroupCommand")
        {
            ElementName = "Root",
            NameScope   = new WeakReference<INameScope?>(NameScope.GetNameScope(this))
        });
        // An empty binding passes the group object itself, which tells the shared command which
        // group to toggle.
        header.Bind(Button.CommandParameterProperty, new Binding());
        // Stretching lets the star column fill the button, so the glyph sits at the right edge.
        header.HorizontalContentAlignment = HorizontalAlignment.Stretch;

        var headerGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing     = 8
        };
        header.Content = headerGrid;

        var title = new TextBlock();
        headerGrid.Children.Add(title);
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        title.Classes.Add("nav-group-title");
        title.VerticalAlignment = VerticalAlignment.Center;

        var glyph = new TextBlock();
        headerGrid.Children.Add(glyph);
        Grid.SetColumn(glyph, 1);
        glyph.Bind(TextBlock.TextProperty, new Binding("Glyph"));
        glyph.Classes.Add("nav-group-glyph");
        glyph.VerticalAlignment = VerticalAlignment.Center;

        // Items, shown only while the group is expanded.
        var itemsHost = new Border();
        stack.Children.Add(itemsHost);
        itemsHost.Classes.Add("nav-group-items");
        itemsHost.Bind(Visual.IsVisibleProperty, new Binding("IsExpanded"));

        var items = new ItemsControl();
        itemsHost.Child = items;
        items.Bind(ItemsControl.ItemsSourceProperty, new Binding("Items"));
        // The template ignores its arguments, so each built item depends on the data context it
        // inherits.
        items.ItemTemplate = new FuncDataTemplate<NavigationItemViewModel>((_, _) => BuildNavigationItem());

        return shell;
    }
}
