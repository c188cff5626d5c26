using ObsaTia.Core.Api;

namespace ObsaTia.Core.Telephony;

/// <summary>
/// The phone, driven from inside. Everything the UI, hotkeys and tests do to a call comes out
/// of here as data (<see cref="Commands"/>); everything the call does back to us goes in as
/// events through <see cref="Simulate"/>. No account, no microphone, no network.
/// </summary>
public sealed class FakePhone : IPhone
{
    /// <summary>At most three lines at a time.</summary>
    public const int MaxLines = 3;

    private readonly object _gate = new();
    private readonly List<PhoneCall> _lines = [];
    private readonly List<FakePhoneCommand> _commands = [];
    private bool _started, _offWhenIdle, _hasConfig;
    private int _nextLine = 1;
    private bool _enabled = true;
    private string _queuePrefix = "q";

    // Consult links: a consult line's id mapped to the id of the original line it was started from.
    private readonly Dictionary<int, int> _consultOf = [];

    private PhoneSnapshot _snapshot;
    private readonly Func<DateTime> _now;

    // Transfers still waiting for the script to report their outcome.
    private readonly Dictionary<int, (int? ConsultId, string Method)> _pendingTransfers = [];

    // Events go out AFTER the lock releases, in the order the calls were made. A handler may
    // call straight back into the phone, which would deadlock a lock held across the raise.
    private readonly List<Action> _outbox = [];

    /// <param name="registered">
    /// Open for business at construction, for scenarios that start on the incoming-call
    /// screen. The flip does not go through the command list. Equivalent to setting
    /// <see cref="AlwaysRegistered"/>.
    /// </param>
    public FakePhone(bool registered = false, Func<DateTime>? utcNow = null)
    {
        // The clock is injectable, so tests can fix every timestamp the phone stamps.
        _now = utcNow ?? (() => DateTime.UtcNow);
        // Settle reads this flag, so setting it here has the same effect as setting the property
        // later.
        AlwaysRegistered = registered;
        // The snapshot starts in its initial state, stamped with the clock's current time as its
        // last registration change.
        _snapshot = PhoneSnapshot.Initial with { RegChangedUtc = _now() };
        Simulate = new FakePhoneSimulator(this);
    }

    /// <summary>
    /// Once started and switched on, the phone reports itself registered regardless of the
    /// configuration and <see cref="ConfiguredState"/>.
    /// </summary>
    public bool AlwaysRegistered { get; set; }

    /// <summary>Outgoing calls are answered by the far end at once.</summary>
    public bool AutoAnswerOutgoing { get; set; }

    /// <summary>The registration the real phone would report when left to itself.</summary>
    public PhoneReg ConfiguredState { get; set; } = PhoneReg.Registered;

    /// <inheritdoc cref="ConfiguredState"/>
    public string ConfiguredDetail { get; set; } = "";

    /// <summary>
    /// Finish a transfer the instant it is accepted (default), or hold it until the
    /// script answers through <see cref="Simulate"/>.<see cref="FakePhoneSimulator.TransferResult"/>.
    /// </summary>
    public bool AutoCompleteTransfers { get; set; } = true;

    /// <summary>
    /// Everything the controls were asked to do, in order. Tests read it;
    /// <see cref="CommandsNamed"/> narrows it to one method. Thread-safe.
    /// </summary>
    public IReadOnlyList<FakePhoneCommand> Commands
    {
        // Returns a copy, so callers may enumerate it while other threads keep adding commands.
        get { lock (_gate) return [.. _commands]; }
    }

    /// <summary>The commands with one name, in order.</summary>
    public IReadOnlyList<FakePhoneCommand> CommandsNamed(string name)
    {
        lock (_gate) return _commands.Where(c => c.Name == name).ToList();
    }

    /// <summary>The configuration <see cref="Apply(DesktopConfigDto)"/> was handed, if any.</summary>
    public DesktopConfigDto? Config { get; private set; }
    public bool Enabled { get { lock (_gate) return _enabled; } }
    public bool Disposed { get; private set; }
    public FakePhoneSimulator Simulate { get; }
    public PhoneSnapshot Snapshot
    {
        get { lock (_gate) return _snapshot; }
    }
    public event Action<PhoneSnapshot>? Changed;
    public event Action<PhoneEvent>? Event;

    public void Start() => Do(nameof(Start), null, null,
        () => { _started = true; Settle(); });

