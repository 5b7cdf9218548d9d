/*
 * Builds the sign-in or sign-up screen: a centred column holding a card with the brand lockup,
 * title, intro, two provider buttons, optional promise rows, a status note and legal links,
 * followed by a link that switches mode. Clicking a provider button first marks that provider as
 * waiting, which swaps its icon for a spinner and fades the other button, and then calls the
 * supplied start callback. SetNote shows or hides the status line. When SetNote gets any text
 * other than the waiting notice, it clears the waiting state so both buttons return to normal.
 * PlayEntrance hides the entrance elements and staggers them back in once the screen has loaded.
 */
using BelreTia.App;
using BelreTia.Client;
using BelreTia.Core;
using static BelreTia.Core.SignIn;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Windows.UI;
using StackPanel = Microsoft.UI.Xaml.Controls.StackPanel;
using TextBlock = Microsoft.UI.Xaml.Controls.TextBlock;

namespace BelreTia.App;

/// Sign in and Sign up: two cards over the ambient field. Each verifies
/// in the browser; there is no password and nothing to validate.
internal sealed class SignInScreen : Grid
{
    readonly TextBlock _note;
    readonly UIElement[] _entrance;
    /// <summary>
    /// Pairs each provider with its button, icon and spinner so Waiting can flip all three
    /// together. The entries are listed in on-screen order, Google then GitHub.
    /// </summary>
    readonly (Provider Provider, Button Button, FrameworkElement Icon, FrameworkElement Spinner)[] _providers;
    /// <summary>
    /// Null means no attempt is pending. Waiting compares against it to skip repeat calls, and
    /// SetNote checks it before giving the buttons back.
    /// </summary>
    Provider? _waiting;

    public SignInScreen(Palette p, bool signUp, Action<Provider> start, Action switchMode)
    {
        Padding = new Thickness(20, 16, 20, 24);
        // MaxWidth caps the card and switcher at 400 however wide the window is, and the column is
        // centred vertically.
        var column = new StackPanel { Spacing = 24, VerticalAlignment = VerticalAlignment.Center, MaxWidth = 400 };

        var card = new StackPanel { Spacing = 24 };
        var head = new StackPanel { Spacing = 10, HorizontalAlignment = HorizontalAlignment.Center };
        var lockup = Ui.Lockup(p, markSize: 30, wordSize: 19);
        lockup.Spacing = 12;
        lockup.HorizontalAlignment = HorizontalAlignment.Center;
        head.Children.Add(lockup);
        var title = Screen.Heading(p, S.Get(signUp ? "SignUpTitle" : "SignInTitle"), 24);
        title.TextAlignment = TextAlignment.Center;
        title.HorizontalAlignment = HorizontalAlignment.Center;
        title.Margin = new Thickness(0, 8, 0, 0);
        head.Children.Add(title);
        var subtitle = Screen.Body(p, S.Get(signUp ? "SignUpIntro" : "SignInIntro"), 14, 1.5);
        subtitle.TextAlignment = TextAlignment.Center;
        head.Children.Add(subtitle);
        card.Children.Add(head);

        var providers = new StackPanel { Spacing = 12 };
        var googleIcon = Ui.GoogleIcon();
        var googleSpinner = Motion.Spinner(p.Ink, 20);
        var google = Ui.Action(p, S.Get(signUp ? "SignUpGoogle" : "ContinueGoogle"), Ui.Kind.Secondary,
            Slot(googleIcon, googleSpinner));
        google.HorizontalAlignment = HorizontalAlignment.Stretch;
        // Waiting must run before start: if start reports an error through SetNote straight away,
        // _waiting is already set and gets cleared. In the other order the spinner would switch on
        // after the error and stay on.
        google.Click += (_, _) => { Waiting(Provider.Google); start(Provider.Google); };
        providers.Children.Add(google);
        var hubIcon = Ui.GitHubIcon(p.OnInk);
        var hubSpinner = Motion.Spinner(p.OnInk, 20);
        var hub = Ui.Action(p, S.Get(signUp ? "SignUpGitHub" : "ContinueGitHub"), Ui.Kind.Primary,
            Slot(hubIcon, hubSpinner));
        hub.HorizontalAlignment = HorizontalAlignment.Stretch;
        hub.Click += (_, _) => { Waiting(Provider.GitHub); start(Provider.GitHub); };
        providers.Children.Add(hub);
        _providers = [(Provider.Google, google, googleIcon, googleSpinner), (Provider.GitHub, hub, hubIcon, hubSpinner)];

        // Only these elements are faded in by PlayEntrance. The promises, note, legal text and
        // switcher are visible from the start.
        _entrance = [lockup, title, subtitle, google, hub];
        card.Children.Add(providers);

        // Sign up carries the promises; sign in carries none — an account you sign in to has already shown you them.
        if (signUp)
        {
            var promises = new StackPanel
            {
                Spacing = 10, BorderBrush = Ui.B(p.Border), BorderThickness = new Thickness(0, 1, 0, 0),
                Padding = new Thickness(0, 18, 0, 0),
            };
            // Each key becomes one row: a check mark in an auto-width column and wrapping text in
            // the star column. The mark is nudged down by 1 to line up with the first text line.
            foreach (var key in new[] { "SignUpCheckFree", "SignUpCheckVpn" })
            {
                var row = new Grid { ColumnSpacing = 10 };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                var mark = Ui.Icon(Ui.CheckPath, 18, p.Ink, 2.4, 24);
                mark.VerticalAlignment = VerticalAlignment.Top;
                mark.Margin = new Thickness(0, 1, 0, 0);
                row.Children.Add(mark);
                var text = Ui.Label(S.Get(key), 13, p.ChipText, 400, false, true);
                text.LineHeight = 19;
                Grid.SetColumn(text, 1);
                row.Children.Add(text);
                promises.Children.Add(row);
            }
            card.Children.Add(promises);
        }

        // Starts empty and collapsed. The polite live setting lets screen readers announce new
        // notes without interrupting.
        _note = Ui.Label("", 13, p.Muted, 400, false, true);
        _note.TextAlignment = TextAlignment.Center;
        _note.Visibility = Visibility.Collapsed;
        AutomationProperties.SetLiveSetting(_note, AutomationLiveSetting.Polite);
        card.Children.Add(_note);

        var legal = new TextBlock
        {
            FontSize = 12, FontFamily = Fonts.Regular, Foreground = Ui.B(p.Muted),
            TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, LineHeight = 18,
        };
        // The legal sentence interleaves plain runs with two web links. Only the leading text
        // differs between sign up and sign in.
        legal.Inlines.Add(Ui.Run(S.Get(signUp ? "LegalSignUpBefore" : "LegalBefore"), p.Muted, 400));
        legal.Inlines.Add(Ui.WebLink(p, S.Get("Terms"), "https://vpn.example/terms"));
        legal.Inlines.Add(Ui.Run(S.Get("LegalAnd"), p.Muted, 400));
        legal.Inlines.Add(Ui.WebLink(p, S.Get("PrivacyPolicy"), "https://vpn.example/privacy"));
        legal.Inlines.Add(Ui.Run(S.Get("LegalAfter"), p.Muted, 400));
        card.Children.Add(legal);
        column.Children.Add(Ui.Card(p, card, new Thickness(24, 32, 24, 24), 16));

        var switcher = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Spacing = 4 };
        var prompt = Ui.Label(S.Get(signUp ? "HaveAccountQuestion" : "NewToRennevel"), 14, p.Muted, 400, false, false);
        prompt.VerticalAlignment = VerticalAlignment.Center;
        switcher.Children.Add(prompt);
        // The link only calls switchMode; this screen does not rebuild itself for the other mode.
        switcher.Children.Add(Ui.Link(p, S.Get(signUp ? "SignInLink" : "CreateAccountLink"), switchMode));
        column.Children.Add(switcher);

