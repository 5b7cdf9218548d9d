using BelreTia.Client;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace BelreTia.App;

/// Settings, a full-window overlay: appearance, the kill switch, and the two account actions that
/// cannot be undone, each confirmed first.
internal sealed class SettingsPage : Grid
{
    static readonly (string Mode, string Label)[] Appearances =
        [("system", "AppearanceSystem"), ("light", "AppearanceLight"), ("dark", "AppearanceDark")];

    readonly Palette _p;
    readonly Action<string> _setAppearance;
    readonly StackPanel _appearance = new() { Orientation = Orientation.Horizontal, Spacing = 8 };

    public SettingsPage(Palette p, AppController controller, Action close, Func<XamlRoot> xamlRoot,
        Action<Func<Task>> run, Action<string> setAppearance)
    {
        _p = p;
        _setAppearance = setAppearance;
        Padding = new Thickness(24, 20, 24, 24);
        var column = new StackPanel { Spacing = 24 };

        var top = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        var back = Ui.IconButton(p, Ui.ChevronLeftPath, S.Get("Back"));
        back.Click += (_, _) => close();
        top.Children.Add(back);
        var title = Screen.Heading(p, S.Get("Settings"), 24);
        title.VerticalAlignment = VerticalAlignment.Center;
        top.Children.Add(title);
        column.Children.Add(top);

        column.Children.Add(Section(S.Get("Appearance"), _appearance));
        Appearance(Prefs.Appearance);

        var killSwitch = new ToggleSwitch { IsOn = controller.Last?.KillSwitch ?? false, OnContent = S.Get("On"), OffContent = S.Get("Off") };
        killSwitch.Toggled += (_, _) => run(() => controller.SetKillSwitchAsync(killSwitch.IsOn));
        var kill = new StackPanel { Spacing = 4 };
        kill.Children.Add(Ui.Label(S.Get("KillSwitch"), 15, p.Ink, 500));
        kill.Children.Add(Screen.Body(p, S.Get("KillSwitchExplain"), 13));
        kill.Children.Add(killSwitch);
        column.Children.Add(Section(S.Get("Connection"), kill));

        var account = new StackPanel { Spacing = 12 };
        var remove = Ui.Action(p, S.Get("RemoveDevice"), Ui.Kind.Destructive);
        remove.Click += async (_, _) =>
        {
            if (await Confirm(xamlRoot(), "RemoveDeviceTitle", "RemoveDeviceBody", "Remove"))
                run(() => controller.RemoveDeviceAsync());
        };
        var signOut = Ui.Action(p, S.Get("SignOut"), Ui.Kind.Secondary);
        signOut.Click += async (_, _) =>
        {
            if (await Confirm(xamlRoot(), "SignOutTitle", "SignOutBody", "SignOut"))
                run(() => controller.SignOutAsync());
        };
        foreach (var b in new[] { remove, signOut })
        {
            b.HorizontalAlignment = HorizontalAlignment.Stretch;
            account.Children.Add(b);
        }
        column.Children.Add(Section(S.Get("Account"), account));

        Children.Add(Ui.Fill(column));
    }

    Border Section(string label, UIElement body)
    {
        var box = new StackPanel { Spacing = 12 };
        var heading = Ui.Label(label.ToUpper(System.Globalization.CultureInfo.CurrentCulture), 12, _p.Muted, 600);
        heading.CharacterSpacing = 40;
        box.Children.Add(heading);
        box.Children.Add(body);
        return Ui.Card(_p, box, new Thickness(16), 14);
    }

    /// The three choices, the one in force filled.
    void Appearance(string current)
    {
        _appearance.Children.Clear();
        foreach (var (mode, label) in Appearances)
        {
            var b = Ui.Action(_p, S.Get(label),
                mode == current ? Ui.Kind.Primary : Ui.Kind.Secondary, height: 40);
            b.Click += (_, _) =>
            {
                _setAppearance(mode);
                Appearance(mode);
            };
            _appearance.Children.Add(b);
        }
    }

    static async Task<bool> Confirm(XamlRoot root, string title, string body, string action)
    {
        var dialog = new ContentDialog
        {
            XamlRoot = root, Title = S.Get(title), Content = S.Get(body),
            PrimaryButtonText = S.Get(action), CloseButtonText = S.Get("Cancel"),
            DefaultButton = ContentDialogButton.Close,
        };
        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }
}
