using System.Diagnostics;
using System.Globalization;
using System.Numerics;
using System.Runtime.CompilerServices;
using Windows.UI;
using Windows.UI.ViewManagement;
using Microsoft.UI.Composition;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;

namespace BelreTia.App;

/// <summary>
/// Every living thing on screen gets its frames from here. Every entry point
/// is wrapped, and the fallback for motion is to present the end state at once.
/// </summary>
internal static class Motion
{
    /// <summary>Press and release.</summary>
    public const double PressMs = 120;

    /// <summary>Hover in and hover out.</summary>
    public const double HoverMs = 150;

    /// <summary>A screen arriving.</summary>
    public const double ScreenInMs = 220;

    /// <summary>A screen leaving. Faster than its arrival.</summary>
    public const double ScreenOutMs = 160;

    /// <summary>The default length of an element's entrance.</summary>
    public const double IntroMs = 420;

    /// <summary>The system's animation setting, and a count of failures;
    /// past a threshold all motion is switched off.</summary>
    static UISettings? _ui;
    static bool _uiFailed;
    static int _failures;

    /// <summary>
    /// After 25 failures V returns null and every entry point falls back to its end state.
    /// </summary>
    public static bool Working => _failures < 25;

    public static bool Moves => Working && AnimationsEnabled;

    static bool AnimationsEnabled
    {
        get
        {
            // A failed read of the system setting counts as animations on; only the failure count
            // switches motion off.
            if (_uiFailed) return true;
            try { return (_ui ??= new UISettings()).AnimationsEnabled; }
            catch (Exception e) { _uiFailed = true; Fail("uisettings", e); return true; }
        }
    }

    static readonly HashSet<string> Logged = new();

    internal static void Fail(string where, Exception e)
    {
        // The count rises before logging, so a failure that cannot be logged still moves toward
        // the threshold.
        _failures++;
        try
        {
            string key = where + "|" + e.GetType().Name + "|" + e.HResult;
            // At most 40 distinct where/type/HResult keys are logged; a repeat of the same key is
            // logged once.
            if (Logged.Count < 40 && Logged.Add(key))
                Program.LogCrash("motion " + where, e);
        }
        catch { }
    }

    /// <summary>Callbacks raise too - a tick, a loaded handler, a storyboard
    /// completing. They get the same net as everything else in this file.</summary>
    static void Safe(string where, Action a)
    {
        try { a(); }
        catch (Exception e) { Fail(where, e); }
    }

    static Visual? V(UIElement? e)
    {
        if (e is null || !Working) return null;
        return ElementCompositionPreview.GetElementVisual(e);
    }

    /// <summary>
    /// Each easing is cached from the first compositor that asks for it; every later call gets that
    /// same object whatever compositor it passes.
    /// </summary>
    static CompositionEasingFunction Out(Compositor c) => _out ??=
        c.CreateCubicBezierEasingFunction(new Vector2(0.23f, 1f), new Vector2(0.32f, 1f));

    static CompositionEasingFunction InOut(Compositor c) => _inOut ??=
        c.CreateCubicBezierEasingFunction(new Vector2(0.42f, 0f), new Vector2(0.58f, 1f));

    static CompositionEasingFunction Linear(Compositor c) => _linear ??= c.CreateLinearEasingFunction();

    static CompositionEasingFunction? _out, _inOut, _linear;

    static ScalarKeyFrameAnimation Scalar(Compositor c, float? from, float to, double ms, double delay, CompositionEasingFunction ease)
    {
        var k = c.CreateScalarKeyFrameAnimation();
        // With no from, there is no key frame at 0 and the animation starts from the property's
        // current value, so an interrupted move continues instead of jumping.
        if (from is { } f) k.InsertKeyFrame(0f, f);
        k.InsertKeyFrame(1f, to, ease);
        // A zero or negative length becomes 1 ms. With a delay, SetInitialValueBeforeDelay applies
        // the first key frame at once, so a staggered item waits at its starting value rather than
        // its current one.
        k.Duration = TimeSpan.FromMilliseconds(Math.Max(1, ms)); if (delay > 0) { k.DelayTime = TimeSpan.FromMilliseconds(delay); k.DelayBehavior = AnimationDelayBehavior.SetInitialValueBeforeDelay; }
        return k;
    }

