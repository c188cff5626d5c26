/*
 * Shows a call log, filtered by direction and grouped under day headings, beside a detail pane for
 * one selected call. The pane holds a header, the wrap-up, an analysis card and a recording player
 * with a clickable transcript. The constructor builds the filter chips and the list, then opens
 * the requested call or the first one listed. Opening a call sets _selected, rebuilds the list,
 * drops the old player, fetches fresh detail and then downloads audio; _selected is checked again
 * after each await, so a newer open or an unload discards stale results. PlayerAsync, Seek and
 * Progress share the player, the slider, the position label and the drag flag, and a 250 ms timer
 * drives Progress.
 */
using System.Diagnostics.CodeAnalysis;
using ObsaTia.Core.Api;
using ObsaTia.Core.Logic;
using ObsaTia.Core.Text;
using ObsaTia.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Windows.Media.Core;
using Windows.Media.Playback;
using Windows.Storage.Streams;
using ObsaTia.Core;
using ObsaTia.Core.Infra;
namespace ObsaTia.Views.Cockpit;

/// <summary>Call history: the log with a recording + transcript player.</summary>
public sealed partial class HistoryView : UserControl, IComponentConnector
{
    /// <summary>
    /// Looks a style up by key in the application resources; the cast assumes the resource is a
    /// Style.
    /// </summary>
    private static Style S(string k) => (Style)Application.Current.Resources[k];
    private readonly OperatorApi _api;
    private readonly IReadOnlyList<CallDto> _calls;
    private readonly Action<string> _dial;
    /// <summary>
    /// One of "all", "in", "out" or "missed"; Filtered treats any other value as "all".
    /// </summary>
    private string _filter = "all";
    /// <summary>
    /// Id of the call in the detail pane, and the token that async work compares against after each
    /// await; the Unloaded handler resets it to null.
    /// </summary>
    private string? _selected;
    /// <summary>
    /// The single live player; OpenAsync disposes it before building the next one.
    /// </summary>
    private MediaPlayer? _player;
    private readonly DispatcherTimer _tick = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
    /// <summary>
    /// Created anew by each PlayerAsync call; Seek and Progress always act on the latest slider and
    /// label.
    /// </summary>
    private Slider? _seek;
    private TextBlock? _pos;
    /// <summary>
    /// True between a pointer press and release on the slider, so that Progress does not drag the
    /// thumb away from the user.
    /// </summary>
    private bool _dragging;

    /// <summary>
    /// open names the call to show first, and at is a position in seconds that playback jumps to
    /// and starts from once the media opens.
    /// </summary>
    public HistoryView(OperatorApi api, IReadOnlyList<CallDto> calls, Action<string> dial, string? open = null, int? at = null)
    {
        _api = api; _calls = calls; _dial = dial;
        InitializeComponent();
        Title.Text = L.T("nav.history");
        Empty.Text = L.T("history.empty");
        BuildFilters();
        BuildList();
        // Stop the player when leaving; a download still running then makes no player.
        Unloaded += (_, _) => { _tick.Stop(); _player?.Dispose(); _player = null; _selected = null; };
        _tick.Tick += (_, _) => Progress();
        // With no open id, the first call under the initial "all" filter is shown; with no calls,
        // nothing opens. The task is not awaited.
        if ((open ?? Filtered().FirstOrDefault()?.Id) is { } id) _ = OpenAsync(id, at);
    }

    /// <summary>
    /// "in" means answered inbound calls. A call flagged both outbound and missed appears under
    /// "out" and "missed" but not under "in".
    /// </summary>
    private IEnumerable<CallDto> Filtered() => _calls.Where(c => _filter switch
    {
        "in" => !c.Outbound && !c.Missed,
        "out" => c.Outbound,
        "missed" => c.Missed,
        _ => true,
    });

    /// <summary>
    /// Rebuilds every chip so that only the chip for the current filter gets the "on" style. The
    /// detail pane is left alone, so an open call stays shown even when the new filter hides it.
    /// </summary>
    private void BuildFilters()
    {
        Filters.Children.Clear();
        foreach ((string key, string label) in new[] {
            ("all", L.T("history.all")), ("in", L.T("history.in")),
            ("out", L.T("history.out")), ("missed", L.T("history.missed")) })
        {
            var b = new Button
            {
                Style = S(key == _filter ? "B.ChipOn" : "B.Chip"), Content = label,
                FontSize = 12.5, MinHeight = 28,
            };
            b.Click += (_, _) => { _filter = key; BuildFilters(); BuildList(); };
            Filters.Children.Add(b);
        }
    }

