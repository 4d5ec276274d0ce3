/*
 * Builds parts of the main window in code rather than markup: a three-column row for one worker
 * stage, two wrapping text panels, a four-column gallery and a bordered card for one artifact.
 * Every text is set by a binding to a named property, or to the whole object, of the control's
 * inherited DataContext, so the methods return empty shells that fill in only once a caller
 * assigns data. Colours come from application resources through GetBrush, which falls back to a
 * transparent brush.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Media;
using GardeVo.QuareVik.Integrations.Rendition;

namespace GardeVo.QuareVik.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Lays out badge, title and stage text as auto, star and auto columns, so the title takes what
    /// is left and is cut with an ellipsis when space runs short. Every value is bound from the
    /// DataContext.
    /// </summary>
    private Control CreateWorkerStagePanel(string title, string detail)
    {
        return new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(GridLength.Auto)
            },
            ColumnSpacing = 10,
            Margin = new Thickness(0, 0, 0, 7),
            Children =
            {
                new TextBlock
                {
                    // nameof yields only the string "LegacyBadgeText", so the path resolves at
                    // runtime against whatever DataContext is set, and a mismatch shows up only
                    // then.
                    [!TextBlock.TextProperty] = new Binding(nameof(WorkerStage.LegacyBadgeText)),
                    FontSize = 12,
                    Foreground = GetBrush("QuareVikSoftText")
                },
                new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding(nameof(WorkerStage.Title)),
                    FontSize = 12,
                    TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
                    [Grid.ColumnProperty] = 1
                },
                new StackPanel
                {
                    Spacing = 1,
                    [Grid.ColumnProperty] = 2,
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                    Children =
                    {
                        new TextBlock
                        {
                            // Sits in the right column above the smaller detail line, both
                            // right-aligned so they line up against the row's edge.
                            [!TextBlock.TextProperty] = new Binding(nameof(WorkerStage.WorkerStageText)),
                            FontSize = 12,
                            FontWeight = Avalonia.Media.FontWeight.SemiBold,
                            TextAlignment = Avalonia.Media.TextAlignment.Right
                        },
                        new TextBlock
                        {
                            [!TextBlock.TextProperty] = new Binding(nameof(WorkerStage.Detail)),
                            FontSize = 10,
                            Foreground = GetBrush("QuareVikMutedText"),
                            TextAlignment = Avalonia.Media.TextAlignment.Right
                        }
                    }
                }
            }
        };
    }

    private Control CreateSavingPanel()
    {
        // A Binding with no path binds to the DataContext itself, so the text shows that object's
        // string form and changes whenever the DataContext is replaced.
        return new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding(),
            FontSize = 12,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap
        };
    }

    private Control CreateComparisonPanel()
    {
        // Built the same way as the saving panel, binding the text to the DataContext itself.
        return new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding(),
            FontSize = 12,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap
        };
    }

    private Control CreateArtifactGalleryPanel()
    {
        // UniformGrid places children in cells of equal size, four per row, and adds rows as
        // needed; for example, six cards fill one row of four and a second row of two.
        return new UniformGrid { Columns = 4 };
    }

    /// <summary>
    /// nameof(card.Heading) gives just "Heading", so these bindings read from the Border's
    /// inherited DataContext rather than from the argument.
    /// </summary>
    private Control CreateArtifactCard(WorkerArtifactPreviewCard card)
    {
        // The right and bottom margins of 8 leave gaps between neighbouring cards in the gallery
        // grid.
        return new Border
        {
            Background = GetBrush("QuareVikSubtlePanel"),
            BorderBrush = GetBrush("QuareVikCardBorder"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12),
            Margin = new Thickness(0, 0, 8, 8),
            Child = new StackPanel
            {
                Spacing = 3,
                Children =
                {
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding(nameof(card.Heading)),
                        FontSize = 10,
                        FontWeight = Avalonia.Media.FontWeight.Bold,
                        Foreground = GetBrush("QuareVikMutedText"),
                        TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis
                    },
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding(nameof(card.Title)),
                        FontSize = 13,
                        FontWeight = Avalonia.Media.FontWeight.SemiBold,
                        Foreground = GetBrush("QuareVikText"),
                        TextWrapping = Avalonia.Media.TextWrapping.Wrap
                    },
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding(nameof(card.Detail)),
                        FontSize = 11,
                        Foreground = GetBrush("QuareVikSoftText"),
                        TextWrapping = Avalonia.Media.TextWrapping.Wrap
                    },
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding(nameof(card.Path)),
                        FontFamily = new Avalonia.Media.FontFamily("Consolas, monospace"),
                        FontSize = 10,
                        Foreground = GetBrush("QuareVikMutedText"),
                        TextWrapping = Avalonia.Media.TextWrapping.Wrap
                    },
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding(nameof(card.Size)),
                        FontSize = 10,
                        Foreground = GetBrush("QuareVikMutedText"),
                        TextWrapping = Avalonia.Media.TextWrapping.Wrap
                    }
                }
            }
        };
    }

    /// <summary>
    /// Looks a brush up by key among application resources.
    /// </summary>
    private static IBrush GetBrush(string key)
    {
        // A missing application, a missing key or a resource that is not a brush all give
        // Transparent, so a control is never handed a null brush.
        return Application.Current?.FindResource(key) as IBrush
            ?? Avalonia.Media.Brushes.Transparent;
    }
}
