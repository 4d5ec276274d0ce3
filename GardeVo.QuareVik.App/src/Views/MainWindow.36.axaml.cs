/*
 * Builds, in code, the data templates and items panel that a part of the main window can
 * reference: a card per saved record version, a line per changed field, a labelled value row with
 * an open-link button, and a four-column grid panel. Each template creates fresh controls every
 * time it is applied and binds them by property name to whatever item becomes the data context, so
 * those names must exist on the bound objects at runtime. The version card nests the field-diff
 * template for its list of changes, while the link row reaches past its item to the window's view
 * model for the command it runs.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using GardeVo.QuareVik.App.ViewModels;

namespace GardeVo.QuareVik.App.Views;

/// <summary>
/// The main window for the application, providing the primary user interface.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Card for one saved record version: header, summary and the changed fields.
    /// </summary>
    private static readonly FuncDataTemplate<object> RecordVersionTemplate = new((_, _) =>
    {
        var versionLabel = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.Bold,
            Foreground = new ImmutableSolidColorBrush(0xFF111827)
        };
        versionLabel.Bind(TextBlock.TextProperty, new Binding("VersionLabel"));

        var changedAt = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.Bold,
            Foreground = new ImmutableSolidColorBrush(0xFF4338CA)
        };
        // Column 1 is the Auto column, so the timestamp keeps its full width on the right and the
        // version label gets whatever space remains.
        Grid.SetColumn(changedAt, 1);
        changedAt.Bind(TextBlock.TextProperty, new Binding("ChangedAtText"));

        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 8
        };
        header.Children.Add(versionLabel);
        header.Children.Add(changedAt);

        var summary = new TextBlock
        {
            FontSize = 11,
            Foreground = new ImmutableSolidColorBrush(0xFF64748B),
            TextWrapping = TextWrapping.Wrap
        };
        summary.Bind(TextBlock.TextProperty, new Binding("Summary"));

        // FieldDiffTemplate is declared below this field, but it is read only when this lambda
        // runs to build a card, after all static initializers have finished, so it is not null
        // here.
        var fieldDiffs = new ItemsControl { ItemTemplate = FieldDiffTemplate };
        fieldDiffs.Bind(ItemsControl.ItemsSourceProperty, new Binding("FieldDiffs"));
        // When the item reports no field diffs, the list is hidden rather than left as an empty
        // block.
        fieldDiffs.Bind(Visual.IsVisibleProperty, new Binding("HasFieldDiffs"));

        var content = new StackPanel { Spacing = 3 };
        content.Children.Add(header);
        content.Children.Add(summary);
        content.Children.Add(fieldDiffs);

        // The bottom margin of 5 keeps stacked cards apart.
        return new Border
        {
            Background = new ImmutableSolidColorBrush(0xFFFFFFFF),
            BorderBrush = new ImmutableSolidColorBrush(0xFFE0E7FF),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(7),
            Margin = new Thickness(0, 0, 0, 5),
            Child = content
        };
    });

    /// <summary>
    /// One changed field inside a record version card.
    /// </summary>
    private static readonly FuncDataTemplate<RecordVersionFieldDiffViewModel> FieldDiffTemplate = new((_, _) =>
    {
        var text = new TextBlock
        {
            FontSize = 10,
            Foreground = new ImmutableSolidColorBrush(0xFF475569),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 1, 0, 0)
        };
        text.Bind(TextBlock.TextProperty, new Binding("DisplayText"));
        return text;
    });

    /// <summary>
    /// Labelled value row with a button that opens the value as a link.
    /// </summary>
    private static readonly FuncDataTemplate<object> LinkFieldTemplate = new((_, _) =>
    {
        var label = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.Bold,
            Foreground = new ImmutableSolidColorBrush(0xFF475569),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        label.Bind(TextBlock.TextProperty, new Binding("Label"));

        var value = new TextBlock
        {
            FontSize = 12,
            Foreground = new ImmutableSolidColorBrush(0xFF111827),
            TextWrapping = TextWrapping.Wrap
        };
        value.Bind(TextBlock.TextProperty, new Binding("Value"));

        var openButton = new Button
        {
            Content = "Open URL",
            VerticalAlignment = VerticalAlignment.Top
        };
        Grid.SetColumn(openButton, 1);
        openButton.Classes.Add("command");
        // The item itself has no command, so this binding climbs to the enclosing Window and reads
        // OpenUrlCommand from the window's DataContext instead of the row's.
        openButton.Bind(Button.CommandProperty, new Binding("DataContext.OpenUrlCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) }
        });
        // A path-less binding yields the current data context, so the command receives the whole
        // row item rather than just its Value string.
        openButton.Bind(Button.CommandParameterProperty, new Binding());
        // Rows whose item reports no URL hide the button, and the value's star column then spans
        // the full width.
        openButton.Bind(Visual.IsVisibleProperty, new Binding("HasUrl"));

        var valueRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 8
        };
        valueRow.Children.Add(value);
        valueRow.Children.Add(openButton);

        var content = new StackPanel { Spacing = 3 };
        content.Children.Add(label);
        content.Children.Add(valueRow);

        // Only the bottom edge is drawn, which gives a divider line under each row instead of a
        // boxed card.
        return new Border
        {
            BorderBrush = new ImmutableSolidColorBrush(0xFFE2E8F0),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(0, 8),
            Child = content
        };
    });

    /// <summary>
    /// Items panel that lays items out in four columns.
    /// </summary>
    private static readonly FuncTemplate<Panel?> FourColumnItemsPanel = new(() => new UniformGrid { Columns = 4 });
}
