/*
 * Builds two control trees for the main window in code. The first is a clickable row that lays out
 * five columns of text bound to properties of its data item. The second is an empty wrap panel.
 * Build_19 pushes each new control onto the shared context's parent stack while its properties are
 * set, then pops it and ends its initialisation in reverse order. Every BeginInit is therefore
 * matched by an EndInit after the control's children exist. Text colours come from dynamic
 * resource keys, so they update when those resources change.
 */
using System;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;
using CompiledAvaloniaXaml;

namespace GardeVo.QuareVik.App.Views;

public partial class MainWindow : Window
{
    private partial class XamlClosure_4
    {
        /// <summary>
        /// The local functions below all capture this one context. Every PushParent they make must
        /// therefore be paired with a PopParent, in nesting order, before the root is returned.
        /// </summary>
        public static object Build_19(IServiceProvider e)
        {
            CompiledAvaloniaXaml.XamlIlContext.Context<MainWindow> context = CreateContext(e);

            // Sets ProvideTargetProperty only for the ProvideValue call, so the extension can
            // resolve the binding against the right property. Clearing it afterwards keeps the
            // next binding from seeing a stale target.
            void BindPath(AvaloniaObject target, AvaloniaProperty property, CompiledBindingExtension extension)
            {
                context.ProvideTargetProperty = property;
                CompiledBinding binding = extension.ProvideValue(context);
                context.ProvideTargetProperty = null;
                target.Bind(property, (BindingBase)binding);
            }

            // Uses the same set-then-clear pattern as BindPath, but for a dynamic resource, so the
            // property tracks whatever value the key resolves to.
            void BindResource(AvaloniaObject target, AvaloniaProperty property, string key)
            {
                var extension = new DynamicResourceExtension(key);
                context.ProvideTargetProperty = property;
                BindingBase binding = extension.ProvideValue(context);
                context.ProvideTargetProperty = null;
                target.Bind(property, binding);
            }

            // Builds a one-step path read from the current DataContext through
            // INotifyPropertyChanged. The bound text refreshes when the item raises
            // PropertyChanged for that property.
            CompiledBindingExtension ItemBinding(IPropertyInfo property) =>
                new CompiledBindingExtension(new CompiledBindingPathBuilder()
                    .Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build());

            // Adds the block to its parent before pushing it, and leaves it mid-initialisation.
            // Each caller must finish with End.
            TextBlock BeginText(Panel parent)
            {
                var text = new TextBlock();
                ((ISupportInitialize)text).BeginInit();
                parent.Children.Add(text);
                context.PushParent(text);
                return text;
            }

            // Places the stack in the given grid column and puts one pixel between its stacked
            // lines. Like BeginText, it must be closed with End.
            StackPanel BeginStack(Panel parent, int column)
            {
                var stack = new StackPanel();
                ((ISupportInitialize)stack).BeginInit();
                parent.Children.Add(stack);
                context.PushParent(stack);
                Grid.SetColumn(stack, column);
                stack.Spacing = 1;
                return stack;
            }

            // Pops before EndInit, mirroring the order in which the Begin helpers push after
            // BeginInit.
            void End(Control control)
            {
                context.PopParent();
                ((ISupportInitialize)control).EndInit();
            }

            context.IntermediateRoot = new Button();
            object root = context.IntermediateRoot;
            ((ISupportInitialize)root).BeginInit();
            var row = (Button)root;
            context.PushParent(row);
            row.Classes.Add("row");
            row.Classes.Add("timeline-row");
            // The command is reached through the element named "Root", then its DataContext, then
            // a property. It comes from that element's data rather than from the row's own item.
            BindPath(row, Button.CommandProperty, new CompiledBindingExtension(new CompiledBindingPathBuilder()
                .ElementName(context.AvaloniaNameScope, "Root")
                .Property((IPropertyInfo)StyledElement.DataContextProperty, PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)
                .Property(XamlIlHelpers.fce(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build()));
            // An empty path binds to the row's DataContext itself, so the command receives the
            // item this row shows.
            BindPath(row, Button.CommandParameterProperty, new CompiledBindingExtension());
            row.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            row.Margin = new Thickness(0, 0, 0, 0);

            var grid = new Grid();
            ((ISupportInitialize)grid).BeginInit();
            row.Content = grid;
            context.PushParent(grid);
            var columns = new ColumnDefinitions();
            // Capacity matches the five columns added below.
            columns.Capacity = 5;
            // Fixed widths total 92+130+120+100 = 442, plus four gaps of 8 = 32. In an 800-pixel
            // row, the star column gets 800 − 474 = 326.
            columns.Add(new ColumnDefinition(new GridLength(92, GridUnitType.Pixel)));
            columns.Add(new ColumnDefinition(new GridLength(130, GridUnitType.Pixel)));
            columns.Add(new ColumnDefinition(new GridLength(120, GridUnitType.Pixel)));
            columns.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));
            columns.Add(new ColumnDefinition(new GridLength(100, GridUnitType.Pixel)));
            grid.ColumnDefinitions = columns;
            grid.ColumnSpacing = 8;