    static Vector3KeyFrameAnimation Vec(Compositor c, Vector3? from, Vector3 to, double ms, double delay, CompositionEasingFunction ease)
    {
        var k = c.CreateVector3KeyFrameAnimation();
        if (from is { } f) k.InsertKeyFrame(0f, f);
        k.InsertKeyFrame(1f, to, ease);
        k.Duration = TimeSpan.FromMilliseconds(Math.Max(1, ms)); if (delay > 0) { k.DelayTime = TimeSpan.FromMilliseconds(delay); k.DelayBehavior = AnimationDelayBehavior.SetInitialValueBeforeDelay; }
        return k;
    }

    static SpringVector3NaturalMotionAnimation Spring(Compositor c, Vector3? from, Vector3 to, double delay)
    {
        var k = c.CreateSpringVector3Animation();
        if (from is { } f) k.InitialValue = f;
        k.FinalValue = to;
        // A damping ratio below 1 lets the spring overshoot slightly before settling.
        k.DampingRatio = 0.7f;
        k.Period = TimeSpan.FromMilliseconds(50);
        if (delay > 0) { k.DelayTime = TimeSpan.FromMilliseconds(delay); k.DelayBehavior = AnimationDelayBehavior.SetInitialValueBeforeDelay; }
        return k;
    }

    static void EnsureTranslation(UIElement e, Visual v)
    {
        ElementCompositionPreview.SetIsTranslationEnabled(e, true);
        // The zero goes in only when no Translation exists, so a current offset is kept.
        if (v.Properties.TryGetVector3("Translation", out _) != CompositionGetValueStatus.Succeeded)
            v.Properties.InsertVector3("Translation", Vector3.Zero);
    }

    static void Translation(UIElement e, Visual v, Vector3 value)
    {
        ElementCompositionPreview.SetIsTranslationEnabled(e, true);
        v.Properties.InsertVector3("Translation", value);
    }

    /// <summary>
    /// A weak table, so recording that an element has its resize hook does not keep the element
    /// alive.
    /// </summary>
    static readonly ConditionalWeakTable<FrameworkElement, object> Centred = new();

    /// <summary>
    /// Actual size once laid out, otherwise a finite positive explicit size, otherwise 0.
    /// ActualWidth 0 with Width 40 gives 40; with Width unset (NaN) it gives 0.
    /// </summary>
    internal static float Extent(double actual, double set) =>
        (float)(actual > 0 ? actual : double.IsFinite(set) && set > 0 ? set : 0);

    /// <summary>Sets the centre point now, and again whenever the element is
    /// resized; the resize hook is attached once per element.</summary>
    static void Centre(FrameworkElement e, Visual v, bool leading = false)
    {
        // With leading, the x centre is 0, so scale X grows from the left edge while y stays
        // centred.
        void f(Visual vis) => vis.CenterPoint = new Vector3(leading ? 0 : Extent(e.ActualWidth, e.Width) / 2, Extent(e.ActualHeight, e.Height) / 2, 0);
        f(v);
        // The resize hook keeps the leading flag of the first call for this element.
        if (Centred.TryGetValue(e, out _)) return;
        Centred.Add(e, leading);
        e.SizeChanged += (_, _) => Safe("centre", () => { if (V(e) is { } vv) f(vv); });
    }

    /// <summary>Back to rest: every animation stopped and the resting values
    /// written.</summary>
    public static void Reset(UIElement? e)
    {
        if (e is null) return;
        try
        {
            // The visual is fetched directly rather than through V, so Reset still works after the
            // failure threshold has switched motion off.
            var v = ElementCompositionPreview.GetElementVisual(e);
            // Stop each animation on the property it names before writing the
            // resting value.
            try { v.StopAnimation("Opacity"); v.Opacity = 1; } catch { }
            // Scale.X is stopped as well because Draw animates that channel on its own.
            try { v.StopAnimation("Scale"); v.StopAnimation("Scale.X"); v.Scale = Vector3.One; } catch { }
            try { v.StopAnimation("RotationAngleInDegrees"); v.RotationAngleInDegrees = 0; } catch { }
            // Translation is written both before and after the stops: first so the property
            // exists, then again so the resting zero is what remains once the animations are gone.
            try { ElementCompositionPreview.SetIsTranslationEnabled(e, true); v.Properties.InsertVector3("Translation", Vector3.Zero); v.StopAnimation("Translation"); v.StopAnimation("Translation.X"); v.StopAnimation("Translation.Y"); v.Properties.InsertVector3("Translation", Vector3.Zero); } catch { }
        }
        catch { }
    }

