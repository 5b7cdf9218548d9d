using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Windows.UI.ViewManagement;
using BelreTia.Client;
using BelreTia.Core;
using static BelreTia.Core.SignIn;

namespace BelreTia.App;

// The one window.
//
// EVERY screen is a full-window element placed on one shared stage. Moving between screens
// is decided in exactly one place, Show():
//   - opening a full-window overlay (Settings / Picker) is FromRight
//   - leaving an overlay, switching between the sign-in screens and returning to
//     onboarding is Fade
//   - everything else is Rise
//   - a repaint after a theme change is None
//
// THEME. The palette follows the element's ActualTheme; a preference pinned in Prefs is
// applied as the root's RequestedTheme.

internal sealed class MainWindow : Window
{
    private enum Overlay { None, Settings, Picker }

    private readonly AppController _c;

    // The layout, outermost first.
    private readonly Grid _root = new();

    // Beneath everything: a 44-px grid of thin lines over the whole window.
    private readonly Canvas _gridLines = new() { IsHitTestVisible = false };

    // The draggable strip, in the first row so it never overlaps the screen below it.
    private readonly Border _titleBar = new() { Height = 32 };

    // The centre column, at most 440 px wide, in the second row.
    private readonly Border _host = new() { MaxWidth = 440, HorizontalAlignment = HorizontalAlignment.Stretch };

    // The stage every screen lives in.
    private readonly Grid _stage = new();

    private FrameworkElement? _current;
    private bool _instantNext;

    private readonly DispatcherQueueTimer _timer;

    private bool _quitting;
    private bool _busy;
    private string? _lastRenderError;

    // One overlay at a time.
    private Overlay _overlay = Overlay.None;
    /// <summary>
    /// Onboarding is shown only until it has been left once, here or by signing in.
    /// </summary>
    private bool _showOnboarding = !Prefs.OnboardingSeen;
    private bool _signUpMode;
    private bool _twoFactorBack;
    private string _signInNote = "";

    // Every screen is built with the palette that is live; Restyle() drops them all when it
    // changes, so they are rebuilt in the new colours.
    Palette _palette = Palette.Light;

    // Cached per phase, built on demand.
    private StatusScreen? _status;
    private OnboardingScreen? _onboarding;
    private SignInScreen? _signIn, _signUp;
    private TwoFactorScreen? _twoFactor;
    private NoPlanScreen? _noPlan;
    private string _noPlanSignature = "";
    private HomePage? _home;
    private ScrollViewer? _homeScroll;   // only Home scrolls
    private SettingsPage? _settings;
    private LocationPicker? _picker;

    public MainWindow(AppController controller)
    {
        _c = controller;
        Title = S.Get("AppName");
        try { AppWindow.SetIcon(System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "AppIcon.ico")); }
        catch (Exception e) { Program.LogCrash("icon", e); }
        SizeForDpi(420, 720);

        // Closing only hides the window. CloseForReal sets _quitting first, so the close then goes
        // through.
        AppWindow.Closing += (_, e) => { if (!_quitting) { e.Cancel = true; AppWindow.Hide(); } };

        _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        Grid.SetRowSpan(_gridLines, 2);
        _root.Children.Add(_gridLines);
        _root.Children.Add(_titleBar);
        Grid.SetRow(_host, 1);
        _host.Child = _stage;
        _root.Children.Add(_host);

        // The grid lines are a fixed count a window edge can move past.
        _root.SizeChanged += (_, _) => DrawGrid();

        // Before anything paints, so the first frame is already the real shape of the window.
        Content = _root;

        // Draw the title bar in XAML: the content extends into it and _titleBar is the
        // draggable region.
        try
        {
            ExtendsContentIntoTitleBar = true;
            SetTitleBar(_titleBar);
        }
        catch (Exception e) { Program.LogCrash("titlebar", e); }

        // A theme change drops every screen and renders them again in the new palette.
        _root.ActualThemeChanged += (_, _) =>
        {
            Restyle();
            Render();
        };
        // Set before the first Restyle reads ActualTheme. If the theme changes as a result, the
        // handler above restyles again.
        try { _root.RequestedTheme = Prefs.ThemeFor(Prefs.Appearance); }
        catch (Exception e) { Program.LogCrash("theme", e); }
        Restyle();

        // Render always runs on the window's queue, whichever thread raises Changed.
        _c.Changed += () => DispatcherQueue.TryEnqueue(Render);

        _timer = DispatcherQueue.CreateTimer();
        _timer.Interval = TimeSpan.FromSeconds(1);
        _timer.Tick += async (_, _) =>
        {
            // Otherwise a second request is in flight by the time the first returns.
            if (!_busy) await _c.RefreshAsync();
            else Render();
        };
        _timer.Start();

