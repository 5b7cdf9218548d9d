using BelreTia.Client;
using BelreTia.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;

namespace BelreTia.App;

/// The signed-in home: the place to connect to, the lever, what is happening and why, and the
/// data used. Update() runs once a second, so each part is rebuilt only when what it shows changes.
internal sealed class HomePage : Grid
{
    static readonly string[] Steps = ["StepStarting", "StepWaiting", "StepConnecting"];

    readonly Palette _p;
    readonly Border _place = new() { HorizontalAlignment = HorizontalAlignment.Center };
    readonly BigButton _button = new();
    readonly TextBlock _statusLine;
    readonly StackPanel _steps = new() { Orientation = Orientation.Horizontal, Spacing = 12, HorizontalAlignment = HorizontalAlignment.Center };
    readonly TextBlock _callout, _notice;
    readonly StackPanel _usage = new() { Spacing = 8 };
    string _placeSig = "", _stepsSig = "", _usageSig = "";

    public HomePage(Palette p, Action openSettings, Action openPicker, Action toggle)
    {
        _p = p;
        Padding = new Thickness(20, 16, 20, 24);
        var column = new StackPanel { Spacing = 20 };

        var top = new Grid();
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        top.Children.Add(Ui.Lockup(p));
        var settings = Ui.IconButton(p, Ui.SettingsPath, S.Get("Settings"));
        settings.Click += (_, _) => openSettings();
        Grid.SetColumn(settings, 1);
        top.Children.Add(settings);
        column.Children.Add(top);

        var pick = Ui.Plain(_place, S.Get("ChooseLocation"));
        pick.HorizontalAlignment = HorizontalAlignment.Center;
        pick.CornerRadius = new CornerRadius(999);
        pick.Click += (_, _) => openPicker();
        Motion.Pressable(pick);
        column.Children.Add(pick);

        _button.Margin = new Thickness(0, 12, 0, 0);
        _button.Click += (_, _) => toggle();
        column.Children.Add(_button);

        _statusLine = Ui.Label("", 16, p.Ink, 600);
        _statusLine.HorizontalAlignment = HorizontalAlignment.Center;
        AutomationProperties.SetLiveSetting(_statusLine, AutomationLiveSetting.Polite);
        column.Children.Add(_statusLine);
        column.Children.Add(_steps);

        _callout = Screen.Body(p, "");
        _callout.TextAlignment = TextAlignment.Center;
        column.Children.Add(_callout);

        _notice = Ui.Label("", 13, p.Destructive);
        _notice.TextAlignment = TextAlignment.Center;
        AutomationProperties.SetLiveSetting(_notice, AutomationLiveSetting.Assertive);
        column.Children.Add(_notice);

        column.Children.Add(_usage);
        Children.Add(column);
    }

    public void Update(PipeResponse r, long nowMs)
    {
        var p = _p;
        var state = r.State;

        var place = Display.Selected(r);
        // Keyed on code, country and city, so the pill is rebuilt only when one of these changes.
        var placeSig = place is null ? "" : $"{place.Code}/{place.Country}/{place.City}";
        if (placeSig != _placeSig)
        {
            _placeSig = placeSig;
            _place.Child = place is null ? null : Screen.Pill(p, $"{Display.Country(place.Country)} · {place.City}", place.Country);
        }

        // Only while starting and with a known start time. Time is in whole seconds, e.g. 95,400
        // ms gives 95.
        var elapsed = Display.IsStarting(state) && r.StartedAtMs is { } started
            ? Display.Clock((nowMs - started) / 1000, withHours: false) : null;
        _button.Render(p, state, Display.Progress(state, r.StartedAtMs, nowMs), elapsed);
        // The lever is disabled while the connection belongs to another user.
        _button.IsEnabled = r.Owner != "other";

        _statusLine.Text = S.Get(Display.StatusLine(state, r.ConnectedSinceMs, nowMs));

        // The signature is the current step number. It is empty when not starting, so the dots are
        // cleared.
        var stepsSig = Display.IsStarting(state) ? Display.Step(state).ToString() : "";
        if (stepsSig != _stepsSig)
        {
            _stepsSig = stepsSig;
            _steps.Children.Clear();
            for (var i = 0; stepsSig.Length > 0 && i < Steps.Length; i++)
            {
                // Steps up to and including the current one are drawn as done.
                var done = i <= Display.Step(state);
                var step = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
                step.Children.Add(Ui.Dot(done ? p.Ink : p.DotOff, 6));
                step.Children.Add(Ui.Label(S.Get(Steps[i]), 12, done ? p.Ink : p.Muted, 500, wrap: false));
                _steps.Children.Add(step);
            }
        }

        _callout.Text = S.Get(Display.Callout(r));
        var notice = Display.Notice(r.Notice);
        _notice.Text = notice is null ? "" : S.Get(notice);
        _notice.Visibility = notice is null ? Visibility.Collapsed : Visibility.Visible;

        var usage = r.Status?.Usage;
        // Shown only with a positive cap, which also keeps the division below from dividing by
        // zero.
        var usageSig = usage is { CapBytes: > 0 } ? $"{usage.UsedBytes}/{usage.CapBytes}" : "";
        if (usageSig != _usageSig)
        {
            _usageSig = usageSig;
            _usage.Children.Clear();
            if (usage is { CapBytes: > 0 })
            {
                _usage.Children.Add(Ui.Label(S.Get("DataUsed", Display.Gb(usage.UsedBytes), Display.Gb(usage.CapBytes)), 13, p.Muted));
                // For example, 5 GB used of a 20 GB cap gives 0.25.
                _usage.Children.Add(Ui.UsageBar(p, (double)usage.UsedBytes / usage.CapBytes));
            }
        }
    }
}