        Children.Add(Ui.Fill(Wrap(column)));
    }

    static Grid Wrap(FrameworkElement col)
    {
        var g = new Grid();
        g.Children.Add(col);
        return g;
    }

    /// A provider button's icon slot: the mark, swapped for a spinner once the browser is open. The
    /// button keeps its width either way, so nothing shifts when the wait begins.
    static Grid Slot(FrameworkElement icon, FrameworkElement spinner)
    {
        var g = new Grid { VerticalAlignment = VerticalAlignment.Center };
        // Icon and spinner share the single grid cell, so they overlap and the slot is sized for
        // both. Waiting keeps exactly one of them visible.
        spinner.Visibility = Visibility.Collapsed;
        g.Children.Add(icon);
        g.Children.Add(spinner);
        return g;
    }

    public void PlayEntrance()
    {
        // Opacity is zeroed at once so the elements don't show before the stagger starts, and the
        // stagger itself waits until this grid has loaded.
        foreach (var e in _entrance) Motion.SetOpacity(e, 0);
        Motion.WhenLoaded(this, () => Motion.Stagger(_entrance, 50, Motion.IntroMs, 12));
    }

    void Waiting(Provider? provider)
    {
        // A second click on the same provider changes nothing. Clicking the other provider while
        // one is waiting moves the spinner over to it.
        if (_waiting == provider) return;
        _waiting = provider;
        foreach (var (p, button, icon, spinner) in _providers)
        {
            // For Waiting(GitHub), the GitHub icon collapses, its spinner shows and it stays at
            // opacity 1, while Google keeps its icon and fades to 0.5. For Waiting(null), neither
            // is busy, so both show icons at opacity 1.
            var busy = p == provider;
            icon.Visibility = busy ? Visibility.Collapsed : Visibility.Visible;
            spinner.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
            // The button that isn't being waited on steps back but stays readable — disabling it would
            // dim it to unreadable against the ink ground.
            Motion.Fade(button, provider is null || busy ? 1 : 0.5f, 150);
        }
    }

    public void SetNote(string text)
    {
        // Null is stored as empty text, and IsNullOrEmpty collapses the note for either null or an
        // empty string.
        _note.Text = text ?? "";
        _note.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
        // A message that isn't the waiting notice means the attempt's over — give the buttons back.
        if (_waiting is not null && text != S.Get("WaitingForBrowser")) Waiting(null);
    }
}
