/*
 * Builds the main window from its XAML and supplies a row template built in code: a stretched
 * button whose content is a six-column grid of text blocks, each bound to a property of the row's
 * data context. Clicking a row runs the OpenItemCommand found on the data context of the element
 * named Root, and passes the row's own data context as the parameter.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using GardeVo.QuareVik.App.ViewModels;

namespace GardeVo.QuareVik.App.Views;

public partial class MainWindow : Window
{
	public MainWindow()
	{
		// Fills the window from its paired XAML markup; without this call the window has no
		// content.
		AvaloniaXamlLoader.Load(this);
	}

	private static Button CreateRowButton()
	{
		var button = new Button
		{
			HorizontalContentAlignment = HorizontalAlignment.Stretch,
			Margin = new Thickness(0, 0, 0, 4),
			Padding = new Thickness(6, 6, 6, 6)
		};
		// ElementName resolves the binding against the element named Root, so the command comes
		// from that element's DataContext instead of the row item's.
		button.Bind(Button.CommandProperty, new Binding("DataContext.OpenItemCommand") { ElementName = "Root" });
		// A Binding with no path yields the whole DataContext, so the command receives the row
		// item itself.
		button.Bind(Button.CommandParameterProperty, new Binding());

		// Four columns are fixed at 100, 110, 130 and 110, and the two star columns split what
		// remains equally; in a 900-wide grid, 900 - 450 fixed - 40 spacing = 410, so source and
		// target get 205 each.
		var grid = new Grid
		{
			ColumnDefinitions = new ColumnDefinitions("100,110,*,*,130,110"),
			ColumnSpacing = 8
		};
		button.Content = grid;

		// With no Grid.SetColumn call the header stays in column 0, where title sits above
		// subtitle.
		var header = new StackPanel { Spacing = 1 };
		grid.Children.Add(header);

		var title = new TextBlock
		{
			FontSize = 12,
			FontWeight = FontWeight.SemiBold,
			Foreground = new ImmutableSolidColorBrush(Color.Parse("#111827")),
			TextTrimming = TextTrimming.CharacterEllipsis
		};
		title.Bind(TextBlock.TextProperty, new Binding("Title"));
		header.Children.Add(title);

		var subtitle = new TextBlock
		{
			FontSize = 10,
			Foreground = new ImmutableSolidColorBrush(Color.Parse("#64748B")),
			TextTrimming = TextTrimming.CharacterEllipsis
		};
		subtitle.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
		header.Children.Add(subtitle);

		var type = new TextBlock
		{
			FontSize = 12,
			Foreground = new ImmutableSolidColorBrush(Color.Parse("#64748B")),
			VerticalAlignment = VerticalAlignment.Center
		};
		Grid.SetColumn(type, 1);
		type.Bind(TextBlock.TextProperty, new Binding("Type"));
		grid.Children.Add(type);

		var source = new TextBlock
		{
			FontSize = 12,
			Foreground = new ImmutableSolidColorBrush(Color.Parse("#334155")),
			TextTrimming = TextTrimming.CharacterEllipsis,
			VerticalAlignment = VerticalAlignment.Center
		};
		Grid.SetColumn(source, 2);
		source.Bind(TextBlock.TextProperty, new Binding("Source"));
		grid.Children.Add(source);

		var target = new TextBlock
		{
			FontSize = 12,
			Foreground = new ImmutableSolidColorBrush(Color.Parse("#334155")),
			TextTrimming = TextTrimming.CharacterEllipsis,
			VerticalAlignment = VerticalAlignment.Center
		};
		Grid.SetColumn(target, 3);
		target.Bind(TextBlock.TextProperty, new Binding("Target"));
		grid.Children.Add(target);

		var date = new TextBlock
		{
			FontSize = 12,
			Foreground = new ImmutableSolidColorBrush(Color.Parse("#475569")),
			TextTrimming = TextTrimming.CharacterEllipsis,
			VerticalAlignment = VerticalAlignment.Center
		};
		Grid.SetColumn(date, 4);
		date.Bind(TextBlock.TextProperty, new Binding("Date"));
		grid.Children.Add(date);

		// Right alignment keeps size values flush with the right edge of the last column.
		var size = new TextBlock
		{
			FontSize = 12,
			HorizontalAlignment = HorizontalAlignment.Right,
			VerticalAlignment = VerticalAlignment.Center
		};
		Grid.SetColumn(size, 5);
		size.Bind(TextBlock.TextProperty, new Binding("Size"));
		grid.Children.Add(size);

		return button;
	}
}