    public void Apply(DesktopConfigDto? config) => Do(nameof(Apply), null, config?.AuthUser,
        () =>
        {
            Config = config;
            _hasConfig = config is not null;
            if (config is not null)
                _queuePrefix = string.IsNullOrWhiteSpace(config.Transfer?.QueuePrefix) ? "q" : config.Transfer!.QueuePrefix;
            Settle();
        });

    public void SetEnabled(bool on) => Do(nameof(SetEnabled), null, on ? "on" : "off", () =>
    {
        if (on) { _offWhenIdle = false; _enabled = true; }
        else if (_lines.Count > 0) _offWhenIdle = true;   // switched off but connected
        else _enabled = false;
        Settle();
    });

    public void Answer(int lineId) => Do(nameof(Answer), lineId, null, () => AnswerCore(Find(lineId)));

    /// <summary>
    /// Answers the ringing line that arrived first. If nothing is ringing, nothing happens.
    /// </summary>
    public void AnswerRinging() => Do(nameof(AnswerRinging), null, null, () =>
        AnswerCore(_lines.Where(l => l.State == CallState.Ringing).OrderBy(l => l.StartedUtc).FirstOrDefault()));

    public void Decline(int lineId) => Do(nameof(Decline), lineId, null, () =>
    {
        var l = Find(lineId);
        // Only a ringing line can be declined. For anything else the command is recorded but has
        // no effect.
        if (l is { State: CallState.Ringing })
            End(l, "486 Busy Here");
    });

    public void Hangup(int lineId) => Do(nameof(Hangup), lineId, null, () =>
    {
        var l = Find(lineId);
        // A ringing line is refused with 486 Busy Here. Any other line is hung up with 200 OK.
        if (l is not null) End(l, l.State == CallState.Ringing ? "486 Busy Here" : "200 OK");
    });

    public void HangupCurrent() => Do(nameof(HangupCurrent), null, null, () =>
    {
        // The line to hang up is chosen in this order: a connecting or connected line, then an
        // outgoing line still calling, then the oldest ringing line.
        var l = _lines.FirstOrDefault(x => x.State is CallState.Connecting or CallState.Connected)
             ?? _lines.FirstOrDefault(x => x.State == CallState.Calling)
             ?? _lines.Where(x => x.State == CallState.Ringing).OrderBy(x => x.StartedUtc).FirstOrDefault();
        if (l is not null) End(l, l.State == CallState.Ringing ? "486 Busy Here" : "200 OK");
    });

    public void Dial(string number) => Do(nameof(Dial), null, number,
        () => DialCore(SipText.DialTarget(number), null));

    public void ToggleMute() => Do(nameof(ToggleMute), null, null, () =>
    {
        // If any line is muted, every line is unmuted. Only when none is muted does every line
        // become muted. This keeps all lines in step.
        var muted = !_lines.Any(l => l.Muted);
        for (var i = 0; i < _lines.Count; i++) _lines[i] = _lines[i] with { Muted = muted };
        Publish();
    });

    public void ToggleHold(int lineId) => Do(nameof(ToggleHold), lineId, null, () =>
    {
        var l = Find(lineId);
        if (l is null) return;
        if (l.State == CallState.Held)
        {
            // Taking a line off hold puts every other connected line on hold, so at most one line
            // is connected at a time.
            HoldOthers(l);
            Replace(l with { State = CallState.Connected });
        }
        else if (l.State == CallState.Connected)
        {
            Replace(l with { State = CallState.Held });
        }
        Publish();
    });

    public void BlindTransfer(int lineId, string target) => Do(nameof(BlindTransfer), lineId, target, () =>
    {
        var l = Find(lineId);
        var t = SipText.TransferTarget(target, _queuePrefix);
        if (l is not { State: CallState.Connected or CallState.Held })
        { Raise(PhoneEventKind.TransferFailed, l, PhoneText.TransferNoCall); return; }
        if (t is null) { Raise(PhoneEventKind.TransferFailed, l, PhoneText.TransferBadTarget); return; }
        // With auto-complete off, the transfer waits in the pending table until the script reports
        // its outcome through the simulator.
        if (AutoCompleteTransfers) TransferDone(l, null, "blind");
        else _pendingTransfers[l.LineId] = (null, "blind");
    });

    public void StartConsult(int lineId, string target) => Do(nameof(StartConsult), lineId, target, () =>
    {
        var original = Find(lineId);
        var t = SipText.TransferTarget(target, _queuePrefix);
        // A consult line cannot start a consult of its own. Only an original leg that is connected
        // or held qualifies.
        if (original is not { Consult: false, State: CallState.Connected or CallState.Held })
        { Raise(PhoneEventKind.TransferFailed, original, PhoneText.TransferNoCall); return; }
        if (t is null) { Raise(PhoneEventKind.TransferFailed, original, PhoneText.TransferBadTarget); return; }

        // The caller is put on hold while the operator consults.
        if (original.State == CallState.Connected) Replace(original with { State = CallState.Held });
        DialCore(t, original.LineId);
    });