    #region Timers - every delay and period below goes through here

    /// <summary>Running timers are held here until they stop.</summary>
    static readonly HashSet<DispatcherQueueTimer> Timers = new();

    /// <summary>Delayed work without blocking, and without leaving the UI
    /// thread.</summary>
    public static void After(double ms, Action a)
    {
        try
        {
            var q = DispatcherQueue.GetForCurrentThread();
            // Without a dispatcher queue on this thread the action runs at once, synchronously.
            if (q is null) { Safe("after", a); return; }
            var t = q.CreateTimer();
            t.Interval = TimeSpan.FromMilliseconds(Math.Max(1, ms));
            t.IsRepeating = false;
            // The timer is stopped and released before the action runs, so a throwing action still
            // leaves nothing held.
            t.Tick += (s, _) => { ((DispatcherQueueTimer)s).Stop(); Timers.Remove((DispatcherQueueTimer)s); Safe("after", a); };
            Timers.Add(t);
            t.Start();
        }
        catch (Exception e) { Fail("after", e); Safe("after", a); }
    }

    /// <summary>Runs now if the element is loaded, otherwise once when it
    /// loads.</summary>
    public static void WhenLoaded(FrameworkElement e, Action a)
    {
        try
        {
            if (e.IsLoaded) { Safe("loaded", a); return; }
            RoutedEventHandler? h = null;
            // The handler removes itself first, so the action runs on the first Loaded only.
            h = (_, _) => { e.Loaded -= h; Safe("loaded", a); };
            e.Loaded += h;
        }
        catch (Exception ex) { Fail("loaded", ex); Safe("loaded", a); }
    }

    /// <summary>Start with the element, stop with it.</summary>
    public static void WhileLoaded(FrameworkElement e, Action start, Action stop)
    {
        try
        {
            // Start runs on every Loaded, so an element unloaded and loaded again restarts; start
            // must tolerate being run more than once.
            e.Loaded += (_, _) => Safe("loop", start);
            e.Unloaded += (_, _) => Safe("loop", stop);
            // Hooks are attached before the check, so a loaded element starts now and again after
            // any later reload.
            if (e.IsLoaded) Safe("loop", start);
        }
        catch (Exception ex) { Fail("loop", ex); /* nothing running to stop */ }
    }

    #endregion

    #region Composition primitives

    /// <summary>An element arriving: opacity 0 to 1, and an optional small
    /// translation that settles at 0.</summary>
    public static void Enter(UIElement e, double rise = 12, double ms = IntroMs, double delay = 0, double dx = 0)
    {
        try
        {
            var v = V(e);
            if (v is null) { Reset(e); return; }
            var c = v.Compositor;
            // Written before the animation so no frame shows the element at full opacity, even
            // during a delay.
            v.Opacity = 0;
            v.StartAnimation("Opacity", Scalar(c, 0, 1, ms, delay, Out(c)));
            // When system animations are off but motion is still working, the fade still plays and
            // only the movement is dropped.
            if (Moves && (rise != 0 || dx != 0))
            {
                // Positive rise starts the element below its place, since y grows downward.
                var from = new Vector3((float)dx, (float)rise, 0);
                Translation(e, v, from);
                v.StartAnimation("Translation", Vec(c, from, Vector3.Zero, ms, delay, Out(c)));
            }
            else { Translation(e, v, Vector3.Zero); v.StopAnimation("Translation"); }
        }
        catch (Exception ex) { Fail("enter", ex); Reset(e); }
    }

