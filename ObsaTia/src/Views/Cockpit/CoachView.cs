/*
 * Renders the coach screen: a weekly brief on the left and a practice panel on the right, both
 * rebuilt from scratch by Render out of three fields (_brief, _practice, _practiceFailed). The
 * constructor draws once with the workspace's cached brief and a loading state, then LoadAsync
 * fetches a fresh brief and practice state from the API and redraws. The request button asks the
 * API for a new brief and reloads the same way. Navigation is never done here: playing a call
 * moment, starting a scenario and opening a past session are handed to the three callbacks passed
 * to the constructor.
 */
using ObsaTia.Core;
using ObsaTia.Core.Api;
using ObsaTia.Core.Infra;
using ObsaTia.Core.Session;
using ObsaTia.Core.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Threading.Tasks;
using U = ObsaTia.UI;

namespace ObsaTia.Views.Cockpit;

/// <summary>Тренер. Слева: бриф недели — карточки ошибок с примерами из ваших реальных звонков
/// (кнопки «послушать»); снизу возражения с лучшим ответом оператора.
/// Справа: пульт практики — сценарии и последние тренировки с оценкой.</summary>
public sealed class CoachView : UserControl
{
    private readonly Workspace _ws;
    /// <summary>
    /// Receives a call id and the moment's position m.At, the same value shown through Fmt.Duration
    /// on the listen button.
    /// </summary>
    private readonly Action<string, int> _openMoment;
    private readonly Action<string> _startPractice;
    private readonly Action<string> _openPractice;
    /// <summary>
    /// The single container Render clears and refills; the ScrollViewer around it is created once,
    /// so redraws don't replace the scroll host.
    /// </summary>
    private readonly StackPanel _body = new() { Padding = new Thickness(28, 22, 28, 32), Spacing = 22 };
    /// <summary>
    /// Seeded from ws.Brief so the first render shows cached data before any network call
    /// completes; a failed fetch keeps this value.
    /// </summary>
    private CoachBriefState _brief;
    /// <summary>
    /// Null means not loaded yet or the last load failed; _practiceFailed tells the two apart so
    /// Practice can show error text instead of the loading text.
    /// </summary>
    private PracticeState? _practice;
    private bool _practiceFailed;

    /// <summary>
    /// Looks up a Style by key in the application resources; every key used below must name a Style
    /// there for the cast to succeed.
    /// </summary>
    private static Style S(string k) => (Style)Microsoft.UI.Xaml.Application.Current.Resources[k];

