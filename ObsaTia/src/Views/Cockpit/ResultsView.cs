/*
 * Builds a scrollable results page from the workspace's coach data for one chosen period: today,
 * week or month. Render clears the page and rebuilds all of it: the header with a period selector,
 * five KPI tiles, a goals and streak row, badges when there are any, and the team board once it
 * has loaded. The constructor renders once right away and starts a leaderboard fetch that
 * re-renders when it succeeds. Picking a period re-renders at once with the new slice and starts a
 * new fetch. A failed fetch is only logged, and the board that was already loaded, if any, stays
 * on screen.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using ObsaTia.Core;
using ObsaTia.Core.Api;
using ObsaTia.Core.Infra;
using ObsaTia.Core.Session;
using ObsaTia.Core.Text;
using ObsaTia.Core.Logic;
using ObsaTia.UI;

namespace ObsaTia.Views.Cockpit;

/// Your results: today / the week / the month, goals with progress, the
/// streaks and records, the badges you've earned, and the team board when
/// it is available.
public sealed class ResultsView : UserControl
{
    private readonly Workspace _ws;
    /// <summary>
    /// Holds "today", "week" or "month". It picks the stats slice in Render and is also sent as the
    /// leaderboard period. Any other value falls through to Today in Render's switch.
    /// </summary>
    private string _period = "today";
    /// <summary>
    /// Stays null until a fetch succeeds, and Render leaves out the board section while it is null.
    /// After a period change the previous board keeps showing until the new one replaces it.
    /// </summary>
    private CoachLeaderboard? _board;
    /// <summary>
    /// This is the only container Render fills, so clearing its children wipes the whole page.
    /// </summary>
    private readonly StackPanel _body = new() { Padding = new Thickness(28, 22, 28, 32), Spacing = 22 };

    /// <summary>
    /// Looks up a named style in the application resources and casts it. A missing key or a
    /// resource that is not a Style throws while the page is being built.
    /// </summary>
    private static Style S(string k) => (Style)Application.Current.Resources[k];

    public ResultsView(Workspace ws)
    {
        _ws = ws;
        var scroll = new ScrollViewer { Content = _body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Content = scroll;
        // Renders before the fetch so the page shows without waiting on the network. The fetch
        // task is discarded because LoadBoardAsync catches its own exceptions.
        Render();
        _ = LoadBoardAsync();
    }

    private async System.Threading.Tasks.Task LoadBoardAsync()
    {
        // Asks for the board ranked by conversions for the current period. On success it replaces
        // _board and rebuilds the whole page. On any exception only the message is logged and
        // _board is left as it was.
        try { _board = await _ws.Api.LeaderboardAsync(_period, "conversions"); Render(); }
        catch (Exception ex) { Log.Warn("leaderboard: " + ex.Message); }
    }

    private void Render()
    {
        _body.Children.Clear();

        var head = new Grid();
        head.Children.Add(new TextBlock { Text = L.T("nav.results"), Style = S("X.Title") });
        // The callback stores the new period and re-renders at once, so the tiles switch slices
        // immediately. It then refetches the board, which re-renders a second time when the fetch
        // succeeds.
        var seg = SettingsView.Segments(
            new[] { ("today", L.T("period.today")), ("week", L.T("period.week")), ("month", L.T("period.month")) },
            _period, v => { _period = v; Render(); _ = LoadBoardAsync(); });
        seg.HorizontalAlignment = HorizontalAlignment.Right;
        head.Children.Add(seg);
        _body.Children.Add(head);

        var data = _ws.Coach;
        // Without coach data the page shows only the header and a note, even if a board has
        // already loaded.
        if (data is null)
        {
            _body.Children.Add(new TextBlock { Text = L.T("results.none"), Style = S("X.Mid") });
            return;
        }

        // For example, "month" picks data.Month, and "today" or any unknown value picks
        // data.Today.
        var st = _period switch { "week" => data.Week, "month" => data.Month, _ => data.Today };

        // KPI tiles
        var tiles = new Grid { ColumnSpacing = 12 };
        // The answer tile shows a dash when AnsweredPct is null and leaves its subline empty
        // unless Offered is above zero. The score tile shows a dash when AvgScore is null.
        var kpis = new[]
        {
            (Icon: "phone", Label: L.T("kpi.calls"), Value: Fmt.Int(st.Calls),
                Sub: L.T("home.calls.sub", ("in", st.Inbound), ("out", st.Outbound))),
            (Icon: "phone-incoming", Label: L.T("kpi.answer"),
                Value: st.AnsweredPct is int p ? p + "%" : "—", Sub: st.Offered > 0 ? L.T("kpi.answerSub", ("a", st.Connected), ("o", st.Offered)) : ""),
            (Icon: "clock", Label: L.T("kpi.talk"), Value: Fmt.Duration(st.TalkSec), Sub: ""),
            (Icon: "handshake", Label: L.T("kpi.sales"), Value: Fmt.Int(st.Conversions),
                Sub: Fmt.Money(st.Revenue, data.Currency)),
            (Icon: "sparkle", Label: L.T("history.score"), Value: st.AvgScore is int sc ? sc.ToString() : "—",
                Sub: L.T("results.scored", ("n", st.Scored))),
        };
        // Each tile gets its own equal star column at index k, so the five tiles share the row
        // width evenly.
        for (int k = 0; k < kpis.Length; k++)
        {
            tiles.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var el = Tile(kpis[k].Icon, kpis[k].Label, kpis[k].Value, kpis[k].Sub);
            Grid.SetColumn(el, k);
            tiles.Children.Add(el);
        }
        _body.Children.Add(tiles);

        // Goals × Streak
        var row = new Grid { ColumnSpacing = 16 };
        // Goals take three fifths of the row width and the streak card takes two fifths.
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
        row.Children.Add(Goals(data));
        var streak = Streak(data);
        Grid.SetColumn(streak, 1);
        row.Children.Add(streak);
        _body.Children.Add(row);

        // Badges
        if (data.Badges.Count > 0) _body.Children.Add(Badges(data));

        // Board
        if (_board is not null) _body.Children.Add(Board(_board, data.Currency));
    }

    /// <summary>
    /// Builds a card with an icon and label on one line, the value in large type, and an optional
    /// subline. An empty sub leaves out the subline entirely instead of adding a blank line.
    /// </summary>
    private static FrameworkElement Tile(string icon, string label, string value, string sub)
    {
        var card = new Border { Style = S("Lift"), Padding = new Thickness(16, 14, 16, 14) };
        var sp = new StackPanel { Spacing = 4 };
        var head = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var i = Icon.Of(icon, 15); i.Style = S("Icon.Lo"); head.Children.Add(i);
        head.Children.Add(new TextBlock { Text = label, Style = S("X.Label") });
        sp.Children.Add(head);
        sp.Children.Add(new TextBlock { Text = value, Style = S("N.Hero"), FontSize = 28 });
        if (sub.Length > 0) sp.Children.Add(new TextBlock { Text = sub, Style = S("X.Lo"), TextWrapping = TextWrapping.Wrap });
        card.Child = sp;
        return card;
    }

    private static FrameworkElement Goals(CoachResults c)
    {
        var outer = new Border { Style = S("Lift"), Padding = new Thickness(18, 14, 18, 16) };
        var sp = new StackPanel { Spacing = 12 };
        sp.Children.Add(new TextBlock { Text = L.T("mot.goals"), Style = S("X.Section") });

        // With no goals the note is added and the grid that follows stays empty.
        if (c.Goals.Count == 0)
            sp.Children.Add(new TextBlock { Text = L.T("results.noGoals"), Style = S("X.Lo"), TextWrapping = TextWrapping.Wrap });

        var wrap = new Grid { ColumnSpacing = 18, RowSpacing = 14 };
        for (int i = 0; i < c.Goals.Count; i++)
        {
            // A row is added at every third goal, and columns grow to at most three. For example,
            // five goals give two rows and three columns, and goal index 4 lands in row 1, column
            // 1.
            if (i % 3 == 0) wrap.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            if (wrap.ColumnDefinitions.Count < 3)
                wrap.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var g = c.Goals[i];
            var cell = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
            // The ring fill is capped at 1, so a goal at 130% draws a full ring while its label
            // still reads 130%.
            var ring = new Ring { Width = 52, Height = 52, Thickness = 5,
                Value = Math.Min(1, g.Pct / 100.0), Style = S(g.Done ? "Ring.Done" : "Ring.Go") };
            ring.Children.Add(new TextBlock { Text = g.Pct + "%", Style = S("N.Small"), FontSize = 11.5,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
            cell.Children.Add(ring);
            var txt = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            txt.Children.Add(new TextBlock { Text = DayBuilder.GoalLabel(g), Style = S("X.Strong"), FontSize = 13 });
            // Revenue goals are shown as money in the results currency, and every other metric as
            // integers.
            string prog = g.Metric == "revenue"
                ? Fmt.Money(g.Value, c.Currency) + " / " + Fmt.Money(g.Target, c.Currency)
                : Fmt.Int(g.Value) + " / " + Fmt.Int(g.Target);
            txt.Children.Add(new TextBlock { Text = prog, Style = S("N.Small") });
            cell.Children.Add(txt);
            Grid.SetRow(cell, i / 3); Grid.SetColumn(cell, i % 3);
            wrap.Children.Add(cell);
        }
        sp.Children.Add(wrap);
        outer.Child = sp;
        return outer;
    }

    private static FrameworkElement Streak(CoachResults c)
    {
        var outer = new Border { Style = S("Lift"), Padding = new Thickness(18, 14, 18, 16) };
        var sp = new StackPanel { Spacing = 10 };
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var fire = Icon.Of("fire-fill", 22); fire.Style = S("Icon.Warm"); row.Children.Add(fire);
        // A null Streak shows as 0 days.
        row.Children.Add(new TextBlock { Text = (c.Streak?.Current ?? 0).ToString(), Style = S("N.Hero"), FontSize = 30 });
        row.Children.Add(new TextBlock { Text = L.T("mot.days"), Style = S("X.Mid"), VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, 5) });
        sp.Children.Add(row);

        sp.Children.Add(new TextBlock { Text = L.T("mot.streakNote", ("b", c.Records.BestStreak)), Style = S("X.Lo") });
        // The rank line appears only when Rank is present and joins position and team size with a
        // dot.
        if (c.Rank is not null)
            sp.Children.Add(new TextBlock { Text = L.T("mot.rank", ("r", c.Rank.Position)) + " · " + L.T("results.of", ("n", c.Rank.Of)),
                Style = S("X.Strong") });

        // Adds one line per record and skips records that are null. All three calls below format
        // the value as an integer, not as money.
        void AddRecord(string key, CoachRecord? r, bool money)
        {
            if (r is null) return;
            sp.Children.Add(new TextBlock { Text = L.T(key) + ": " + (money ? Fmt.Money(r.Value, c.Currency) : Fmt.Int(r.Value)), Style = S("X.Mid") });
        }
        AddRecord("results.recordDayCalls", c.Records.DayCalls, false);
        AddRecord("results.recordDaySales", c.Records.DayConversions, false);
        AddRecord("results.recordWeekSales", c.Records.WeekConversions, false);

        outer.Child = sp;
        return outer;
    }

    /// <summary>
    /// Builds one card per badge inside a Wrap, so the cards flow onto more lines as space runs
    /// out.
    /// </summary>
    private static FrameworkElement Badges(CoachResults c)
    {
        var sp = new StackPanel { Spacing = 10 };
        sp.Children.Add(new TextBlock { Text = L.T("results.badges"), Style = S("X.Section") });
        var wrap = new Wrap { Spacing = 10, RowSpacing = 10 };
        foreach (var b in c.Badges)
        {
            var card = new Border { Style = S("Lift"), Padding = new Thickness(12, 10, 14, 10) };
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
            var dot = new Border { Width = 32, Height = 32, CornerRadius = new CornerRadius(10), Style = S("Badge.Soft") };
            var ic = Icon.Of("medal-fill", 17); ic.Style = S("Icon.Violet");
            ic.HorizontalAlignment = HorizontalAlignment.Center; ic.VerticalAlignment = VerticalAlignment.Center;
            dot.Child = ic; row.Children.Add(dot);
            var txt = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            txt.Children.Add(new TextBlock { Text = L.T("badge." + b.Code), Style = S("X.Strong"), FontSize = 13 });
            // A badge earned more than once shows its count, such as "×3". A badge earned once
            // shows its LastDay text instead.
            txt.Children.Add(new TextBlock { Text = b.Count > 1 ? "×" + b.Count : b.LastDay, Style = S("X.Lo") });
            row.Children.Add(txt);
            card.Child = row;
            wrap.Children.Add(card);
        }
        sp.Children.Add(wrap);
        return sp;
    }

    /// The team board, with your own row highlighted.
    private static FrameworkElement Board(CoachLeaderboard board, string currency)
    {
        var sp = new StackPanel { Spacing = 8 };
        sp.Children.Add(new TextBlock { Text = L.T("results.board"), Style = S("X.Section") });
        // When names are hidden, a note with the team size is added, and the rows below are still
        // drawn.
        if (!board.Names)
            sp.Children.Add(new TextBlock { Text = L.T("results.namesHidden", ("n", board.Of)), Style = S("X.Lo") });

        // The header uses the same five column widths as each row (rank, name, sales, calls,
        // revenue) so the labels line up over the numbers. A width changed here must be changed in
        // the row grid too.
        var head = new Grid { ColumnSpacing = 14, Padding = new Thickness(12, 0, 12, 0) };
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90) });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90) });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(140) });
        // Only the three numeric columns get a header label, right-aligned like the cells beneath
        // them.
        foreach (var (col, text) in new[] { (2, L.T("kpi.sales")), (3, L.T("kpi.calls")), (4, L.T("results.revenue")) })
        {
            var t = new TextBlock { Text = text, Style = S("X.Lo"), HorizontalAlignment = HorizontalAlignment.Right };
            Grid.SetColumn(t, col); head.Children.Add(t);
        }
        sp.Children.Add(head);

        foreach (var r in board.Rows)
        {
            var grid = new Grid { ColumnSpacing = 14, Padding = new Thickness(12, 8, 12, 8) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(140) });

            // Adds a right-aligned numeric cell to the grid of the current row.
            void Cell(int col, string text)
            {
                var t = new TextBlock { Text = text, Style = S("N.Small"), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
                Grid.SetColumn(t, col); grid.Children.Add(t);
            }

            // First place gets a separate number style.
            var rank = new TextBlock { Text = r.Rank.ToString(), Style = S(r.Rank == 1 ? "N.Violet" : "N.Small"), VerticalAlignment = VerticalAlignment.Center };
            grid.Children.Add(rank);
            var who = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
            who.Children.Add(new Avatar { Initials = Fmt.Initials(r.Name), Seed = r.Name, Size = 26 });
            var nm = new TextBlock { Text = r.Name + (r.Me ? " · " + L.T("results.you") : ""),
                Style = S(r.Me ? "X.Strong" : "X.Body"), VerticalAlignment = VerticalAlignment.Center };
            who.Children.Add(nm);
            Grid.SetColumn(who, 1); grid.Children.Add(who);
            Cell(2, Fmt.Int(r.Conversions));
            Cell(3, Fmt.Int(r.Calls));
            Cell(4, Fmt.Money(r.Revenue, currency));

            var rowBorder = new Border { Child = grid, Style = S(r.Me ? "Row.Selected" : "Row.Plain"), CornerRadius = new CornerRadius(9) };
            sp.Children.Add(rowBorder);
        }
        return sp;
    }
}
