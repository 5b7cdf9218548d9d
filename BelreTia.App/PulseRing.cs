using System;
using System.Numerics;
using Microsoft.UI.Composition;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Shapes;
using Ellipse = Microsoft.UI.Xaml.Shapes.Ellipse;

namespace BelreTia.App;

/// <summary>
/// A green ring that grows and fades out around something in its pulse,
/// driven by a Composition animation.
///
/// The rings are centred on a host overlaid on the dot (<see cref="Around"/>),
/// then scaled about the middle, so they expand outward and keep the dot at
/// their heart. Inside a Viewbox they would spring from its corner.
/// </summary>
internal sealed class PulseRing
{
	private readonly Ellipse _ring;
	private readonly double _size;
	private readonly bool _forever;

	private bool _active;
	private bool _running;

	public double Delay { get; set; }

	public PulseRing(Ellipse ring, double size, bool active = true, bool forever = true)
	{
		_ring = ring;
		_size = size;
		_forever = forever;
		_active = active;

		ring.Width = ring.Height = size;
		ring.Fill = Ui.B(Palette.Green);
		ring.IsHitTestVisible = false;

		try
		{
			// The ring stays hidden until a pulse starts. If Composition fails, the ring is
			// collapsed instead.
			ElementCompositionPreview.GetElementVisual(ring).Opacity = 0;
		}
		catch (Exception ex)
		{
			Motion.Fail("pulse init", ex);
			ring.Visibility = Visibility.Collapsed;
		}

		Motion.WhileLoaded(ring, Refresh, Stop);
	}

	/// <summary>
	/// Rings expanding from the middle of <paramref name="dot"/>, whatever
	/// size it's laid out at — <paramref name="size"/> is how far out.
	/// </summary>
	public static PulseRing Around(FrameworkElement dot, double size, bool active = true, bool forever = true)
	{
		var host = new Grid
		{
			Width = size,
			Height = size,
			VerticalAlignment = dot.VerticalAlignment,
			HorizontalAlignment = dot.HorizontalAlignment,
			Margin = dot.Margin,
		};
		// The dot's placement must be copied to the host before it is reset here. The dot is then
		// centred inside a host of the ring's size.
		dot.Margin = new Thickness(0);
		dot.HorizontalAlignment = HorizontalAlignment.Center;
		dot.VerticalAlignment = VerticalAlignment.Center;

		var ring = new Ellipse();
		host.Children.Add(ring);
		// The ring is added first, so it sits behind the dot.
		host.Children.Add(dot);

		return new PulseRing(ring, size, active, forever) { View = host };
	}

	/// <summary>
	/// What the page lays out: the rings centred on the dot. Present this,
	/// not the Ellipse itself.
	/// </summary>
	public FrameworkElement View { get; private init; }

	public bool Active
	{
		get => _active;
		set
		{
			// Setting the same value again does not restart or stop the pulse.
			if (_active == value) return;
			_active = value;
			Refresh();
		}
	}

	private void Refresh()
	{
		try
		{
			// The ring only pulses while it is active, loaded and Motion.Moves holds. Errors are
			// reported, not thrown.
			if (_active && _ring.IsLoaded && Motion.Moves) Start();
			else Stop();
		}
		catch (Exception ex)
		{
			Motion.Fail("pulse", ex);
		}
	}

	private void Start()
	{
		// Without this guard, a repeated Refresh would restart the pulse mid-cycle.
		if (_running) return;

		var visual = ElementCompositionPreview.GetElementVisual(_ring);
		var compositor = visual.Compositor;
		var ease = compositor.CreateLinearEasingFunction();

		// Scale about the middle, so the rings expand rather than spring
		// from the corner.
		var half = (float)(_size / 2);
		// For size 40 the centre is (20, 20).
		visual.CenterPoint = new Vector3(half, half, 0);

		var grow = compositor.CreateVector3KeyFrameAnimation();
		grow.InsertKeyFrame(0, Vector3.One);
		// The ring ends at 2.2 times its size, so a 40 ring reaches 88 across while its opacity
		// fades from 0.5 to 0.
		grow.InsertKeyFrame(1, new Vector3(2.2f, 2.2f, 1), ease);

		var fade = compositor.CreateScalarKeyFrameAnimation();
		fade.InsertKeyFrame(0, 0.5f);
		fade.InsertKeyFrame(1, 0, ease);

		// Forever restarts at 0 — Composition won't reverse automatically.
		foreach (KeyFrameAnimation animation in new KeyFrameAnimation[] { grow, fade })
		{
			animation.Duration = TimeSpan.FromSeconds(2);
			if (_forever) animation.IterationBehavior = AnimationIterationBehavior.Forever;
			else
			{
				animation.IterationBehavior = AnimationIterationBehavior.Count;
				animation.IterationCount = 1;
			}
			if (Delay > 0)
			{
				// Delay is in milliseconds. During the delay the first keyframe's values are
				// shown: scale 1 and opacity 0.5.
				animation.DelayTime = TimeSpan.FromMilliseconds(Delay);
				animation.DelayBehavior = AnimationDelayBehavior.SetInitialValueBeforeDelay;
			}
		}

		visual.StartAnimation("Scale", grow);
		visual.StartAnimation("Opacity", fade);
		// This is set only after both animations have started. If Start throws, _running stays
		// false and a later Refresh can try again.
		_running = true;
	}

	private void Stop()
	{
		if (!_running) return;
		// This is cleared before the try, so a failed stop still lets Start run later.
		_running = false;
		try
		{
			var visual = ElementCompositionPreview.GetElementVisual(_ring);
			visual.StopAnimation("Scale");
			visual.StopAnimation("Opacity");
			// The ring is reset to hidden and unscaled, so it isn't left frozen mid-pulse.
			visual.Opacity = 0;
			visual.Scale = Vector3.One;
		}
		catch (Exception ex)
		{
			Motion.Fail("pulse stop", ex);
		}
	}
}
