namespace ObsaTia.Views.Parts;

using ObsaTia.Services;
using ObsaTia.UI;
using ObsaTia.Core;
using ObsaTia.Core.Api;
using ObsaTia.Core.Logic;
using ObsaTia.Core.Text;
using ObsaTia.ViewModels;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.UI;

/// <summary>The caller everything is about. Two modes:
/// <list type="bullet">
///   <item><b>live</b> — an incoming call: a ring marks the avatar, and with
///   assist a coaching script sits beside the deals;</item>
///   <item><b>studying</b> — not on the line: the same card is an account
///   view (identity, deals, history).</item>
/// </list>
/// The AI tip, when there is one, is on <c>day.Day.Tip</c>.</summary>
public sealed partial class Customer360 : UserControl
{
    /// <summary>
    /// This throws if the key is missing from the app resources or is not a Style.
    /// </summary>
    static Style S(string k) => (Style)Application.Current.Resources[k];
    readonly DayVm _day;
    readonly bool _assist, _tip;
    string _tab = "overview";

    /// <summary>live — the operator is on the line with this caller: the
    /// avatar takes a ring. assist — also a live coaching <c>Script</c>
    /// beside the deals. assist or <paramref name="tip"/> — the overview
    /// shows the AI tip when one is present. <paramref name="call"/> — adds
    /// a call button under the deal value.</summary>
    public Customer360(DayVm day, bool assist, bool live, bool tip = false, Action? call = null)
    {
        (_day, _assist, _tip) = (day, assist, tip);
        // This must run before any named element is touched, because those fields are null until
        // the XAML loads.
        InitializeComponent();
        var c = day.Caller; var p = c.Profile;

        LiveRing.Visibility = live ? Visibility.Visible : Visibility.Collapsed;
        Face.Initials = c.Initials; Face.Seed = c.Seed; Face.Unknown = !c.Known;
        Who.Text = c.Title;
        Company.Text = c.Company;
        StageDot.Fill = c.StageBrush;
        Stage.Text = c.Stage;
        Number.Text = c.Number;
        var carrier = Phone.Carrier(p.Number);
        // With no carrier the text stays empty so no dangling separator is shown.
        Carrier.Text = carrier.Length > 0 ? "· " + carrier : "";
        Value.Text = Fmt.Money(p.OpenAmount);
        ValueNote.Text = L.T("deal.count", ("n", p.OpenDeals.Count));
        // The owner's name drives the initials and the avatar tint; with no
        // owner the card says nothing about it.
        OwnerFace.Initials = Fmt.Initials(p.OwnerName);
        OwnerFace.Seed = p.OwnerName;        // same name, same tone, everywhere
        Owner.Text = $"{p.OwnerName} · {L.T("owner").ToLowerInvariant()}";
        // This runs after the text is set. Without it, an empty owner would show a bare " · owner"
        // and an avatar with no initials.
        if (string.IsNullOrWhiteSpace(p.OwnerName))
            OwnerFace.Visibility = Owner.Visibility = Visibility.Collapsed;

        // An unknown caller has none of that — blank the business rows
        // instead of spending two lines saying "не найден" / "—".
        if (!c.Known)
        {
            Company.Text = L.T("incoming.unknown");
            StageDot.Visibility = Visibility.Collapsed;
            Stage.Text = "";
            // The deal value and count are hidden along with the business rows, not zeroed.
            Value.Visibility = ValueNote.Visibility = Visibility.Collapsed;
            // An unknown caller hides the owner row even when a name is present.
            OwnerFace.Visibility = Owner.Visibility = Visibility.Collapsed;
        }

        // The call button rides the value end of the identity row.
        if (call is not null)
        {
            var callButton = new Button
            {
                Style = S("B.Live"), MinHeight = 40, CornerRadius = new(10),
                Padding = new(14, 0, 14, 0), Margin = new(0, 10, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Right,
                Content = new StackPanel
                {
                    Orientation = Orientation.Horizontal, Spacing = 8,
                    Children =
                    {
                        Icon.Of("phone-fill", 15),
                        new TextBlock { Text = L.T("next.call"), VerticalAlignment = VerticalAlignment.Center },
                    },
                },
            };
            callButton.Click += (_, _) => call();
            // The action chip rides its own line beneath the value,
            // right-aligned.
            ((StackPanel)Value.Parent).Children.Add(callButton);
        }

        // The first view is always the overview, whatever mode the card is in.
        ShowTab("overview");
    }

    void ShowTab(string tab)
    {
        // This must be set before the tabs are rebuilt, because Tab compares each key with _tab to
        // pick the active style and underline.
        _tab = tab;
        var c = _day.Caller;
        // The tab strip is rebuilt on every switch rather than restyled, so the counts and active
        // mark always match the current profile.
        Tabs.Children.Clear();
        Tab("overview", L.T("tab.overview"));
        var p = c.Profile;
        Tab("deals", L.T("tab.deals"), p.OpenDeals.Count);
        Tab("history", L.T("tab.history"), p.Calls.Count);
        // The caller's chats, with their full count on the tab.
        Tab("chats", L.T("tab.chats"), p.Chats.Count);
        Tab("notes", L.T("tab.notes"), p.Notes.Count);
        Body.Children.Clear();
        switch (tab)
        {
            case "deals": Body.Children.Add(Deals(_day)); break;
            case "history": Body.Children.Add(History(_day, all: true)); break;
            case "chats": Body.Children.Add(Chats(c)); break;
            case "notes": Body.Children.Add(Notes(c)); break;
            default:
                // overview: the full account
                if (_assist || _tip) { if (_day.Day.Tip is not null) Body.Children.Add(new AiTip(_day)); }
                var cols = new Grid { ColumnSpacing = 28 };
                // With assist the script and deals column is slightly wider, at 11 to 10.
                // Otherwise the two columns split evenly.
                cols.ColumnDefinitions.Add(new() { Width = new(_assist ? 11 : 1, GridUnitType.Star) });
                cols.ColumnDefinitions.Add(new() { Width = new(_assist ? 10 : 1, GridUnitType.Star) });
                var left = new StackPanel { Spacing = 22 };
                // The script only appears with assist and sits above the deals.
                if (_assist) left.Children.Add(new Script(_day));
                left.Children.Add(Deals(_day));
                cols.Children.Add(left);
                var right = History(_day);
                Grid.SetColumn(right, 1);
                cols.Children.Add(right);
                Body.Children.Add(cols);
                // Notes: the operator's own words about this caller; off the
                // call the card carries them too.
                if (!_assist && c.Notes.Count > 0) Body.Children.Add(Notes(c));
                break;
        }
    }

    /// Chats with this caller (<see cref="CallerProfile.Chats"/>): title and
    /// channel, the last message, when and who handled it.
    static FrameworkElement Chats(CallerVm c)
    {
        var page = new StackPanel { Spacing = 10 };
        page.Children.Add(Section(L.T("card.chats")));
        // The empty message uses the same section layout as a filled list, so the tab never
        // renders as a bare heading.
        if (c.Chats.Count == 0) page.Children.Add(new TextBlock { Text = L.T("card.noChats"), Style = S("X.Lo") });
        foreach (var ch in c.Profile.Chats) page.Children.Add(new StackPanel
        {
            Spacing = 2,
            Children =
            {
                new TextBlock { Text = $"{ch.Title} · {ch.ChannelKind}", Style = S("X.Strong") },
                new TextBlock { Text = $"«{ch.LastMessage}»", Style = S("X.MidWrap") },
                new TextBlock { Text = $"{Fmt.When(ch.LastMessageAt)}{(string.IsNullOrEmpty(ch.AssigneeName) ? "" : " · " + ch.AssigneeName)}", Style = S("X.Lo") },
            },
        });
        return page;
    }

    void Tab(string key, string text, int? count = null)
    {
        var on = key == _tab;
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        panel.Children.Add(new TextBlock { Text = text, Style = S(on ? "X.Strong" : "X.Mid"), FontSize = 13 });
        if (count is not null)
            panel.Children.Add(new TextBlock { Text = $"{count}", Style = S("N.Lo"), FontSize = 12, VerticalAlignment = VerticalAlignment.Center });
        var cell = new Grid();
        var btn = new Button { Style = S("B.Tab"), Content = panel, Height = 42, Padding = new(10, 0, 10, 0) };
        btn.Click += (_, _) => ShowTab(key);
        cell.Children.Add(btn);
        if (on)
        {
            // the active tab gets an underline in the skin's own active ink
            cell.Children.Add(new Rectangle
            {
                Height = 2, RadiusX = 1, RadiusY = 1, VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new(10, 0, 10, 0),
                Style = S("Tab.Underline"),
            });
        }
        Tabs.Children.Add(cell);
    }

    /// A small section heading, with an optional right-aligned note.
    static FrameworkElement Section(string title, string? note = null)
    {
        var g = new Grid();
        g.Children.Add(new TextBlock { Text = title, Style = S("X.Section") });
        if (note is not null) g.Children.Add(new TextBlock { Text = note, Style = S("N.Lo"), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center });
        return g;
    }

    internal static FrameworkElement Deals(DayVm day)
    {
        var p = day.Caller.Profile;
        var page = new StackPanel { Spacing = 10 };
        page.Children.Add(Section(L.T("card.deals"), Fmt.Money(p.OpenAmount)));
        var order = new[] { "s-new", "s-contact", "s-offer", "s-talk", "s-won" };
        foreach (var d in p.OpenDeals)
        {
            var row = new Grid { ColumnSpacing = 12, RowSpacing = 7, Padding = new(0, 4, 0, 6) };
            row.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            row.RowDefinitions.Add(new() { Height = GridLength.Auto });
            row.RowDefinitions.Add(new() { Height = GridLength.Auto });
            row.Children.Add(new TextBlock { Text = d.Title, Style = S("X.Strong") });
            var amount = new TextBlock { Text = Fmt.Money(d.Amount, d.Currency), Style = S("N.Strong"), FontSize = 14.5, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(amount, 1);
            row.Children.Add(amount);
            // stage progress, segmented: up to eight stages of the deal's
            // own funnel, or the five default stages
            var prog = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 3 };
            // Longer funnels are capped at eight segments, so StageCount 12 draws 8 segments. A
            // StagePos of 8 or more then shows the bar as full.
            var n = d.StageCount > 0 ? Math.Min(d.StageCount, 8) : 5;
            // A deal with its own funnel (StageCount above zero) uses StagePos directly. Otherwise
            // the position is looked up in the default order, and a StageId that is not in that
            // list gives -1, so no segment is filled.
            int at = d.StageCount > 0 ? d.StagePos : System.Array.IndexOf(order, d.StageId);
            // Every segment has the same width, so bars for different deals line up column by
            // column.
            for (int i = 0; i < n; i++)
            {
                var seg = new Rectangle
                {
                    Width = 18, Height = 4, RadiusX = 2, RadiusY = 2,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                // Segments up to and including the position are filled, so a zero-based position
                // counts as reached. For example, a position of 2 fills three of five segments,
                // and a position at or past the last index fills them all.
                if (i <= at) seg.Fill = Ui.Solid(d.StageColor); else seg.Style = S("Seg.Off");
                prog.Children.Add(seg);
            }
            prog.Children.Add(new TextBlock
            {
                Text = d.StageName, Style = S("X.Lo"),
                Margin = new(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center
            });
            Grid.SetRow(prog, 1); Grid.SetColumnSpan(prog, 2);
            row.Children.Add(prog);
            page.Children.Add(row);
        }
        return page;
    }

    /// Past contacts in ONE timeline: calls and Telegram dialogs together,
    /// newest first — a person's contact history is one thing however it
    /// came in. The call rows say what was said (summary) and what the AI
    /// scored; the Telegram rows say with whom our side spoke.
    internal static FrameworkElement History(DayVm day, bool all = false)
    {
        var c = day.Caller;
        var rows = new List<(DateTimeOffset At, string Glyph, string GlyphStyle, string Head, string Meta, string Detail, bool Ai)>();
        // The History tab shows up to eight calls and the overview three, taken from the front of
        // the list as it arrives.
        foreach (var h in c.Profile.Calls.Take(all ? 8 : 3))
        {
            var head = h.Missed ? L.T("history.missedCall")
                : (h.Outbound ? L.T("history.out") : L.T("history.in")) + " · " + Fmt.Duration(h.TalkSeconds);
            var meta = $"{Fmt.When(h.At)}"
                + (string.IsNullOrEmpty(h.OperatorName) ? "" : " · " + h.OperatorName)
                + (h.Score is { } score ? $" · AI {score}" : "");
            rows.Add((h.At, h.Missed ? "phone-x" : h.Outbound ? "phone-outgoing" : "phone-incoming",
                h.Missed ? "Icon.Bad" : "Icon.Mid", head, meta, h.Summary, true));
        }
        // With all (the History tab) no chats join the timeline, because they have their own tab.
        // The overview mixes in up to two.
        foreach (var ch in c.Profile.Chats.Take(all ? 0 : 2))
            rows.Add((ch.LastMessageAt, "telegram-logo", "Icon.Sky", "Telegram",
                $"{Fmt.When(ch.LastMessageAt)}{(string.IsNullOrEmpty(ch.AssigneeName) ? "" : " · " + ch.AssigneeName)}",
                $"«{ch.LastMessage}»", false));
        // Each source is cut with Take before merging, so this sorts the chosen rows only and does
        // not pick the newest across both lists. The sort is stable, so on equal times the calls
        // stay ahead of the chats.
        rows = [.. rows.OrderByDescending(r => r.At)];
        var page = new StackPanel { Spacing = 10 };
        page.Children.Add(Section(L.T("last.title")));
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new() { Width = new GridLength(28) });
        grid.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        for (int i = 0; i < rows.Count; i++) grid.RowDefinitions.Add(new() { Height = GridLength.Auto });
        // The spine: one hairline down the gutter, so the timeline reads as
        // one connected path rather than floating rows.
        var spine = new Rectangle
        {
            Width = 1, Style = S("VHairline"),
            HorizontalAlignment = HorizontalAlignment.Center, Margin = new(0, 14, 0, 14),
        };
        // A row span must be at least 1. With no rows there are no row definitions, and the spine
        // falls into the grid's single implicit row.
        Grid.SetRowSpan(spine, Math.Max(1, rows.Count));
        grid.Children.Add(spine);
        for (int i = 0; i < rows.Count; i++)
        {
            var (_, glyph, glyphStyle, head, meta, detail, ai) = rows[i];
            var dot = new Border { Width = 28, Height = 28, CornerRadius = new(14), Style = S("Well"), VerticalAlignment = VerticalAlignment.Top };
            var icon = Icon.Of(glyph, 14);
            icon.Style = S(glyphStyle);
            icon.HorizontalAlignment = HorizontalAlignment.Center;
            icon.VerticalAlignment = VerticalAlignment.Center;
            dot.Child = icon;
            Grid.SetRow(dot, i); grid.Children.Add(dot);
            // The last entry drops its bottom margin so the timeline ends flush instead of with a
            // trailing gap.
            var col = new StackPanel { Spacing = 2, Margin = new(12, 4, 0, i == rows.Count - 1 ? 0 : 14) };
            col.Children.Add(new TextBlock { Text = head, Style = S("X.Strong"), FontSize = 13 });
            col.Children.Add(new TextBlock { Text = meta, Style = S("X.Lo") });
            if (!string.IsNullOrWhiteSpace(detail))
            {
                var quote = new Grid { ColumnSpacing = 6, Margin = new(0, 4, 0, 0) };
                quote.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
                quote.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
                if (ai)
                {
                    // the AI's mark on a call: a spark ahead of its words
                    var mark = Icon.Of("sparkle-fill", 12);
                    mark.Style = S("Icon.Spark");
                    mark.VerticalAlignment = VerticalAlignment.Top;
                    mark.Margin = new(0, 3, 0, 0);
                    quote.Children.Add(mark);
                }
                // Summaries and quoted messages are clipped to three lines so one long entry can't
                // stretch the timeline.
                var text = new TextBlock { Text = detail, Style = S("X.MidWrap"), MaxLines = 3, TextTrimming = TextTrimming.CharacterEllipsis };
                Grid.SetColumn(text, 1); quote.Children.Add(text);
                col.Children.Add(quote);
            }
            Grid.SetRow(col, i); Grid.SetColumn(col, 1);
            grid.Children.Add(col);
        }
        page.Children.Add(grid);
        return page;
    }

    /// Every note on the caller — the operator's own words about this
    /// person, each with when it was written.
    static FrameworkElement Notes(CallerVm c)
    {
        var page = new StackPanel { Spacing = 8 };
        page.Children.Add(Section(L.T("card.notes")));
        if (c.Notes.Count == 0) page.Children.Add(new TextBlock { Text = L.T("card.noNotes"), Style = S("X.Lo") });
        foreach (var n in c.Notes)
            page.Children.Add(new StackPanel
            {
                Spacing = 2,
                Children =
                {
                    new TextBlock { Text = n.Body, Style = S("X.Body") },
                    new TextBlock { Text = n.When, Style = S("X.Lo") },
                },
            });
        return page;
    }
}
