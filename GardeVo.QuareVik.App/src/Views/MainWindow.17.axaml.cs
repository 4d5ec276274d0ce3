/*
 * Builds a list-item button in code. Its command comes from a property of the DataContext of the
 * element named "Root", and its command parameter is the button's own data context. Inside is a
 * stack holding a header grid (title plus note) and a detail line. Build_38 creates the controls
 * depth-first, pushing each onto the context's parent stack before binding and popping it before
 * EndInit. BindText is shared by the three text blocks.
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
using Avalonia.Media.Immutable;
using CompiledAvaloniaXaml;

namespace GardeVo.QuareVik.App.Views;

public partial class MainWindow : Window
{
    private partial class XamlClosure_4
    {
        public static object Build_38(IServiceProvider e)
        {
            XamlIlContext.Context<MainWindow> context = CreateContext(e);
            var button = new Button();
            // Records the button as the object being built on the shared context before any
            // binding is provided.
            context.IntermediateRoot = button;
            ((ISupportInitialize)button).BeginInit();
            context.PushParent(button);

            // The path resolves "Root" in the name scope, reads its DataContext as an Avalonia
            // property, then reads fnz through change notification, so the command follows changes
            // to either.
            var commandBinding = new CompiledBindingExtension(new CompiledBindingPathBuilder()
                .ElementName(context.AvaloniaNameScope, "Root")
                .Property(StyledElement.DataContextProperty, PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)
                .Property(XamlIlHelpers.fnz(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build());
            // The target property is set only around ProvideValue and cleared afterwards, so later
            // extensions on this context never see a stale target.
            context.ProvideTargetProperty = Button.CommandProperty;
            CompiledBinding command = commandBinding.ProvideValue(context);
            context.ProvideTargetProperty = null;
            button.Bind(Button.CommandProperty, command);

            // With no path, this binding resolves to the button's own DataContext, which becomes
            // the command parameter.
            var parameterBinding = new CompiledBindingExtension();
            context.ProvideTargetProperty = Button.CommandParameterProperty;
            CompiledBinding parameter = parameterBinding.ProvideValue(context);
            context.ProvideTargetProperty = null;
            button.Bind(Button.CommandParameterProperty, parameter);

            button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            button.Margin = new Thickness(0, 0, 0, 6);
            button.Padding = new Thickness(9, 7, 9, 7);

            var stack = new StackPanel();
            ((ISupportInitialize)stack).BeginInit();
            button.Content = stack;
            context.PushParent(stack);
            stack.Spacing = 2;

            var header = new Grid();
            ((ISupportInitialize)header).BeginInit();
            stack.Children.Add(header);
            context.PushParent(header);
            // The star column takes the width the auto column leaves, so a long title trims with
            // an ellipsis while the note keeps its natural width.
            var columns = new ColumnDefinitions();
            columns.Capacity = 2;
            columns.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));
            columns.Add(new ColumnDefinition(new GridLength(0, GridUnitType.Auto)));
            header.ColumnDefinitions = columns;

            var title = new TextBlock();
            ((ISupportInitialize)title).BeginInit();
            header.Children.Add(title);
            context.PushParent(title);
            BindText(context, title, XamlIlHelpers.fob());
            title.FontWeight = FontWeight.SemiBold;
            title.FontSize = 13;
            title.Foreground = new ImmutableSolidColorBrush(0xFF111827u);
            title.TextTrimming = TextTrimming.CharacterEllipsis;
            context.PopParent();
            ((ISupportInitialize)title).EndInit();

            var note = new TextBlock();
            ((ISupportInitialize)note).BeginInit();
            header.Children.Add(note);
            context.PushParent(note);
            // The note goes in the second column; the title stays in column 0 by default.
            Grid.SetColumn(note, 1);
            BindText(context, note, XamlIlHelpers.fod());
            note.FontSize = 11;
            note.Foreground = new ImmutableSolidColorBrush(0xFF2563EBu);
            note.Margin = new Thickness(8, 0, 0, 0);
            context.PopParent();
            ((ISupportInitialize)note).EndInit();

            // Popping the header first makes the stack the parent again when the detail line is
            // added.
            context.PopParent();
            ((ISupportInitialize)header).EndInit();

            var detail = new TextBlock();
            ((ISupportInitialize)detail).BeginInit();
            stack.Children.Add(detail);
            context.PushParent(detail);
            BindText(context, detail, XamlIlHelpers.fof());
            detail.FontSize = 11;
            detail.Foreground = new ImmutableSolidColorBrush(0xFF64748Bu);
            detail.TextTrimming = TextTrimming.CharacterEllipsis;
            context.PopParent();
            ((ISupportInitialize)detail).EndInit();

            context.PopParent();
            ((ISupportInitialize)stack).EndInit();

            context.PopParent();
            ((ISupportInitialize)button).EndInit();
            // Every PushParent above has a matching PopParent, so the context's parent stack is
            // back where it started.
            return button;
        }

        /// <summary>
        /// Binds the target's Text to the given property of the current data context, tracked
        /// through change notification.
        /// </summary>
        private static void BindText(XamlIlContext.Context<MainWindow> context, TextBlock target, IPropertyInfo property)
        {
            var extension = new CompiledBindingExtension(new CompiledBindingPathBuilder()
                .Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build());
            // Uses the same set-then-clear order as the command binding, for the same reason.
            context.ProvideTargetProperty = TextBlock.TextProperty;
            CompiledBinding binding = extension.ProvideValue(context);
            context.ProvideTargetProperty = null;
            target.Bind(TextBlock.TextProperty, binding);
        }
    }
}
