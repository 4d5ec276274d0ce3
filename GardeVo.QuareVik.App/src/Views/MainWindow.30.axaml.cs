/*
 * Builds a sidebar card control for one workspace report; other item types yield no control. The
 * card is a fixed-width bordered grid with three parts: a wide button that opens the report, then
 * small rename and delete icon buttons. Its text is bound to the report's ReportName, SummaryLine
 * and FilePath. All three commands are looked up on the window's DataContext, and each receives
 * the card's own data item as its parameter. Colours come from named theme resources.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using GardeVo.QuareVik.App.ViewModels;

namespace GardeVo.QuareVik.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns null for any item that is not a WorkspaceSidebarReport, so other kinds of items get
    /// no card.
    /// </summary>
    private Control? CreateWorkspaceReportCard(object? item)
    {
        if (item is not WorkspaceSidebarReport report) return null;
        // The bottom margin of 6 puts a gap between stacked cards. The fixed 360 width is what
        // makes the text trimming below necessary.
        var border = new Border
        {
            Classes = { "workspace-card" },
            Width = 360,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 0, 0, 6)
        };
        // The star column lets the open button take all the width that the two Auto-sized action
        // buttons in columns 1 and 2 leave over. ColumnSpacing puts 4 between them.
        var outer = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"), ColumnSpacing = 4 };
        var openButton = new Button { Classes = { "workspace-card-open", "card-content" } };
        // Source = this with a DataContext. path resolves the command on the window's view model
        // rather than on the card's inherited data item. That item is a report, which has no such
        // command.
        openButton.Bind(Button.CommandProperty,
            new global::Avalonia.Data.Binding { Path = "DataContext.WorkspaceSelectReportCommand", Source = this });
        // An empty Binding passes the button's own DataContext as the parameter. The card inherits
        // that context from where it is hosted, so the command knows which card was clicked.
        openButton.Bind(Button.CommandParameterProperty, new global::Avalonia.Data.Binding());
        var info = new StackPanel { Spacing = 2 };
        var titleBlock = new TextBlock { FontWeight = FontWeight.SemiBold, FontSize = 13 };
        titleBlock.Bind(TextBlock.TextProperty,
            new global::Avalonia.Data.Binding { Path = "ReportName" });
        // A resource observable, unlike a one-time lookup, updates the brush whenever the named
        // resource changes, for example on a theme switch.
        titleBlock.Bind(TextBlock.ForegroundProperty, titleBlock.GetResourceObservable("QuareVikText"));
        // Long names are cut with an ellipsis instead of widening the card.
        titleBlock.TextTrimming = TextTrimming.CharacterEllipsis;
        info.Children.Add(titleBlock);
        var summaryBlock = new TextBlock { FontSize = 11 };
        summaryBlock.Bind(TextBlock.TextProperty,
            new global::Avalonia.Data.Binding { Path = "SummaryLine" });
        summaryBlock.Bind(TextBlock.ForegroundProperty, summaryBlock.GetResourceObservable("QuareVikSoftText"));
        summaryBlock.TextTrimming = TextTrimming.CharacterEllipsis;
        info.Children.Add(summaryBlock);
        var pathBlock = new TextBlock { FontSize = 10 };
        pathBlock.Bind(TextBlock.TextProperty,
            new global::Avalonia.Data.Binding { Path = "FilePath" });
        pathBlock.Bind(TextBlock.ForegroundProperty, pathBlock.GetResourceObservable("QuareVikMutedText"));
        pathBlock.TextTrimming = TextTrimming.CharacterEllipsis;
        info.Children.Add(pathBlock);
        openButton.Content = info;
        outer.Children.Add(openButton);
        var renameButton = new Button { Classes = { "workspace-card-action" } };
        renameButton.Bind(Button.CommandProperty,
            new global::Avalonia.Data.Binding { Path = "DataContext.WorkspaceRenameReportCommand", Source = this });
        renameButton.Bind(Button.CommandParameterProperty, new global::Avalonia.Data.Binding());
        ToolTip.SetTip(renameButton, "Rename workspace");
        renameButton.VerticalAlignment = VerticalAlignment.Center;
        // The icon is drawn on a 16 by 16 canvas and scaled by the Viewbox into 14 by 14, a factor
        // of 0.875, so the path coordinates stay in a 16-unit grid.
        var renameIcon = new Viewbox { Width = 14, Height = 14 };
        var renameCanvas = new Canvas { Width = 16, Height = 16 };
        var renameBody = new global::Avalonia.Controls.Shapes.Path
        {
            Data = Geometry.Parse("M 3 12.5 L 3.5 10.1 L 10.8 2.8 L 13.2 5.2 L 5.9 12.5 Z")
        };
        renameBody.Bind(global::Avalonia.Controls.Shapes.Shape.FillProperty, renameBody.GetResourceObservable("QuareVikSoftText"));
        renameCanvas.Children.Add(renameBody);
        var renameLine = new global::Avalonia.Controls.Shapes.Path
        {
            Data = Geometry.Parse("M 9.8 3.8 L 12.2 6.2"),
            StrokeThickness = 1.2
        };
        // The line is stroked in the panel background colour, so it reads as a gap cut across the
        // filled shape rather than as a separate mark.
        renameLine.Bind(global::Avalonia.Controls.Shapes.Shape.StrokeProperty, renameLine.GetResourceObservable("QuareVikPanelBackground"));
        renameCanvas.Children.Add(renameLine);
        renameIcon.Child = renameCanvas;
        renameButton.Content = renameIcon;
        Grid.SetColumn(renameButton, 1);
        outer.Children.Add(renameButton);
        var deleteButton = new Button { Classes = { "workspace-card-action", "danger" } };
        deleteButton.Bind(Button.CommandProperty,
            new global::Avalonia.Data.Binding { Path = "DataContext.WorkspaceDeleteReportCommand", Source = this });
        deleteButton.Bind(Button.CommandParameterProperty, new global::Avalonia.Data.Binding());
        ToolTip.SetTip(deleteButton, "Delete workspace");
        deleteButton.VerticalAlignment = VerticalAlignment.Center;
        var deleteIcon = new Viewbox { Width = 14, Height = 14 };
        var deleteCanvas = new Canvas { Width = 16, Height = 16 };
        var deleteShape = new global::Avalonia.Controls.Shapes.Path
        {
            // This shape is stroked only and never filled, so the open subpaths show as outlines
            // in the danger colour.
            Data = Geometry.Parse("M 4 5 L 12 5 M 6 5 L 6.4 13 L 9.6 13 L 10 5 M 6.5 5 L 6.8 3 L 9.2 3 L 9.5 5"),
            StrokeThickness = 1.4
        };
        deleteShape.Bind(global::Avalonia.Controls.Shapes.Shape.StrokeProperty, deleteShape.GetResourceObservable("QuareVikDangerBorder"));
        deleteCanvas.Children.Add(deleteShape);
        deleteIcon.Child = deleteCanvas;
        deleteButton.Content = deleteIcon;
        Grid.SetColumn(deleteButton, 2);
        outer.Children.Add(deleteButton);
        border.Child = outer;
        return border;
    }
}
