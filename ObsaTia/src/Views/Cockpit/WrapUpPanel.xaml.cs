/*
 * Collects the outcome, a note and an optional follow-up task after a call and reports them
 * through two events: Submit receives the WrapupRequest and is awaited, and Done reports whether
 * the wrap-up was saved. A one-second DispatcherTimer counts down from the given seconds, with a
 * minimum of 5. When it runs out, the panel saves if an outcome was chosen and otherwise finishes
 * unsaved. Picking a chip, typing a task title or a note while focused, pressing Pause, or hitting
 * a failed save or a missing outcome stops the countdown for good, because nothing sets _paused
 * back to false. The _done guard makes Done fire at most once.
 */
using ObsaTia.Core;
using ObsaTia.Core.Api;
using ObsaTia.Core.Infra;
using ObsaTia.Core.Logic;
using ObsaTia.Core.Text;
using ObsaTia.UI;
using ObsaTia.ViewModels;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ObsaTia.Views.Cockpit;

// Talk is over — record the outcome, a note and the next step.
//
// A countdown finishes the wrap-up on its own; any touch by the operator simply stops it, and from then
// on every transition is user-driven.
public sealed partial class WrapUpPanel : UserControl
{
    /// <summary>
    /// Fetches a style from the application resources by key; used for the chip buttons.
    /// </summary>
    private static Style S(string k) => (Style)Application.Current.Resources[k];

    public event Func<WrapupRequest, Task>? Submit;
    public event Action<bool>? Done;

    private readonly int _total;
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    private int _left;
    private bool _paused;
    private string? _outcome;
    private string? _due;
    private bool _done;

    public WrapUpPanel(LiveCall call, int seconds)
    {
        InitializeComponent();
        // Requests below 5 are raised to 5, so a request of 3 counts down from 5, and _total, the
        // ring's divisor, is never zero; a value of 0 or less still stores 5 but pauses at load.
        _total = _left = Math.Max(5, seconds);

        Title.Text         = L.T("wrap.title");
        With.Text          = L.T("wrap.with", ("who", call.Caller.Title), ("d", Fmt.Duration(call.TalkSeconds)));
        OutcomeTitle.Text  = L.T("wrap.outcome");
        NoteTitle.Text     = L.T("wrap.note");
        Note.PlaceholderText = L.T("wrap.notePh");
        Note.Text          = call.Notes;
        NextTitle.Text     = L.T("wrap.next");
        TaskTitle.PlaceholderText = L.T("call.taskTitle");
        SaveText.Text      = L.T("wrap.save");
        Pause.Content      = L.T("wrap.pause");
        Skip.Content       = L.T("wrap.skip");

        Chips(Outcomes, WrapUpText.Outcomes,  WrapUpText.OutcomeLabel, () => _outcome, v => { _outcome = v; StopCountdown(); });
        Chips(Dues,     WrapUpText.DueChips,  WrapUpText.DueLabel,     () => _due,     v => { _due = v;     StopCountdown(); });

        // Changes made while the box is unfocused, such as programmatic ones, leave the countdown
        // running; only typing with focus stops it.
        Note.TextChanged      += (_, _) => { if (Note.FocusState != FocusState.Unfocused) StopCountdown(); };
        TaskTitle.TextChanged += (_, _) => StopCountdown();
        Pause.Click           += (_, _) => StopCountdown();
        Skip.Click            += (_, _) => Finish(false);
        Save.Click            += async (_, _) => await SaveAsync();

        _timer.Tick += (_, _) => Tick();
        // The timer starts on Loaded, and Tick runs at once so the full count shows before the
        // first one-second tick; after an unload and reload the timer resumes from _left unless
        // the countdown was already paused.
        Loaded      += (_, _) => { if (seconds <= 0) StopCountdown(); else { _timer.Start(); Tick(); } };
        Unloaded    += (_, _) => _timer.Stop();
    }

    private void Chips(Panel host, IReadOnlyList<string> codes,
                       Func<string, string> label, Func<string?> get, Action<string?> set)
    {
        // Rebuilds every button so each captures the current selection; clicking the selected chip
        // clears it to null, clicking another selects that one, and Build runs again to restyle.
        void Build()
        {
            host.Children.Clear();
            foreach (var code in codes)
            {
                var on = get() == code;
                var b = new Button
                {
                    Style = S(on ? "B.ChipOn" : "B.Chip"),
                    Content = label(code), MinHeight = 32, FontSize = 12.5, Padding = new(12, 0, 12, 0),
                };
                b.Click += (_, _) => { set(on ? null : code); Build(); };
                host.Children.Add(b);
            }
        }
        Build();
    }

    private void StopCountdown()
    {
        // Runs only once: the countdown cannot be resumed, the ring drops to 0 and the Pause
        // button is hidden.
        if (_paused) return;
        _paused = true;
        _timer.Stop();
        AutoText.Text = L.T("wrap.paused");
        CountRing.Value = 0;
        Pause.Visibility = Visibility.Collapsed;
    }

    private void Tick()
    {
        if (_paused) return;
        AutoText.Text   = L.T("wrap.auto", ("s", _left));
        // The ring shows the remaining fraction; with _total 10 and _left 4 it is 0.4.
        CountRing.Value = (double)_left / _total;
        // Post-decrement: with 5 seconds, the Loaded call shows 5, the timer ticks show 4 down to
        // 0, and the fifth tick ends the countdown.
        if (_left-- <= 0)
        {
            _timer.Stop();
            // An outcome chosen but never confirmed still counts — do not throw it away.
            if (_outcome is not null) _ = SaveAsync(); else Finish(false);
        }
    }

    private async Task SaveAsync()
    {
        // A manual save with no outcome shows an error and pauses so the operator can pick one;
        // the timer path only calls this when an outcome exists.
        if (_outcome is null)
        {
            ShowError(L.T("wrap.pickOutcome"));
            StopCountdown();
            return;
        }
        var request = new WrapupRequest
        {
            Outcome = _outcome,
            Note    = Note.Text.Trim().Length > 0 ? Note.Text.Trim() : null,
        };
        // A task is built when a due chip is picked or a title is typed; a missing due date
        // defaults to "tomorrow" and a missing title falls back to the outcome's label.
        if (_due is not null || TaskTitle.Text.Trim().Length > 0)
        {
            // An action without a deadline is not an action.
            var title = TaskTitle.Text.Trim().Length > 0 ? TaskTitle.Text.Trim()
                                                         : WrapUpText.OutcomeLabel(_outcome);
            request.Task = new WrapupTask { Title = title, DueAt = WrapUpText.DueAt(_due ?? "tomorrow", Clock.UtcNow()) };
        }

        // Save stays disabled while the submit is awaited, so a second click cannot send it twice;
        // it is re-enabled only on failure, because success finishes the panel.
        Save.IsEnabled = false;
        try
        {
            // With no Submit subscriber the wrap-up still counts as saved.
            if (Submit is not null) await Submit(request);
            Finish(true);
        }
        catch (Exception ex)
        {
            Log.Warn("wrap-up: " + ex.Message);
            ShowError(L.T("wrap.failed"));
            Save.IsEnabled = true;
            // Pausing after a failure keeps the countdown from finishing the panel while the error
            // is shown.
            StopCountdown();
        }
    }

    private void ShowError(string text)
    {
        Error.Text       = text;
        Error.Visibility = Visibility.Visible;
    }

    private void Finish(bool saved)
    {
        // Skip, the timer and a successful save can all reach this method, but only the first call
        // stops the timer and raises Done.
        if (_done) return;
        _done = true;
        _timer.Stop();
        Done?.Invoke(saved);
    }
}
