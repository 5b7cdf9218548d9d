using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI;
using Windows.UI.Text;

namespace BelreTia.App;

/// <summary>
/// One vocabulary for screens: headings, body text, pills and placement.
///
/// If two screens need the same thing for different reasons, that's one
/// thing in two places: keep it in one of them rather than invent a
/// switch here.
/// </summary>
internal static class Screen
{
	/// <summary>
	/// A screen or pane's title, announced as a level-one heading.
	/// </summary>
	public static TextBlock Heading(Palette p, string text, double size)
	{
		var block = Ui.Label(text, size, p.Ink, 700, false, true);
		// CharacterSpacing is in thousandths of an em, so -20 is -0.02 em for headings of 28 or
		// larger.
		block.CharacterSpacing = size >= 28 ? -20 : -10;
		// For size 32, 36.8 rounds to 37.
		block.LineHeight = Math.Round(size * 1.15);
		// BlockLineHeight uses LineHeight exactly, whatever the font's own metrics are.
		block.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
		AutomationProperties.SetHeadingLevel(block, AutomationHeadingLevel.Level1);
		return block;
	}

	/// <summary>
	/// Body text. Reading copy gets 1.5 line-height and the muted colour.
	/// </summary>
	public static TextBlock Body(Palette p, string text, double size = 14, double lineHeight = 1.5)
	{
		var block = Ui.Label(text, size, p.Muted, 400, false, true);
		// At the defaults, 14 × 1.5 gives 21.
		block.LineHeight = Math.Round(size * lineHeight);
		block.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
		return block;
	}

	/// <summary>
	/// Small state labels — the quietest chrome: border + colour.
	/// The flag, when given, is drawn from its code by <see cref="Ui.Flag"/>.
	/// </summary>
	public static Border Pill(Palette p, string text, string flag = null, bool seal = false)
	{
		var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
		if (flag != null)
			row.Children.Add(Ui.Flag(p, flag, 28, 21, 10.5));
		if (seal)
			row.Children.Add(Ui.Dot(Palette.Green, 6));
		var t = Ui.Label(text, flag == null ? 12 : 13, p.Ink, 600, false, false);
		t.VerticalAlignment = VerticalAlignment.Center;
		row.Children.Add(t);
		return new Border
		{
			Child = row,
			Background = Ui.B(p.Card),
			BorderBrush = Ui.B(p.Border),
			BorderThickness = new Thickness(1),
			CornerRadius = new CornerRadius(999),
			Padding =
				flag == null ? new Thickness(12, 5, 12, 6) : new Thickness(6, 6, 12, 6),
		};
	}

	/// <summary>
	/// This sets placement and returns the same element, so it can be used inline.
	/// </summary>
	public static T At<T>(
		T e,
		HorizontalAlignment h,
		VerticalAlignment v,
		Thickness margin
	)
		where T : FrameworkElement
	{
		e.HorizontalAlignment = h;
		e.VerticalAlignment = v;
		e.Margin = margin;
		return e;
	}
}
