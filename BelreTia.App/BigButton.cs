using System;
using BelreTia.Core;
using BelreTia.Client;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Windows.UI;
using Path = Microsoft.UI.Xaml.Shapes.Path;

namespace BelreTia.App;

/// <summary>
/// A round lever that doubles as the tunnel's status:
/// a dim full-circle track, a bright progress arc while dialling, a spinner
/// while reconnecting, and a filled disc while the tunnel is up, with a power
/// glyph whose colour flips with the fill. The labels live in an overlay grid
/// so the circle can swap its content between the idle glyph and the elapsed
/// timer without collapsing its size.
/// </summary>
sealed class BigButton : Button
{
    readonly double _track, _disc;

    readonly Ellipse _trackFill = new();
    readonly Ellipse _trackHover = new() { IsHitTestVisible = false };
    readonly Grid _discLayer = new();
    readonly Ellipse _discOn = new();
    readonly Ellipse _sealRing = new();
    readonly PulseRing _pulse;
    readonly Path _arc = new() { StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round };
    readonly Path _spinner = new() { StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round };
    readonly RotateTransform _spin = new();
    readonly Storyboard _spinStory = new();
    readonly Ellipse _shadow = new();
    readonly Ellipse _discFill = new();
    readonly Ellipse _seal = new();
    readonly Grid _iconHost = new();
    readonly TextBlock _label;
    readonly Ticker _timer;
    readonly TextBlock _hint;
    readonly StackPanel _idleContent = new() { Spacing = 10, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
    readonly StackPanel _timerContent = new() { Spacing = 4, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };

    string _iconKey = "", _name = "";
    bool _spinning;
    string _kind = "";
    bool _hovered;
    bool _connected;

    /// <summary>Progress arc. Path.Data does not tween, hence manual stepping
    /// on a dispatcher timer.</summary>
    DispatcherQueueTimer? _arcTimer;
    double _arcShown, _arcFrom, _arcTo;
    long _arcStartMs;

    /// <summary>
    /// track is the outer size and disc the inner one. The ring left between them, (track − disc) /
    /// 2, is the stroke of the arc and spinner.
    /// </summary>
    public BigButton(double track = 176, double disc = 162)
    {
        _track = track; _disc = disc;
        Width = Height = track;
        Padding = new Thickness(0);
        BorderThickness = new Thickness(0);
        CornerRadius = new CornerRadius(track / 2);
        HorizontalAlignment = HorizontalAlignment.Center;
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
        VerticalContentAlignment = VerticalAlignment.Stretch;
        Ui.Paint(this, Ui.Transparent, Ui.Transparent, Colors.Black, null, null);

        // With the defaults 176 and 162 this is 7 px.
        double stroke = (track - disc) / 2;

        var d = new Grid { Width = track, Height = track };
        _trackFill.Width = _trackFill.Height = track;
        d.Children.Add(_trackFill);
        // Tint behind the dim track while hovering.
        _trackHover.Width = _trackHover.Height = track;
        d.Children.Add(_trackHover);
        // Starts hidden; ApplyHover fades it in only while not connected.
        Motion.SetOpacity(_trackHover, 0f);
        _arc.Width = _arc.Height = track;
        _arc.StrokeThickness = stroke;
        d.Children.Add(_arc);

        _spinner.StrokeThickness = stroke;
        _spinner.RenderTransform = _spin;
        _spinner.RenderTransformOrigin = new Windows.Foundation.Point(0.5, 0.5);
        // The spinner is a fixed arc of 0.22 of a turn, made to spin by rotating it through _spin.
        _spinner.Data = Arc(0, 0.22);
        d.Children.Add(_spinner);

        _shadow.Width = _shadow.Height = disc;
        _shadow.HorizontalAlignment = HorizontalAlignment.Center;
        _shadow.VerticalAlignment = VerticalAlignment.Center;
        _shadow.RenderTransform = new TranslateTransform { Y = 4 };

        _discLayer.Width = _discLayer.Height = track;
        d.Children.Add(_discLayer);
        _discLayer.Children.Add(_shadow);

        _discFill.Width = _discFill.Height = disc;
        _discFill.HorizontalAlignment = HorizontalAlignment.Center;
        _discFill.VerticalAlignment = VerticalAlignment.Center;
        _discLayer.Children.Add(_discFill);
        _discOn.Width = _discOn.Height = disc;
        _discOn.HorizontalAlignment = HorizontalAlignment.Center;
        _discOn.VerticalAlignment = VerticalAlignment.Center;
        _discLayer.Children.Add(_discOn);
        Motion.SetOpacity(_discOn, 0f);

        _label = new TextBlock { FontFamily = Fonts.SemiBold, FontWeight = Fonts.Weight(600), FontSize = 16, HorizontalAlignment = HorizontalAlignment.Center };
        _iconHost.HorizontalAlignment = HorizontalAlignment.Center;
        _idleContent.Children.Add(_iconHost);
        _idleContent.Children.Add(_label);
        _discLayer.Children.Add(_idleContent);

        _timer = new Ticker(Fonts.MonoBold, Fonts.Weight(700), 30);

        // Calmer line under the live timer; its visibility is toggled with the rest.
        _hint = new TextBlock { FontFamily = Fonts.Medium, FontWeight = Fonts.Weight(500), FontSize = 13, HorizontalAlignment = HorizontalAlignment.Center };
        _timerContent.Children.Add(_timer);
        _timerContent.Children.Add(_hint);
        _discLayer.Children.Add(_timerContent);

        // A small badge at a fixed size sits flush against the ring.
        double badge = 18;
        _seal.Width = _seal.Height = badge;
        _seal.StrokeThickness = 3;
        _seal.HorizontalAlignment = HorizontalAlignment.Left;
        _seal.VerticalAlignment = VerticalAlignment.Top;
        // The same offset on both axes. With the defaults it is 7 + 162 − 28.67 − 18 ≈ 122.3 px,
        // so the 18 px badge ends at about 140.3 px, over the lower right of the disc.
        _seal.Margin = new Thickness(stroke + disc - disc * 0.177 - badge, stroke + disc - disc * 0.177 - badge, 0, 0);
        _sealRing.HorizontalAlignment = HorizontalAlignment.Left;
        _sealRing.VerticalAlignment = VerticalAlignment.Top;
        _sealRing.Margin = _seal.Margin;
        // Same coordinates the seal badge uses, so the ring sits concentric over it.
        _pulse = new PulseRing(_sealRing, badge, false, true);
        _discLayer.Children.Add(_sealRing);
        _discLayer.Children.Add(_seal);
        Content = d;

        // One turn every 1.2 s, forever. Render begins and stops it only when the reconnecting
        // state flips.
        var anim = new DoubleAnimation { From = 0, To = 360, Duration = new Duration(TimeSpan.FromMilliseconds(1200)), RepeatBehavior = RepeatBehavior.Forever };
        Storyboard.SetTarget(anim, _spin);
        Storyboard.SetTargetProperty(anim, "Angle");
        _spinStory.Children.Add(anim);

        // Lever press + constant-glow hover.
        Motion.Pressable(this, 0.96f, true);
        Motion.Hover(this, h => { _hovered = h; ApplyHover(); });
        // Stop the arc timer once the button leaves the tree.
        Unloaded += (_, _) => { try { _arcTimer?.Stop(); } catch (Exception) { } };
    }

    /// <summary>Hovering tints the track while not connected and lifts the
    /// disc while connected.</summary>
    void ApplyHover()
    {
        Motion.Fade(_trackHover, _hovered && !_connected ? 1f : 0f, Motion.HoverMs, 0);
        // Lift the disc rather than a glow ring around it: no growing mass, no
        // layout, and it reads as a lever you could push in.
        Motion.ScaleTo(_shadow, _hovered && _connected ? 1.05f : 1f, Motion.HoverMs);
    }

    /// <summary>Normal updates glide to the reported progress over one second;
    /// jumps are applied at once.</summary>
    void SetProgress(double target, bool jump)
    {
        _arcTo = target;
        // With motion turned off, every update behaves like a jump.
        if (jump || !Motion.Moves)
        {
            try { _arcTimer?.Stop(); } catch (Exception) { }
            _arcShown = target;
            _arc.Data = Arc(0, target);
            return;
        }
        // A change under 0.0005 of a turn does not restart the glide. A glide already running
        // still heads for the new _arcTo, because it was set above.
        if (Math.Abs(target - _arcShown) < 0.0005) return;
        // The glide starts from the arc as it is drawn now, so a new target in mid-glide carries
        // on without a snap.
        _arcFrom = _arcShown;
        _arcStartMs = Environment.TickCount64;
        try
        {
            if (_arcTimer is null)
            {
                // Made once, on the first glide, on this thread's queue. 33 ms gives about 30
                // frames a second.
                _arcTimer = DispatcherQueue.GetForCurrentThread().CreateTimer();
                _arcTimer.Interval = TimeSpan.FromMilliseconds(33);
                _arcTimer.Tick += (_, _) => ArcTick();
            }
            _arcTimer.Start();
        }
        catch (Exception ex)
        {
            Motion.Fail("arc", ex);
            // If the timer cannot be made or started, the arc shows the target at once.
            _arcShown = target;
            _arc.Data = Arc(0, target);
        }
    }

    void ArcTick()
    {
        try
        {
            // p runs from 0 to 1 over one second. For example, 500 ms into a glide from 0.2 to 0.6
            // draws 0.4.
            double p = Math.Clamp((Environment.TickCount64 - _arcStartMs) / 1000.0, 0, 1);
            _arcShown = _arcFrom + (_arcTo - _arcFrom) * p;   // linear catch-up
            _arc.Data = Arc(0, _arcShown);
            if (p >= 1) _arcTimer?.Stop();
        }
        catch (Exception ex)
        {
            Motion.Fail("arc tick", ex);
            try { _arcTimer?.Stop(); _arc.Data = Arc(0, _arcTo); }
            catch (Exception) { }
        }
    }

    public void Render(Palette p, StateView state, double progress, string? elapsed)
    {
        bool connected = state.Kind == "connected";
        bool starting = Display.IsStarting(state);
        bool reconnecting = state.Kind == "reconnecting";

        // The first render and re-renders within the same kind take no
        // state-change animation.
        string kind = connected ? "connected" : starting ? "starting" : reconnecting ? "reconnecting" : "idle";
        // _kind is empty only before the first Render.
        bool firstRender = _kind.Length == 0;
        bool kindChanged = !firstRender && kind != _kind;
        bool wasConnecting = _kind == "starting";
        _kind = kind;

        _trackFill.Fill = Ui.B(p.Track);
        _trackHover.Fill = Ui.B(p.DotOff);
        _arc.Stroke = Ui.B(p.Ink);
        _arc.Visibility = starting ? Visibility.Visible : Visibility.Collapsed;
        // Clamped to 0.02–0.9999, so some arc always shows and it never closes into a circle.
        // Progress on entering the starting phase jumps; later updates glide.
        if (starting) SetProgress(Math.Clamp(progress, 0.02, 0.9999), jump: !wasConnecting);

        _spinner.Stroke = Ui.B(p.Ink);
        _spinner.Visibility = reconnecting ? Visibility.Visible : Visibility.Collapsed;
        // Begin and Stop run only on a change, so renders repeated once a second do not restart
        // the spin.
        if (reconnecting != _spinning)
        {
            _spinning = reconnecting;
            try
            {
                if (reconnecting) _spinStory.Begin(); else _spinStory.Stop();
            }
            catch (Exception) { }
        }

        // Used as the badge's outline, so the outline matches the disc behind it.
        var onColour = connected ? p.DiscOn : p.Card;
        var iconColour = connected ? p.OnDisc : p.Ink;
        _discFill.Fill = Ui.B(p.Card);
        _discOn.Fill = Ui.B(p.DiscOn);
        _shadow.Fill = Ui.B(p.Shadow);
        // The shadow is fully present only while connected, so the hover scale
        // reads as the disc lifting.
        _shadow.Opacity = connected ? 1 : 0.5;
        _seal.Fill = Ui.B(Palette.Green);
        _seal.Stroke = Ui.B(onColour);
        _seal.Visibility = connected ? Visibility.Visible : Visibility.Collapsed;
        _sealRing.Visibility = _seal.Visibility;
        // The ring around the badge pulses only while connected.
        _pulse.Active = connected;

        // While starting with an elapsed time, the timer overlay replaces the
        // idle content.
        bool showTimerOverlay = starting && elapsed is not null;
        // Read before the visibilities change below, so a swap of the centre content can be
        // detected.
        bool wasTimerShown = _timerContent.Visibility == Visibility.Visible;
        _idleContent.Visibility = showTimerOverlay ? Visibility.Collapsed : Visibility.Visible;
        _timerContent.Visibility = showTimerOverlay ? Visibility.Visible : Visibility.Collapsed;
        // Fill fades on a state change, the content slides in, and a pop
        // punctuates connecting. The content also slides when the centre swaps.
        if (firstRender)
        {
            Motion.SetOpacity(_discOn, connected ? 1f : 0f);
        }
        else if (kindChanged)
        {
            Motion.Fade(_discOn, connected ? 1f : 0f, 220, 0);
            Motion.Enter(showTimerOverlay ? _timerContent : _idleContent, 0, 200, 0, 0);
            if (connected) Motion.Pop(_discLayer, 0.96f, 0, false);
        }
        else if (showTimerOverlay != wasTimerShown)
        {
            Motion.Enter(showTimerOverlay ? _timerContent : _idleContent, 0, 200, 0, 0);
        }

        // Reapplied during a hover so the effect switches between the track tint and the disc
        // lift.
        if (connected != _connected)
        {
            _connected = connected;
            if (_hovered) ApplyHover();
        }

        string which = reconnecting ? "r" : "p";
        // The key includes the colour's text form, so the glyph is rebuilt only when the glyph or
        // the colour changes.
        string key = which + iconColour;
        if (key != _iconKey)
        {
            _iconKey = key;
            _iconHost.Children.Clear();
            _iconHost.Children.Add(Ui.Icon(
                reconnecting ? Ui.RefreshPath : Ui.PowerPath,
                40, iconColour, 2, 24));
        }
        string label = connected ? S.Get("Disconnect") : reconnecting ? S.Get("Reconnecting") : S.Get("Connect");
        _label.Text = label;
        _label.Foreground = Ui.B(iconColour);
        _timer.Set(elapsed ?? "", p.Ink);

        _hint.Text = S.Get("ClickToCancel");
        _hint.Foreground = Ui.B(p.Muted);

        // Button name changes with state (e.g. while connecting the button is effectively "cancel").
        // Re-announce on change so screen readers don't read a stale label.
        string newName = starting ? S.Get("Cancel") : label;
        if (newName != _name)
        {
            _name = newName;
            AutomationProperties.SetName(this, newName);
            ToolTipService.SetToolTip(this, newName);
        }
    }

    Geometry Arc(double startFraction, double fraction)
    {
        double stroke = (_track - _disc) / 2;
        // The radius goes to the middle of the stroke, so the stroke stays inside the track. With
        // the defaults, r = (176 − 7) / 2 = 84.5.
        double r = (_track - stroke) / 2;
        double cx = _track / 2;
        // Fraction 0 is at twelve o'clock and increases clockwise. At(0.25) is the rightmost
        // point, (cx + r, cx).
        Windows.Foundation.Point At(double f) => new(cx + r * Math.Sin(f * 2 * Math.PI), cx - r * Math.Cos(f * 2 * Math.PI));
        double end = Math.Min(startFraction + fraction, startFraction + 0.9999);   // a full circle would degenerate
        var figure = new PathFigure { StartPoint = At(startFraction), IsClosed = false };
        // IsLargeArc past half a turn; without it the segment would take the short way round.
        figure.Segments.Add(new ArcSegment { Point = At(end), Size = new Windows.Foundation.Size(r, r), SweepDirection = SweepDirection.Clockwise, IsLargeArc = end - startFraction > 0.5 });
        var geometry = new PathGeometry();
        geometry.Figures.Add(figure);
        return geometry;
    }
}