            // No column is set here, so this block stays in column 0.
            TextBlock firstText = BeginText(grid);
            BindPath(firstText, TextBlock.TextProperty, ItemBinding(XamlIlHelpers.fcg()));
            firstText.FontSize = 12;
            BindResource(firstText, TextBlock.ForegroundProperty, "QuareVikSoftText");
            firstText.VerticalAlignment = VerticalAlignment.Center;
            End(firstText);

            // Column 1 holds a bold, trimmed title line above a smaller subtitle.
            StackPanel primaryStack = BeginStack(grid, 1);
            TextBlock titleText = BeginText(primaryStack);
            BindPath(titleText, TextBlock.TextProperty, ItemBinding(XamlIlHelpers.fci()));
            titleText.FontSize = 12;
            titleText.FontWeight = FontWeight.Bold;
            BindResource(titleText, TextBlock.ForegroundProperty, "QuareVikText");
            titleText.TextTrimming = TextTrimming.CharacterEllipsis;
            End(titleText);
            TextBlock subtitleText = BeginText(primaryStack);
            BindPath(subtitleText, TextBlock.TextProperty, ItemBinding(XamlIlHelpers.fck()));
            subtitleText.FontSize = 10;
            BindResource(subtitleText, TextBlock.ForegroundProperty, "QuareVikMutedText");
            End(subtitleText);
            End(primaryStack);

            // Column 2 repeats the two-line pattern at font size 11.
            StackPanel secondaryStack = BeginStack(grid, 2);
            TextBlock labelText = BeginText(secondaryStack);
            BindPath(labelText, TextBlock.TextProperty, ItemBinding(XamlIlHelpers.fcm()));
            labelText.FontSize = 11;
            labelText.FontWeight = FontWeight.Bold;
            BindResource(labelText, TextBlock.ForegroundProperty, "QuareVikSoftText");
            labelText.TextTrimming = TextTrimming.CharacterEllipsis;
            End(labelText);
            TextBlock detailText = BeginText(secondaryStack);
            BindPath(detailText, TextBlock.TextProperty, ItemBinding(XamlIlHelpers.fco()));
            detailText.FontSize = 11;
            BindResource(detailText, TextBlock.ForegroundProperty, "QuareVikMutedText");
            detailText.TextTrimming = TextTrimming.CharacterEllipsis;
            End(detailText);
            End(secondaryStack);

            // This block wraps instead of trimming, so long text can make the row taller than its
            // other columns need.
            TextBlock descriptionText = BeginText(grid);
            Grid.SetColumn(descriptionText, 3);
            BindPath(descriptionText, TextBlock.TextProperty, ItemBinding(XamlIlHelpers.fcq()));
            descriptionText.FontSize = 12;
            BindResource(descriptionText, TextBlock.ForegroundProperty, "QuareVikText");
            descriptionText.TextWrapping = TextWrapping.Wrap;
            End(descriptionText);

            TextBlock noteText = BeginText(grid);
            Grid.SetColumn(noteText, 4);
            BindPath(noteText, TextBlock.TextProperty, ItemBinding(XamlIlHelpers.fcs()));
            noteText.FontSize = 12;
            BindResource(noteText, TextBlock.ForegroundProperty, "QuareVikMutedText");
            noteText.TextTrimming = TextTrimming.CharacterEllipsis;
            noteText.VerticalAlignment = VerticalAlignment.Center;
            End(noteText);

            // Pops the grid, then the button pushed when the root was created; the root's EndInit
            // runs last.
            End(grid);
            context.PopParent();
            ((ISupportInitialize)root).EndInit();
            return root;
        }

        /// <summary>
        /// Returns a WrapPanel with nothing set between BeginInit and EndInit, so it starts with
        /// default properties and no children.
        /// </summary>
        public static object Build_20(IServiceProvider e)
        {
            CompiledAvaloniaXaml.XamlIlContext.Context<MainWindow> context = CreateContext(e);
            context.IntermediateRoot = new WrapPanel();
            object panel = context.IntermediateRoot;
            ((ISupportInitialize)panel).BeginInit();
            ((ISupportInitialize)panel).EndInit();
            return panel;
        }
    }
}
