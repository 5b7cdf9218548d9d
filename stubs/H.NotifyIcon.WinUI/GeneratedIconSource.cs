// Stand-in for H.NotifyIcon.WinUI's GeneratedIconSource, which no registry serves: a glyph drawn
// into an icon with System.Drawing, from the members that BelreTia.App's Tray sets.
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Runtime.InteropServices;
using Microsoft.UI.Xaml.Media;

namespace H.NotifyIcon;

public sealed class GeneratedIconSource
{
    private const int Size = 32;

    public string Text { get; set; } = "";
    public Microsoft.UI.Xaml.Media.FontFamily? FontFamily { get; set; }
    public double FontSize { get; set; } = 16;
    public Microsoft.UI.Xaml.Media.Brush? Foreground { get; set; }

    /// <summary>The text, centred on a transparent 32 px square in the foreground's colour.</summary>
    internal Icon Draw()
    {
        var c = (Foreground as SolidColorBrush)?.Color ?? Microsoft.UI.Colors.Black;
        using var bitmap = new Bitmap(Size, Size);
        using (var g = Graphics.FromImage(bitmap))
        using (var font = new Font(FontFamily?.Source ?? "Segoe UI", (float)FontSize, GraphicsUnit.Pixel))
        using (var brush = new SolidBrush(Color.FromArgb(c.A, c.R, c.G, c.B)))
        using (var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
            g.Clear(Color.Transparent);
            g.DrawString(Text, font, brush, new RectangleF(0, 0, Size, Size), format);
        }
        var handle = bitmap.GetHicon();
        try
        {
            using var borrowed = Icon.FromHandle(handle);
            return (Icon)borrowed.Clone();
        }
        finally { DestroyIcon(handle); }
    }

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(IntPtr handle);
}
