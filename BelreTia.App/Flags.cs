using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.UI.Text;

namespace BelreTia.App;

/// <summary>Country flags as PNG assets in Assets/Flags, named by lower-case 2-letter code.
/// Each flag is decoded once and then reused; the backing streams are kept alive.</summary>
internal static class Flags
{
    /// <summary>
    /// Null entries are stored too, so a missing or failed flag is probed only once. Lookup ignores
    /// case.
    /// </summary>
    private static readonly Dictionary<string, ImageSource?> Cache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Each stream stays referenced here for the whole process, since nothing ever removes entries.
    /// </summary>
    private static readonly List<MemoryStream> Alive = [];

    /// <summary>The flag image for a 2-letter country code, or null when the code is not
    /// two ASCII letters, the asset is missing, or it could not be loaded.</summary>
    public static ImageSource? Get(string country)
    {
        // Only two ASCII letters ever reach the file name built below.
        if (string.IsNullOrWhiteSpace(country) || country.Length != 2 || !country.All(char.IsAsciiLetter))
            return null;
        var iso = country.ToLowerInvariant();
        if (Cache.TryGetValue(iso, out var hit)) return hit;

        ImageSource? image = null;
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "Assets", "Flags", iso + ".png");
            if (File.Exists(path))
            {
                var bytes = File.ReadAllBytes(path);
                // Decodes at 160 pixels wide instead of the file's full size.
                var source = new BitmapImage { DecodePixelWidth = 160 };
                var stream = new MemoryStream(bytes);
                Alive.Add(stream);
                source.SetSource(stream.AsRandomAccessStream());
                image = source;
            }
        }
        catch (Exception ex)
        {
            // Remember the failure too.
            Program.LogCrash($"flag {iso}", ex);
            image = null;
        }

        Cache[iso] = image;
        return image;
    }

}