    /// <summary>An element leaving: fading out, optionally moving by dx/dy.</summary>
    public static void Exit(UIElement e, double ms = ScreenOutMs, double dx = 0, double dy = 0)
    {
        try
        {
            var v = V(e);
            if (v is null) return;
            var c = v.Compositor;
            // No from, so an exit begun mid-entrance fades from the current opacity.
            v.StartAnimation("Opacity", Scalar(c, null, 0, ms, 0, Out(c)));
            if (Moves && (dx != 0 || dy != 0)) { EnsureTranslation(e, v); v.StartAnimation("Translation", Vec(c, null, new Vector3((float)dx, (float)dy, 0), ms, 0, Out(c))); }
        }
        catch (Exception ex) { Fail("exit", ex); }
    }

    /// <summary>Opacity alone, animated toward a value.</summary>
    public static void Fade(UIElement e, float to, double ms, double delay = 0)
    {
        try
        {
            var v = V(e);
            if (v is null) { SetOpacity(e, to); return; }
            v.StartAnimation("Opacity", Scalar(v.Compositor, null, to, ms, delay, Out(v.Compositor)));
        }
        catch (Exception ex) { Fail("fade", ex); SetOpacity(e, to); }
    }

    public static void SetOpacity(UIElement e, float value)
    {
        try { var v = ElementCompositionPreview.GetElementVisual(e); v.StopAnimation("Opacity"); v.Opacity = value; }
        catch (Exception ex) { Fail("opacity", ex); }
    }

    /// <summary>A scale springing up from a smaller size, optionally fading
    /// in at the same time.</summary>
    public static void Pop(FrameworkElement e, float from, double delay = 0, bool fade = true)
    {
        try
        {
            var v = V(e);
            if (v is null) { Reset(e); return; }
            var c = v.Compositor;
            if (fade) { v.Opacity = 0; v.StartAnimation("Opacity", Scalar(c, 0, 1, ScreenInMs, delay, Out(c))); }
            // With motion off the fade still plays, but scale snaps to 1.
            if (!Moves) { v.StopAnimation("Scale"); v.Scale = Vector3.One; return; }
            Centre(e, v);
            var f = new Vector3(from, from, 1);
            // Scale is written before the spring starts so the delay is spent at the small size.
            v.Scale = f;
            v.StartAnimation("Scale", Spring(c, f, Vector3.One, delay));
        }
        catch (Exception ex) { Fail("pop", ex); Reset(e); }
    }

    public static void FloatIn(UIElement e, double dx, double delay, double ms = IntroMs)
    {
        try
        {
            var v = V(e);
            if (v is null) { Reset(e); return; }
            var c = v.Compositor;
            v.Opacity = 0;
            v.StartAnimation("Opacity", Scalar(c, 0, 1, ms, delay, Out(c)));
            if (!Moves) return;
            // Translation is written first so the property exists and already holds the starting x
            // when its X channel is animated.
            Translation(e, v, new Vector3((float)dx, 0, 0)); v.StartAnimation("Translation.X", Scalar(c, (float)dx, 0, ms, delay, Out(c)));
        }
        catch (Exception ex) { Fail("float", ex); Reset(e); }
    }

    /// <summary>Content arriving from the side on a spring, so the move
    /// settles rather than stopping dead.</summary>
    public static void SlideFrom(UIElement e, double dx)
    {
        try
        {
            if (!Moves || dx == 0) return;
            var v = V(e);
            if (v is null) return;
            var from = new Vector3((float)dx, 0, 0);
            Translation(e, v, from);
            v.StartAnimation("Translation", Spring(v.Compositor, from, Vector3.Zero, 0));
        }
        catch (Exception ex) { Fail("slide", ex); Reset(e); }
    }

    /// <summary>A horizontal shift on the composition translation (negative x
    /// walks it back). It paints immediately and never touches layout.</summary>
    public static void ShiftX(UIElement e, double x, double ms = HoverMs)
    {
        try
        {
            var v = V(e);
            if (v is null) return;
            // With motion off, x becomes 0, so any existing offset is walked back rather than left
            // in place.
            if (!Moves) x = 0;
            EnsureTranslation(e, v);
            v.StartAnimation("Translation.X", Scalar(v.Compositor, null, (float)x, ms, 0, Out(v.Compositor)));
        }
        catch (Exception ex) { Fail("shift", ex); }
    }

