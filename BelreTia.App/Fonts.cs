using Microsoft.UI.Xaml.Media;

namespace BelreTia.App;

/// <summary>Space Grotesk for UI and Space Mono for numbers/logs/code. The font files ship
/// in Assets/Fonts next to the exe; when a file is missing, the system fallback is used.</summary>
internal static class Fonts
{
    private const string TextFallback = "Segoe UI Variable Text, Segoe UI";
    private const string MonoFallback = "Cascadia Mono, Consolas";

    private static Microsoft.UI.Xaml.Media.FontFamily Make(string file, string family, string fallback,
        string? altFamily = null)
    {
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "Assets", "Fonts", file);
            // Presence is checked on disk next to the exe, while the face itself is loaded through
            // the ms-appx URI.
            if (!File.Exists(path)) return new(fallback);
            var uri = "ms-appx:///Assets/Fonts/" + file;
            return new(uri + "#" + family
                + (altFamily is null ? "" : ", " + uri + "#" + altFamily)
                + ", " + fallback);
        }
        catch (System.Exception) { return new(fallback); }   // a bad import must not stop a panel build
    }

    /// <summary>
    /// These fields initialize in declaration order, after the constants, so each file is checked
    /// once when the class is first used. Text and Weight must keep the same thresholds: 650 picks
    /// SemiBold for both face and weight.
    /// </summary>
    public static readonly Microsoft.UI.Xaml.Media.FontFamily Regular = Make(
        "SpaceGrotesk-Regular.ttf", "Space Grotesk", TextFallback);
    public static readonly Microsoft.UI.Xaml.Media.FontFamily Medium = Make(
        "SpaceGrotesk-Medium.ttf", "Space Grotesk", TextFallback, "Space Grotesk Medium");
    public static readonly Microsoft.UI.Xaml.Media.FontFamily SemiBold = Make(
        "SpaceGrotesk-SemiBold.ttf", "Space Grotesk", TextFallback, "Space Grotesk SemiBold");
    public static readonly Microsoft.UI.Xaml.Media.FontFamily Bold = Make(
        "SpaceGrotesk-Bold.ttf", "Space Grotesk", TextFallback);

    public static readonly Microsoft.UI.Xaml.Media.FontFamily Mono = Make(
        "SpaceMono-Regular.ttf", "Space Mono", MonoFallback);
    public static readonly Microsoft.UI.Xaml.Media.FontFamily MonoBold = Make(
        "SpaceMono-Bold.ttf", "Space Mono", MonoFallback);
    public static readonly Microsoft.UI.Xaml.Media.FontFamily MonoBoldItalic = Make(
        "SpaceMono-BoldItalic.ttf", "Space Mono", MonoFallback);

    /// <summary>The text face for a numeric weight.</summary>
    public static Microsoft.UI.Xaml.Media.FontFamily Text(int weight) => weight switch
    {
        >= 700 => Bold,
        >= 600 => SemiBold,
        >= 500 => Medium,
        _ => Regular,
    };

    /// <summary>The weight set on the same text as <see cref="Text"/>.</summary>
    public static Windows.UI.Text.FontWeight Weight(int weight) => weight switch
    {
        >= 700 => Microsoft.UI.Text.FontWeights.Bold,
        >= 600 => Microsoft.UI.Text.FontWeights.SemiBold,
        >= 500 => Microsoft.UI.Text.FontWeights.Medium,
        _ => Microsoft.UI.Text.FontWeights.Normal,
    };
}