    public void CompleteConsult(int lineId) => Do(nameof(CompleteConsult), lineId, null, () =>
    {
        var (original, consult) = Pair(lineId);
        // Either leg may be named. Both must still exist, otherwise the transfer fails with no
        // consult.
        if (original is null || consult is null) { Raise(PhoneEventKind.TransferFailed, Find(lineId), PhoneText.ConsultNone); return; }
        if (AutoCompleteTransfers) TransferDone(original, consult, "attended");
        else _pendingTransfers[original.LineId] = (consult.LineId, "attended");
    });

    public void CancelConsult(int lineId) => Do(nameof(CancelConsult), lineId, null, () =>
    {
        var (original, consult) = Pair(lineId);
        if (original is null) { Raise(PhoneEventKind.Error, Find(lineId), PhoneText.ConsultNone); return; }
        if (consult is not null) End(consult, "200 OK");
        // The original is read again because ending the consult rewrote the line list. The copy
        // from Pair may be stale.
        original = Find(original.LineId);
        if (original is { State: CallState.Held })
        {
            HoldOthers(original);
            Replace(original with { State = CallState.Connected });
            Publish();
        }
    });

    public void Dtmf(int lineId, string digit) => Do(nameof(Dtmf), lineId, digit, () => { });

    /// <summary>
    /// The recorded argument joins microphone, speaker and ring mode. For example, no devices with
    /// ring-all gives "auto|auto|all".
    /// </summary>
    public void SetAudio(string? microphone, string? speaker, bool ringAllOutputs) =>
        Do(nameof(SetAudio), null, $"{microphone ?? "auto"}|{speaker ?? "auto"}|{(ringAllOutputs ? "all" : "one")}",
            () => { _snapshot = _snapshot with { Audio = _snapshot.Audio with { Microphone = microphone, Speaker = speaker } }; Publish(); });

    public void RefreshAudio() => Do(nameof(RefreshAudio), null, null, Publish);

    public void Dispose()
    {
        // Recorded, not routed through Do: Dispose can arrive on a thread already parked in
        // an event raise, and blocking it on the lock would make teardown wait for the very
        // handler that is waiting for it.
        lock (_gate)
        {
            _commands.Add(new FakePhoneCommand(nameof(Dispose), null, null));
            Disposed = true;
        }
    }

    #region Things that arrive

    /// <inheritdoc cref="FakePhoneSimulator.Incoming"/>
    internal int Incoming(string number, string? callId, string display)
    {
        var id = 0;
        Run(() =>
        {
            // When the phone is not registered or all lines are busy, the call is dropped silently
            // and 0 is returned. Ids start at 1, so 0 never names a line.
            if (_snapshot.Reg != PhoneReg.Registered || _lines.Count >= MaxLines) return;
            id = _nextLine++;
            var line = new PhoneCall(
                id, true, number, display, SipText.PhoneOf(number), CallState.Ringing,
                false, _lines.Any(l => l.Muted), _now(), null,
                string.IsNullOrWhiteSpace(callId) ? null : callId, false);
            _lines.Add(line);
            Publish();
            Raise(PhoneEventKind.Incoming, line);
        });
        return id;
    }

    internal void RemoteAnswer(int lineId) => Run(() =>
    {
        // The far end can answer only a line that is still calling. Repeats and unknown lines are
        // ignored.
        if (Find(lineId) is not { State: CallState.Calling } l) return;
        HoldOthers(l);
        l = l with { State = CallState.Connected, ConnectedUtc = _now() };
        Replace(l);
        Publish();
        Raise(PhoneEventKind.Answered, l, "remote");
    });

    internal void RemoteHangup(int lineId, string reason) => Run(() =>
    {
        if (Find(lineId) is { } l) End(l, reason);
    });

    internal void RemoteHold(int lineId, bool on) => Run(() =>
    {
        if (Find(lineId) is not { } l) return;
        Replace(l with { RemoteHold = on });
        Publish();
    });

