using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI;
using Windows.UI.Text;

namespace BelreTia.App;

/// <summary>
/// A number that turns a digit at a time rather than cutting from one
/// value to the next.
///
/// It is a row of <see cref="TextBlock"/>s, one per character: a changed
/// character rises in on its own, and a change of colour re-tints them all.
/// </summary>
internal sealed class Ticker : StackPanel
{
	private readonly FontFamily _font;
	private readonly FontWeight _weight;
	private readonly double _size;
	private Color? _color;

	private string _text = "";

	public Ticker(FontFamily font, FontWeight weight, double size)
	{
		_font = font;
		_weight = weight;
		_size = size;
		Orientation = Orientation.Horizontal;
		HorizontalAlignment = HorizontalAlignment.Center;
	}

	public string Text => _text;

	public void Set(string text, Color color)
	{
		text ??= "";
		bool colorChanged = _color != color;
		_color = color;

		if (text.Length != _text.Length)
		{
			Children.Clear();
			foreach (char c in text)
				Children.Add(
					new TextBlock
					{
						Text = c.ToString(),
						FontFamily = _font,
						FontWeight = _weight,
						FontSize = _size,
						Foreground = Ui.B(color),
						TextWrapping = TextWrapping.NoWrap,
					}
				);
			_text = text;
			return;
		}

		for (int i = 0; i < text.Length; i++)
		{
			if (Children[i] is not TextBlock block)
				continue;
			if (colorChanged)
				block.Foreground = Ui.B(color);
			if (text[i] != _text[i])
			{
				block.Text = text[i].ToString();
				Motion.Enter(block, rise: 8, ms: 160);
			}
		}
		_text = text;
	}
}
