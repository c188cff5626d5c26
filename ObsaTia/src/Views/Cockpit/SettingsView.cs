/*
 * Builds the settings page: a row of theme cards, each drawn with a small window preview, and a
 * language row made with a reusable segmented control. The theme cards are rebuilt whenever
 * App.Theme raises Changed, so the check badge and the card style follow the current choice. The
 * handler is removed on Unloaded. Clicking a card only asks App.Theme to switch, and the redraw
 * arrives through that event. Row and Segments are public and static, and More exposes the
 * Sections panel, so more rows can be added to the same page from outside.
 */
using Microsoft.UI.Xaml; using Microsoft.UI.Xaml.Controls; using Microsoft.UI.Xaml.Media; using ObsaTia.Core;
using Microsoft.UI.Xaml.Shapes;
using ObsaTia.Core.Infra;
using ObsaTia.UI;
namespace ObsaTia.Views.Cockpit;
public sealed partial class SettingsView : UserControl
{
    /// <summary>
    /// Looks up a named resource and casts it to Style, so the cast fails if the key holds anything
    /// other than a Style.
    /// </summary>
    static Style S(string k) => (Style)Application.Current.Resources[k];
    public StackPanel More => Sections;
    public SettingsView()
    {
        InitializeComponent();
        Title.Text = L.T("settings.title"); ThemeTitle.Text = L.T("theme.title");
        ThemeHint.Text = L.T("theme.hint");
        BuildThemeCards();
        // App.Theme can outlive this view, so the handler is unhooked on Unloaded to stop it from
        // keeping the view in use.
        App.Theme.Changed += OnTheme;
        Unloaded += (_,_) => App.Theme.Changed -= OnTheme;
        // The order matters: the choice is stored and saved first, then applied through L.Set, and
        // only then are LanguageChanged listeners told.
        Sections.Children.Add(Row(L.T("settings.lang"), L.T("settings.lang.text"),
            Segments(new[] { ("uz", "Oʻzbekcha"), ("ru", "Русский") }, L.Lang,
                lang => { App.Settings.Lang = lang; App.Settings.Save(); L.Set(lang); LanguageChanged?.Invoke(); })));
    }
    /// <summary>
    /// Raised only after the new language is saved and applied, so handlers that read L.T get the
    /// new texts.
    /// </summary>
    public event System.Action? LanguageChanged;
    void OnTheme() => BuildThemeCards();
    void BuildThemeCards()
    {
        // Both the children and the column definitions are cleared, because otherwise each rebuild
        // would add four more columns.
        ThemeCards.Children.Clear(); ThemeCards.ColumnDefinitions.Clear();
        // The array order sets the left-to-right order of the cards, and each card gets an equal
        // star column, so four cards share the width evenly.
        var all = new[] { Appearance.Auto, Appearance.Dark, Appearance.Light, Appearance.TwoTone };
        for (int i = 0; i < all.Length; i++)
        {
            ThemeCards.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var c = Card(all[i], App.Theme.Choice == all[i]); Grid.SetColumn(c, i); ThemeCards.Children.Add(c);
        }
    }
    /// <summary>
    /// Any value not listed, including Auto, falls through to the auto text.
    /// </summary>
    static string Text(Appearance a) => a switch
    {
        Appearance.Dark => L.T("theme.dark.text"), Appearance.Light => L.T("theme.light.text"),
        Appearance.TwoTone => L.T("theme.two.text"), _ => L.T("theme.auto.text"),
    };
    /// <summary>
    /// Stacks a preview, the theme name with a check badge when on is true, and a description into
    /// a button whose style also depends on on.
    /// </summary>
    FrameworkElement Card(Appearance a, bool on)
    {
        var panel = new StackPanel { Spacing = 10 };

        var prev = new Grid { Height = 112, CornerRadius = new CornerRadius(9) };
        // The Auto card has no palette of its own and shows the dark preview on the left and the
        // light preview on the right, in two equal columns.
        if (a == Appearance.Auto)
        {
            prev.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            prev.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var dark = Preview(Appearance.Dark);
            var light = Preview(Appearance.Light); Grid.SetColumn(light, 1);
            prev.Children.Add(dark); prev.Children.Add(light);
        }
        else prev.Children.Add(Preview(a));
        panel.Children.Add(prev);

        var head = new Grid();
        head.Children.Add(new TextBlock { Text = Themes.Name(a), Style = S("X.Strong"), FontSize = 14 });
        if (on) head.Children.Add(new Border { Width = 20, Height = 20, CornerRadius = new CornerRadius(10),
            Style = S("Badge.Violet"), HorizontalAlignment = HorizontalAlignment.Right, Child = new ObsaTia.UI.Icon { Kind = "check", Size = 12, Foreground = new SolidColorBrush(Microsoft.UI.Colors.White), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } });
        panel.Children.Add(head);
        // MaxLines 2 with MinHeight 34 makes one-line and two-line descriptions take about the
        // same height, so the cards line up.
        panel.Children.Add(new TextBlock { Text = Text(a), Style = S("X.Lo"), TextWrapping = TextWrapping.WrapWholeWords, MaxLines = 2, MinHeight = 34 });

        var b = new Button { Style = S(on ? "B.CardOn" : "B.Card"), Content = panel,
            HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(10, 10, 10, 12), CornerRadius = new CornerRadius(14) };
        // The card does not restyle itself, because the Changed event causes BuildThemeCards to
        // replace every card.
        b.Click += (_, _) => App.Theme.Set(a);
        return b;
    }
    /// <summary>Window preview: reading area / contrast panel / cards.</summary>
    static FrameworkElement Preview(Appearance a)
    {
        // Dark takes dark values throughout. TwoTone shares the dark deck, reading, border, accent
        // and ok colours but takes the light panel, line and muted colours, so its middle panel is
        // light on a dark frame. Every other value gets the light set.
        bool d = a == Appearance.Dark, tt = a == Appearance.TwoTone;
        string deck = d || tt ? "#0A0B11" : "#E7EAF0", read = d || tt ? "#161925" : "#FFFFFF";
        string panel = d ? "#161925" : "#FFFFFF", brd = d || tt ? "#2A2E3D" : "#C9CED9";
        string line = d ? "#2A2E3D" : "#D5D9E2", muted = d ? "#3A3F52" : "#C3C8D4";
        string accent = d || tt ? "#7D68FF" : "#5B3DF5", ok = d || tt ? "#2FDD97" : "#07744A";

        // The layout is a 14 px title row above the content, and 16 px rail, reading and side
        // columns in a 1 : 0.45 star ratio. For example, 145 px left after the rail splits into
        // 100 px and 45 px.
        var g = new Grid { Background = Ui.Solid(deck), Padding = new Thickness(0, 0, 5, 5) };
        g.RowDefinitions.Add(new RowDefinition { Height = new GridLength(14) });
        g.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.45, GridUnitType.Star) });
        // title bar
        var tl = new Border { Width = 46, Height = 6, CornerRadius = new CornerRadius(3), Background = Ui.Solid(read), BorderBrush = Ui.Solid(brd), BorderThickness = new Thickness(0.5), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        // Spanning all three columns centres the title bar over the whole preview and not only
        // over the rail.
        Grid.SetColumnSpan(tl, 3); g.Children.Add(tl);
        // rail
        var rail = new StackPanel { Spacing = 5, Margin = new Thickness(0, 2, 0, 0), HorizontalAlignment = HorizontalAlignment.Center };
        // The first rail mark is larger and uses the accent colour, standing for the selected
        // item. The three after it are plain.
        rail.Children.Add(new Rectangle { Width = 7, Height = 7, RadiusX = 2, RadiusY = 2, Fill = Ui.Solid(accent) });
        for (int i = 0; i < 3; i++) rail.Children.Add(new Rectangle { Width = 6, Height = 6, RadiusX = 2, RadiusY = 2, Fill = Ui.Solid(brd) });
        Grid.SetRow(rail, 1); g.Children.Add(rail);
        // bubbles
        var bubbles = new Border { Background = Ui.Solid(panel), BorderBrush = Ui.Solid(line), BorderThickness = new Thickness(0.5), CornerRadius = new CornerRadius(4), Padding = new Thickness(6) };
        var list = new StackPanel { Spacing = 5 };
        // This uses only d, so TwoTone gets the dark heading colour on its light panel.
        list.Children.Add(new Rectangle { Width = 30, Height = 4, RadiusX = 2, RadiusY = 2, Fill = Ui.Solid(d ? "#EEF0F7" : "#0B1026"), HorizontalAlignment = HorizontalAlignment.Left });
        var row = new Grid { ColumnSpacing = 4, Height = 22 };
        for (int i = 0; i < 4; i++)
        {
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var tile = new Border { BorderBrush = Ui.Solid(line), BorderThickness = new Thickness(0.5), CornerRadius = new CornerRadius(2),
                Child = new Rectangle { Width = 10, Height = 5, RadiusX = 1, RadiusY = 1, Fill = Ui.Solid(i == 3 ? accent : muted), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(3, 0, 0, 0) } };
            Grid.SetColumn(tile, i); row.Children.Add(tile);
        }
        list.Children.Add(row);
        // The right margin grows by 9 per line (0, 9, 18, 27), so the text lines get shorter down
        // the bubble.
        for (int i = 0; i < 4; i++) list.Children.Add(new Rectangle { Height = 3, RadiusX = 1.5, RadiusY = 1.5, Fill = Ui.Solid(muted), Margin = new Thickness(0, 0, i * 9, 0) });
        bubbles.Child = list; Grid.SetRow(bubbles, 1); Grid.SetColumn(bubbles, 1); g.Children.Add(bubbles);
        // success strip
        var sum = new Border { Background = Ui.Solid(read), BorderBrush = Ui.Solid(brd), BorderThickness = new Thickness(0.5), CornerRadius = new CornerRadius(4), Margin = new Thickness(4, 0, 0, 0), Padding = new Thickness(5) };
        var col = new StackPanel { Spacing = 4 };
        col.Children.Add(new Rectangle { Height = 8, RadiusX = 3, RadiusY = 3, Fill = Ui.Solid(ok) });
        for (int i = 0; i < 4; i++) col.Children.Add(new Rectangle { Height = 3, RadiusX = 1.5, RadiusY = 1.5, Fill = Ui.Solid(brd) });
        sum.Child = col; Grid.SetRow(sum, 1); Grid.SetColumn(sum, 2); g.Children.Add(sum);
        return g;
    }
    /// <summary>
    /// Places the title and optional text in a star column and the control in an auto column at the
    /// right. An empty text skips the second TextBlock, and a null text throws at Length.
    /// </summary>
    public static FrameworkElement Row(string title, string text, FrameworkElement control)
    {
        var card = new Border { Style = S("Lift"), Padding = new Thickness(18, 14, 16, 14) };
        var grid = new Grid { ColumnSpacing = 16 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var left = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        left.Children.Add(new TextBlock { Text = title, Style = S("X.Strong") });
        if (text.Length > 0) left.Children.Add(new TextBlock { Text = text, Style = S("X.Lo"), TextWrapping = TextWrapping.WrapWholeWords });
        grid.Children.Add(left);
        // This overwrites whatever vertical alignment the caller set on the control.
        control.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(control, 1); grid.Children.Add(control);
        card.Child = grid;
        return card;
    }
    /// <summary>
    /// Shows each (key, label) pair as a button. The selection exists only as which button has the
    /// B.SegOn style, so Make rebuilds every button for a new selection. A selected value that
    /// matches no key highlights none.
    /// </summary>
    public static FrameworkElement Segments((string, string)[] items, string selected, System.Action<string> pick)
    {
        var track = new Border { CornerRadius = new CornerRadius(9), Padding = new Thickness(3), Style = S("Seg.Track") };
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
        void Make(string sel)
        {
            row.Children.Clear();
            foreach (var (key, text) in items)
            {
                var b = new Button { Style = S(key == sel ? "B.SegOn" : "B.Seg"), Content = text, FontSize = 12.5 };
                // Make runs before pick, so the highlight moves first. Clicking the already
                // selected segment still rebuilds the buttons and calls pick again.
                b.Click += (_, _) => { Make(key); pick(key); };
                row.Children.Add(b);
            }
        }
        Make(selected);
        track.Child = row;
        return track;
    }
}