    /// <summary>
    /// A heading is added whenever a call's day title differs from the previous call's, so grouping
    /// relies on calls arriving in date order; days A, A, B, A yield headings A, B, A. The first
    /// heading gets a top margin of 2, and later ones get 12.
    /// </summary>
    private void BuildList()
    {
        List.Children.Clear();
        string? group = null;
        foreach (CallDto c in Filtered())
        {
            string day = Fmt.DayTitle(c.StartedAt);
            if (day != group)
            {
                group = day;
                List.Children.Add(new TextBlock { Text = day, Style = S("X.Lo"),
                    Margin = new Thickness(10, List.Children.Count == 0 ? 2 : 12, 0, 4) });
            }
            List.Children.Add(Row(c));
        }
        // Headings only exist alongside calls, so an empty child list means the filter matched
        // nothing.
        Empty.Visibility = List.Children.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Builds three columns: a direction icon, the name with a summary line, and an optional score
    /// badge. The missed state takes precedence over outbound for both the icon and its style.
    /// </summary>
    private FrameworkElement Row(CallDto c)
    {
        var grid = new Grid { ColumnSpacing = 10, Height = 50 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var arrow = Icon.Of(c.Missed ? "phone-x" : c.Outbound ? "phone-outgoing" : "phone-incoming", 16);
        arrow.Style = S(c.Missed ? "Icon.Bad" : "Icon.Mid");
        arrow.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(arrow);

        var who = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        string name = c.ContactName.Length > 0 ? c.ContactName : Phone.Pretty(c.OtherNumber);
        who.Children.Add(new TextBlock { Text = name, Style = S("X.Strong"), FontSize = 13.5 });
        // For example, "clock · duration · outcome". The duration is dropped when TalkSeconds is
        // null or 0, because "is > 0" is false for null, and the outcome is dropped without a
        // wrap-up.
        string secondary = Fmt.Clock(c.StartedAt)
            + (c.TalkSeconds is > 0 ? " · " + Fmt.Duration(c.TalkSeconds) : "")
            + (c.Wrapup is { } w ? " · " + WrapUpText.OutcomeLabel(w.Outcome) : "");
        who.Children.Add(new TextBlock { Text = secondary, Style = S("X.Lo") });
        Grid.SetColumn(who, 1);
        grid.Children.Add(who);

        if (c.Score is { } score)
        {
            var sc = new Border { Style = S("Well"), CornerRadius = new CornerRadius(7),
                Padding = new Thickness(7, 2, 7, 3), VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock { Text = score.ToString(), Style = S("N.Small") } };
            ToolTipService.SetToolTip(sc, L.T("history.score"));
            Grid.SetColumn(sc, 2);
            grid.Children.Add(sc);
        }

        // The highlight style depends on _selected at build time, which is why OpenAsync rebuilds
        // the list.
        var row = new Button
        {
            Style = S(c.Id == _selected ? "B.SideOn" : "B.Side"),
            Content = grid, HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(10, 0, 10, 0), CornerRadius = new CornerRadius(9),
            Tag = c.Id,
        };
        row.Click += (_, _) => _ = OpenAsync(c.Id);
        return row;
    }

    /// <summary>
    /// _selected is set before any await so that an earlier open still in flight sees the mismatch
    /// and stops. The player is then disposed, the timer stopped and the pane cleared.
    /// </summary>
    private async Task OpenAsync(string id, int? at = null)
    {
        _selected = id;
        BuildList();
        _player?.Dispose(); _player = null;
        _tick.Stop();
        Detail.Children.Clear();

        // The listed entry is the fallback when the detail fetch fails. A 403 is remembered for
        // the message shown when there is no recording.
        CallDto? c = _calls.FirstOrDefault(x => x.Id == id);
        bool denied = false;
        try { c = await _api.CallAsync(id); }
        catch (ApiException ex) when (ex.Status == 403) { denied = true; }
        catch (Exception ex) { Log.Warn("call detail: " + ex.Message); }
        // Stops when the call is unknown, or when another row was opened or the view unloaded
        // during the fetch.
        if (c is null || _selected != id) return;

        // Clears again, removing anything an earlier open of the same id added while this one was
        // waiting.
        Detail.Children.Clear();
        Detail.Children.Add(Header(c));
        if (c.Wrapup is { } w)
        {
            var card = new StackPanel { Spacing = 4 };
            card.Children.Add(new TextBlock
            {
                Text = L.T("wrap.outcome") + ": " + WrapUpText.OutcomeLabel(w.Outcome),
                Style = S("X.Strong"),
            });
            if (!string.IsNullOrWhiteSpace(w.Note))
                card.Children.Add(new TextBlock { Text = w.Note, Style = S("X.Body") });
            Detail.Children.Add(card);
        }
        // Show the first finished analysis.
        CallAnalysisDto? analysis = c.Analyses?.FirstOrDefault(x => x.Status == "done");
        // The card appears only when there is a summary or a score. The finished analysis's
        // transcript is still passed to the player when the card is hidden.
        if (analysis is not null && (analysis.Summary.Length > 0 || analysis.Score is not null))
            Detail.Children.Add(Analysis(analysis));
        // Play the first take that still has audio.
        RecordingDto? rec = c.Recordings?.FirstOrDefault(r => !r.Deleted);
        // Without a playable take, no transcript is listed. The message reads noAccess only when
        // the detail fetch returned 403.
        if (rec is not null)
        {
            var player = await PlayerAsync(rec, analysis?.Transcript ?? [], at);
            // The download is awaited as well, so the selection is checked again.
            if (_selected == id) Detail.Children.Add(player);
        }
        else Detail.Children.Add(new TextBlock
        {
            Text = L.T(denied ? "history.noAccess" : "history.noRecording"),
            Style = S("X.Lo"), TextWrapping = TextWrapping.WrapWholeWords,
        });
    }

    /// <summary>
    /// Builds the avatar, the name, the formatted number with carrier, a direction, time and
    /// duration line, and a call button. When ContactName is empty, Initials receives null, and the
    /// avatar is marked unknown.
    /// </summary>
    private FrameworkElement Header(CallDto c)
    {
        var grid = new Grid { ColumnSpacing = 14 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        string name = c.ContactName.Length > 0 ? c.ContactName : Phone.Pretty(c.OtherNumber);
        grid.Children.Add(new Avatar
        {
            Initials = Fmt.Initials(c.ContactName.Length > 0 ? c.ContactName : null, c.OtherNumber),
            Seed = name, Size = 48, Unknown = c.ContactName.Length == 0,
        });
        var who = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        who.Children.Add(new TextBlock { Text = name, Style = S("X.Title"), FontSize = 22 });
        string carrier = Phone.Carrier(c.OtherNumber);
        who.Children.Add(new TextBlock
        {
            Text = Phone.Pretty(c.OtherNumber) + (carrier.Length > 0 ? " · " + carrier : ""),
            Style = S("N.Small"),
        });
        // For example, "missedCall · when · duration"; missed takes precedence over outbound, and
        // a zero or null duration is omitted.
        who.Children.Add(new TextBlock
        {
            Text = (c.Missed ? L.T("history.missedCall") : c.Outbound ? L.T("history.out") : L.T("history.in")) + " · "
                 + Fmt.When(c.StartedAt)
                 + (c.TalkSeconds is > 0 ? " · " + Fmt.Duration(c.TalkSeconds) : ""),
            Style = S("X.Mid"),
        });
        Grid.SetColumn(who, 1);
        grid.Children.Add(who);

        var call = new Button { Style = S("B.Live"), MinHeight = 40, CornerRadius = new CornerRadius(10),
            Padding = new Thickness(14, 0, 14, 0), VerticalAlignment = VerticalAlignment.Center };
        var inner = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        inner.Children.Add(Icon.Of("phone-fill", 15));
        inner.Children.Add(new TextBlock { Text = L.T("next.call"), VerticalAlignment = VerticalAlignment.Center });
        call.Content = inner;
        // Passes the raw OtherNumber, not the formatted one, to the dial callback.
        call.Click += (_, _) => _dial(c.OtherNumber);
        Grid.SetColumn(call, 2);
        grid.Children.Add(call);

        return grid;
    }

    /// <summary>
    /// The card carries a heading with an optional score, and shows the summary and the tip only
    /// when each is non-empty.
    /// </summary>
    private FrameworkElement Analysis(CallAnalysisDto a)
    {
        var card = new Border { Style = S("Lift"), Padding = new Thickness(18, 14, 18, 16) };
        var box = new StackPanel { Spacing = 8 };

        var head = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        Icon spark = Icon.Of("sparkle-fill", 16); spark.Style = S("Icon.Violet");
        head.Children.Add(spark);
        head.Children.Add(new TextBlock { Text = L.T("card.ai"), Style = S("X.Violet") });
        if (a.Score is { } score)
            head.Children.Add(new TextBlock { Text = L.T("history.score") + " " + score, Style = S("N.Small") });
        box.Children.Add(head);

        if (a.Summary.Length > 0) box.Children.Add(new TextBlock { Text = a.Summary, Style = S("X.Body") });
        if (a.Tip.Length > 0)
            box.Children.Add(new TextBlock { Text = L.T("history.tip") + ": " + a.Tip, Style = S("X.MidWrap") });

        card.Child = box;
        return card;
    }

    /// <summary>
    /// Builds the controls before downloading, and records _selected at entry to detect a newer
    /// open. On any download or setup error, the bar remains with a noRecording note below it, and
    /// the transcript is still listed. The box is always returned, and the caller decides whether
    /// to attach it.
    /// </summary>
    private async Task<FrameworkElement> PlayerAsync(RecordingDto rec, List<TranscriptTurn> transcript, int? at)
    {
        var selected = _selected;
        var box = new StackPanel { Spacing = 12 };

        var bar = new Border { Style = S("Lift"), Padding = new Thickness(16, 12, 16, 12) };
        var grid = new Grid { ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var play = new Button { Style = S("B.Violet"), Width = 40, Height = 40, MinHeight = 40,
            Padding = new Thickness(0), CornerRadius = new CornerRadius(20) };
        var playIcon = Icon.Of("play-fill", 18);
        play.Content = playIcon;
        grid.Children.Add(play);

        // The range is 0 to 1 until MediaOpened sets it to the duration in seconds.
        _seek = new Slider { Minimum = 0, Maximum = 1, StepFrequency = 0.1, VerticalAlignment = VerticalAlignment.Center, IsThumbToolTipEnabled = false };
        Grid.SetColumn(_seek, 1);
        grid.Children.Add(_seek);

        _pos = new TextBlock { Style = S("N.Small"), VerticalAlignment = VerticalAlignment.Center, Text = "0:00" };
        Grid.SetColumn(_pos, 2);
        grid.Children.Add(_pos);

        // Rates are parsed with the invariant culture, so "1.5" parses whatever the system locale
        // is. A choice made while no player exists is ignored.
        var speed = SettingsView.Segments([("1", "1×"), ("1.5", "1.5×"), ("2", "2×")], "1",
            v => { if (_player is not null) _player.PlaybackSession.PlaybackRate = double.Parse(v, System.Globalization.CultureInfo.InvariantCulture); });
        Grid.SetColumn(speed, 3);
        grid.Children.Add(speed);

        bar.Child = grid; box.Children.Add(bar);

        try
        {
            byte[] bytes = await _api.RecordingAsync(rec.Name);
            // Another call was opened, or the view left, during the download: no player is made.
            if (_selected != selected) return box;
            // Wraps the downloaded bytes in memory and declares them as WAV audio.
            IRandomAccessStream ras = new MemoryStream(bytes).AsRandomAccessStream();
            // Kept both in a local and in the field, so the MediaOpened callback can tell whether
            // this player is still current.
            var player = _player = new MediaPlayer
            {
                AutoPlay = false,
                Source = MediaSource.CreateFromStream(ras, "audio/wav"),
            };
            // Playback events do not arrive on the UI thread, so the icon change is queued onto
            // the dispatcher.
            _player.PlaybackSession.PlaybackStateChanged += (s, _) => DispatcherQueue.TryEnqueue(() =>
                playIcon.Kind = s.PlaybackState == Windows.Media.Playback.MediaPlaybackState.Playing ? "pause-fill" : "play-fill");
            _player.MediaOpened += (_, _) => DispatcherQueue.TryEnqueue(() =>
            {
                // The player may have been dropped or replaced before this queued callback runs.
                if (_player != player) return;
                // Math.Max keeps the range at least 1 when the reported duration is 0. If at was
                // given, playback then jumps there and starts.
                if (_seek is not null) _seek.Maximum = Math.Max(1, _player.PlaybackSession.NaturalDuration.TotalSeconds);
                if (at is { } t) Seek(t, play: true);
            });

            // Reads the _player field, so the button controls whichever player is current and does
            // nothing after unload.
            play.Click += (_, _) =>
            {
                if (_player is null) return;
                if (_player.PlaybackSession.PlaybackState == Windows.Media.Playback.MediaPlaybackState.Playing) _player.Pause();
                else _player.Play();
            };
            // Registered with handledEventsToo set to true because the Slider marks pointer events
            // as handled itself; without it, the press and release would not reach these handlers.
            _seek.AddHandler(UIElement.PointerPressedEvent, new PointerEventHandler((_, _) => _dragging = true), true);
            _seek.AddHandler(UIElement.PointerReleasedEvent, new PointerEventHandler((_, _) =>
            {
                _dragging = false;
                // Applies the dropped thumb position without changing whether audio is playing.
                Seek(_seek.Value, play: false);
            }), true);
            // Started only once a player exists; the next open or the unload stops it.
            _tick.Start();
        }
        catch (Exception ex)
        {
            Log.Warn("recording: " + ex.Message);
            box.Children.Add(new TextBlock { Text = L.T("history.noRecording"), Style = S("X.Lo") });
        }

        // Each turn shows its time in a 44-pixel column. The role "operator" is labelled as the
        // user, and any other role as the customer; clicking a turn seeks to its At seconds and
        // plays.
        if (transcript.Count > 0)
        {
            box.Children.Add(new TextBlock { Text = L.T("history.transcript"), Style = S("X.Section") });
            foreach (TranscriptTurn t in transcript)
            {
                var line = new Grid { ColumnSpacing = 12 };
                line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(44) });
                line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                line.Children.Add(new TextBlock { Text = Fmt.Duration(t.At), Style = S("N.Lo"), Margin = new Thickness(0, 2, 0, 0) });
                var who = new StackPanel { Spacing = 1 };
                who.Children.Add(new TextBlock { Text = t.Role == "operator" ? L.T("call.you") : L.T("call.customer"), Style = S(t.Role == "operator" ? "X.Violet" : "X.Good"), FontSize = 11.5 });
                who.Children.Add(new TextBlock { Text = t.Text, Style = S("X.Body") });
                Grid.SetColumn(who, 1);
                line.Children.Add(who);

                double sec = t.At;
                var row = new Button { Style = S("B.Side"), Content = line,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    Padding = new Thickness(8, 6, 8, 6), MinHeight = 0, CornerRadius = new CornerRadius(8) };
                row.Click += (_, _) => Seek(sec, play: true);
                box.Children.Add(row);
            }
        }
        return box;
    }

    /// <summary>
    /// Negative times clamp to 0, so -3 becomes 0; there is no upper clamp here. Progress runs at
    /// once, so the slider and label update without waiting for the timer.
    /// </summary>
    private void Seek(double seconds, bool play)
    {
        if (_player is null) return;
        _player.PlaybackSession.Position = TimeSpan.FromSeconds(Math.Max(0, seconds));
        if (play) _player.Play();
        Progress();
    }

    /// <summary>
    /// Skips the slider while it is dragged, and caps its value at Maximum, because Maximum stays 1
    /// until the media opens. The label reads "position / duration".
    /// </summary>
    private void Progress()
    {
        if (_player is null || _seek is null || _pos is null) return;
        double p = _player.PlaybackSession.Position.TotalSeconds;
        if (!_dragging) _seek.Value = Math.Min(_seek.Maximum, p);
        _pos.Text = Fmt.Duration(p) + " / " + Fmt.Duration(_player.PlaybackSession.NaturalDuration.TotalSeconds);
    }
}