    public static void ScaleTo(FrameworkElement e, float to, double ms = HoverMs)
    {
        try
        {
            var v = V(e);
            if (v is null) return;
            // With motion off, the target becomes 1, which undoes any earlier scale.
            if (!Moves) to = 1;
            Centre(e, v);
            v.StartAnimation("Scale", Vec(v.Compositor, null, new Vector3(to, to, 1), ms, 0, Out(v.Compositor)));
        }
        catch (Exception ex) { Fail("scale", ex); }
    }

    /// <summary>A line drawn on, left edge to right. ScaleX from 0 holds
    /// the near edge still, which is what reads as a line being drawn
    /// rather than one growing outward from its middle.</summary>
    public static void Draw(FrameworkElement e, double delay, double ms = 300)
    {
        try
        {
            var v = V(e);
            // With motion off the line is shown whole at once.
            if (v is null || !Moves) { Reset(e); return; }
            var c = v.Compositor;
            Centre(e, v, leading: true);
            // Scale X is set to 0 before starting so the line is not seen at full length during
            // the delay.
            v.Scale = new Vector3(0, 1, 1);
            v.StartAnimation("Scale.X", Scalar(c, 0, 1, ms, delay, Out(c)));
        }
        catch (Exception ex) { Fail("draw", ex); Reset(e); }
    }

    /// <summary>Staggered entrance for a list: each child rises a beat after
    /// the last, with no wait for the whole group to finish.</summary>
    public static void Stagger(IReadOnlyList<UIElement> items, double gap, double ms = IntroMs, double rise = 12, double first = 0)
    {
        // Item i waits first + i * gap; with first 100 and gap 40 the third item waits 180 ms. An
        // empty list does nothing.
        for (int i = 0; i < items.Count; i++) Enter(items[i], rise, ms, first + i * gap);
    }

    public enum In
    {
        None,
        Fade,
        Rise,
        FromRight,
    }

    /// <summary>A screen arriving in one of the standard ways.</summary>
    public static void ScreenIn(UIElement e, In kind)
    {
        switch (kind)
        {
            case In.Fade: Enter(e, 0, ScreenInMs); return;
            case In.Rise: Enter(e, 12, ScreenInMs); return;
            // Starts 24 DIPs to the right and settles in place.
            case In.FromRight: Enter(e, 0, ScreenInMs, 0, 24); return;
            // None shows the screen at rest at once.
            default: Reset(e); return;
        }
    }

    /// <summary>A screen leaving, optionally sliding to the right.</summary>
    public static void ScreenOut(UIElement e, bool toRight)
    {
        Exit(e, ScreenOutMs, toRight ? 24 : 0);
    }

    #endregion

    #region Ambient idle loops

    /// <summary>A continuous turn while the element is loaded. Degrades to the
    /// resting state rather than freezing half way through a turn.</summary>
    public static void Spin(FrameworkElement e, double periodMs)
    {
        WhileLoaded(e,
            () =>
            {
                // Start is skipped when motion is off; stop still runs on unload.
                if (!Moves || V(e) is not { } v) return;
                var cc = v.Compositor;
                Centre(e, v);
                // One full turn per period, linear so the joins between iterations do not slow
                // down.
                var k = Scalar(cc, 0, 360, periodMs, 0, Linear(cc));
                k.IterationBehavior = AnimationIterationBehavior.Forever;
                v.StartAnimation("RotationAngleInDegrees", k);
            },
            () => { if (V(e) is { } v) { v.StopAnimation("RotationAngleInDegrees"); v.RotationAngleInDegrees = 0; } });
    }

    /// <summary>A scale breath around 1. Forever, so it also stops on unload
    /// rather than running in a page nobody is on.</summary>
    public static void Breathe(FrameworkElement e, double periodMs, float peak)
    {
        WhileLoaded(e,
            () =>
            {
                if (!Moves || V(e) is not { } v) return;
                var cc = v.Compositor;
                Centre(e, v);
                var k = cc.CreateVector3KeyFrameAnimation();
                k.InsertKeyFrame(0, Vector3.One);
                // Peak at half the period; with periodMs 4000 and peak 1.04 the scale reaches 1.04
                // at 2 s and returns to 1 at 4 s.
                k.InsertKeyFrame(0.5f, new Vector3(peak, peak, 1), InOut(cc));
                k.InsertKeyFrame(1, Vector3.One, InOut(cc));
                k.Duration = TimeSpan.FromMilliseconds(periodMs);
                k.IterationBehavior = AnimationIterationBehavior.Forever;
                v.StartAnimation("Scale", k);
            },
            () => { if (V(e) is { } v) { v.StopAnimation("Scale"); v.Scale = Vector3.One; } });
    }

