/*
 * Builds the notification-area icon and its menu (open, connect/disconnect, quit), then keeps it
 * in step with the controller's last reported state. The controller's Changed handler queues
 * Update onto the window's dispatcher rather than calling it directly. Update refreshes the toggle
 * item every time but rebuilds the icon and tooltip only when the state kind changes. TrayGlyph
 * chooses its font and glyph once, when the type is first used.
 */
using System.Drawing.Text;
using H.NotifyIcon;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using BelreTia.Client;
using BelreTia.Core;

namespace BelreTia.App;

/// The notification-area ball. H.NotifyIcon's `LeftClickCommand` fires on a
/// left click; a right click pops `ContextFlyout`.
internal sealed class Tray : IDisposable {
    readonly TaskbarIcon _icon;
    readonly AppController _c;
    readonly MenuFlyoutItem _toggle = new();
    /// <summary>
    /// Starts empty so the first Update never matches a real kind and always draws the icon.
    /// </summary>
    string _lastKind = "";

    public Tray(AppController c, MainWindow window) {
        _c = c;

        var open = new MenuFlyoutItem { Text = S.Get("TrayOpen") };
        open.Click += (_, _) => window.Reveal();
        _toggle.Click += async (_, _) => await c.ToggleAsync();
        var quit = new MenuFlyoutItem { Text = S.Get("TrayQuit") };
        quit.Click += (_, _) => ((App)Application.Current).Quit();

        var menu = new MenuFlyout();
        menu.Items.Add(open);
        menu.Items.Add(_toggle);
        menu.Items.Add(new MenuFlyoutSeparator());
        menu.Items.Add(quit);

        _icon = new TaskbarIcon { ToolTipText = S.Get("AppName") };
        _icon.ContextFlyout = menu;
        _icon.ContextMenuMode = ContextMenuMode.ActiveWindow;
        // Otherwise every click falls through as a double-click while Windows
        // waits a moment to see how it ends
        _icon.NoLeftClickDelay = true;
        _icon.LeftClickCommand = new Command(window.Reveal);

        // Runs before ForceCreate so the icon already has an image and tooltip when it appears.
        Update();
        _icon.ForceCreate(enablePersistence: true);
        _c.Changed += () => window.DispatcherQueue.TryEnqueue(Update);
    }

    void Update() {
        var kind = _c.Last?.State.Kind ?? "idle";
        // "idle" and "failed" offer Connect; any other kind, such as "connected", offers
        // Disconnect.
        _toggle.Text = kind is "idle" or "failed"
            ? S.Get("TrayConnect") : S.Get("TrayDisconnect");
        // A null Last disables the toggle, as does being signed out or an Owner of "other".
        _toggle.IsEnabled = _c.Last is { SignedIn: true } && _c.Last.Owner != "other";

        if (kind == _lastKind) return;                // ~1 Hz ticks land here too
        _lastKind = kind;
        _icon.IconSource = new GeneratedIconSource {
            Text = TrayGlyph.Text,
            FontFamily = new FontFamily(TrayGlyph.Font),
            FontSize = 26,
            Foreground = new SolidColorBrush(kind == "connected" ? Palette.Green : Microsoft.UI.Colors.Gray),
        };
        // Reads like "<button label> · <app name>", using an "idle" state when nothing has been
        // reported yet.
        _icon.ToolTipText = $"{S.Get(Display.ButtonLabel(_c.Last?.State ?? new StateView("idle")))} · {S.Get("AppName")}";
    }

    public void Dispose() => _icon.Dispose();

    /// <summary>
    /// The command can always execute, and CanExecuteChanged is never raised because its accessors
    /// drop every handler.
    /// </summary>
    sealed class Command(Action run) : System.Windows.Input.ICommand {
        public event EventHandler? CanExecuteChanged { add { } remove { } }
        public bool CanExecute(object? parameter) => true;
        public void Execute(object? parameter) => run();
    }
}

internal static class TrayGlyph {
    // An icon-font glyph when one of the icon fonts is installed, otherwise a
    // plain dot in Segoe UI.
    public static readonly string Font;
    public static readonly string Text;
    static TrayGlyph() {
        // Defaults are set first, so a failure while listing fonts leaves the plain Segoe UI dot.
        Font = "Segoe UI";
        Text = "●";
        try {
            using var f = new InstalledFontCollection();
            var names = f.Families.Select(f => f.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Array order prefers Segoe Fluent Icons, and break keeps the first installed match.
            foreach (var name in new[] { "Segoe Fluent Icons", "Segoe MDL2 Assets" })
                if (names.Contains(name)) { Font = name; Text = Ui.PowerGlyph; break; }
        } catch (Exception ex) { Program.LogCrash("tray-font", ex); }
    }
}