    internal void TransferResult(int lineId, bool ok, string reason) => Run(() =>
    {
        // The pending entry is removed first. A second result for the same line, or a result for a
        // transfer never held, does nothing. If the line is already gone, the result is discarded.
        if (!_pendingTransfers.Remove(lineId, out var p)) return;
        var l = Find(lineId);
        if (l is null) return;
        if (ok) TransferDone(l, p.ConsultId is { } id ? Find(id) : null, p.Method);
        else Raise(PhoneEventKind.TransferFailed, l, PhoneText.TransferFailed(reason));
    });

    #endregion

    internal void Registration(PhoneReg reg, string detail) => Run(() => { SetReg(reg, detail); Publish(); });
    internal void Audio(PhoneAudio audio) => Run(() => { _snapshot = _snapshot with { Audio = audio }; Publish(); });
    /// <summary>
    /// An error given a line id that no longer exists is raised with no line attached.
    /// </summary>
    internal void Error(string message, int? lineId) => Run(() => Raise(PhoneEventKind.Error, lineId is { } id ? Find(id) : null, message));

    #region Machinery

    /// <summary>Records the command, then applies its effect under the lock, then tells the world.</summary>
    private void Do(string name, int? lineId, string? arg, Action body)
    {
        // The command is recorded under its own short lock before the body runs. It is therefore
        // logged even when the body turns out to do nothing, such as a hang-up on an unknown line
        // or a dial to an unusable number.
        lock (_gate) _commands.Add(new FakePhoneCommand(name, lineId, arg));
        Run(body);
    }

    private void Run(Action body)
    {
        List<Action> fire;
        lock (_gate)
        {
            // Effects and the events they queue are computed together under the lock. The queued
            // actions are then copied out and cleared, so each call fires only the events it
            // produced itself.
            body();
            fire = [.. _outbox];
            _outbox.Clear();
        }
        // Handlers run outside the lock, in queue order. A handler that calls back into the phone
        // takes the lock afresh and queues its own events for its own Run.
        foreach (var f in fire) f();
    }

    private PhoneCall? Find(int lineId) => _lines.FirstOrDefault(l => l.LineId == lineId);

    private void Replace(PhoneCall l)
    {
        var i = _lines.FindIndex(x => x.LineId == l.LineId);
        if (i >= 0) _lines[i] = l;
    }

    /// <summary>The original leg and its consult, whichever of them was named.</summary>
    private (PhoneCall? Original, PhoneCall? Consult) Pair(int lineId)
    {
        var l = Find(lineId);
        if (l is null) return (null, null);
        if (l.Consult)
            return (_lines.FirstOrDefault(x => !x.Consult && _consultOf.TryGetValue(l.LineId, out var id) && x.LineId == id), l);
        // Line ids start at 1, so the default key 0 from FirstOrDefault means no consult hangs off
        // this line.
        var cid = _consultOf.FirstOrDefault(kv => kv.Value == l.LineId).Key;
        return (l, cid == 0 ? null : Find(cid));
    }

    private void AnswerCore(PhoneCall? l)
    {
        if (l is not { State: CallState.Ringing }) return;
        HoldOthers(l);
        l = l with { State = CallState.Connected, ConnectedUtc = _now() };
        Replace(l);
        Publish();
        Raise(PhoneEventKind.Answered, l, "ui");
    }

    private void DialCore(string? target, int? consultOf)
    {
        // An unusable number ends here without an event. The Dial command is still recorded.
        if (target is null) return;
        if (_snapshot.Reg != PhoneReg.Registered)
        { Raise(PhoneEventKind.Error, null, _enabled ? PhoneText.NotConnected : PhoneText.PhoneOff); return; }
        if (_lines.Count >= MaxLines) { Raise(PhoneEventKind.Error, null, PhoneText.AllLinesBusy); return; }

        // Dialing holds every connected line before the new line is added, so a new call never
        // talks over an existing one.
        HoldOthers(except: null);
        var id = _nextLine++;
        var line = new PhoneCall(
            id, false, target, "", SipText.PhoneOf(target), CallState.Calling, false,
            _lines.Any(l => l.Muted), _now(), null, null, consultOf is not null);
        _lines.Add(line);
        // Links the consult to its original, so Pair and End can find one from the other.
        if (consultOf is { } co) _consultOf[id] = co;
        Publish();
        if (AutoAnswerOutgoing)
        {
            HoldOthers(line);
            line = line with { State = CallState.Connected, ConnectedUtc = _now() };
            Replace(line);
            Publish();
            Raise(PhoneEventKind.Answered, line, "remote");
        }
    }

    private void HoldOthers(PhoneCall? except)
    {
        for (var i = 0; i < _lines.Count; i++)
            if (_lines[i].LineId != except?.LineId && _lines[i].State == CallState.Connected)
                _lines[i] = _lines[i] with { State = CallState.Held };
    }

