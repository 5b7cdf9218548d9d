using System.Globalization;
using Microsoft.Windows.ApplicationModel.Resources;

namespace BelreTia.App;

/// Localized strings, looked up by their resource key; a missing key shows
/// the key itself.
internal static class S {
    static ResourceLoader? _loader;
    /// <summary>
    /// Set on the first loader failure. After that, lookups stop, every key falls back to itself,
    /// and the failure is logged only once.
    /// </summary>
    static bool _failed;

    /// `{0}`-style arguments. A malformed format string is shown unformatted.
    public static string Get(string key, params object[] args) {
        var v = "";
        try {
            if (!_failed) v = (_loader ??= new ResourceLoader()).GetString(key);
        } catch (Exception ex) { _failed = true; Program.LogCrash("strings", ex); }
        // An empty resource counts as missing.
        if (string.IsNullOrEmpty(v)) v = key;
        if (args.Length == 0) return v;
        try {
            return string.Format(CultureInfo.CurrentCulture, v, args);
        } catch (FormatException) { return v; }
    }

    /// A `Raw` key carries the string itself, shown untranslated.
    public static string Get(BelreTia.Client.Text t) =>
        t.Key == "Raw" ? (string)t.Args[0]! : Get(t.Key, t.Args);
}
