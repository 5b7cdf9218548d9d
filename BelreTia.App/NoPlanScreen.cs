using BelreTia.Client;
using BelreTia.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace BelreTia.App;

/// Signed in, but this account's plan has no VPN: why, what the plan would give, and the way to
/// check again once it is bought, or to sign out.
internal sealed class NoPlanScreen : Grid
{
    public NoPlanScreen(Palette p, VpnStatus status, Action signOut, Action refresh)
    {
        Padding = new Thickness(20, 16, 20, 24);
        var column = new StackPanel { Spacing = 24, MaxWidth = 400, VerticalAlignment = VerticalAlignment.Center };

        var head = new StackPanel { Spacing = 10 };
        head.Children.Add(Ui.Lockup(p));
        var title = Screen.Heading(p, S.Get("NoPlanTitle"), 24);
        title.Margin = new Thickness(0, 8, 0, 0);
        head.Children.Add(title);
        head.Children.Add(Screen.Body(p, S.Get(Display.NotIncluded(status.Reason))));
        column.Children.Add(head);

        var gives = new StackPanel { Spacing = 12 };
        gives.Children.Add(Ui.Label(S.Get("NoPlanIncludes"), 13, p.ChipText, 600));
        var rows = new List<string> { S.Get("PlanLocations", status.Locations.Count) };
        if (status.Limits is { } limits) rows.Add(S.Get("PlanDevices", limits.MaxDevices));
        if (status.Usage is { CapBytes: > 0 } usage) rows.Add(S.Get("PlanData", Display.Gb(usage.CapBytes)));
        foreach (var text in rows)
        {
            var row = new Grid { ColumnSpacing = 10 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var mark = Ui.Icon(Ui.CheckPath, 18, p.Ink, 2.4);
            mark.VerticalAlignment = VerticalAlignment.Top;
            row.Children.Add(mark);
            var label = Ui.Label(text, 14, p.Ink);
            Grid.SetColumn(label, 1);
            row.Children.Add(label);
            gives.Children.Add(row);
        }
        column.Children.Add(Ui.Card(p, gives, new Thickness(20)));

        var check = Ui.Action(p, S.Get("CheckAgain"), Ui.Kind.Primary, Ui.Icon(Ui.RefreshPath, 18, p.OnInk));
        check.HorizontalAlignment = HorizontalAlignment.Stretch;
        check.Click += (_, _) => refresh();
        column.Children.Add(check);
        column.Children.Add(Ui.Link(p, S.Get("SignOut"), signOut, 14, 500, p.Muted));

        Children.Add(Ui.Fill(column));
    }
}