        Render();
        // Not awaited. Until a response arrives, Last is null and the status screen shows.
        _ = _c.RefreshAsync();
    }

    public void Reveal()
    {
        AppWindow.Show();
        Activate();
    }

    public void CloseForReal()
    {
        _quitting = true;
        _timer.Stop();
        Close();
    }

    // ---------- navigation ----------

    private async void Run(Func<Task> op)
    {
        // One action at a time: a second request while one runs is dropped, not queued.
        if (_busy) return;
        _busy = true;
        try { await op(); }
        catch (Exception e) { Program.LogCrash("action", e); }
        finally { _busy = false; Render(); }
    }

    // ---------- presentation ----------

    // AppWindow.Resize() takes device pixels, so the logical size is scaled by the window's DPI.
    [DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(IntPtr hwnd);

    private void SizeForDpi(int width, int height)
    {
        double f = 1;
        try
        {
            var dpi = GetDpiForWindow(WinRT.Interop.WindowNative.GetWindowHandle(this));
            // Below 96 dpi, or if the call fails, the scale stays 1. At 144 dpi it is 1.5, so 420
            // × 720 becomes 630 × 1080.
            if (dpi >= 96) f = dpi / 96.0;
        }
        catch (Exception) { }
        try
        {
            AppWindow.Resize(new(
                (int)Math.Round(width * f),
                (int)Math.Round(height * f)));
            if (AppWindow.Presenter is OverlappedPresenter p)
            {
                p.PreferredMinimumWidth = (int)Math.Round(360 * f);
                p.PreferredMinimumHeight = (int)Math.Round(600 * f);
            }
        }
        catch (Exception e) { Program.LogCrash("resize", e); }
    }

    // The whole window's paint: the window background, the title strip and its caption
    // buttons, and the grid lines.
    private void Restyle()
    {
        _palette = Palette.For(_root.ActualTheme);
        var p = _palette;
        _root.Background = Ui.B(p.Bg);

        // The strip: a 16 px mark beside a 12 px wordmark.
        var header = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8,
            Padding = new(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
        };
        header.Children.Add(Ui.Mark(p, 16, 2.4));

        var wordmark = Ui.Label(S.Get("AppName"), 12, p.Ink, 400);
        wordmark.VerticalAlignment = VerticalAlignment.Center;
        header.Children.Add(wordmark);

        _titleBar.Child = header;
        _titleBar.Background = Ui.B(p.TitleBar);
        _titleBar.BorderBrush = Ui.B(p.Border);
        _titleBar.BorderThickness = new(0, 0, 0, 1);

        // The caption buttons.
        try
        {
            var bar = AppWindow.TitleBar;
            bar.ButtonBackgroundColor = Colors.Transparent;
            bar.ButtonInactiveBackgroundColor = Colors.Transparent;
            bar.ButtonForegroundColor = p.Ink;
            bar.ButtonInactiveForegroundColor = p.Muted;
            bar.ButtonHoverBackgroundColor = p.Subtle;
            bar.ButtonHoverForegroundColor = p.Ink;
            bar.ButtonPressedBackgroundColor = p.Border;
            bar.ButtonPressedForegroundColor = p.Ink;
        }
        catch (Exception e) { Program.LogCrash("titlebar colors", e); }

        // Built on demand, AFTER _palette is set: each of them takes it in its constructor,
        // so a new phase can never be behind the palette that is live.
        _status = null; _onboarding = null; _signIn = null; _signUp = null; _twoFactor = null;
        _noPlan = null; _noPlanSignature = "";
        _home = null; _homeScroll = null; _settings = null; _picker = null;

        _stage.Children.Clear();
        _current = null;
        _instantNext = true;   // a new palette is one coherent paint, not a screen arriving

        // An overlay open when the theme changes is rebuilt in the new colours.
        if (_overlay == Overlay.Settings) _settings = NewSettings();
        if (_overlay == Overlay.Picker) _picker = NewPicker();
        DrawGrid();
    }

    private void DrawGrid()
    {
        try
        {
            _gridLines.Children.Clear();
            // ActualWidth/Height are 0 until something is measured.
            double w = _root.ActualWidth, h = _root.ActualHeight;
            if (w <= 0 || h <= 0) return;
            var brush = Ui.B(_palette.GridLine);
            // A line every 44 px from 0. A 420 px wide window gets lines at 0 through 396, ten in
            // all.
            for (double x = 0; x < w; x += 44)
            {
                var l = new Rectangle { Width = 1, Height = h, Fill = brush };
                Canvas.SetLeft(l, x);
                _gridLines.Children.Add(l);
            }
            for (double y = 0; y < h; y += 44)
            {
                var l = new Rectangle { Width = w, Height = 1, Fill = brush };
                Canvas.SetTop(l, y);
                _gridLines.Children.Add(l);
            }
        }
        catch (Exception e) { Program.LogCrash("grid", e); }
    }

    private void Show(FrameworkElement screen)
    {
        // Showing the current screen again does nothing, so the per-second Render does not restart
        // its motion.
        if (ReferenceEquals(_current, screen)) return;
        var old = _current;
        _current = screen;

        // Opening Settings or Picker moves forward, leaving one moves back; the sign-in
        // screens and onboarding also come in backwards, everything else is plain.
        bool instant = _instantNext;
        _instantNext = false;
        Motion.In into = instant ? Motion.In.None
            : IsOverlay(screen) ? Motion.In.FromRight
            : IsOverlay(old) ? Motion.In.Fade
            : old is SignInScreen && screen is SignInScreen ? Motion.In.Fade
            : screen is OnboardingScreen ? Motion.In.Fade
            : Motion.In.Rise;
        try
        {
            // A screen still leaving the stage, or held by another panel, is detached first,
            // because an element with a parent cannot be added again.
            if (screen.Parent is Panel owner) owner.Children.Remove(screen);
            _stage.Children.Add(screen);
            // Before the motion runs: a screen that has arrived takes the clicks.
            screen.IsHitTestVisible = true;
        }
        catch (Exception e) { Program.LogCrash("show", e); _stage.Children.Clear(); _stage.Children.Add(screen); }
        Motion.ScreenIn(screen, into);
        // The sign-in entrance plays only when arriving from another screen.
        if (screen is SignInScreen { } entry && old is not SignInScreen && !instant) entry.PlayEntrance();
        if (old is null) return;   // there was nothing there to leave
        if (instant || !Motion.Working)
        {
            // With no motion, the old screen goes at once.
            try { _stage.Children.Remove(old); } catch (Exception e) { Program.LogCrash("show", e); }
            return;
        }

        // The outgoing screen takes no clicks while it leaves.
        old.IsHitTestVisible = false;
        // The second argument is true only when leaving an overlay for a screen that is not one.
        Motion.ScreenOut(old, IsOverlay(old) && !IsOverlay(screen));
        // The old screen is removed after 180 ms. One shown again within that time stays.
        Motion.After(180, () =>
        {
            // Only if nothing has come back over it since.
            if (ReferenceEquals(old, _current)) return;
            _stage.Children.Remove(old);
            // Restored, so a cached screen is clickable when it is shown again later.
            old.IsHitTestVisible = true;
        });
    }

    // The two full-window overlays.
    private static bool IsOverlay(FrameworkElement? e) => e is SettingsPage or LocationPicker;

    // ---------- handlers ----------

    private void StartSignIn(Provider provider)
    {
        _twoFactorBack = false;
        try
        {
            Process.Start(new ProcessStartInfo(_c.SignInUrl(provider)) { UseShellExecute = true });
            _signInNote = S.Get("WaitingForBrowser");
        }
        catch (Exception e) { Program.LogCrash("browser", e); _signInNote = S.Get("SignInFailed"); }
        Render();
    }

    // Onboarding's two exits. Recorded, so the next launch goes straight to sign-in.
    private void LeaveOnboarding(bool signUp)
    {
        Prefs.OnboardingSeen = true;
        _showOnboarding = false;
        _signUpMode = signUp;
        Render();
    }

    // ---------- overlays ----------

    // The overlay is a screen rather than a sheet, so closing it only has to leave the overlay.
    private SettingsPage NewSettings() => new(
        _palette, _c,
        () => { _overlay = Overlay.None; _settings = null; Render(); },
        () => _root.XamlRoot,
        Run,
        SetAppearance);

    // The pin lives in Prefs so the next launch opens the way it was left.
    private void SetAppearance(string mode)
    {
        Prefs.Appearance = mode;
        try { _root.RequestedTheme = Prefs.ThemeFor(mode); }
        catch (Exception e) { Program.LogCrash("theme", e); }
    }

    private LocationPicker NewPicker() => new(_palette,
        () => { _overlay = Overlay.None; _picker = null; Render(); },
        code => { _overlay = Overlay.None; _picker = null; Run(() => _c.ConnectAsync(code)); });

    private void OpenSettings() { _overlay = Overlay.Settings; _settings = NewSettings(); Render(); }

    // Only for an entitled account whose connection is not owned by another user.
    private void OpenPicker()
    {
        // The same rule that RenderCore applies to an open picker, checked before opening it.
        if (_c.Last is not { Status: { Entitled: true } } last || last.Owner == "other") return;
        _overlay = Overlay.Picker;
        _picker = NewPicker();
        Render();
        // Focus comes after Render has put the picker on the stage.
        _picker?.FocusSearch();
    }

    // ---------- render ----------

    // An exception escaping a DispatcherQueue handler takes the process down, so nothing
    // thrown while rendering is allowed out of here.
    private void Render()
    {
        try { RenderCore(); }
        catch (Exception e)
        {
            // Logged once where it appears, not on every tick: this runs once a second.
            string sig = e.GetType().FullName + e.Message;
            // The same type and message are logged once, until a different error appears.
            if (sig != _lastRenderError) { _lastRenderError = sig; Program.LogCrash("render", e); }
        }
    }

    private void RenderCore()
    {
        var p = _palette;
        var last = _c.Last;
        // With no response yet or the service down, every overlay closes and only the status
        // screen shows.
        if (_c.ServiceUnavailable || last is null)
        {
            _overlay = Overlay.None;
            _status ??= new(_palette);
            _status.Set(_c.ServiceUnavailable ? S.Get("ServiceUnavailable") : null);
            Show(_status);
            return;
        }

        if (!last.SignedIn)
        {
            _overlay = Overlay.None;
            _settings = null;
            _picker = null;

            // A notice replaces the note. A service-unavailable note left from earlier is cleared
            // once the service answers.
            if (Display.Notice(last.Notice) is { } k) _signInNote = S.Get(k);
            else if (_signInNote == S.Get("ServiceUnavailable")) _signInNote = "";
            if (!last.NeedsTwoFactor) _twoFactorBack = false;
            if (_showOnboarding)
            {
                Show(_onboarding ??= new OnboardingScreen(_palette, () => LeaveOnboarding(false), () => LeaveOnboarding(true)));
            }
            else if (last.NeedsTwoFactor && !_twoFactorBack)
            {
                // Focus is given only when the screen is new or coming back, so the render each
                // second does not take focus from the user.
                bool firstTime = _twoFactor is null || !ReferenceEquals(_current, _twoFactor);
                _twoFactor ??= new TwoFactorScreen(_palette, () => { _twoFactorBack = true; Render(); },
                    code => RunAsync(() => _c.SubmitTwoFactorAsync(code)));
                _twoFactor.SetNote(Display.Notice(last.Notice) is { } t ? S.Get(t) : null);
                Show(_twoFactor);
                if (firstTime) _twoFactor.FocusCode();
            }
            else
            {
                // One copy of each of the two screens, told which mode it is in.
                var screen = _signUpMode
                   ? _signUp ??= new SignInScreen(_palette, true, StartSignIn, () => { _signUpMode = false; Render(); })
                   : _signIn ??= new SignInScreen(_palette, false, StartSignIn, () => { _signUpMode = true; Render(); });
                screen.SetNote(_signInNote);
                Show(screen);
            }
            return;
        }

        // Signing in without passing through onboarding also counts as having seen it.
        if (_showOnboarding) { _showOnboarding = false; Prefs.OnboardingSeen = true; }
        _signInNote = "";
        _signUpMode = false;
        // Dropped, so a later two-factor prompt starts on a fresh screen.
        _twoFactor = null;

        // The no-plan screen replaces home only while no connection is under way.
        bool canConnect = last.State.Kind is "idle" or "failed";
        if (last.Status is { Entitled: false, Reason: "free_plan" } && canConnect)
        {
            _overlay = Overlay.None;

            var s = last.Status;
            // Rebuilt when the location count, device limit or data cap changes.
            string sig = $"{s.Locations.Count}/{s.Limits?.MaxDevices}/{s.Usage?.CapBytes}";
            if (_noPlan is null || sig != _noPlanSignature)
            {
                _noPlanSignature = sig;
                _noPlan = new NoPlanScreen(_palette, s,
                    () => Run(() => _c.SignOutAsync()),
                    () => Run(() => _c.RefreshAsync()));
            }
            Show(_noPlan);
            return;
        }

        // ---------- overlays above the screen, mutually exclusive ----------
        if (_overlay == Overlay.Settings)
        {
            Show(_settings ??= NewSettings());
            return;
        }

        if (_overlay == Overlay.Picker)
        {
            // Checked on every render. If entitlement is lost or another user takes the
            // connection, the picker closes.
            if (last.Status is { Entitled: true } && last.Owner != "other")
            {
                _picker ??= NewPicker();
                _picker.Update(last);
                Show(_picker);
                return;
            }

            // The picker is no longer allowed, so it is not drawn any longer.
            _overlay = Overlay.None;
            _picker = null;
        }

        if (_home is null || _homeScroll is null)
        {
            _home = new HomePage(_palette, OpenSettings, OpenPicker, () => Run(() => _c.ToggleAsync()));
            _homeScroll = Ui.Fill(_home);
        }
        _home.Update(last, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        Show(_homeScroll);
    }

    private async Task RunAsync(Func<Task> op)
    {
        // Shares _busy with Run, so a code submitted while another action runs is dropped.
        if (_busy) return;
        _busy = true;
        try { await op(); }
        finally { _busy = false; Render(); }
    }
}