    /// <summary>A vertical sine drift while the element is loaded.</summary>
    public static void Drift(FrameworkElement e, double periodMs, double delay, double amp = 3, bool upFirst = true)
    {
        WhileLoaded(e,
            () =>
            {
                if (!Moves || V(e) is not { } v) return;
                var cc = v.Compositor;
                // Negative y is up, so upFirst starts with the negative peak.
                float peak = (float)(upFirst ? -amp : amp);
                EnsureTranslation(e, v);
                var k = cc.CreateScalarKeyFrameAnimation();
                // Zero, peak at a quarter, opposite peak at three quarters, zero again. With amp 3
                // and a period of 4000 the element is 3 up at 1 s and 3 down at 3 s.
                k.InsertKeyFrame(0, 0);
                k.InsertKeyFrame(0.25f, peak, InOut(cc));
                k.InsertKeyFrame(0.75f, -peak, InOut(cc));
                k.InsertKeyFrame(1, 0, InOut(cc));
                k.Duration = TimeSpan.FromMilliseconds(periodMs);
                k.IterationBehavior = AnimationIterationBehavior.Forever;
                if (delay > 0) { k.DelayTime = TimeSpan.FromMilliseconds(delay); k.DelayBehavior = AnimationDelayBehavior.SetInitialValueBeforeDelay; }
                v.StartAnimation("Translation.Y", k);
            },
            () => { if (V(e) is { } v) { EnsureTranslation(e, v); v.StopAnimation("Translation.Y"); } });
    }

    #endregion

    #region Colour and number transitions

    /// <summary>A whole number counting up from 0 to the text's final value
    /// with an easing-out curve; any other text is left as it is.</summary>
    public static void CountUp(TextBlock t, double ms, double delay)
    {
        // Captured before the try so every failure path can put the original text back.
        string final = t.Text;
        try
        {
            // NumberStyles.None accepts bare digits only, so a sign, a group separator or
            // surrounding spaces leave the text as it is; 0 and 1 are also left alone.
            if (!Moves || !int.TryParse(final, NumberStyles.None, CultureInfo.InvariantCulture, out int n) || n <= 1) return;
            var q = DispatcherQueue.GetForCurrentThread();
            if (q is null) return;
            t.Text = "0";
            var clock = new Stopwatch();
            var tm = q.CreateTimer();
            tm.Interval = TimeSpan.FromMilliseconds(16);
            tm.Tick += (s, _) =>
            {
                try
                {
                    // The delay is subtracted before dividing, so the text holds at 0 through the
                    // delay. With ms 800, delay 200 and n 40, at 600 ms elapsed f is 0.5, eased is
                    // 1 - 0.125 = 0.875, and the text reads 35.
                    double f = Math.Clamp((clock.Elapsed.TotalMilliseconds - delay) / ms, 0, 1);
                    double eased = 1 - Math.Pow(1 - f, 3);
                    // The last frame writes the original text rather than a formatted n, so "007"
                    // ends as "007" and not "7".
                    t.Text = f >= 1 ? final : ((int)Math.Round(n * eased)).ToString(CultureInfo.InvariantCulture);
                    if (f >= 1) { ((DispatcherQueueTimer)s).Stop(); Timers.Remove((DispatcherQueueTimer)s); }
                }
                catch (Exception e) { ((DispatcherQueueTimer)s).Stop(); Timers.Remove((DispatcherQueueTimer)s); t.Text = final; Fail("count", e); }
            };
            Timers.Add(tm); clock.Start(); tm.Start();
        }
        catch (Exception ex) { Fail("count", ex); t.Text = final; }
    }

    #endregion

    #region Interaction wiring

