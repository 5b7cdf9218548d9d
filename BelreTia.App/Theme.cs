using Windows.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;

namespace BelreTia.App;

/// <summary>A two-tone surface set, one instance per theme.</summary>
internal sealed record Palette(
    bool IsDark,
    Color Bg,        // app chrome: sidebar, header strip, window backdrop
    Color Card,      // raised surfaces, rows, inputs
    Color Border,
    Color Ink,       // primary text + the checked state
    Color OnInk,     // text sitting ON an Ink background
    Color Muted, Color Subtle,
    Color Destructive,
    Color Track,     // inactive switch track / segmented well
    Color GridLine, Color Divider,
    Color DotOff, Color IdleDot, Color LogoSeal,
    Color ChipText,  // text on Seal-tinted chips + the logo wordmark
    Color FlagRing,  // flag-chip outline
    Color DiscOn,    // connect-disc + mesh-node fill
    Color OnDisc,    // glyph on the disc
    Color TitleBar,  // custom window title bar
    Color Shadow)    // drop-shadow tint on the disc, menu and toasts
{
    /// <summary>
    /// Any theme other than Dark, including Default, yields Light.
    /// </summary>
    public static Palette For(ElementTheme t) => t == ElementTheme.Dark ? Dark : Light;

    /// <summary>
    /// Only the low 24 bits are used, as R, G and B with full alpha. For example, 0x22C55E gives R
    /// 0x22, G 0xC5 and B 0x5E.
    /// </summary>
    public static Color Hex(int rgb) =>
        Microsoft.UI.ColorHelper.FromArgb(255, (byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);

    /// <summary>
    /// Same split as Hex, with an explicit alpha: 0x0F is about 6% opacity, 0x14 about 8% and 0xBF
    /// about 75%.
    /// </summary>
    private static Color Argb(byte a, int rgb) =>
        Microsoft.UI.ColorHelper.FromArgb(a, (byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);

    /// <summary>The app's own green, used for the logo seal in the Dark palette.</summary>
    public static readonly Color Green = Hex(0x22C55E);

    /// <summary>Two-tone mapping: a soft off-white shell against pure white content (Light)
    /// and a near-black shell against #1D1D1D content (Dark).</summary>
    public static readonly Palette Light = new(
        IsDark: false,
        Bg: Hex(0xF5F5F5), Card: Microsoft.UI.Colors.White, Border: Hex(0xE4E4E4),
        Ink: Hex(0x181818), OnInk: Hex(0xFAFAFA), Muted: Hex(0x6B6B6B), Subtle: Hex(0xF4F4F4),
        Destructive: Hex(0xD42121), Track: Hex(0xE4E4E4), GridLine: Argb(0x0F, 0x4C279B), Divider: Hex(0xF0F0F0),
        DotOff: Hex(0xD4D4D4), IdleDot: Hex(0xA1A1A1), LogoSeal: Hex(0x16A34A),
        ChipText: Hex(0x272727), FlagRing: Argb(0x1A, 0x000000),
        DiscOn: Hex(0x181818), OnDisc: Hex(0xFAFAFA), TitleBar: Argb(0xBF, 0xFFFFFF), Shadow: Argb(0x14, 0x000000));

    /// <summary>
    /// Static fields initialize in textual order, so Green must stay declared above Dark. If it
    /// moved below, Dark's LogoSeal would read default(Color), which is transparent.
    /// </summary>
    public static readonly Palette Dark = new(
        IsDark: true,
        Bg: Hex(0x131313), Card: Hex(0x1D1D1D), Border: Hex(0x272727),
        Ink: Hex(0xEDEDED), OnInk: Hex(0x131313), Muted: Hex(0xA1A1A1), Subtle: Hex(0x272727),
        Destructive: Hex(0xF87171), Track: Hex(0x272727), GridLine: Argb(0x09, 0xFFFFFF), Divider: Hex(0x272727),
        DotOff: Hex(0x3A3A3A), IdleDot: Hex(0x6B6B6B), LogoSeal: Green,
        ChipText: Hex(0xEDEDED), FlagRing: Argb(0x1F, 0xFFFFFF),
        DiscOn: Hex(0xFAFAFA), OnDisc: Hex(0x131313), TitleBar: Argb(0xBF, 0x1D1D1D),
        // Black at 33%: a stronger shadow than the Light palette's, since the dark surfaces
        // give it less contrast to work with.
        Shadow: Argb(0x55, 0x000000));
}
