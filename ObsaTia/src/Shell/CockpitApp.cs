using System.Web;
using ObsaTia.Core;
using ObsaTia.Core.Api;
using ObsaTia.Core.Infra;
using ObsaTia.Core.Logic;
using ObsaTia.Core.Session;
using ObsaTia.Core.Telephony;
using ObsaTia.Core.Text;
using ObsaTia.Services;
using ObsaTia.ViewModels;
using ObsaTia.Views.Cockpit;
using ObsaTia.Views.Parts;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using static ObsaTia.Core.Clock;

namespace ObsaTia.Shell;

/// <summary>The desktop product's one place of truth: the Workspace, the phone client, and the single
/// call-card state (ring → call → wrap-up) the phone card and the bell render from.
/// Everything happens on its own dispatcher queue.</summary>
internal sealed class CockpitApp : IDisposable
{
    private readonly MainWindow _win;
    private readonly Workspace _ws;
    private readonly IPhone _phone;
    private readonly DispatcherQueue _dispatcher;
    private readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromSeconds(1) };

    private CockpitShell? _shell;
    private string _route = "home", _queueFilter = "all";
    private PhoneSnapshot _snap = PhoneSnapshot.Initial;

    private readonly Dictionary<int, CallerVm> _callers = new();
    private readonly Dictionary<int, DateTime> _ringingSince = new();
    // The one call-card state: ring (live card in the stage's overlay slot) → call → wrap-up.
    private LiveCall? _call, _wrap;
    private IncomingCard? _ringCard;
    private int _ringLine = -1;
    // The operator's status before wrap-up auto-set its break — restored when the wrap closes.
    private OperatorStatus? _beforeWrap;
    // Where a history link (notification / coach moment) asked to land.
    private string? _openCall;
    private int? _openAt;
    private string? _contactsQuery;
    private Updater? _updater;
    // Practice has no route of its own — it comes in and goes out of the one Workspace stage.
    private UIElement? _practiceView;
    // A downloaded update waiting for the call to end — never installed mid-call.
    private string? _pendingFile;

    public CockpitApp(MainWindow win, Workspace ws, IPhone phone)
    {
        _win = win;
        _ws = ws;
        _phone = phone;
        _dispatcher = DispatcherQueue.GetForCurrentThread();
        _snap = phone.Snapshot;
        _phone.Changed += s => _dispatcher.TryEnqueue(() => OnSnapshot(s));
        _phone.Event += e => _dispatcher.TryEnqueue(() => OnPhoneEvent(e));

        _ws.Changed += () =>
        {
            // The data changed — today's stage re-reads on screen (unless someone is on
            // the phone).
            if (_route is "home" or "queue" && _call == null) RenderWork();
            RenderPhoneIfIdle();
        };
        _ws.TeamChanged += RenderPhoneIfIdle;
        _ws.StatusChanged += RenderStatus;
        _ws.UnreadChanged += OnUnread;
        _ws.Celebrate += Celebrate;
        _ws.SignedOut += _ => ShowSignIn();
        _tick.Tick += (_, _) => Tick();
    }

    /// <summary>A line has someone on it (or a call is coming in). Side actions (practice, headset checks)
    /// must stay out of the way of a live call.</summary>
    public bool InCall => _snap.Busy;
    public IPhone Phone => _phone;

    /// <summary>Boots the shell: remembered session → the cockpit; otherwise the sign-in page.</summary>
    public void Start(Updater updater)
    {
        _updater = updater;
        _phone.Start();
        if (_ws.Resume()) EnterCockpit(); else ShowSignIn();
    }

    public void ShowSignIn()
    {
        _tick.Stop();
        _shell = null;
        var page = new SignInStage(new CallerVm(CallerProfile.Unknown("998901234567")),
            App.Theme.Chrome == ElementTheme.Dark, false);
        // The page shows a wrong password, a deactivated account or an unreachable server in its own
        // inline line: <c>signin.wrong/notOperator/notReady/offline</c>.
        page.Submit = async (login, password, remember) =>
        {
            try { await _ws.SignInAsync(login, password, remember); EnterCockpit(); return null; }
            catch (ApiException ex) when (ex.Status is 400 or 401) { return L.T("signin.wrong"); }
            catch (ApiException ex) when (ex.Code == "not_operator") { return L.T("signin.notOperator"); }
            catch (ApiException ex) when (ex.NotFound) { return L.T("signin.notReady"); }
            catch (ApiException ex) { return ex.Message; }
            catch (Exception ex) { Log.Warn("sign in: " + ex.Message); return L.T("signin.offline"); }
        };
        page.LanguageChanged += ShowSignIn;   // the page re-reads its strings on mount
        _win.Host(page, page.DragRegion);
    }

    private void EnterCockpit()
    {
        _shell = new CockpitShell(false);
        _shell.ThemeApplied += () => _win.PaintChrome();
        _shell.Navigate += Go;
        _shell.StatusPicked += (s, reason) => _ = SetStatusAsync(s, reason);
        _shell.CommandEntered += Command;
        _shell.BellClicked += ShowNotifications;
        _win.Host(_shell, _shell.DragRegion);
        _ws.Start();
        _tick.Start();
        Render();
        RenderStatus();        // the dock, from the operator's own status
    }

    /// <summary>Navigates to a place, the same way the sidebar does.</summary>
    public void Navigate(string place) => Go(place);

    /// <summary>The scripted end-to-end trial's unattended sign-in: the same path the page's form takes,
    /// without the form. Throws on a wrong password or an unreachable server.</summary>
    public async Task SignInForCheckAsync(string login, string password)
    {
        await _ws.SignInAsync(login, password, false);
        EnterCockpit();
    }

    // ---- routing -----------------------------------------------------------

    private void Go(string place)
    {
        switch (place)
        {
            case "signout": _ = _ws.SignOutAsync(); return;
            // The calling surface works at the top of any route when nothing's live.
            case "call-next":
                if (_call != null) return;
                var next = _ws.BuildDay(UtcNow()).Next;
                if (next != null) Dial(next.Phone);
                return;
            // The call route has nothing to show without a live call, so the request is ignored.
            case "call" when _call == null: return;
        }
        _route = place;
        // A history moment opens only on the route it asked for; any other navigation clears it.
        _openCall = null; _openAt = null;            // a moment opens only once
        Render();
    }

    private void Command(string text)
    {
        var digits = Core.Text.Phone.DigitsOf(text);
        // The top bar doubles as a dialer: digits that reach a number place a call — straight into the current call
        if (digits.Length >= 3 && digits.Length >= text.Count(char.IsLetterOrDigit) - 1) Dial(text);
        else { _contactsQuery = text; Go("contacts"); }        // a name searches the whole directory
    }

    /// <summary>Today's stage: the day, the operator, the company and the caller in one view model.</summary>
    private DayVm DayVm(CallerVm? caller = null)
    {
        var now = UtcNow();
        var vm = new DayVm(_ws.BuildDay(now), _ws.Me, _ws.Company, now, caller ?? new CallerVm(CallerProfile.Unknown("")));
        foreach (var q in vm.Queue) q.OnCall = qv => Dial(qv.Q.Phone);      // the queue entry from Today
        return vm;
    }

    /// <summary>Renders the work stage and the current-call card (ring/call/wrap-up).</summary>
    private void Render()
    {
        if (_shell == null) return;
        RenderWork();
        RenderPhone();
    }

    /// <summary>Renders the big stage (today, a call, the directory, settings…) — and the top bar's
    /// place label in one breath.</summary>
    private void RenderWork()
    {
        if (_shell == null) return;
        // The call route shows only while a call is live; after the call it falls back to what
        // _route holds.
        string route = _call != null && _route == "call" ? "call" : _route;
        var vm = DayVm(route == "call" ? _call!.Caller : null);
        _shell.SetPlace(vm, route, _call != null);
        _shell.SetUnread(_ws.Unread);
        UIElement view = route switch
        {
            "call" => CallView(vm),
            "queue" => new CockpitToday(vm, true, _queueFilter, f => { _queueFilter = f; RenderWork(); }),
            "history" => new HistoryView(_ws.Api, _ws.MyCalls, Dial, _openCall, _openAt),
            "contacts" => Contacts(), "results" => new ResultsView(_ws),
            "coach" => new CoachView(_ws, OpenMoment, StartPractice, OpenPractice),
            "settings" => Settings(),
            "practice" => _practiceView ?? new TextBlock(),
            _ => new CockpitToday(vm, false, _queueFilter,
                             f => { _queueFilter = f; RenderWork(); })
        };
        _shell.SetWork(view);
    }

    /// <summary>The work-stage on a call: the script is tickable in these routes (the ticks stay
    /// with the call, not the day).</summary>
    private UIElement CallView(DayVm vm)
    {
        var c = _call!;
        for (int i = 0; i < vm.Steps.Count; i++)
        {
            int idx = i;
            // Ticks live on the call, not the day; a step can be ticked next only when it is not
            // ticked and every step before it is.
            vm.Steps[i] = new StepVm(new ScriptStep(vm.Steps[i].Text, c.Steps[idx],
                !c.Steps[idx] && c.Steps.Take(idx).All(x => x)), idx + 1)
            { OnToggle = _ => { c.Steps[idx] = !c.Steps[idx]; RenderWork(); } };
        }
        return new Customer360(vm, true, true);
    }

    /// <summary>The directory route; a name from the top bar pre-filters the index.</summary>
    private UIElement Contacts()
    {
        var view = new ContactsView(_ws, Dial);
        if (_contactsQuery != null) { view.SetQuery(_contactsQuery); _contactsQuery = null; }
        return view;
    }

    private UIElement Settings()
    {
        var view = new SettingsView();
        view.LanguageChanged += Render;     // Settings is the language screen — the chrome speaks it too
        SettingsSections.Add(view, _ws, new SettingsSections.Hooks(
            Reconnect: () => _ = _ws.LoadPhoneAsync(),
            ApplyAudio: () => _phone.SetAudio(App.Settings.Microphone, App.Settings.Speaker, App.Settings.RingAllOutputs),
            ApplyHotkeys: () => _win.ApplyHotkeys(),
            ApplyStartup: () => _win.ApplyStartup(),
            CheckUpdate: CheckUpdateAsync,
            SignOut: () => _ = _ws.SignOutAsync()));
        return view;
    }

    /// <summary>The current-call card mirrors registration and busy lines — unless a call, a ring or a
    /// wrap-up owns it, or the operator is mid-dial.</summary>
    private void RenderPhoneIfIdle()
    {
        if (_shell == null || _call != null || _wrap != null) return;
        // A number the operator is typing in the idle dialer would be wiped by a redraw, so
        // registration updates wait.
        if (_shell.PhoneView is PhoneIdle { DialField.Text.Length: > 0 }) return;   // typing, not stale
        RenderPhone();
    }

    /// <summary>Puts the single call-card state on the stage: ring + live call (PhoneLive) → wrap-up
    /// (WrapUpPanel) → the phone, idle (PhoneIdle).</summary>
    private void RenderPhone()
    {
        if (_shell == null) return;
        if (_wrap != null)
        {
            // The wrap-up panel is built only once; rebuilding would lose what the operator has
            // already filled in.
            if (_shell.PhoneView is WrapUpPanel) return;
            var wrap = new WrapUpPanel(_wrap, App.Settings.WrapUpSeconds);
            // The wrap-up is captured now so a later call cannot change which call the submit goes
            // to.
            var call = _wrap;
            wrap.Submit += req => SubmitWrapUpAsync(call, req);
            wrap.Done += _ => EndWrapUp();
            _shell.SetPhone(wrap);
        }
        else if (_call != null)
        {
            var vm = DayVm(_call.Caller);
            // Recording counts as on when the phone config does not say.
            bool recording = _ws.PhoneConfig?.Recording?.Enabled ?? true;
            _shell.SetPhone(new PhoneLive(vm, _call, _phone, recording,
                // A caller who isn't yet in the directory: one tap saves them as a contact.
                _call.Caller.Known ? null : () => _ = SaveContactAsync(_call)));
        }
        else
        {
            var idle = new PhoneIdle(DayVm());
            idle.DialRequested += Dial;
            idle.SetRegistration(_snap.Reg, _snap.Detail);
            _shell.SetPhone(idle);
        }
    }

    private void RenderStatus()
    {
        if (_shell == null) return;
        _shell.SetStatus(_ws.StatusKind, _ws.Status.Reason, _ws.ShiftStart(UtcNow()));
        _win.StatusChanged(_ws.StatusKind);   // the tray dot
    }

    private async Task SetStatusAsync(OperatorStatus s, string? reason)
    {
        try { await _ws.SetStatusAsync(s, reason); }
        catch (Exception ex) { Log.Warn("status: " + ex.Message); }
    }

    /// <summary>Status picked from the tray menu.</summary>
    public void SetStatusFromTray(OperatorStatus s) => _ = SetStatusAsync(s, null);

    // ---- calling -------------------------------------------------------------

    /// <summary>Places an outbound call — from the dialer or "Call next". Refuses to dial on an
    /// unregistered phone, and tells you why.</summary>
    public void Dial(string number)
    {
        var n = Core.Text.Phone.Normalize(number) ?? Core.Text.Phone.DigitsOf(number);
        if (n.Length == 0) return;
        if (_snap.Reg != PhoneReg.Registered) { _win.Notice(L.T("phone.notReady")); return; }
        Log.Info("call: dial " + n);
        _phone.Dial(n);   // the engine echoes Calling/Ringing through OnSnapshot/OnPhoneEvent
    }

    // ---- the phone's truth → the single card state (ring → call → wrap-up) --

    private void OnSnapshot(PhoneSnapshot s)
    {
        _snap = s;
        if (_shell?.PhoneView is PhoneIdle idle) idle.SetRegistration(s.Reg, s.Detail);
        _win.PhoneChanged(s);          // the tray dot
        TakeFreeLine();
        // A registration renewal recreates the call object with the same line/call id:
        // refresh the live pane so neither the pane nor its mute state goes stale.
        if (_call != null)
        {
            var updated = s.Calls.FirstOrDefault(c => c.LineId == _call.LineId);
            // A renewal hands back a fresh call object with the same line id; copying it (and any
            // consult line) into the live call keeps its mute state and pane current.
            if (updated != null) _call.Update(updated, s.Calls.FirstOrDefault(c => c.Consult));
        }
        var ringing = s.Calls.FirstOrDefault(c => c.Inbound && c.State == CallState.Ringing);
        // A real ring ends a practice call.
        if (ringing != null && _practiceView is PracticeView practice) practice.HangUp();
        // The screen-pop is the live ring panel the instant the ring appears.
        if (ringing != null && ringing.LineId != _ringLine) _ = RingAsync(ringing);
        // The ring is gone from the snapshot, so the card and its toast go too, whether the ring
        // was answered, declined or missed.
        if (ringing == null && _ringLine >= 0) StopRing();
    }

    /// <summary>Once the card is free (no live call, no wrap-up), a line that is up and not ringing
    /// becomes the live call: an outbound call, or a call held for call waiting whose other call ended.</summary>
    private bool TakeFreeLine()
    {
        if (_call != null || _wrap != null) return false;
        var c = _snap.Calls.FirstOrDefault(x => !x.Consult && (!x.Inbound || x.State != CallState.Ringing));
        if (c != null) BeginCall(c);
        return c != null;
    }

    private void OnPhoneEvent(PhoneEvent e)
    {
        switch (e.Kind)
        {
            case PhoneEventKind.Answered when e.Call is { Consult: false }:
                // The inbound call is on: the ring card goes, the live pane comes.
                StopRing();                      // an abandoned ring must not survive the new line
                // An outbound call already began from a snapshot on the same line; starting it
                // again would drop the ticked steps and the talk timer.
                if (_call == null || _call.LineId != e.Call.LineId) BeginCall(e.Call);  // else keep the live pane
                _win.BringToFront();
                break;
            case PhoneEventKind.Ended when e.Call != null:
                // The ring ended before anyone answered, so its card and toast are removed here as
                // well as by the next snapshot.
                if (e.Call.LineId == _ringLine) StopRing();   // ringing → Missed
                // A ring declined or missed leaves its looked-up caller behind; the line's next call
                // must not take it.
                _callers.Remove(e.Call.LineId);
                // ONLY the call's own end — a consult line ending must not end the customer's call
                if (_call != null && e.Call.LineId == _call.LineId && !e.Call.Consult) EndCall(e.Call);
                break;
            case PhoneEventKind.TransferDone: _win.Notice(L.T("transfer.done")); break;
            case PhoneEventKind.TransferFailed:
                _win.Notice(L.T("transfer.failed") + (e.Message.Length > 0 ? ": " + e.Message : "")); break;
            case PhoneEventKind.Error: Log.Warn("phone: " + e.Message); break;
        }
    }

    private async Task RingAsync(PhoneCall c)
    {
        _ringLine = c.LineId;
        _ringingSince[c.LineId] = DateTime.UtcNow;
        var number = c.Phone ?? c.Number;
        var caller = new CallerVm(CallerProfile.Unknown(number));
        ShowRingCard(c, caller);
        var carrier = Core.Text.Phone.Carrier(number);
        if (App.Settings.Toasts) Toasts.Incoming(c.LineId, Core.Text.Phone.Pretty(number), carrier, L.T("incoming.answer"), L.T("incoming.decline"));
        // The window is raised above other apps only when no other line is live, so a second ring
        // cannot pull focus from an active call.
        _win.BringToFront(InCallOtherThan(c.LineId));     // phone first if nothing else is live
        try
        {
            caller = new CallerVm(await _ws.CallerAsync(number));
            // Cached by line so BeginCall reuses the profile and skips a second lookup, unless the
            // call ended during the lookup.
            if (_snap.Calls.Any(x => x.LineId == c.LineId)) _callers[c.LineId] = caller;
            // The caller lookup is slow; by the time it returns the ring may be answered or gone,
            // so the card is redrawn only if the same line still rings.
            if (_ringLine == c.LineId) ShowRingCard(c, caller);
            // The ring may have been answered during the lookup; the live pane then takes the
            // named caller too.
            if (_call?.LineId == c.LineId) { _call.Caller = caller; Render(); }   // live pane too
        }
        catch (Exception ex) { Log.Warn("caller: " + ex.Message); }
    }

    private bool InCallOtherThan(int line) => _snap.Calls.Any(x => x.LineId != line && x.Live);

    /// <summary>The incoming ring in the stage's overlay slot: who's calling, answer/decline wired
    /// to the line, the hotkeys labelled on the buttons too.</summary>
    private void ShowRingCard(PhoneCall c, CallerVm caller)
    {
        if (_shell == null) return;
        var hk = App.Settings.Hotkeys;
        var ring = new IncomingCard(caller, L.T("line.sales"),
            Services.Hotkeys.Label(hk.Answer), Services.Hotkeys.Label(hk.Hangup));
        ring.Answer += () => _phone.Answer(c.LineId);
        ring.Decline += () => _phone.Decline(c.LineId);
        _ringCard = ring;
        _shell.SetToast(ring);
    }

    private void StopRing()
    {
        if (_ringLine >= 0) Toasts.Remove(_ringLine);
        _ringLine = -1;
        _ringCard = null;
        _shell?.SetToast(null);
    }

    private void BeginCall(PhoneCall c)
    {
        var caller = _callers.TryGetValue(c.LineId, out var known) ? known : new CallerVm(CallerProfile.Unknown(c.Phone ?? c.Number));
        _call = new LiveCall(c, caller);
        _route = "call";
        Log.Info($"call: line {c.LineId} {(c.Inbound ? "in" : "out")} {c.Phone ?? c.Number} id={c.CallId}");
        Render();
        // The profile came from the ring lookup already for inbound calls; only calls without it,
        // such as outbound ones, are looked up here.
        if (!_callers.ContainsKey(c.LineId)) _ = IdentifyAsync(_call);
    }

    private async Task IdentifyAsync(LiveCall call)
    {
        try
        {
            var profile = await _ws.CallerAsync(call.Number);
            call.Caller = new CallerVm(profile);
            if (_snap.Calls.Any(x => x.LineId == call.LineId)) _callers[call.LineId] = call.Caller;
            // The lookup may return after the call ended or another began; redraw only for the
            // call still live.
            if (_call == call) Render();
        }
        catch (Exception ex) { Log.Warn("caller: " + ex.Message); }
    }

    private void EndCall(PhoneCall c)
    {
        var call = _call!;
        call.EndedUtc = DateTime.UtcNow;
        _call = null;
        _callers.Remove(c.LineId);
        // A call that rang but never connected has nothing to wrap up, so it ends with no form and
        // no status change.
        bool talked = call.ConnectedUtc != null; //…wrap-up straight away; a ringing-only call just ends
        Log.Info($"call: ended line {c.LineId} talked={talked} {call.TalkSeconds:0}s");
        if (talked)
        {
            _wrap = call;
            // Wrap-up auto-sets a wrap-up break so auto-routing never lands the next call on a half-filled form;
            // the operator's own status comes back when they close it.
            if (_ws.StatusKind == OperatorStatus.Available)
            {
                _beforeWrap = OperatorStatus.Available;
                _ = SetStatusAsync(OperatorStatus.Break, StatusText.WrapUpReason);
            }
            // Without a call id the wrap-up cannot be tied to a call record, so the lookup starts
            // now, while the form is being filled.
            if (call.CallId == null) _ = FindCallIdAsync(call);
        }
        // Leaving the call route keeps other routes where they were; only the call stage falls
        // back to home.
        _route = _route == "call" ? "home" : _route;
        if (!TakeFreeLine()) Render();
        _ = _ws.RefreshNowAsync();      // today changed: an outcome moved the target
    }

    private async Task FindCallIdAsync(LiveCall call)
    {
        try
        {
            var recent = await _ws.Api.MyCallsAsync(10);
            var tail = Core.Text.Phone.DigitsOf(call.Number);
            // The last nine digits match a number whether or not it carries a country code or
            // leading zeros, e.g. both 998901234567 and 901234567 end in 901234567. A shorter
            // number is matched as it is.
            tail = tail.Length >= 9 ? tail[^9..] : tail;
            // A record counts only if its start is within five minutes of the call's own start, so
            // an older call to the same number is not picked.
            var found = recent.FirstOrDefault(x => Core.Text.Phone.DigitsOf(x.OtherNumber).EndsWith(tail) && Math.Abs((x.StartedAt.UtcDateTime - call.StartedUtc).TotalMinutes) < 5);
            if (found != null) call.CallId = found.Id;
            Log.Info("call: id by lookup " + (found?.Id ?? "none"));
        }
        catch (Exception ex) { Log.Warn("call lookup: " + ex.Message); }
    }

    private async Task SubmitWrapUpAsync(LiveCall call, WrapupRequest req)
    {
        // If the earlier lookup failed or has not finished, this tries again before sending; the
        // call id may still be null after it.
        if (call.CallId == null) await FindCallIdAsync(call);
        var profile = call.Caller.Profile;
        await _ws.Api.WrapUpAsync(call.CallId, req, profile.Contact?.Id, profile.OpenDeals.FirstOrDefault()?.Id);
        Log.Info("wrap-up: " + req.Outcome + " call=" + call.CallId);
    }

    private void EndWrapUp()
    {
        _wrap = null;
        // Available comes back only when wrap-up itself set the break with reason "wrapup" and the
        // operator has not picked another status since.
        if (_beforeWrap == OperatorStatus.Available && _ws.StatusKind == OperatorStatus.Break && _ws.Status.Reason == StatusText.WrapUpReason)
            _ = SetStatusAsync(OperatorStatus.Available, null);
        _beforeWrap = null;
        if (!TakeFreeLine()) RenderPhone();
        _ = _ws.RefreshNowAsync();
    }

    /// <summary>Saves an unknown caller to the directory under the name the operator types in.</summary>
    private async Task SaveContactAsync(LiveCall call)
    {
        var name = new TextBox { PlaceholderText = L.T("call.contactName"), Width = 280 };
        var dialog = new ContentDialog
        {
            XamlRoot = _win.Content.XamlRoot,
            Title = L.T("call.addContact"),
            Content = name,
            PrimaryButtonText = L.T("wrap.save").Split(' ')[0],
            CloseButtonText = L.T("transfer.cancel"),
            RequestedTheme = App.Theme.Chrome
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary || name.Text.Trim().Length == 0) return;
        try
        {
            var contact = await _ws.Api.CreateContactAsync(new ContactInput { Name = name.Text.Trim(), Phone = call.Number });
            call.Caller = new CallerVm(await CallerProfile.ForContactAsync(_ws.Api, call.Number, contact, _ws.OperatorNames, _ws.Pipelines));
            Render();
        }
        catch (Exception ex)
        {
            Log.Warn("contact: " + ex.Message);
            _win.Notice(ex.Message);
        }
    }

    // ---- hotkeys / toast actions / deep links (stays here) ------------------

    public void Hotkey(Services.Hotkeys.Action a)
    {
        var inbound = _snap.Calls.FirstOrDefault(c => c.Inbound && c.State == CallState.Ringing);
        switch (a)
        {
            case Services.Hotkeys.Action.Answer when inbound != null: _phone.Answer(inbound.LineId); break;
            case Services.Hotkeys.Action.Hangup when _call != null: _phone.Hangup(_call.LineId); break;
            case Services.Hotkeys.Action.Hangup when inbound != null: _phone.Decline(inbound.LineId); break;
            case Services.Hotkeys.Action.Hangup: _phone.HangupCurrent(); break;
            case Services.Hotkeys.Action.Mute when _call != null: _phone.ToggleMute(); break;
            case Services.Hotkeys.Action.Hold when _call != null: _phone.ToggleHold(_call.LineId); break;
        }
    }

    /// <summary>A toast button. Args: "<action>|<line>".</summary>
    public void ToastAction(string action, string line)
    {
        // A toast with no parsable line id acts on the line ringing now.
        if (!int.TryParse(line, out int id)) id = _ringLine;
        switch (action)
        {
            case "answer": _phone.Answer(id); _win.BringToFront(); break;   // the phone, front: the call IS the job
            case "decline": _phone.Decline(id); break;
            default: _win.BringToFront(); break;                              // leftclick / missed banner body
        }
    }

    /// <summary>A dial?number=… deep link — a click-to-call from outside the app.</summary>
    public void DeepLink(string uri)
    {
        try
        {
            var u = new Uri(uri);
            // Only dial links count; any other host is ignored, and links arriving signed out only
            // raise the window.
            if (!string.Equals(u.Host, "dial", StringComparison.OrdinalIgnoreCase)) return;
            string? number = HttpUtility.ParseQueryString(u.Query)["number"];
            Log.Info("deep link: dial " + number);
            _win.BringToFront();
            if (!string.IsNullOrWhiteSpace(number) && _ws.SignedIn) Dial(number);
        }
        catch (Exception ex) { Log.Warn("deep link: " + ex.Message); }
    }

    // Call-time tick: the live pane + the ring timer.
    private void Tick()
    {
        var now = DateTime.UtcNow;
        _call?.Tick(now);
        // The ring timer reads the time stored when the ring began for this line; a card without a
        // stored time keeps its text.
        if (_ringCard != null && _ringingSince.TryGetValue(_ringLine, out var since))
            _ringCard.SetRingTime(Fmt.Duration((now - since).TotalSeconds).PadLeft(5, '0'));
    }

    /// <summary>A history link (notification / coach moment) → history, scrolled to that call — at the
    /// marked second, when there is one.</summary>
    private void OpenMoment(string callId, int at)
    {
        _route = "history";
        _openCall = callId;
        _openAt = at;
        RenderWork();
    }

    // ---- achievements and notifications --------------------------------------

    /// <summary>A sale, a won deal, a badge, a goal or a record — shown for five seconds in the
    /// stage's overlay slot, never over a ring.</summary>
    private void Celebrate(CoachEvent e)
    {
        // A celebration never replaces the ring card in the shared overlay slot.
        if (_shell == null || _ringLine >= 0) return;
        var title = L.T(e.Kind switch
        {
            "sale" => "celebrate.sale",
            "deal_won" => "celebrate.deal",
            "badge" => "celebrate.badge",
            "goal" => "celebrate.goal",
            _ => "celebrate.record"
        });
        string detail;
        if (e.Kind == "badge") detail = L.T("badge." + e.Detail.Code);
        else if (e.Detail.Amount is long amount && amount > 0)
            detail = e.Detail.Title + " · " + Fmt.Money(amount, e.Detail.Currency ?? "UZS");
        else detail = e.Detail.Title ?? "";
        _shell.SetToast(new Celebration(title, detail));
        var t = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        t.Tick += (_, _) =>
        {
            t.Stop();
            // If a ring took the slot within the five seconds, the ring card stays; only the
            // celebration is cleared.
            if (_ringLine < 0 && _shell?.PhoneView != null) _shell.SetToast(null);
        };
        t.Start();
    }

    /// <summary>The unread count moved: the bell follows; news while the window is in the background
    /// becomes a toast.</summary>
    private async void OnUnread(int change)
    {
        _shell?.SetUnread(_ws.Unread);
        // Only a rising count, with toasts on and the window behind others, raises a toast.
        if (change <= 0 || !App.Settings.Toasts || _win.IsForeground) return;
        // an old backlog is no news: one background call for the newest unread, nothing more
        try
        {
            var list = await _ws.Api.NotificationsAsync(1);
            var unread = list.Items.FirstOrDefault(x => !x.Read);
            if (unread != null) Toasts.Info(unread.Title, unread.Body);
        }
        catch (Exception ex) { Log.Warn("notifications: " + ex.Message); }
    }

    /// <summary>The bell's compact drawer: the operator's notifications, newest first — read on open
    /// (the drawer is the reading surface, and the count listens).</summary>
    private async void ShowNotifications(FrameworkElement anchor)
    {
        var panel = new StackPanel { Spacing = 2, Width = 380 };
        var flyout = new Flyout { Content = new ScrollViewer { Content = panel, MaxHeight = 520 } };
        panel.Children.Add(new TextBlock { Text = L.T("notif.title"), Style = (Style)Application.Current.Resources["X.Section"],
            Margin = new Thickness(4, 0, 0, 8) });
        flyout.ShowAt(anchor);
        try
        {
            var list = await _ws.Api.NotificationsAsync(30);
            if (list.Items.Count == 0)
                panel.Children.Add(new TextBlock { Text = L.T("notif.empty"), Style = (Style)Application.Current.Resources["X.Lo"],
                    Margin = new Thickness(4) });
            foreach (var n in list.Items)
            {
                var card = new StackPanel { Spacing = 1, Padding = new Thickness(8, 6, 8, 6) };
                card.Children.Add(new TextBlock { Text = n.Title, TextWrapping = TextWrapping.WrapWholeWords,
                    Style = (Style)Application.Current.Resources[n.Read ? "X.Body" : "X.Strong"] });
                if (n.Body.Length > 0) card.Children.Add(new TextBlock { Text = n.Body, Style = (Style)Application.Current.Resources["X.MidWrap"] });
                card.Children.Add(new TextBlock { Text = Fmt.When(n.UpdatedAt), Style = (Style)Application.Current.Resources["X.Lo"] });
                panel.Children.Add(card);
            }
            // Opening the drawer marks all as read, then the refresh brings the lower count back
            // to the bell.
            if (list.Unread > 0) await _ws.Api.ReadNotificationsAsync();
            _ = _ws.RefreshNowAsync();   // the count drops on its own
        }
        catch (Exception ex) { Log.Warn("notifications: " + ex.Message); }
    }

    /// <summary>Opens a practice scenario on the stage — no window of its own.
    /// Closing it returns to the coach.</summary>
    private void StartPractice(string scenario)
    {
        _practiceView = new PracticeView(_ws, scenario, () => { _practiceView = null; Go("coach"); }, App.Settings);
        _route = "practice";
        RenderWork();
    }

    /// <summary>A past practice opened from the coach's progress panel — the result, again, on the stage.</summary>
    private void OpenPractice(string id)
    {
        _practiceView = PracticeView.Result(_ws, id, () => { _practiceView = null; Go("coach"); });
        _route = "practice";
        RenderWork();
    }

    // ---- updates --------------------------------------------------------------

    /// <summary>The settings screen's "Check now": the same path as the next-start check — no update is
    /// ever installed mid-call, so a freshly downloaded one waits until the call ends.</summary>
    public async Task<string> CheckUpdateAsync()
    {
        if (_updater == null) return "";
        var st = await _updater.CheckAsync();
        switch (st)
        {
            case UpdateState.UpToDate: return L.T("update.latest", ("v", AppInfo.Version));
            case UpdateState.NoRelease: return L.T("update.none");
            case UpdateState.Failed: return L.T("update.failed");
        }
        var m = _updater.Latest!;
        // An update is neither downloaded nor run while a line is busy or a wrap-up is open.
        if (InCall || _wrap != null) return L.T("update.later", ("v", m.Version));
        var file = await _updater.DownloadAsync(m);
        if (file == null) return L.T("update.bad");
        // The call may have started during the download; the file is then kept for the next start
        // instead of run.
        if (InCall || _wrap != null) { _pendingFile = file; return L.T("update.later", ("v", m.Version)); }
        Updater.RunInstaller(file);
        return L.T("update.ready", ("v", m.Version));
    }

    /// <summary>Next start: install a waiting update, or run the startup check.</summary>
    public async Task BackgroundUpdateAsync()
    {
        if (InCall || _wrap != null) return;               // never install mid-call
        if (_pendingFile is { } f && File.Exists(f)) { Updater.RunInstaller(f); return; }
        await CheckUpdateAsync();
    }

    public void Dispose()
    {
        _tick.Stop();
        _ws.Dispose();
        // Bounded: the installer / quit path must never hang on the phone engine's shutdown.
        Task.Run(_phone.Dispose).Wait(TimeSpan.FromSeconds(9));
    }
}
