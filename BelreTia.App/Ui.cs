/*
 * Builds WinUI elements in code for the app's pages: text blocks and runs, stroked and filled
 * vector icons, the brand mark and lockup, cards, chips, flags, progress and page indicators, and
 * several kinds of buttons. Vector icons start as path-mini-language strings that Geo turns into
 * geometry; Stroke and FilledIcon wrap that geometry in Paths, which are drawn on a fixed-size
 * Canvas and scaled by a Viewbox. Buttons are ordinary Buttons whose colors are set through Paint,
 * which writes the per-state brush resources the default template reads, so hover, pressed and
 * disabled looks follow the given colors. Every color goes through B, so each element gets a new
 * brush of its own, and fonts come from Fonts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using Windows.System;
using Windows.UI;
using Windows.UI.Text;
using Colors = Microsoft.UI.Colors;
using FontWeights = Microsoft.UI.Text.FontWeights;
using Path = Microsoft.UI.Xaml.Shapes.Path;

namespace BelreTia.App;

// Building blocks for the control surfaces: typed text, icons, fields, cards,
// rules, chips, buttons that use the system's own rounded plates and focus rings.
internal static class Ui
{
    public static readonly FontFamily Icons = new("Segoe Fluent Icons, Segoe MDL2 Assets");

    /// <summary>
    /// Creates a new brush on every call, so changing one element's brush never affects another
    /// element.
    /// </summary>
    public static SolidColorBrush B(Color c) => new(c);

    /// <summary>
    /// Monospaced text supports only two weights: 700 or more selects MonoBold at weight 700, and
    /// anything lower selects Mono at 400. For example, mono weight 600 renders at 400. With wrap
    /// off, the text stays on one line and is cut with an ellipsis instead of growing taller.
    /// </summary>
    public static TextBlock Label(string text, double size, Color color, int weight = 400, bool mono = false, bool wrap = true) =>
        new()
        {
            Text = text ?? "", FontSize = size,
            FontFamily = mono ? (weight >= 700 ? Fonts.MonoBold : Fonts.Mono) : Fonts.Text(weight),
            FontWeight = Fonts.Weight(mono ? (weight >= 700 ? 700 : 400) : weight),
            Foreground = B(color),
            TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
            TextTrimming = wrap ? TextTrimming.None : TextTrimming.CharacterEllipsis,
        };

    /// <summary>
    /// The inline counterpart of Label, with the same font and weight choice. It has no wrapping or
    /// trimming because those belong to the containing block.
    /// </summary>
    public static Run Run(string text, Color color, int weight = 400, bool mono = false) =>
        new()
        {
            Text = text ?? "", FontFamily = mono ? (weight >= 700 ? Fonts.MonoBold : Fonts.Mono) : Fonts.Text(weight),
            FontWeight = Fonts.Weight(mono ? (weight >= 700 ? 700 : 400) : weight), Foreground = B(color),
        };

    // A geometry from SVG path data; falls back to parsing a transient Path
    // through XamlReader. The geometry it holds is detached from the holder so
    // it outlives it.
    public static Geometry Geo(string data)
    {
        // A failed conversion is swallowed here on purpose, so the XamlReader route below gets a
        // chance.
        try
        {
            // WinUI ships a converter for path-mini-language strings into Geometry
            // (the same one XAML `Data="..."` support uses).
            if (XamlBindingHelper.ConvertValue(typeof(Geometry), data) is Geometry g)
                return g;
        }
        catch (Exception)
        {
        }

        try
        {
            // The data string is inserted directly into the Data attribute, so the markup parser
            // reads it exactly as it would in a XAML file.
            var host = (Path)XamlReader.Load(
                $"<Path xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" Data=\"{data}\" />");
            var g = host.Data;
            host.Data = null;
            return g;
        }
        catch (Exception ex)
        {
            // Both routes failed. The caller receives null, and a Path with null Data draws
            // nothing, which keeps the page intact.
            Program.LogCrash("path", ex);
            return null;
        }
    }

    public static Path Stroke(string data, Color color, double width)
    {
        // Geo may return null, which leaves an invisible path rather than throwing.
        var path = new Path { Data = Geo(data) };
        path.Stroke = B(color);
        path.StrokeThickness = width;
        // Round caps and joins keep the ends and corners of thin outline icons soft at small
        // sizes.
        path.StrokeStartLineCap = PenLineCap.Round;
        path.StrokeEndLineCap = PenLineCap.Round;
        path.StrokeLineJoin = PenLineJoin.Round;
        return path;
    }

    // A stroke path on a viewbox; bad geometry degrades to an empty glyph rather
    // than crashing the page being built.
    public static FrameworkElement Icon(string data, double size, Color color, double strokeWidth = 2, double box = 24)
    {
        // The path is drawn in box units, and the Viewbox scales the whole canvas to size. For
        // example, box 24 and size 20 scale by 20/24, so a stroke width of 2 renders at about 1.67
        // pixels.
        var c = new Canvas { Width = box, Height = box };
        c.Children.Add(Stroke(data, color, strokeWidth));
        var vb = new Viewbox { Width = size, Height = size, Stretch = Stretch.Uniform, Child = c };
        // Icons are placed inside buttons, so they must not capture pointer input that the button
        // should receive.
        vb.IsHitTestVisible = false;
        return vb;
    }

    // Multi-color brand marks, drawn as filled paths in a 16x16 viewbox.
    // Fixed colors on purpose: these are marks, not theme accents.
    public static readonly (string Data, int Hex)[] GooglePaths =
    {
        ("M8 6.5454 L8 9.6436 L12.3054 9.6436 C12.1164 10.64 11.549 11.4836 10.6981 12.0509 L13.2945 14.0655 C14.8072 12.6691 15.68 10.6182 15.68 8.1819 C15.68 7.6146 15.6291 7.0691 15.5345 6.5455 L8 6.5454 Z", 0x4285F4),
        ("M3.5158 9.5225 L2.9302 9.9707 L0.8574 11.5852 C2.1738 14.1961 4.8718 15.9998 7.999 15.9998 C10.159 15.9998 11.9698 15.287 13.2935 14.0653 L10.6972 12.0507 C9.9844 12.5307 9.0753 12.8216 7.999 12.8216 C5.919 12.8216 4.1518 11.418 3.519 9.5271 L3.5158 9.5225 Z", 0x34A853),
        ("M0.8581 4.4146 C0.3127 5.4909 0 6.7054 0 8 C0 9.2945 0.3127 10.509 0.8581 11.5854 C0.8581 11.5926 3.52 9.5199 3.52 9.5199 C3.36 9.0399 3.2654 8.5308 3.2654 7.9999 C3.2654 7.4689 3.36 6.9598 3.52 6.4798 L0.8581 4.4146 Z", 0xFBBC05),
        ("M7.9992 3.1854 C9.1774 3.1854 10.2246 3.5927 11.061 4.3782 L13.3519 2.0873 C11.9628 0.7928 10.1592 0 7.9992 0 C4.8719 0 2.1738 1.7964 0.8574 4.4146 L3.5192 6.48 C4.1519 4.5891 5.9192 3.1854 7.9992 3.1854 Z", 0xEA4335),
    };

    /// <summary>
    /// Paths are added in sequence, so each later path is painted over the earlier ones where they
    /// overlap.
    /// </summary>
    public static FrameworkElement FilledIcon(IEnumerable<(string data, Color color)> paths, double size, double box)
    {
        var c = new Canvas { Width = box, Height = box };
        foreach (var (data, color) in paths)
            c.Children.Add(new Path { Data = Geo(data), Fill = B(color) });
        var vb = new Viewbox { Width = size, Height = size, Stretch = Stretch.Uniform, Child = c };
        vb.IsHitTestVisible = false;
        return vb;
    }

    /// <summary>
    /// The brand paths are authored in a 16-unit box. Each int color is converted through
    /// Palette.Hex before filling.
    /// </summary>
    public static FrameworkElement GoogleIcon(double size = 20) =>
        FilledIcon(GooglePaths.Select(g => (g.Data, Palette.Hex(g.Hex))), size, 16);

    /// <summary>
    /// GitHubPath begins with F0, which selects the even-odd fill rule, so the enclosed inner
    /// shapes are cut out instead of filled.
    /// </summary>
    public static FrameworkElement GitHubIcon(Color c, double size = 20) =>
        FilledIcon(new[] { (GitHubPath, c) }, size, 16);

    public const string PowerGlyph = "\uE7E8";

    // The brand mark as an SVG path (viewbox 0 0 24 24): a folder outline.
    public const string LogoPath = "M3 7.5 A2.5 2.5 0 0 1 5.5 5 L9.7 5 L11.8 7.6 L18.5 7.6 A2.5 2.5 0 0 1 21 10.1 L21 17.5 A2.5 2.5 0 0 1 18.5 20 L5.5 20 A2.5 2.5 0 0 1 3 17.5 Z";
    // Power-toggle outline path.
    public const string PowerPath = "M12 3 L12 11 M6.3 6.8 A8 8 0 1 0 17.7 6.8";

    public const string SettingsPath = "M4 7 L14 7 M18 7 L20 7 M4 17 L6 17 M10 17 L20 17 M14 7 A2 2 0 1 0 18 7 A2 2 0 1 0 14 7 M6 17 A2 2 0 1 0 10 17 A2 2 0 1 0 6 17";
    public const string ChevronRightPath = "M9 18 L15 12 L9 6";
    public const string ChevronLeftPath = "M15 18 L9 12 L15 6";
    public const string ArrowRightPath = "M5 12 L19 12 M13 6 L19 12 L13 18";
    public const string CheckPath = "M20 6 L9 17 L4 12";
    public const string CrossPath = "M18 6 L6 18 M6 6 L18 18";
    public const string SearchPath = "M4 11 A7 7 0 1 0 18 11 A7 7 0 1 0 4 11 M20 20 L16.5 16.5";
    public const string LockPath = "M7 11 L17 11 A2 2 0 0 1 19 13 L19 19 A2 2 0 0 1 17 21 L7 21 A2 2 0 0 1 5 19 L5 13 A2 2 0 0 1 7 11 Z M8 11 L8 7 A4 4 0 0 1 16 7 L16 11";
    public const string RefreshPath = "M21 12 A9 9 0 1 1 18 5.3 L21 8 M21 3 L21 8 L16 8";
    public const string GitHubPath = "F0 M8 0 C3.58 0 0 3.58 0 8 C0 11.54 2.29 14.53 5.47 15.59 C5.87 15.66 6.02 15.42 6.02 15.21 C6.02 15.02 6.01 14.39 6.01 13.72 C4 14.09 3.48 13.23 3.32 12.78 C3.23 12.55 2.84 11.84 2.5 11.65 C2.22 11.5 1.82 11.13 2.49 11.12 C3.12 11.11 3.57 11.7 3.72 11.94 C4.44 13.15 5.59 12.81 6.05 12.6 C6.12 12.08 6.33 11.73 6.56 11.53 C4.78 11.33 2.92 10.64 2.92 7.58 C2.92 6.71 3.23 5.99 3.74 5.43 C3.66 5.23 3.38 4.41 3.82 3.31 C3.82 3.31 4.49 3.1 6.02 4.13 C6.66 3.95 7.34 3.86 8.02 3.86 C8.7 3.86 9.38 3.95 10.02 4.13 C11.55 3.09 12.22 3.31 12.22 3.31 C12.66 4.41 12.38 5.23 12.3 5.43 C12.81 5.99 13.12 6.7 13.12 7.58 C13.12 10.65 11.25 11.33 9.47 11.53 C9.76 11.78 10.01 12.26 10.01 13.01 C10.01 14.08 10 14.94 10 15.21 C10 15.42 10.15 15.67 10.55 15.59 A8.013 8.013 0 0 0 16 8 C16 3.58 12.42 0 8 0 Z";

    // The brand mark: the folder outline with a small seal dot, scaled off a base size.
    public static FrameworkElement Mark(Palette p, double size, double strokeWidth = 2.2)
    {
        // Uses the same 24-unit box as LogoPath, so the seal dot's position is in logo coordinates
        // and scales together with the outline.
        var c = new Canvas { Width = 24, Height = 24 };
        c.Children.Add(Stroke(LogoPath, p.Ink, strokeWidth));
        var seal = new Ellipse { Width = 4.2, Height = 4.2, Fill = B(p.LogoSeal) };
        Canvas.SetLeft(seal, 14.5);
        Canvas.SetTop(seal, 12.5);
        c.Children.Add(seal);
        var vb = new Viewbox { Width = size, Height = size, Stretch = Stretch.Uniform, Child = c };
        vb.IsHitTestVisible = false;
        return vb;
    }

    /// <summary>
    /// Places the mark, the word and the pill in one horizontal row, centered vertically. Each size
    /// parameter scales only its own part.
    /// </summary>
    public static StackPanel Lockup(Palette p, double markSize = 28, double wordSize = 18,
        double pillSize = 11, bool pillFilled = true)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        row.Children.Add(Mark(p, markSize));
        row.Children.Add(new TextBlock
        {
            Text = "rennevel", FontFamily = Fonts.MonoBoldItalic, FontWeight = FontWeights.Bold,
            FontStyle = FontStyle.Italic, FontSize = wordSize, Foreground = B(p.Ink),
            VerticalAlignment = VerticalAlignment.Center,
        });
        // CharacterSpacing is measured in thousandths of an em, so 60 adds slight tracking to the
        // short capital label.
        var pill = new TextBlock
        {
            Text = "VPN", FontFamily = Fonts.SemiBold, FontWeight = FontWeights.SemiBold,
            FontSize = pillSize, CharacterSpacing = 60, Foreground = B(p.Ink),
        };
        // A corner radius of 999 is far larger than the pill's height, so the ends stay fully
        // round whatever pillSize is.
        row.Children.Add(new Border
        {
            Child = pill, BorderBrush = B(p.Border), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(999), Padding = new Thickness(8, 2, 8, 3),
            Background = B(pillFilled ? p.Card : Transparent),
            VerticalAlignment = VerticalAlignment.Center,
        });
        // The whole row carries a single accessible name, so assistive tech announces the lockup
        // as one item instead of its separate pieces.
        AutomationProperties.SetName(row, "belreTia");
        return row;
    }

    /// <summary>
    /// A radius of half the size turns the square border into a circle.
    /// </summary>
    public static Border Dot(Color c, double size) =>
        new() { Width = size, Height = size, CornerRadius = new CornerRadius(size / 2), Background = B(c), VerticalAlignment = VerticalAlignment.Center };

    public static Border Card(Palette p, UIElement child, Thickness padding, double radius = 16) =>
        new()
        {
            Background = B(p.Card), BorderBrush = B(p.Border), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(radius), Padding = padding, Child = child,
        };

    public static Border Rule(Color c) => new() { Height = 1, Background = B(c) };

    // The service-state pill; `seal` adds a green dot.
    public static Border Chip(Palette p, string text, bool seal = false, double size = 12)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        if (seal) panel.Children.Add(Dot(Palette.Green, 6));
        // Uses no wrapping, so long state text is cut with an ellipsis and the pill stays one line
        // high.
        panel.Children.Add(Label(text, size, p.ChipText, 600, false, false));
        return new Border
        {
            Child = panel, Background = B(p.Subtle), CornerRadius = new CornerRadius(999),
            Padding = new Thickness(10, 3, 10, 4), VerticalAlignment = VerticalAlignment.Center,
        };
    }

    // A country entry's flag; its code in capitals when no flag image is available.
    public static FrameworkElement Flag(Palette p, string country, double width, double height, double radius)
    {
        // When no image exists, a subtle tile shows the country code. A null country gives empty
        // text.
        var source = Flags.Get(country);
        if (source == null)
            return new Border
            {
                Width = width, Height = height, CornerRadius = new CornerRadius(radius), Background = B(p.Subtle),
                Child = new TextBlock
                {
                    Text = (country ?? "").ToUpperInvariant(),
                    FontFamily = Fonts.MonoBold, FontWeight = FontWeights.Bold,
                    FontSize = Math.Max(8, Math.Round(height * 0.4)),
                    Foreground = B(p.Ink), HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            };
        // UniformToFill scales the image to cover the whole rounded tile and crops any overflow.
        // The ring border separates light flags from the background.
        return new Border
        {
            Width = width, Height = height, CornerRadius = new CornerRadius(radius),
            Background = new ImageBrush { ImageSource = source, Stretch = Stretch.UniformToFill },
            BorderBrush = B(p.FlagRing), BorderThickness = new Thickness(1),
        };
    }

    /// <summary>
    /// The empty entry produces the base keys, such as ButtonBackground, that the template uses in
    /// the normal state.
    /// </summary>
    private static readonly string[] States = { "", "PointerOver", "Pressed", "Disabled" };

    // Recolors a Button's own state plates (its ButtonBackground* resources) so
    // hover and pressed use the system plates, retinted. This is the system's
    // own button: full rounded plate, focus ring, keyboard and narrator behavior,
    // down to the corners.
    public static void Paint(Control b, Color bg, Color border, Color fg, Color? hoverBg = null, Color? pressedBg = null)
    {
        // The direct properties apply right away. The resources written below cover the
        // state-specific brushes the template switches to.
        b.Background = B(bg);
        b.BorderBrush = B(border);
        b.Foreground = B(fg);
        foreach (var state in States)
        {
            // Pressed falls back to the hover color and then to bg, so passing only hoverBg gives
            // pressed the same plate as hover. The normal and Disabled states always use bg.
            var plate = state switch
            {
                "PointerOver" => hoverBg ?? bg,
                "Pressed" => pressedBg ?? hoverBg ?? bg,
                _ => bg,
            };
            try
            {
                // Resources on the control take precedence over app theme resources for this
                // button only. Border and foreground stay the same in every state.
                b.Resources["ButtonBackground" + state] = B(plate);
                b.Resources["ButtonBorderBrush" + state] = B(border);
                b.Resources["ButtonForeground" + state] = B(fg);
            }
            catch (Exception) { }
        }
    }

    /// <summary>
    /// Must run after Paint, which writes these same two keys with the plain border color. Calling
    /// it first would let Paint overwrite it.
    /// </summary>
    static void PaintBorderHover(Control b, Color hover)
    {
        // On hover and press the border takes the plate's color.
        try
        {
            b.Resources["ButtonBorderBrushPointerOver"] = B(hover);
            b.Resources["ButtonBorderBrushPressed"] = B(hover);
        }
        catch (Exception) { }
    }

    public static readonly Color Transparent = Colors.Transparent;

    // Content buttons (segments, flag links) keep the system's keyboard plumbing
    // and only shed the chrome's shape and padding.
    public static Button Plain(UIElement content, string name, Color? hover = null)
    {
        // Zero padding and zero border thickness let the content fill the whole button. System
        // focus visuals keep the keyboard focus ring visible.
        var b = new Button
        {
            Content = content,
            Padding = new Thickness(0),
            BorderThickness = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch,
            UseSystemFocusVisuals = true,
        };
        // The plate is transparent in every state unless a hover color is given, and pressed then
        // reuses that hover color. Content that sets its own foreground, such as Label, keeps its
        // own color.
        Paint(b, Transparent, Transparent, Colors.Black, hover ?? Transparent);
        AutomationProperties.SetName(b, name);
        return b;
    }

    // The footer's full-width outline buttons, the system's own rounded plates.
    public static Button Action(Palette p, string text, Kind kind, FrameworkElement icon = null, bool iconAfter = false, double height = 48)
    {
        // Any kind other than Primary or Destructive, including Secondary, takes the default
        // card-and-ink colors.
        var (plate, border, fg) = kind switch
        {
            Kind.Primary => (p.Ink, p.Ink, p.OnInk),
            Kind.Destructive => (p.Card, p.Border, p.Destructive),
            _ => (p.Card, p.Border, p.Ink),
        };
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var label = Label(text, 15, fg, 500, false, wrap: false);
        label.VerticalAlignment = VerticalAlignment.Center;
        // The icon goes before the label unless iconAfter is set. With no icon, the panel holds
        // only the label.
        if (icon != null && !iconAfter) panel.Children.Add(icon);
        panel.Children.Add(label);
        if (icon != null && iconAfter) panel.Children.Add(icon);
        var b = new Button
        {
            Content = panel, Height = height, MinWidth = 44,
            Padding = new Thickness(20, 0, 20, 0), CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1), HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        // A primary button hovers to white or black by theme; the others to the subtle plate.
        var hover = kind == Kind.Primary ? (p.IsDark ? Colors.White : Colors.Black) : p.Subtle;
        // Only a hover color is passed, so the pressed state shows the same plate as hover.
        Paint(b, plate, border, fg, hover);
        // A primary button's border matches its plate on hover and press, so no contrasting
        // outline shows around the swapped color.
        if (kind == Kind.Primary) PaintBorderHover(b, hover);
        AutomationProperties.SetName(b, text);
        Motion.Pressable(b);
        return b;
    }

    // The chrome's square icon button (settings, back, refresh).
    public static Button IconButton(Palette p, string path, string name, double size = 44, double iconSize = 20)
    {
        var b = new Button
        {
            Content = Icon(path, iconSize, p.Ink), Width = size, Height = size,
            Padding = new Thickness(0), CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1), HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        // The same name is used for both the accessible name and the tooltip, so an icon-only
        // button is labeled for both screen readers and mouse users.
        Paint(b, p.Card, p.Border, p.Ink, p.Subtle);
        AutomationProperties.SetName(b, name);
        ToolTipService.SetToolTip(b, name);
        Motion.Pressable(b);
        return b;
    }

    // Text-link: a plain underlined text button, no system button chrome.
    public static Button Link(Palette p, string text, Action onClick, double size = 14, int weight = 600, Color? color = null)
    {
        var label = Label(text, size, color ?? p.Ink, weight, false, false);
        label.TextDecorations = TextDecorations.Underline;
        // Plain already makes the chrome transparent. The settings below center the link and give
        // it a 44-pixel minimum height for touch.
        var b = Plain(label, text);
        b.HorizontalAlignment = HorizontalAlignment.Center;
        b.MinHeight = 44;
        b.Padding = new Thickness(4, 0, 4, 0);
        b.VerticalContentAlignment = VerticalAlignment.Center;
        b.Click += (_, _) => onClick();
        // A hover text effect is added only when a custom color differs from ink. An ink-colored
        // link has nothing to change to.
        if (color is Color c && c != p.Ink)
            Motion.HoverText(b, label, c, p.Ink);
        return b;
    }

    public static Hyperlink WebLink(Palette p, string text, string url, int weight = 400)
    {
        var link = new Hyperlink
        {
            Foreground = B(p.Ink), FontFamily = Fonts.Text(weight), FontWeight = Fonts.Weight(weight),
        };
        // The visible text is a plain Run, so it inherits the hyperlink's foreground and font.
        link.Inlines.Add(new Run { Text = text });
        link.Click += (_, _) => OpenUrl(url);
        return link;
    }

    public static void OpenUrl(string url)
    {
        try
        {
            // UseShellExecute hands the URL to the shell, which opens it in the default handler.
            // Any failure is logged and not rethrown, so a click never takes down the UI.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex) { Program.LogCrash("open url", ex); }
    }

    // Linear blend between two colors; t in [0,1]. Opaque lerp on RGB components.
    public static Color Blend(Color a, Color b, double t) =>
        Microsoft.UI.ColorHelper.FromArgb(
            255,
            (byte)Math.Round(a.R + (b.R - a.R) * t),
            (byte)Math.Round(a.G + (b.G - a.G) * t),
            (byte)Math.Round(a.B + (b.B - a.B) * t)
        );

    // Step indicator; slot colors track the current theme.
    public static StackPanel PageDots(Palette p, int index, int count)
    {
        // The current dot is a 22-pixel pill and the others are 6-pixel circles. An index outside
        // 0 to count-1 leaves every dot small.
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        for (int i = 0; i < count; i++)
            panel.Children.Add(new Border
            {
                Width = i == index ? 22 : 6, Height = 6, CornerRadius = new CornerRadius(3),
                Background = B(i == index ? p.Ink : p.DotOff),
            });
        // Dots are ornamental; assistive tech announces the page position instead.
        AutomationProperties.SetName(panel, S.Get("PageOf", index + 1, count));
        return panel;
    }

    // Data-usage track, filled in ink.
    public static Grid UsageBar(Palette p, double fraction)
    {
        // NaN and infinite values become 0, and the result is clamped to the range 0 to 1.
        var f = Math.Clamp(double.IsFinite(fraction) ? fraction : 0, 0, 1);
        var track = new Grid { Height = 6, CornerRadius = new CornerRadius(3), Background = B(p.Subtle) };
        // Star widths of exactly zero are avoided with a floor of 0.0001. The 6-pixel minimum
        // keeps a round stub visible at 0. For example, f = 0.25 gives columns of 0.25* and 0.75*.
        track.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(f, 0.0001), GridUnitType.Star), MinWidth = 6 });
        track.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(1 - f, 0.0001), GridUnitType.Star) });
        // The fill border has no column set, so it sits in column 0 and spans only the filled
        // fraction.
        track.Children.Add(new Border { CornerRadius = new CornerRadius(3), Background = B(p.Ink) });
        return track;
    }

    // Page body filling the window; overflow scrolls rather than shifting the chrome.
    public static ScrollViewer Fill(FrameworkElement content)
    {
        var scroll = new ScrollViewer
        {
            Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollMode = ScrollMode.Disabled,
        };
        // The content's minimum height follows the viewport height, so short pages still fill the
        // window while taller pages scroll. Disabling horizontal scrolling ties the content width
        // to the viewport.
        scroll.SizeChanged += (_, e) => content.MinHeight = Math.Max(0, e.NewSize.Height);
        return scroll;
    }

    /// <summary>
    /// Selects the color scheme in Action. Secondary is handled by the default branch there.
    /// </summary>
    public enum Kind { Primary, Secondary, Destructive }
}
