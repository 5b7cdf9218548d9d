using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;

namespace BelreTia.App;

/// Before the service's first answer: the lockup and a spinner. When the service can't be
/// reached: the lockup and why.
internal sealed class StatusScreen : Grid
{
    readonly FrameworkElement _spinner;
    readonly TextBlock _message;

    public StatusScreen(Palette p)
    {
        Padding = new Thickness(20, 16, 20, 24);
        var column = new StackPanel
        {
            Spacing = 24, MaxWidth = 320,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        };
        var lockup = Ui.Lockup(p);
        lockup.HorizontalAlignment = HorizontalAlignment.Center;
        column.Children.Add(lockup);

        _spinner = Motion.Spinner(p.Ink, 24);
        _spinner.HorizontalAlignment = HorizontalAlignment.Center;
        column.Children.Add(_spinner);

        _message = Screen.Body(p, "");
        _message.TextAlignment = TextAlignment.Center;
        AutomationProperties.SetLiveSetting(_message, AutomationLiveSetting.Polite);
        column.Children.Add(_message);
        Children.Add(column);
    }

    public void Set(string? message)
    {
        _spinner.Visibility = message is null ? Visibility.Visible : Visibility.Collapsed;
        _message.Text = message ?? "";
        _message.Visibility = message is null ? Visibility.Collapsed : Visibility.Visible;
    }
}
