#pragma warning disable 1591

namespace GardeVo.QuareVik.App.Views {
    using System;
    using Avalonia;
    using Avalonia.Controls;
    using Avalonia.Controls.Primitives;
    using Avalonia.Controls.Templates;
    using Avalonia.Data;
    using Avalonia.Layout;
    using Avalonia.Media;
    using Avalonia.Media.Immutable;
    using GardeVo.QuareVik.App.ViewModels;

    #nullable disable
    public partial class MainWindow : global::Avalonia.Controls.Window {
        private partial class XamlClosure_4 {
            public static object Build_30(IServiceProvider param) {
                CheckBox checkBox = new CheckBox();
                checkBox.Bind(ToggleButton.IsCheckedProperty, new Binding("IncludeDescendants"));
                checkBox.Bind(ContentControl.ContentProperty, new Binding("AvailableGenerationOptions[3].Description"));
                checkBox.Margin = new Thickness(0d, 0d, 12d, 4d);
                return checkBox;
            }

            public static object Build_31(IServiceProvider param) {
                Border border = new Border();
                border.Background = new ImmutableSolidColorBrush(0xFFFFFFFF);
                border.BorderBrush = new ImmutableSolidColorBrush(0xFFE2E8F0);
                border.BorderThickness = new Thickness(1d, 1d, 1d, 1d);
                border.CornerRadius = new CornerRadius(6d, 6d, 6d, 6d);
                border.Padding = new Thickness(8d, 8d, 8d, 8d);
                border.Margin = new Thickness(0d, 0d, 0d, 8d);

                StackPanel stackPanel = new StackPanel();
                border.Child = stackPanel;
                stackPanel.Spacing = 7d;

                Grid grid = new Grid();
                stackPanel.Children.Add(grid);
                grid.ColumnDefinitions = new ColumnDefinitions {
                    new ColumnDefinition(new GridLength(90.0, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(100.0, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(1.0, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(1.0, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(100.0, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(100.0, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(80.0, GridUnitType.Pixel))
                };
                grid.ColumnSpacing = 8d;

                TextBlock stage4Code = new TextBlock();
                grid.Children.Add(stage4Code);
                stage4Code.Bind(TextBlock.TextProperty, new Binding("RootRelationship.Actor.CoaStage4Code"));
                stage4Code.FontSize = 12d;
                stage4Code.FontWeight = FontWeight.Bold;
                stage4Code.Foreground = new ImmutableSolidColorBrush(0xFFB91C1C);
                stage4Code.TextTrimming = TextTrimming.CharacterEllipsis;
                stage4Code.VerticalAlignment = VerticalAlignment.Center;

                TextBlock stage3Title = new TextBlock();
                grid.Children.Add(stage3Title);
                Grid.SetColumn(stage3Title, 1);
                stage3Title.Bind(TextBlock.TextProperty, new Binding("CoaStage3LevelTitle"));
                stage3Title.FontSize = 12d;
                stage3Title.Foreground = new ImmutableSolidColorBrush(0xFF334155);
                stage3Title.TextTrimming = TextTrimming.CharacterEllipsis;
                stage3Title.VerticalAlignment = VerticalAlignment.Center;

                TextBlock stage3Code = new TextBlock();
                grid.Children.Add(stage3Code);
                Grid.SetColumn(stage3Code, 2);
                stage3Code.Bind(TextBlock.TextProperty, new Binding("RootRelationship.Actor.CoaStage3Code"));
                stage3Code.FontSize = 13d;
                stage3Code.FontWeight = FontWeight.Bold;
                stage3Code.Foreground = new ImmutableSolidColorBrush(0xFF111827);
                stage3Code.TextTrimming = TextTrimming.CharacterEllipsis;
                stage3Code.VerticalAlignment = VerticalAlignment.Center;

                TextBlock stage2Title = new TextBlock();
                grid.Children.Add(stage2Title);
                Grid.SetColumn(stage2Title, 3);
                stage2Title.Bind(TextBlock.TextProperty, new Binding("CoaStage2LevelTitle"));
                stage2Title.FontSize = 12d;
                stage2Title.Foreground = new ImmutableSolidColorBrush(0xFF334155);
                stage2Title.TextTrimming = TextTrimming.CharacterEllipsis;
                stage2Title.VerticalAlignment = VerticalAlignment.Center;

                TextBlock stage2Code = new TextBlock();
                grid.Children.Add(stage2Code);
                Grid.SetColumn(stage2Code, 4);
                stage2Code.Bind(TextBlock.TextProperty, new Binding("RootRelationship.Actor.CoaStage2Code"));
                stage2Code.FontSize = 12d;
                stage2Code.Foreground = new ImmutableSolidColorBrush(0xFF64748B);
                stage2Code.HorizontalAlignment = HorizontalAlignment.Right;
                stage2Code.VerticalAlignment = VerticalAlignment.Center;

                TextBlock stage1Title = new TextBlock();
                grid.Children.Add(stage1Title);
                Grid.SetColumn(stage1Title, 5);
                stage1Title.Bind(TextBlock.TextProperty, new Binding("CoaStage1LevelTitle"));
                stage1Title.FontSize = 12d;
                stage1Title.FontWeight = FontWeight.Bold;
                stage1Title.HorizontalAlignment = HorizontalAlignment.Right;
                stage1Title.VerticalAlignment = VerticalAlignment.Center;

                TextBlock stage1Code = new TextBlock();
                grid.Children.Add(stage1Code);
                Grid.SetColumn(stage1Code, 6);
                stage1Code.Bind(TextBlock.TextProperty, new Binding("RootRelationship.Actor.CoaStage1Code"));
                stage1Code.FontSize = 12d;
                stage1Code.Foreground = new ImmutableSolidColorBrush(0xFF64748B);
                stage1Code.HorizontalAlignment = HorizontalAlignment.Right;
                stage1Code.VerticalAlignment = VerticalAlignment.Center;

                ItemsControl chain = new ItemsControl();
                stackPanel.Children.Add(chain);
                chain.Bind(ItemsControl.ItemsSourceProperty, new Binding("TransactionChainNodes"));
                chain.ItemsPanel = new FuncTemplate<Panel>(() => (Panel)Build_32(param));
                chain.ItemTemplate = new FuncDataTemplate<TransactionChainNodeViewModel>((node, scope) => (Control)Build_33(param));

                TextBlock status = new TextBlock();
                stackPanel.Children.Add(status);
                status.Bind(TextBlock.TextProperty, new Binding("StatusSummary"));
                status.FontSize = 11d;
                status.FontStyle = FontStyle.Italic;
                status.Foreground = new ImmutableSolidColorBrush(0xFF64748B);
                status.TextWrapping = TextWrapping.Wrap;

                return border;
            }
        }
    }
}

#pragma warning restore 1591