    static bool HoverDevice(PointerRoutedEventArgs a)
    {
        var t = a.Pointer.PointerDeviceType;
        return t == PointerDeviceType.Mouse || t == PointerDeviceType.Pen || t == PointerDeviceType.Touchpad;
    }

    /// <summary>The behaviour every clickable thing in this app shares:
    /// press in, release out. handledEventsToo, so a child TextBlock or the
    /// Border a pointer lands on first does not swallow the event.</summary>
    public static void Pressable(UIElement e, float scale = 0.97f, bool spring = false)
    {
        try
        {
            e.AddHandler(UIElement.PointerPressedEvent,
                new PointerEventHandler((_, _) => PressTo(e, scale, false)), true);
            var release = new PointerEventHandler((_, _) => PressTo(e, 1, spring));
            // One handler on all three: a release and a capture being lost
            // cannot leave an element forever smaller than its neighbours.
            e.AddHandler(UIElement.PointerReleasedEvent, release, true);
            e.AddHandler(UIElement.PointerCaptureLostEvent, release, true);
            e.AddHandler(UIElement.PointerCanceledEvent, release, true);
        }
        catch (Exception ex) { Fail("press hook", ex); }
    }

    /// <summary>Press and release share one path; a disabled control is not
    /// pressed in.</summary>
    static void PressTo(UIElement e, float s, bool spring)
    {
        try
        {
            // Press-in is skipped when motion is off or the element is a disabled Control. A
            // release always goes through, so an element pressed before either change still
            // returns to full size.
            if (s < 1 && !(Moves && e is not Control { IsEnabled: false })) return;
            var v = V(e);
            if (v is null) return;
            // A release with nothing to undo, such as capture lost after an ordinary release,
            // starts no animation.
            if (s >= 1 && v.Scale == Vector3.One) return;
            var c = v.Compositor;
            if (e is FrameworkElement fe) Centre(fe, v);
            var target = new Vector3(s, s, 1);
            v.StartAnimation("Scale", spring ? Spring(c, null, target, 0) : Vec(c, null, target, PressMs, 0, Out(c)));
        }
        catch (Exception ex) { Fail("press", ex); }
    }

    /// <summary>Hover tracking with touch's enter excluded - a tap on a touch
    /// device would otherwise light the hover state.</summary>
    public static void Hover(UIElement e, Action<bool> on)
    {
        try
        {
            // Only enter is filtered; exit and cancel from any device clear hover.
            e.PointerEntered += (_, a) => { if (HoverDevice(a)) Safe("hover", () => on(true)); };
            e.PointerExited += (_, _) => Safe("hover", () => on(false));
            e.PointerCanceled += (_, _) => Safe("hover", () => on(false));
        }
        catch (Exception ex) { Fail("hover hook", ex); }
    }

    /// <summary>Hover as a brush swap, smoothed by a brush transition.</summary>
    public static void HoverFill(UIElement trigger, Border target, Color normal, Color hover)
    {
        try { target.BackgroundTransition = new BrushTransition { Duration = TimeSpan.FromMilliseconds(HoverMs) }; }
        catch (Exception e) { Fail("brush transition", e); }
        Hover(trigger, h => target.Background = Ui.B(h ? hover : normal));
    }

    /// <summary>The cell label lighting up with its border.</summary>
    public static void HoverText(UIElement trigger, TextBlock text, Color normal, Color hover)
    {
        Hover(trigger, h => Recolor(text, h ? hover : normal, HoverMs));
    }

    /// <summary>An arrow nudging 3 DIPs right while hovered or pressed.</summary>
    public static void Nudge(UIElement button, UIElement arrow)
    {
        bool hovered = false, pressed = false;
        // The arrow stays nudged while either flag holds, so leaving hover with the button held
        // keeps it at 3 until release.
        void Settle() => ShiftX(arrow, hovered || pressed ? 3 : 0, HoverMs);
        Hover(button, h => { hovered = h; Settle(); });
        try
        {
            button.AddHandler(UIElement.PointerPressedEvent, new PointerEventHandler((_, _) => { pressed = true; Settle(); }), true);
            // Released, capture lost and cancelled can all fire for one press; only the first of
            // them clears the press.
            var up = new PointerEventHandler((_, _) => { if (!pressed) return; pressed = false; Settle(); });
            button.AddHandler(UIElement.PointerReleasedEvent, up, true);
            button.AddHandler(UIElement.PointerCaptureLostEvent, up, true);
            button.AddHandler(UIElement.PointerCanceledEvent, up, true);
        }
        catch (Exception e) { Fail("nudge hook", e); }
    }