    public CoachView(Workspace ws, Action<string, int> openMoment, Action<string> startPractice,
        Action<string> openPractice)
    {
        _ws = ws;
        _openMoment = openMoment;
        _startPractice = startPractice;
        _openPractice = openPractice;
        _brief = ws.Brief;
        Content = new ScrollViewer { Content = _body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // First draw uses the cached brief and the practice loading state.
        Render();
        // Fire-and-forget; LoadAsync catches exceptions from each API call and logs them.
        _ = LoadAsync();
    }

    private async Task LoadAsync()
    {
        // The two fetches run one after the other and fail independently; Render runs once at the
        // end whatever happened, so a brief error still lets practice data appear.
        try { _brief = await _ws.Api.BriefAsync(); } catch (Exception ex) { Log.Warn("brief: " + ex.Message); }
        try { _practice = await _ws.Api.PracticeStateAsync(); } catch (Exception ex) { Log.Warn("practice: " + ex.Message); _practiceFailed = true; }
        Render();
    }

    private void Render()
    {
        // Full redraw: every control is rebuilt, so any control state, such as a disabled button,
        // resets to what the fields say.
        _body.Children.Clear();
        _body.Children.Add(new TextBlock { Text = L.T("nav.coach"), Style = S("X.Title") });

        // Three-to-two star split: the brief takes 60% of the width and practice 40%; the brief
        // stays in the default column 0.
        var grid = new Grid { ColumnSpacing = 20 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
        grid.Children.Add(Brief());
        var practice = Practice();
        Grid.SetColumn(practice, 1);
        grid.Children.Add(practice);
        _body.Children.Add(grid);
    }

    private FrameworkElement Brief()
    {
        var col = new StackPanel { Spacing = 16 };
        var brief = _brief?.Brief;
        // Any status other than "done", or no brief at all, gets the placeholder card instead of
        // the content.
        if (brief is null || brief.Status != "done")
        {
            var hint = new Border { Style = S("Lift"), Padding = new Thickness(20, 18, 20, 18) };
            var box = new StackPanel { Spacing = 10 };
            box.Children.Add(new TextBlock { Text = L.T("coach.briefTitle"), Style = S("X.Section") });
            // Queued or working briefs show the progress text; otherwise the text key is built
            // from Reason, e.g. a null _brief or null Reason gives "coach.reason.none".
            var working = brief?.Status is "queued" or "working";
            var reason = working ? L.T("coach.working") : L.T("coach.reason." + (_brief?.Reason ?? "none"));
            box.Children.Add(new TextBlock { Text = reason, Style = S("X.MidWrap") });
            // Compared with true so a null _brief also hides the button.
            if (_brief?.CanRequest == true) box.Children.Add(RequestButton());
            hint.Child = box;
            col.Children.Add(hint);
            return col;
        }

        var head = new Border { Style = S("Lift"), Padding = new Thickness(20, 18, 20, 18) };
        var headBox = new StackPanel { Spacing = 8 };
        headBox.Children.Add(new TextBlock
        {
            Text = L.T("coach.week", ("from", Fmt.ShortDate(brief.PeriodFrom)),
                ("to", Fmt.ShortDate(brief.PeriodTo)), ("n", brief.Calls)),
            Style = S("X.Lo"),
        });
        headBox.Children.Add(new TextBlock { Text = brief.Headline, Style = S("X.H2"), TextWrapping = TextWrapping.WrapWholeWords });
        var focus = new Border { Style = S("Badge.Soft"), CornerRadius = new CornerRadius(10),
            Padding = new Thickness(14, 10, 14, 10) };
        var focusBox = new StackPanel { Spacing = 2 };
        focusBox.Children.Add(new TextBlock { Text = L.T("coach.focus"), Style = S("X.Violet") });
        focusBox.Children.Add(new TextBlock { Text = brief.Focus, Style = S("X.Body") });
        focus.Child = focusBox;
        headBox.Children.Add(focus);
        if (brief.Note is not null)
            headBox.Children.Add(new TextBlock { Text = $"«{brief.Note.Text}» — {brief.Note.By}", Style = S("X.MidWrap") });
        // _brief is non-null here because brief was read through it and passed the null check
        // above.
        if (_brief!.CanRequest)
            headBox.Children.Add(RequestButton());
        head.Child = headBox;
        col.Children.Add(head);

        // The strengths heading appears only when there is at least one strength to list.
        if (brief.Strengths.Count > 0)
        {
            col.Children.Add(new TextBlock { Text = L.T("coach.strengths"), Style = S("X.Section") });
            foreach (var s in brief.Strengths)
                col.Children.Add(Line("check-circle-fill", "Icon.Good", s.Title, s.Detail));
        }

        // One card per improvement area: skill, why, the drill, then each example moment from real
        // calls as a playable quote.
        foreach (var im in brief.Improve)
        {
            var card = new Border { Style = S("Lift"), Padding = new Thickness(18, 14, 18, 16) };
            var box = new StackPanel { Spacing = 8 };
            box.Children.Add(new TextBlock { Text = im.Skill, Style = S("X.Section") });
            box.Children.Add(new TextBlock { Text = im.Why, Style = S("X.MidWrap") });
            box.Children.Add(new TextBlock { Text = L.T("coach.drill") + ": " + im.Drill, Style = S("X.Body") });
            foreach (var m in im.Examples)
                box.Children.Add(Moment(m));
            card.Child = box;
            col.Children.Add(card);
        }

        if (brief.Objections.Count > 0)
        {
            col.Children.Add(new TextBlock { Text = L.T("coach.objections"), Style = S("X.Section") });
            foreach (var o in brief.Objections)
            {
                var box = new StackPanel { Spacing = 4 };
                box.Children.Add(new TextBlock
                {
                    Text = $"«{o.Objection.Trim('«', '»')}» · " + L.T("coach.times", ("n", o.Count)),
                    Style = S("X.Strong"),
                    TextWrapping = TextWrapping.WrapWholeWords,
                });
                if (o.BestAnswer is not null)
                    box.Children.Add(new TextBlock { Text = $"«{o.BestAnswer.Text.Trim('«', '»')}» — {o.BestAnswer.By}", Style = S("X.Body") });
                // An empty tip is skipped; Tip is expected to be non-null.
                if (o.Tip.Length > 0)
                    box.Children.Add(new TextBlock { Text = o.Tip, Style = S("X.MidWrap") });
                col.Children.Add(new Border { Style = S("Well"), Child = box, Padding = new Thickness(14, 10, 14, 12) });
            }
        }
        return col;
    }

    private Button RequestButton()
    {
        var b = new Button { Style = S("B.Line"), Content = L.T("coach.request"), HorizontalAlignment = HorizontalAlignment.Left, MinHeight = 34, CornerRadius = new CornerRadius(9) };
        // Disabling blocks repeat clicks while the request runs. On success LoadAsync redraws,
        // which replaces this button with a new one, so it is not re-enabled; only the failure
        // path re-enables it.
        b.Click += async (_, _) => { b.IsEnabled = false; try { await _ws.Api.RequestBriefAsync(); await LoadAsync(); } catch (Exception ex) { Log.Warn("brief request: " + ex.Message); b.IsEnabled = true; } };
        return b;
    }

    /// <summary>
    /// Icon-and-text row: an auto-width icon column and a text column taking the rest; detail is
    /// omitted when empty.
    /// </summary>
    private static FrameworkElement Line(string icon, string iconStyle, string title, string detail)
    {
        var grid = new Grid { ColumnSpacing = 10 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var glyph = U.Icon.Of(icon, 16);
        glyph.Style = S(iconStyle);
        glyph.VerticalAlignment = VerticalAlignment.Top;
        // Moves the glyph down 2 px to sit level with the title's first line, since the glyph is
        // top-aligned.
        glyph.Margin = new Thickness(0, 2, 0, 0);
        grid.Children.Add(glyph);
        var box = new StackPanel { Spacing = 1 };
        box.Children.Add(new TextBlock { Text = title, Style = S("X.Strong") });
        if (detail.Length > 0) box.Children.Add(new TextBlock { Text = detail, Style = S("X.MidWrap") });
        Grid.SetColumn(box, 1);
        grid.Children.Add(box);
        return grid;
    }

    private FrameworkElement Moment(CoachMoment m)
    {
        var box = new StackPanel { Spacing = 3 };
        // Each quote line appears only when its text is non-empty, so a moment may show any subset
        // of customer, operator and better phrasing.
        if (m.Customer.Length > 0) box.Children.Add(new TextBlock { Text = L.T("call.customer") + ": «" + m.Customer + "»", Style = S("X.MidWrap") });
        if (m.Operator.Length > 0) box.Children.Add(new TextBlock { Text = L.T("call.you") + ": «" + m.Operator + "»", Style = S("X.MidWrap") });
        if (m.Better.Length > 0) box.Children.Add(new TextBlock { Text = L.T("coach.better") + ": «" + m.Better + "»", Style = S("X.Body") });
        // Without a call id there is nothing to open, so the listen button is left out.
        if (m.CallId is not null)
        {
            // Copied to a local for the click handler; m itself is also captured for m.At.
            var id = m.CallId;
            var play = new Button { Style = S("B.Chip"), FontSize = 12.5, MinHeight = 28, HorizontalAlignment = HorizontalAlignment.Left };
            play.Content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            ((StackPanel)play.Content).Children.Add(U.Icon.Of("play-fill", 12));
            ((StackPanel)play.Content).Children.Add(new TextBlock { Text = L.T("coach.listen", ("t", Fmt.Duration(m.At))) });
            play.Click += (_, _) => _openMoment(id, m.At);
            box.Children.Add(play);
        }
        return new Border { Style = S("Well"), Child = box, Padding = new Thickness(12, 8, 12, 10) };
    }

    private FrameworkElement Practice()
    {
        var card = new Border { Style = S("Lift"), Padding = new Thickness(18, 16, 18, 18), VerticalAlignment = VerticalAlignment.Top };
        var col = new StackPanel { Spacing = 12 };
        col.Children.Add(new TextBlock { Text = L.T("coach.practice"), Style = S("X.Section") });
        // Null state shows either the error or the loading text depending on whether LoadAsync
        // recorded a failure.
        if (_practice is null)
        {
            col.Children.Add(new TextBlock { Text = L.T(_practiceFailed ? "misc.error" : "coach.loading"), Style = S("X.Lo") });
            card.Child = col;
            return card;
        }
        if (!_practice.Enabled)
        {
            col.Children.Add(new TextBlock { Text = L.T("coach.practiceOff"), Style = S("X.MidWrap") });
            card.Child = col;
            return card;
        }
        // Converts the limit from seconds to minutes for display, e.g. 300 gives 5.
        col.Children.Add(new TextBlock { Text = L.T("coach.practiceText", ("m", _practice.MaxSeconds / 60)), Style = S("X.MidWrap") });
        col.Children.Add(new TextBlock { Text = L.T("coach.minutes", ("u", _practice.UsedMinutes), ("d", _practice.DailyMinutes)), Style = S("N.Small") });
        var wrap = new U.Wrap { Spacing = 8, RowSpacing = 8 };
        foreach (var s in _practice.Scenarios)
        {
            var chip = new Button { Style = S("B.Card"), Padding = new Thickness(12, 10, 12, 10), Width = 150 };
            var box = new StackPanel { Spacing = 2 };
            box.Children.Add(new TextBlock { Text = L.T("scenario." + s.Key), Style = S("X.Strong"), FontSize = 13 });
            // The real-lines note appears only when the count is positive.
            if (s.RealLines > 0)
                box.Children.Add(new TextBlock { Text = L.T("coach.realLines", ("n", s.RealLines)), Style = S("X.Lo"), TextWrapping = TextWrapping.WrapWholeWords });
            chip.Content = box;
            // Per-iteration copy so each chip's handler starts its own scenario.
            var key = s.Key;
            chip.Click += (_, _) => _startPractice(key);
            // Every chip is disabled once the daily quota is used up, e.g. 20 used of 20 disables
            // them all.
            chip.IsEnabled = _practice.UsedMinutes < _practice.DailyMinutes;
            wrap.Children.Add(chip);
        }
        col.Children.Add(wrap);

        if (_practice.Sessions.Count > 0)
        {
            col.Children.Add(new TextBlock { Text = L.T("coach.history"), Style = S("X.Label"), Margin = new Thickness(0, 6, 0, 0) });
            // Shows at most the first six sessions, in the order the API returned them.
            foreach (var s in _practice.Sessions.Take(6))
            {
                // Both text blocks share one grid cell: the label sits left and the score is
                // right-aligned over the same row.
                var row = new Grid();
                row.Children.Add(new TextBlock
                {
                    Text = L.T("scenario." + s.Scenario) + " · " + Fmt.When(s.StartedAt),
                    Style = S("X.Body"),
                });
                row.Children.Add(new TextBlock
                {
                    Text = s.Score?.ToString() ?? "—",
                    Style = S("N.Strong"),
                    HorizontalAlignment = HorizontalAlignment.Right,
                });
                var id = s.Id;
                var open = new Button
                {
                    Style = S("B.Side"),
                    Content = row,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    Padding = new Thickness(8, 6, 8, 6),
                    MinHeight = 0,
                };
                // Opens the session by its id through the owner's callback.
                open.Click += (_, _) => _openPractice(id);
                col.Children.Add(open);
            }
        }
        card.Child = col;
        return card;
    }
}
