/*
 * Runs a voice sales-practice call with an AI customer and then shows the session's server-side
 * score, advice and transcript. The public constructor starts a new session: StartAsync asks the
 * API for a session, and RunCallAsync builds the live-call panel and wires PracticeCall events.
 * The static Result method instead loads a saved session by id. On success both paths end in
 * ShowResult, which rebuilds the body and polls while scoring is unfinished. The view shares
 * _body, which Header clears on each stage change, and uses _cts and _call to stop a running call.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using ObsaTia.Core;
using ObsaTia.Core.Api;
using ObsaTia.Core.Coach;
using ObsaTia.Core.Infra;
using ObsaTia.Core.Session;
using ObsaTia.Core.Text;
using ObsaTia.UI;
using Log = ObsaTia.Core.Infra.Log;
using Windows.UI;

namespace ObsaTia.Views.Cockpit;

// Практика продаж: голосовой разговор с ИИ-клиентом по сценарию. После завершения сервер
// оценивает занятие по критериям, и экран показывает оценку, советы и расшифровку.
public sealed class PracticeView : UserControl
{
    /// <summary>
    /// Assigned only in RunCallAsync, so HangUp and StopCall do nothing until the call object
    /// exists.
    /// </summary>
    private PracticeCall? _call;
    /// <summary>
    /// Cancelled by StopCall; its token is passed to the call's StartAsync.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    private readonly Workspace _ws;
    private readonly Action _back;
    private readonly StackPanel _body;

    /// <summary>
    /// Ends the call without cancelling _cts or navigating back, unlike the header's back button.
    /// </summary>
    public void HangUp() => _call?.HangUp();

    /// <summary>
    /// Looks a style up in the application resources by key; the cast fails if that resource is not
    /// a Style.
    /// </summary>
    private static Style S(string k) => (Style)Microsoft.UI.Xaml.Application.Current.Resources[k];

    public PracticeView(Workspace ws, string scenario, Action back, AppSettings settings)
    {
        _body = new StackPanel { Padding = new Thickness(28, 22, 28, 32), Spacing = 18, MaxWidth = 860,
            HorizontalAlignment = HorizontalAlignment.Left };
        _ws = ws; _back = back;
        Content = new ScrollViewer { Content = _body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Header(L.T("coach.practice") + " · " + L.T("scenario." + scenario));
        // Not awaited: StartAsync catches its own exceptions and reports them as a line in the
        // body.
        _ = StartAsync(scenario, settings);
    }

    /// <summary>
    /// Builds only the scrolling shell with no header, so Result adds the header itself.
    /// </summary>
    private PracticeView(Workspace ws, Action back)
    {
        _body = new StackPanel { Padding = new Thickness(28, 22, 28, 32), Spacing = 18, MaxWidth = 860,
            HorizontalAlignment = HorizontalAlignment.Left };
        _ws = ws; _back = back;
        Content = new ScrollViewer { Content = _body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    public static PracticeView Result(Workspace ws, string id, Action back)
    {
        var v = new PracticeView(ws, back);
        v.Header(L.T("coach.practice"));
        // Not awaited: the view is returned at once with its header, and the result appears when
        // the load finishes.
        _ = v.LoadResultAsync(id);
        return v;
    }

    private void Header(string title)
    {
        // Clearing the whole body means each call replaces the previous stage, such as the
        // "starting" line or the live-call panel.
        _body.Children.Clear();
        var head = new Grid();
        head.Children.Add(new TextBlock { Text = title, Style = S("X.Title") });
        var stop = new Button { Style = S("B.Line"), Content = L.T("practice.back"),
            HorizontalAlignment = HorizontalAlignment.Right, MinHeight = 34, CornerRadius = new CornerRadius(9) };
        // Stops the call before running the navigation callback, so leaving the screen does not
        // leave the call running.
        stop.Click += (_, _) => { StopCall(); _back(); };
        head.Children.Add(stop);
        _body.Children.Add(head);
    }

    /// <summary>
    /// Appends a wrapped text line to the end of the body and returns it.
    /// </summary>
    private TextBlock Line(string text, string style = "X.MidWrap")
    {
        var t = new TextBlock { Text = text, Style = S(style), TextWrapping = TextWrapping.WrapWholeWords };
        _body.Children.Add(t);
        return t;
    }

    // Открыть сохранённое занятие: оценка есть — показать по критериям, нет — она ещё считается.
    private async Task LoadResultAsync(string id)
    {
        try
        {
            // Any failure, API or otherwise, is shown as its raw message in the X.Bad style.
            var s = await _ws.Api.PracticeAsync(id);
            ShowResult(s);
        }
        catch (Exception ex) { Line(ex.Message, "X.Bad"); }
    }

    private void ShowResult(PracticeSessionDto s)
    {
        Header(L.T("coach.practice") + " · " + L.T("scenario." + s.Scenario));
        // An unfinished session shows a waiting line and starts polling instead of scores;
        // PollAsync calls ShowResult again once scoring is done.
        if (s.Status is "open" or "scoring")
        {
            Line(L.T("practice.scoring"));
            _ = PollAsync(s.Id);
            return;
        }
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16 };
        // A null score gives an empty ring and "—". For example, 85 gives Value 0.85 and
        // Ring.Done, while 79 gives Ring.Go.
        var ring = new UI.Ring { Width = 72, Height = 72, Thickness = 6,
            Value = (s.Score ?? 0) / 100.0, Style = S((s.Score ?? 0) >= 80 ? "Ring.Done" : "Ring.Go") };
        ring.Children.Add(new TextBlock { Text = s.Score is { } sc ? sc.ToString() : "—", Style = S("N.Mid"),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
        row.Children.Add(ring);
        var sub = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 2 };
        sub.Children.Add(new TextBlock { Text = s.Persona.Name, Style = S("X.H2") });
        sub.Children.Add(new TextBlock { Text = Fmt.When(s.StartedAt) + " · " + Fmt.Duration(s.Seconds), Style = S("X.Lo") });
        row.Children.Add(sub);
        _body.Children.Add(row);
        // A scoring error is shown with its text, but the feedback, criteria and transcript are
        // still rendered below it.
        if (s.Error is { Length: > 0 } err) Line(L.T("practice.notScored") + " (" + err + ")", "X.Bad");
        if (s.Feedback.Summary is { Length: > 0 } sum) Line(sum, "X.Body");
        // Each criterion reads "Name — Score: Note", and the note part is left out when the note
        // is empty.
        foreach (var c in s.Criteria) Line(c.Name + " — " + c.Score + (c.Note.Length > 0 ? ": " + c.Note : ""));
        if (s.Feedback.Tip is { Length: > 0 } tip) Line(L.T("history.tip") + ": " + tip, "X.Strong");
        // Lists only moments that carry a suggested better phrase.
        foreach (var m in s.Feedback.Moments.Where(m => m.Better.Length > 0))
            Line(L.T("coach.better") + ": «" + m.Better + "»");
        if (s.Transcript.Count > 0)
        {
            _body.Children.Add(new TextBlock { Text = L.T("history.transcript"), Style = S("X.Section") });
            // Only the role "operator" is labelled as you; every other role is labelled as the
            // customer.
            foreach (var turn in s.Transcript)
                Line((turn.Role == "operator" ? L.T("call.you") : L.T("call.customer")) + ": " + turn.Text,
                    turn.Role == "operator" ? "X.Body" : "X.MidWrap");
        }
    }

    // Разбор идёт в фоне — обновляем, когда он готов (до 2 минут).
    private async Task PollAsync(string id)
    {
        // 40 tries three seconds apart cover about 120 seconds, after which polling stops and the
        // waiting line stays.
        for (int i = 0; i < 40; i++)
        {
            await Task.Delay(3000);
            try
            {
                var s = await _ws.Api.PracticeAsync(id);
                if (s.Status is not ("open" or "scoring")) { ShowResult(s); return; }
            }
            catch (Exception ex) { Log.Warn("practice poll: " + ex.Message); }
        }
    }

    // Прервать разговор, если ушли с экрана.
    private void StopCall()
    {
        // Cancels first so the call's StartAsync sees the token, then hangs up if a call has been
        // created.
        _cts.Cancel();
        _call?.HangUp();
    }

    private async Task StartAsync(string scenario, AppSettings settings)
    {
        Line(L.T("practice.starting"));
        // An ApiException shows its own message; any other exception is logged and replaced by a
        // generic failure line.
        try
        {
            var start = await _ws.Api.StartPracticeAsync(scenario, L.Lang);
            await RunCallAsync(start, settings);
        }
        catch (ApiException ex) { Line(ex.Message, "X.Bad"); }
        catch (Exception ex)
        {
            Log.Warn("practice: " + ex.Message);
            Line(L.T("practice.failed"), "X.Bad");
        }
    }

    private async Task RunCallAsync(PracticeStartDto start, AppSettings settings)
    {
        // Replaces the "starting" line with the header and the live-call panel.
        Header(L.T("coach.practice") + " · " + L.T("scenario." + start.Scenario));
        // Captured on the UI thread so every PracticeCall event handler can update controls
        // through TryEnqueue.
        var queue = DispatcherQueue;

        var card = new Border { Style = S("Lift"), Padding = new Thickness(18, 14, 18, 16) };
        var cardBody = new StackPanel { Spacing = 6 };
        cardBody.Children.Add(new TextBlock { Text = L.T("practice.persona") + ": " + start.Persona.Name, Style = S("X.Section") });
        cardBody.Children.Add(new TextBlock { Text = start.Persona.Brief, Style = S("X.MidWrap") });
        card.Child = cardBody;
        _body.Children.Add(card);

        // Three columns: the speaking pulse, a stretching column for the status and timer, and the
        // hang-up button.
        var bar = new Grid { ColumnSpacing = 16 };
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var pulse = new Pulse { Width = 40, Height = 40, Style = S("Pulse.Violet") };
        bar.Children.Add(pulse);
        var mid = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var stateText = new TextBlock { Text = L.T("practice.starting"), Style = S("X.Strong") };
        var timer = new TextBlock { Text = "00:00", Style = S("N.Mid") };
        mid.Children.Add(stateText); mid.Children.Add(timer);
        Grid.SetColumn(mid, 1);
        bar.Children.Add(mid);
        var hang = new Button { Style = S("B.Hot"), MinHeight = 44, CornerRadius = new CornerRadius(12),
            Padding = new Thickness(18, 0, 18, 0) };
        var hangInner = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        hangInner.Children.Add(Icon.Of("phone-disconnect-fill", 18));
        hangInner.Children.Add(new TextBlock { Text = L.T("practice.hangup"), VerticalAlignment = VerticalAlignment.Center });
        hang.Content = hangInner;
        Grid.SetColumn(hang, 2);
        bar.Children.Add(hang);
        _body.Children.Add(new Border { Child = bar, Style = S("Lift"), Padding = new Thickness(18, 14, 18, 14) });

        var echo = new TextBlock { Text = L.T("practice.echo"), Style = S("X.Lo"), TextWrapping = TextWrapping.WrapWholeWords,
            Visibility = Visibility.Collapsed };
        _body.Children.Add(echo);

        var transcript = new StackPanel { Spacing = 6 };
        _body.Children.Add(transcript);
        // Holds the latest customer line so later corrections can rewrite or remove it.
        TextBlock? lastCustomer = null;

        var audio = new WasapiPracticeAudio(settings.Microphone, settings.Speaker, true);
        var info = new PracticeStartInfo(start.SignedUrl, start.DynamicVariables,
            start.FirstMessage, start.MaxSeconds, start.Language);
        // The local copy is captured by the handlers below, and _call lets StopCall and HangUp
        // reach the same call.
        var call = _call = new PracticeCall(info, audio);
        hang.Click += (_, _) => call.HangUp();

        // Ticks every second, but starts only when the call connects and stops when it ends.
        var clock = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        clock.Tick += (_, _) =>
            timer.Text = Fmt.Duration(call.Elapsed.TotalSeconds).PadLeft(5, '0') + " / " +
                         Fmt.Duration(start.MaxSeconds).PadLeft(5, '0');

        call.Connected += _ => queue.TryEnqueue(() =>
        {
            stateText.Text = L.T("practice.live");
            clock.Start();
            // Покажем баннер, если система не вырезает ответ (нет нормального aec).
            echo.Visibility = call.EchoCancellation ? Visibility.Collapsed : Visibility.Visible;
        });
        call.AiSpeaking += speaking => queue.TryEnqueue(() =>
            pulse.Style = S(speaking ? "Pulse.Live" : "Pulse.Violet"));
        call.Transcript += line => queue.TryEnqueue(() =>
        {
            // A customer correction rewrites the last customer line, and empty text removes it. A
            // correction with no tracked line, or one from the operator, falls through and is
            // added as a new line.
            if (line.Correction && line.Role == PracticeRole.Customer && lastCustomer is not null)
            {
                if (line.Text.Length == 0) { transcript.Children.Remove(lastCustomer); lastCustomer = null; }
                else lastCustomer.Text = L.T("call.customer") + ": " + line.Text;
                return;
            }
            var t = new TextBlock { Text = (line.Role == PracticeRole.Operator ? L.T("call.you") : L.T("call.customer")) + ": " + line.Text,
                Style = S(line.Role == PracticeRole.Operator ? "X.Body" : "X.MidWrap"),
                TextWrapping = TextWrapping.WrapWholeWords };
            transcript.Children.Add(t);
            // Operator lines do not reset the tracked customer line, so a late customer correction
            // can still reach it.
            if (line.Role == PracticeRole.Customer) lastCustomer = t;
        });
        // The async handler catches its own errors, because nothing observes exceptions from an
        // enqueued lambda.
        call.Ended += e => queue.TryEnqueue(async () =>
        {
            clock.Stop();
            Log.Info($"practice: ended {e.Reason} {e.Seconds:0}s conversation={e.ConversationId} {e.Error}");
            try
            {
                // The returned session may still be scoring, in which case ShowResult falls back
                // to polling.
                var session = await _ws.Api.EndPracticeAsync(start.Id, e.ConversationId);
                ShowResult(session);
            }
            catch (Exception ex)
            {
                Log.Warn("practice end: " + ex.Message);
                Line(L.T("practice.failed"), "X.Bad");
            }
        });

        // Exceptions from starting the call propagate to the catch blocks in StartAsync.
        await call.StartAsync(_cts.Token);
    }
}
