/*
 * Builds one settings list row in code: an icon tile, a name and description stack, a
 * right-aligned status and size stack, and a ghost-styled action button, laid out in a four-column
 * grid. Every text and the button bind by path to the inherited DataContext through Name, Meta,
 * Status, Size, ButtonText and Command. The same builder therefore serves any item exposing those
 * members. Colours come from resource keys, so a theme switch repaints rows that already exist.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace JalveLia.Views;

public partial class SettingsView : UserControl
{
	// 设置列表中的一行：图标 / 名称与说明 / 状态与大小 / 操作按钮
	internal static Control BuildItemRow()
	{
		var glyph = new TextBlock
		{
			Text = "▦",
			FontSize = 14,
			HorizontalAlignment = HorizontalAlignment.Center,
			VerticalAlignment = VerticalAlignment.Center,
		};
		BindResource(glyph, TextBlock.ForegroundProperty, "PrimaryBrush");

		var iconBox = new Border
		{
			Width = 34,
			Height = 34,
			CornerRadius = new CornerRadius(8),
			VerticalAlignment = VerticalAlignment.Center,
			Child = glyph,
		};
		BindResource(iconBox, Border.BackgroundProperty, "PrimarySoftBrush");

		var nameText = new TextBlock { FontSize = 12.5, FontWeight = FontWeight.Medium };
		nameText.Bind(TextBlock.TextProperty, new Binding("Name"));

		var metaText = new TextBlock { FontSize = 10.5 };
		metaText.Bind(TextBlock.TextProperty, new Binding("Meta"));
		BindResource(metaText, TextBlock.ForegroundProperty, "Text3Brush");

		var info = new StackPanel { Spacing = 3, VerticalAlignment = VerticalAlignment.Center };
		// Column indices must match the definitions below. Info sits in column 1, the star column,
		// so it absorbs the spare width, and long names press against the status column rather
		// than pushing it.
		Grid.SetColumn(info, 1);
		info.Children.Add(nameText);
		info.Children.Add(metaText);

		var statusText = new TextBlock { FontSize = 11, HorizontalAlignment = HorizontalAlignment.Right };
		statusText.Bind(TextBlock.TextProperty, new Binding("Status"));
		// Status text is always drawn in the green brush, whatever the bound value says.
		BindResource(statusText, TextBlock.ForegroundProperty, "GreenBrush");

		var sizeText = new TextBlock { FontSize = 10.5, HorizontalAlignment = HorizontalAlignment.Right };
		sizeText.Bind(TextBlock.TextProperty, new Binding("Size"));
		BindResource(sizeText, TextBlock.ForegroundProperty, "Text3Brush");

		var state = new StackPanel
		{
			Spacing = 3,
			VerticalAlignment = VerticalAlignment.Center,
			HorizontalAlignment = HorizontalAlignment.Right,
		};
		Grid.SetColumn(state, 2);
		state.Children.Add(statusText);
		state.Children.Add(sizeText);

		var action = new Button { Height = 30, VerticalAlignment = VerticalAlignment.Center };
		Grid.SetColumn(action, 3);
		action.Classes.Add("btn");
		action.Classes.Add("ghost");
		action.Bind(ContentControl.ContentProperty, new Binding("ButtonText"));
		// Both the label and the action come from the item. With no Command on the item, the
		// binding leaves the button with no command.
		action.Bind(Button.CommandProperty, new Binding("Command"));

		var grid = new Grid
		{
			ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"),
			ColumnSpacing = 12,
		};
		// iconBox gets no column, so it falls into column 0 by default.
		grid.Children.Add(iconBox);
		grid.Children.Add(info);
		grid.Children.Add(state);
		grid.Children.Add(action);

		var row = new Border
		{
			BorderThickness = new Thickness(0, 1, 0, 0),
			Padding = new Thickness(0, 12, 0, 12),
			Child = grid,
		};
		BindResource(row, Border.BorderBrushProperty, "HairlineBrush");
		return row;
	}

	/// <summary>
	/// A dynamic resource binding looks the key up from the control's place in the tree and follows
	/// later changes, unlike a one-time lookup that would freeze the colour.
	/// </summary>
	private static void BindResource(AvaloniaObject target, AvaloniaProperty property, string key)
		=> target.Bind(property, new DynamicResourceExtension(key));
}
