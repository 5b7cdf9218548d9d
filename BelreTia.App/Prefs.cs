/*
 * Stores two user preferences as small files in a per-user local app-data folder: the appearance
 * mode as text, and onboarding as the presence of a marker file. Reads fall back to a default on
 * any error, while writes create the folder first and log failures to the crash log instead of
 * throwing.
 */
using Microsoft.UI.Xaml;

namespace BelreTia.App;

/// User preferences (`%LOCAL%\belreTia\`).
internal static class Prefs {
    static string Dir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "belreTia");

    static string OnboardingFile => Path.Combine(Dir, "onboarding-seen");
    static string AppearanceFile => Path.Combine(Dir, "appearance");

    /// System by default: follow Windows, don't hijack it.
    public static string Appearance {
        get {
            try {
                var t = File.Exists(AppearanceFile) ? File.ReadAllText(AppearanceFile).Trim() : "";
                // A missing file or any trimmed text other than exactly "light" or "dark" reads as
                // "system", so a stored "Dark" comes back as "system".
                return t is "light" or "dark" ? t : "system";
            } catch (Exception) { return "system"; }
        }
        set {
            try {
                Directory.CreateDirectory(Dir);
                File.WriteAllText(AppearanceFile, value);
            } catch (Exception ex) { Program.LogCrash("prefs", ex); }
        }
    }

    /// <summary>
    /// Every mode other than "light" and "dark", including "system", maps to Default.
    /// </summary>
    public static ElementTheme ThemeFor(string mode) => mode switch {
        "light" => ElementTheme.Light,
        "dark" => ElementTheme.Dark,
        _ => ElementTheme.Default,
    };

    public static bool OnboardingSeen {
        get {
            // An error while checking counts as seen.
            try { return File.Exists(OnboardingFile); }
            catch (Exception) { return true; }
        }
        set {
            try {
                if (value) {
                    Directory.CreateDirectory(Dir);
                    // Only the file's existence is read back; the timestamp inside is never parsed
                    // here.
                    File.WriteAllText(OnboardingFile, DateTimeOffset.UtcNow.ToString("O"));
                } else if (File.Exists(OnboardingFile)) {
                    File.Delete(OnboardingFile);
                }
            } catch (Exception ex) { Program.LogCrash("prefs", ex); }
        }
    }
}
