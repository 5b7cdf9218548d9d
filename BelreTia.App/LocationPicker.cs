/*
 * Builds a WinUI panel for choosing a VPN location: a title row with a Done button, a search card
 * and a scrolling list. Update takes each PipeResponse and reduces it to a signature string. Only
 * when that string changes does it cache the locations, the last-used code and the selected code,
 * then call Fill. Typing in the search box also calls Fill. Fill clears the list and rebuilds it
 * from that cached state as sections of button rows, and each row passes its location code to the
 * pick callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BelreTia.Client;
using BelreTia.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.UI;

// Searchable list of every location, grouped by region. Picking a row calls back.
namespace BelreTia.App;

internal sealed class LocationPicker : Grid
{
    /// <summary>
    /// Array order sets the order of region sections in Fill. Key is compared with
    /// VpnLocation.Region, and Label is a string key resolved by S.Get inside Section. Any region
    /// not listed here ends up under "RegionOther".
    /// </summary>
    private static readonly (string Key, string Label)[] Regions =
    {
        ("europe", "RegionEurope"),
        ("americas", "RegionAmericas"),
        ("asia_pacific", "RegionAsiaPacific"),
        ("middle_east_africa", "RegionMiddleEastAfrica"),
    };

    private readonly Palette _p;
    private readonly StackPanel _list = new() { Spacing = 16 };
    private readonly TextBox _search = new();
    private readonly Action<string> _pick;
    private IReadOnlyList<VpnLocation> _all = Array.Empty<VpnLocation>();
    /// <summary>
    /// The signature built in Update always contains at least the two "/" separators, so it never
    /// equals this empty start value and the first Update always rebuilds.
    /// </summary>
    private string _signature = "";
    /// <summary>
    /// Holds the location code from PipeResponse.LastLocation and stays null until the first
    /// Update; Fill looks it up in _all to build the Recent section.
    /// </summary>
    private string _recent;
    private string _selected;

    /// <summary>
    /// The grid has three rows: title and Done in a row sized to content, search card in a second
    /// such row, and the list scroller taking the remaining height.
    /// </summary>
    public LocationPicker(Palette p, Action done, Action<string> pick)
    {
        _p = p;
        _pick = pick;
        Padding = new Thickness(24, 20, 24, 0);
        RowSpacing = 16;
        RowDefinitions.Add(new() { Height = GridLength.Auto });
        RowDefinitions.Add(new() { Height = GridLength.Auto });
        RowDefinitions.Add(new() { Height = new GridLength(1, GridUnitType.Star) });

        var top = new Grid();
        top.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        top.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        var title = Ui.Label(S.Get("ChooseLocation"), 24, p.Ink, 700);
        title.VerticalAlignment = VerticalAlignment.Center;
        AutomationProperties.SetHeadingLevel(title, AutomationHeadingLevel.Level1);
        top.Children.Add(title);
        var doneButton = Ui.Action(p, S.Get("Done"), Ui.Kind.Secondary, null, height: 44);
        doneButton.Padding = new Thickness(14, 0, 14, 0);
        doneButton.Click += (_, _) => done();
        Grid.SetColumn(doneButton, 1);
        top.Children.Add(doneButton);
        Children.Add(top);

        var searchBox = new Grid { Height = 44, ColumnSpacing = 10, Padding = new Thickness(12, 0, 4, 0) };
        searchBox.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        searchBox.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        var glass = Ui.Icon(Ui.SearchPath, 18, p.Muted, 2);
        glass.VerticalAlignment = VerticalAlignment.Center;
        searchBox.Children.Add(glass);
        PlainTextBox(_search, p);
        _search.VerticalAlignment = VerticalAlignment.Center;
        AutomationProperties.SetName(_search, S.Get("SearchLocationsName"));
        // Filtering reruns over the cached _all on every keystroke; it needs no new response from
        // the server.
        _search.TextChanged += (_, _) => Fill();
        Grid.SetColumn(_search, 1);
        searchBox.Children.Add(_search);
        var searchCard = new Border
        {
            Child = searchBox, Background = Ui.B(p.Card),
            BorderBrush = Ui.B(p.Border), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10),
        };
        Grid.SetRow(searchCard, 1);
        Children.Add(searchCard);

        var scroller = new ScrollViewer
        {
            Content = _list, Padding = new Thickness(0, 0, 0, 24),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        Grid.SetRow(scroller, 2);
        Children.Add(scroller);
    }

    public void FocusSearch()
    {
        try { _search.Focus(FocusState.Programmatic); } catch (Exception) { /* window closing */ }
    }

    // Rebuild only when the membership or a location's status changes — relative ordering
    // within a status is stable on the server, so ping jitter alone does not reshuffle rows.
    public void Update(PipeResponse r)
    {
        var locations = r.Status?.Locations ?? Array.Empty<VpnLocation>();
        var selected = Display.Selected(r)?.Code;
        // For example, locations a (Up) and b (Down) with last location a and selection b give
        // "a:Up|b:Down/a/b". A change in membership, order, status, last location or selection
        // therefore yields a new string.
        var signature = string.Join("|", locations.Select(l => $"{l.Code}:{l.Status}"))
            + "/" + r.LastLocation + "/" + selected;
        // The search text is not part of the signature, so an unchanged response leaves both the
        // user's typed query and the built rows untouched.
        if (signature == _signature)
        {
            return;
        }
        _signature = signature;
        _all = locations;
        _recent = r.LastLocation;
        _selected = selected;
        _search.PlaceholderText = S.Get("SearchLocations", locations.Count);
        Fill();
    }

    private void Fill()
    {
        _list.Children.Clear();
        // Trimming makes a whitespace-only query count as empty, so it shows the Recent section
        // and never the no-match message.
        var q = _search.Text.Trim();
        // The match text joins the displayed country name, the city and the raw country value, so
        // a query can hit any of them. The comparison ignores case under the current culture.
        var filtered = _all
            .Where(l => q.Length == 0
                || $"{Display.Country(l.Country)} {l.City} {l.Country}".Contains(q, StringComparison.CurrentCultureIgnoreCase))
            .ToList();

        if (q.Length == 0)
        {
            // Recent is looked up in the unfiltered list and shown only when there is no query.
            // That location still appears again in its own region section.
            var recent = _all.FirstOrDefault(l => l.Code == _recent);
            if (recent != null)
            {
                Section("Recent", new List<VpnLocation> { recent });
            }
        }

        foreach (var (key, label) in Regions)
        {
            // Each location has one Region value, so it lands in at most one known-region section;
            // an unknown region goes to the catalog-wide other bucket below.
            var rows = filtered.Where(l => l.Region == key).ToList();
            if (rows.Count > 0)
            {
                Section(label, rows);
            }
        }

        // Custom locations land in the catalog without a release naming a region for them;
        // they must stay reachable rather than silently disappearing.
        var other = filtered.Where(l => Regions.All(x => x.Key != l.Region)).ToList();
        if (other.Count > 0)
        {
            Section("RegionOther", other);
        }

        // With a query, Recent is skipped, so an empty list here means nothing matched. With no
        // query and no locations, the list is simply left blank.
        if (_list.Children.Count == 0 && q.Length > 0)
        {
            _list.Children.Add(Ui.Label(S.Get("NoLocationsMatch"), 14, _p.Muted));
        }
    }

    private void Section(string labelKey, List<VpnLocation> rows)
    {
        var box = new StackPanel { Spacing = 8 };
        // The section heading is the localized string for labelKey, uppercased using the current
        // culture.
        var label = Ui.Label(S.Get(labelKey).ToUpper(System.Globalization.CultureInfo.CurrentCulture), 12, _p.Muted, 600);
        label.CharacterSpacing = 40;
        label.Margin = new Thickness(4, 0, 4, 0);
        box.Children.Add(label);

        var card = new StackPanel();
        // Dividers go only between rows, so n rows get n - 1 rules inside one card.
        for (var i = 0; i < rows.Count; i++)
        {
            if (i > 0)
            {
                card.Children.Add(Ui.Rule(_p.Divider));
            }
            card.Children.Add(Row(rows[i]));
        }
        box.Children.Add(Ui.Card(_p, card, new Thickness(0), 14));
        _list.Children.Add(box);
    }

    private Button Row(VpnLocation l)
    {
        var grid = new Grid { ColumnSpacing = 12, MinHeight = 44, Padding = new Thickness(12, 10, 12, 10) };
        grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });

        var flag = Ui.Flag(_p, l.Country, 32, 24, 12);
        flag.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(flag);

        var name = Display.Country(l.Country);
        var text = new TextBlock { TextWrapping = TextWrapping.NoWrap, TextTrimming = TextTrimming.CharacterEllipsis, FontSize = 15, VerticalAlignment = VerticalAlignment.Center, FontFamily = Fonts.Medium };
        text.Inlines.Add(Ui.Run(name, _p.Ink, 500));
        text.Inlines.Add(Ui.Run(" · " + l.City, _p.Muted, 400));
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);

        // Any status other than Up shows the "AboutTwoMin" text instead of the green ready dot.
        var ready = l.Status == LocationStatus.Up;
        FrameworkElement status;
        if (ready)
        {
            var stack = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 6 };
            stack.VerticalAlignment = VerticalAlignment.Center;
            stack.Children.Add(Ui.Dot(Palette.Green, 6));
            stack.Children.Add(Ui.Label(S.Get("Ready"), 12, _p.ChipText, 600));
            status = stack;
        }
        else
        {
            status = Ui.Label(S.Get("AboutTwoMin"), 12, _p.Muted);
            status.VerticalAlignment = VerticalAlignment.Center;
        }
        Grid.SetColumn(status, 2);
        grid.Children.Add(status);

        // The tick column is sized to content, so it takes no width on rows that are not selected.
        var current = l.Code == _selected;
        if (current)
        {
            var tick = Ui.Icon(Ui.CheckPath, 18, _p.Ink, 2.6);
            tick.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(tick, 3);
            grid.Children.Add(tick);
        }

        // The row's accessible name reuses the same state text, and a selected row uses a separate
        // string key.
        var state = ready ? S.Get("Ready") : S.Get("AboutTwoMin");
        var row = Ui.Plain(grid,
            current ? S.Get("LocationRowSelected", name, l.City, state) : S.Get("LocationRow", name, l.City, state), _p.Subtle);
        row.CornerRadius = new CornerRadius(12);
        // A click only reports the code; the checkmark moves when a later Update arrives with a
        // new selected code and changes the signature.
        row.Click += (_, _) => _pick(l.Code);
        Motion.Pressable(row, 0.97f);
        return row;
    }

    // Borderless transparent TextBox for use inside a custom bordered box: blanks every
    // visual-state brush so the control never falls back to its own chrome.
    internal static void PlainTextBox(TextBox t, Palette p)
    {
        t.BorderThickness = new Thickness(0);
        t.Background = Ui.B(Ui.Transparent);
        t.Foreground = Ui.B(p.Ink);
        t.FontFamily = Fonts.Regular;
        t.FontSize = 15;
        t.Padding = new Thickness(0, 6, 0, 6);
        t.MinHeight = 0;
        // The empty suffix targets the base resource key, such as "TextControlBackground", and the
        // other suffixes target its per-state variants. Each state's four writes share one try
        // block, so a throw skips the rest of that state only.
        foreach (var state in new[] { "", "PointerOver", "Focused", "Disabled" })
        {
            try
            {
                t.Resources["TextControlBackground" + state] = Ui.B(Ui.Transparent);
                t.Resources["TextControlBorderBrush" + state] = Ui.B(Ui.Transparent);
                t.Resources["TextControlForeground" + state] = Ui.B(p.Ink);
                t.Resources["TextControlPlaceholderForeground" + state] = Ui.B(p.Muted);
            }
            catch (Exception) { /* resource not present — fine */ }
        }
        try
        {
            // This key takes a Thickness rather than a brush; zero keeps the focused box free of a
            // border of its own.
            t.Resources["TextControlBorderThemeThicknessFocused"] = new Thickness(0);
        }
        catch (Exception) { /* resource not present — fine */ }
    }
}