    private void TransferDone(PhoneCall l, PhoneCall? consult, string kind)
    {
        // TransferDone is queued before Ended. Listeners therefore see the transfer succeed before
        // they see the line disappear.
        Raise(PhoneEventKind.TransferDone, l, kind);
        End(l, "200 OK");
        // The consult may already have ended while the original ended, so it is ended only if it
        // is still present.
        if (consult is not null && Find(consult.LineId) is not null) End(consult, "200 OK");
    }

    private void End(PhoneCall l, string reason)
    {
        _lines.RemoveAll(x => x.LineId == l.LineId);
        _pendingTransfers.Remove(l.LineId);
        _consultOf.Remove(l.LineId);
        // Consults whose original line just ended lose their link. They stay up as ordinary lines
        // with Consult cleared, so they can no longer be completed or cancelled as consults.
        var orphaned = _consultOf.Where(kv => kv.Value == l.LineId).Select(kv => kv.Key).ToList();
        foreach (var id in orphaned)
        {
            _consultOf.Remove(id);
            if (Find(id) is { } cl) Replace(cl with { Consult = false });
        }
        // A switch-off requested while calls were up takes effect here, when the last line ends.
        // Settle does not publish because the Publish just below does, so one snapshot carries
        // both the empty line list and the Off state.
        if (_lines.Count == 0 && _offWhenIdle)
        {
            _offWhenIdle = false;
            _enabled = false;
            Settle(publish: false);
        }
        Publish();
        Raise(PhoneEventKind.Ended, l, reason);
    }

    /// <summary>The registration implied by the switch and the configuration, unless a test said otherwise.</summary>
    private void Settle(bool publish = true)
    {
        // The order is the priority. Not started beats switched off, which beats AlwaysRegistered,
        // which beats a missing configuration. Only a started, switched-on, configured phone
        // without AlwaysRegistered reports ConfiguredState.
        var (reg, det) = !_started ? (PhoneReg.Starting, "")
            : !_enabled ? (PhoneReg.Off, "")
            : AlwaysRegistered ? (PhoneReg.Registered, "")
            : !_hasConfig ? (PhoneReg.NoAccount, "")
            : (ConfiguredState, ConfiguredDetail);
        SetReg(reg, det);
        if (publish) Publish();
    }

    private void SetReg(PhoneReg reg, string detail) => _snapshot = _snapshot with
    {
        Reg = reg,
        Detail = detail,
        RegChangedUtc = reg == _snapshot.Reg ? _snapshot.RegChangedUtc : _now()
    };

    private void Publish()
    {
        // Calls are listed by line id. The snapshot is captured in the queued action, so each
        // handler sees the state as it was when published, not as it is when the handler runs.
        var snap = _snapshot with { Calls = _lines.OrderBy(l => l.LineId).ToList() };
        _snapshot = snap;
        _outbox.Add(() => Changed?.Invoke(snap));
    }

    private void Raise(PhoneEventKind kind, PhoneCall? line, string message = "")
    {
        var e = new PhoneEvent(kind, line, message);
        _outbox.Add(() => Event?.Invoke(e));
    }
    #endregion
}

/// <summary>
/// The test's line into the phone: what the network and the far end do to the calls.
/// Method-for-method with <see cref="FakePhone"/>, so a scenario reads as the story it tells.
/// </summary>
public sealed class FakePhoneSimulator
{
    private readonly FakePhone _p;

    internal FakePhoneSimulator(FakePhone p) => _p = p;

    /// <summary>A call arrives. <paramref name="callId"/> is the PBX's own id for it.</summary>
    public int Incoming(string number, string? callId = null, string display = "") =>
        _p.Incoming(number, callId, display);

    /// <summary>The far end answers an outgoing call.</summary>
    public void RemoteAnswer(int lineId) => _p.RemoteAnswer(lineId);

    public void RemoteHangup(int lineId, string reason = "200 OK") => _p.RemoteHangup(lineId, reason);

    public void RemoteHold(int lineId, bool on) => _p.RemoteHold(lineId, on);

    public void TransferResult(int lineId, bool ok, string reason = "") => _p.TransferResult(lineId, ok, reason);

    public void Registration(PhoneReg reg, string detail = "") => _p.Registration(reg, detail);

    public void Audio(PhoneAudio audio) => _p.Audio(audio);

    public void Error(string message, int? lineId = null) => _p.Error(message, lineId);
}