    /// <summary>Running storyboards are held here until they complete.</summary>
    static readonly HashSet<Storyboard> Stories = new();

    public static void Recolor(TextBlock t, Color to, double ms = HoverMs)
    {
        try
        {
            if ((t.Foreground as SolidColorBrush) is { } existing) { Recolor(existing, to, ms); }
            else t.Foreground = Ui.B(to);
        }
        catch (Exception e) { Fail("recolor", e); try { t.Foreground = Ui.B(to); } catch { } }
    }

    public static void Recolor(SolidColorBrush brush, Color to, double ms)
    {
        try
        {
            // The colour is written directly only past the failure threshold, so colour
            // transitions still play when system animations are off.
            if (!Working) { brush.Color = to; return; }
            // Animating a brush's Color is a dependent animation, which does not run without this
            // flag.
            var a = new ColorAnimation { To = to, Duration = new Duration(TimeSpan.FromMilliseconds(ms)), EnableDependentAnimation = true };
            Storyboard.SetTarget(a, brush);
            Storyboard.SetTargetProperty(a, "Color");
            var sb = new Storyboard(); sb.Children.Add(a);
            sb.Completed += (s, _) => { if (s is Storyboard z) Stories.Remove(z); };
            Stories.Add(sb);
            sb.Begin();
        }
        catch (Exception e) { Fail("recolor", e); try { brush.Color = to; } catch { } }
    }

    /// <summary>The onboarding tracker: the old and new segments swap colours
    /// and widths.</summary>
    public static void Dots(Panel dots, int from, int to, Palette p)
    {
        try
        {
            // An index out of range, or the same dot twice, changes nothing.
            if (from < 0 || from == to || from >= dots.Children.Count || to >= dots.Children.Count) return;
            if (dots.Children[from] is not Border prev || dots.Children[to] is not Border next) return;
            // Fresh brushes start at the old colours and animate to the swapped ones: the old dot
            // goes from Ink to DotOff, the new one from DotOff to Ink.
            var deact = new SolidColorBrush(p.Ink);
            var act = new SolidColorBrush(p.DotOff);
            prev.Background = deact; next.Background = act;
            Recolor(deact, p.DotOff, HoverMs); Recolor(act, p.Ink, HoverMs);
            if (!Moves) return;
            // Widths are set to their old values so the animation runs from there: the old dot
            // goes from 22 to 6, the new one from 6 to 22.
            prev.Width = 22; next.Width = 6;
            var sb = new Storyboard();
            foreach (var (d, w) in new[] { (prev, 6.0), (next, 22.0) })
            {
                // BackEase with amplitude 0.3 overshoots the target width slightly before
                // settling.
                var a = new DoubleAnimation { To = w, Duration = new Duration(TimeSpan.FromMilliseconds(380)), EnableDependentAnimation = true, EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.3 } };
                Storyboard.SetTarget(a, d); Storyboard.SetTargetProperty(a, "Width"); sb.Children.Add(a);
            }
            sb.Completed += (s, _) => { if (s is Storyboard z) Stories.Remove(z); };
            Stories.Add(sb);
            sb.Begin();
        }
        catch (Exception e) { Fail("dots", e); try { if (dots.Children[from] is Border a) a.Width = 6; if (dots.Children[to] is Border b) b.Width = 22; } catch { } }
    }

    /// <summary>A turning arc for busy states, composited so it costs nothing
    /// on the UI thread.</summary>
    public static FrameworkElement Spinner(Color color, double size)
    {
        // Not hit-testable, so clicks pass through to whatever lies beneath.
        var g = new Grid { Width = size, Height = size, IsHitTestVisible = false };
        g.Children.Add(Ui.Icon("M12 3 A9 9 0 1 1 3 12", size, color, 2.6));
        Spin(g, 800);
        return g;
    }

    #endregion
}
