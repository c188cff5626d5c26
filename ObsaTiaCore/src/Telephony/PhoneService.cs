using ObsaTia.Core.Api;
using ObsaTia.Core.Infra;
using ObsaTia.Core.Telephony.Audio;

namespace ObsaTia.Core.Telephony;

/// <summary>
/// What the agent asked of the phone.
/// </summary>
public sealed class PhoneServiceOptions
{
    public bool Enabled { get; init; } = true;
    public string? Microphone { get; init; }
    public string? Speaker { get; init; }

    /// <summary>Ring on every output device, not only the headset — so whoever is near the speakers hears it.</summary>
    public bool RingAllOutputs { get; init; } = true;

    /// <summary>Echo-cancel the speakers out of the microphone.</summary>
    public bool EchoCanceller { get; init; } = true;

    /// <summary>Ring on an incoming call and beep while one is waiting.</summary>
    public bool Ring { get; init; } = true;

    /// <summary>A beep while a call waits behind another — off by default.</summary>
    public bool CallWaitingBeep { get; init; }

    /// <summary>Watch for a new, changed or removed phone, so the engine follows it; otherwise a headset plugged in later stays silent until the application is restarted.</summary>
    public bool WatchDevices { get; init; } = true;

    /// <summary>Watch the machine's addresses, so a DHCP renewal, a re-plugged cable or a sleep wake makes the extension re-register instead of sitting dead.</summary>
    public bool WatchNetwork { get; init; } = true;

    /// <summary>Notice an engine that has gone quiet and ask for a restart.</summary>
    public bool Watchdog { get; init; } = true;

    /// <summary>Tests: no audio card at all — the engine's whole state machine runs, nothing to hear.</summary>
    public bool NullSound { get; init; }
}

/// <summary>
/// The operator's phone — softphone, headset, call controls — for Core's consumers.
/// Start it, push config and device choice, and read its snapshot and events; the SIP
/// engine, the ringer, the device watchers and the stuck-engine watchdog are inside.
/// </summary>
public sealed class PhoneService : IPhone, IDisposable
{
    private readonly PhoneServiceOptions _options;
    private readonly SipEngine _engine;
    private readonly Ringer? _ringer;
    private EngineWatchdog? _watchdog;
    private AudioWatcher? _audioWatcher;
    private NetworkWatcher? _networkWatcher;
    private bool _callWaitingBeep;
    private bool _started;
    private bool _disposed;
    private volatile PhoneSnapshot _snapshot = PhoneSnapshot.Initial;

    /// <summary>The phone's last snapshot — readable from any thread, never a block on the library's thread.</summary>
    public PhoneSnapshot Snapshot => _snapshot;

    /// <summary>
    /// Without options every switch takes its default: enabled, ringing on all outputs, echo
    /// cancelling, all three watchers on, call-waiting beep off.
    /// </summary>
    public PhoneService(PhoneServiceOptions? options = null)
    {
        _options = options ?? new PhoneServiceOptions();
        _callWaitingBeep = _options.CallWaitingBeep;
        _engine = new SipEngine(new AudioPrefs(_options.Microphone, _options.Speaker, _options.EchoCanceller), _options.Enabled, _options.NullSound);
        // With Ring off no Ringer exists, so every ringer call below is null-guarded and SetAudio
        // leaves the ring setting alone.
        if (_options.Ring)
        {
            _ringer = new Ringer { RingAllDevices = _options.RingAllOutputs };
            // The ring is stopped before the engine answers, so the ring sound is already off
            // before the call's audio opens.
            _engine.BeforeAnswer += () => _ringer.Stop();
        }

        _engine.Changed += OnEngineChanged;
        _engine.Event += OnEngineEvent;
    }

    /// <summary>
    /// Views raised from inside. They arrive on the phone's own worker thread — a
    /// consumer that touches its device hops to its own UI thread first.
    /// </summary>
    public event Action<PhoneSnapshot>? Changed;
    public event Action<PhoneEvent>? Event;

    /// <summary>
    /// The engine has stopped making progress and restarting the engine is asked for.
    /// </summary>
    public event Action? RestartNeeded;

    public void Start()
    {
        // Start runs once; a second call, or a call after Dispose, does nothing, so no watcher is
        // created twice.
        if (_started || _disposed)
        {
            return;
        }

        _started = true;
        Log.Info($"phone: starting (enabled={_options.Enabled} nullSound={_options.NullSound} ring={_options.Ring})");
        // The engine is started before the watchers, so their first callback always finds a
        // running engine.
        _engine.Start();
        if (_options.Watchdog)
        {
            _watchdog = new EngineWatchdog(_engine, OnStall);
        }

        // With no sound card there are no devices to follow, so the device watcher is skipped.
        if (_options.WatchDevices && !_options.NullSound)
        {
            _audioWatcher = new AudioWatcher(reason => _engine.RefreshAudio($"hot-plug {reason}"));
        }

        if (_options.WatchNetwork)
        {
            _networkWatcher = new NetworkWatcher(reason =>
            {
                Log.Info($"network: {reason} — refreshing the phone's registration");
                _engine.NetworkChanged(reason);
            });
        }
    }

    /// <summary>
    /// Registers the softphone with the extension the backend issued. A config that cannot
    /// be used is refused and logged, and the current account stays; no config at all
    /// means nobody is signed in.
    /// </summary>
    public void Apply(DesktopConfigDto? config)
    {
        if (config == null)
        {
            // A null config is a sign-off: the account is dropped, unlike an unusable config,
            // which keeps the current account.
            _engine.ApplyConfig(null, "signed off"); // nobody is signed in → the extension goes
            return;
        }

        var sip = SipConfig.From(config);
        if (!sip.IsValid(out var why))
        {
            Log.Warn($"phone: desktop-config refused ({why}) — keeping the current account");
            return;
        }

        _engine.ApplyConfig(sip, "desktop-config");
    }

    /// <summary>The phone on / off switch from the desktop app's status menu.</summary>
    public void SetEnabled(bool on) => _engine.SetEnabled(on, on ? "status on" : "status Oflayn");

    public void Answer(int lineId) => _engine.Answer(lineId, "ui");
    public void AnswerRinging() => _engine.AnswerFirstRinging("hotkey");
    public void Decline(int lineId) => _engine.Decline(lineId);
    public void Hangup(int lineId) => _engine.Hangup(lineId);
    public void HangupCurrent() => _engine.HangupCurrent();
    public void Dial(string number) => _engine.Dial(number);
    public void ToggleMute() => _engine.ToggleMute();
    public void ToggleHold(int lineId) => _engine.ToggleHold(lineId);

    /// <summary>Sends one DTMF digit on a call.</summary>
    public void Dtmf(int lineId, string digit) => _engine.SendDtmf(lineId, digit);

    /// <summary>Hands the call to another number; the agent leaves it.</summary>
    public void BlindTransfer(int lineId, string target) => _engine.BlindTransfer(lineId, target);

    /// <summary>Puts the customer on hold and opens a separate line to a colleague, so the agent can hand over or come back.</summary>
    public void StartConsult(int lineId, string target) => _engine.StartConsult(lineId, target);
    public void CompleteConsult(int lineId) => _engine.CompleteConsult(lineId);
    public void CancelConsult(int lineId) => _engine.CancelConsult(lineId);

    /// <summary>Picks the microphone, the speaker and whether the ring plays on every output; an empty device name means the system default. Takes effect now, not at the next engine start.</summary>
    public void SetAudio(string? microphone, string? speaker, bool ringAllOutputs)
    {
        if (_ringer != null)
        {
            _ringer.RingAllDevices = ringAllOutputs;
        }

        // Echo cancelling is not a runtime choice; it always comes from the options given at
        // construction.
        _engine.SetAudioPrefs(new AudioPrefs(Blank(microphone), Blank(speaker), _options.EchoCanceller));
    }

    /// <summary>
    /// Read at the next ring decision, so a change applies to the next waiting call, not only to
    /// new engines.
    /// </summary>
    public void SetCallWaitingBeep(bool on) => _callWaitingBeep = on;

    /// <summary>Re-opens the phone's sound path because a device was plugged in or changed.</summary>
    public void RefreshAudio() => _engine.RefreshAudio("ui");

    /// <summary>A manual restart of the registration.</summary>
    public void Reconnect() => _engine.Reconnect("ui");

    /// <summary>One attention beep on the same path the phone rings on.</summary>
    public void Alert() => _ringer?.Alert();

    /// <summary>
    /// Dispose runs once. Watchers and ringer go first so none of them can poke an engine that is
    /// shutting down.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Each teardown step is isolated, so one failing watcher cannot stop the engine shutdown
        // below.
        try { _watchdog?.Dispose(); } catch { /* ignore */ }
        try { _audioWatcher?.Dispose(); } catch { /* ignore */ }
        try { _networkWatcher?.Dispose(); } catch { /* ignore */ }
        try { _ringer?.Dispose(); } catch { /* ignore */ }
        // An engine that never started is not shut down; shutdown waits up to 8000 (passed as is).
        if (_started)
        {
            _engine.Shutdown(8000);
        }

        Log.Info("phone: stopped");
    }

    /// <summary>
    /// A blank or whitespace device name becomes null, which means the system default device.
    /// </summary>
    private static string? Blank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s;

    // -- engine → consumer -------------------------------------------------

    private void OnEngineChanged(SipSnapshot s)
    {
        var snap = PhoneMap.Snapshot(s);
        // The snapshot is stored before handlers run, so a handler reading Snapshot sees the same
        // view it was given.
        _snapshot = snap;
        // The ring follows every engine change, so a ring starts and stops with the line states,
        // not with events.
        Ring(s);
        // A consumer's exception is logged and swallowed so it never unwinds into the engine's
        // thread.
        try { Changed?.Invoke(snap); }
        catch (Exception e) { Log.Error("phone: Changed handler failed", e); }
    }

    private void OnEngineEvent(SipEvent e)
    {
        var ev = PhoneMap.Event(e);
        if (ev.Kind == PhoneEventKind.Answered)
        {
            // The ringer is also stopped on Answered, which covers answers that did not go through
            // BeforeAnswer.
            _ringer?.Stop();
        }

        if (ev.Kind is PhoneEventKind.Error or PhoneEventKind.TransferFailed)
        {
            Log.Warn($"phone: {ev.Kind}: {ev.Message}");
        }

        try { Event?.Invoke(ev); }
        catch (Exception ex) { Log.Error("phone: Event handler failed", ex); }
    }

    private void Ring(SipSnapshot s)
    {
        if (_ringer == null)
        {
            return;
        }

        switch (PhoneMap.RingFor(s.Lines))
        {
            case RingMode.Silent:
                _ringer.Stop();
                break;
            case RingMode.Ring:
                _ringer.Ring();
                break;
            case RingMode.Waiting:
                // A waiting call with the beep off stays silent rather than ringing over the
                // agent's current call.
                if (_callWaitingBeep)
                {
                    // The beep goes to the device actually playing the call, falling back to the
                    // chosen one when none is open yet.
                    _ringer.CallWaiting(s.Audio.ActivePlayback ?? s.Audio.Playback);
                }
                else
                {
                    _ringer.Stop();
                }

                break;
        }
    }

    private void OnStall(StallAction action)
    {
        // A watchdog tick that lands during or after Dispose is dropped so no restart is asked of
        // a phone going away.
        if (_disposed)
        {
            return;
        }

        if (action == StallAction.Warn)
        {
            Log.Warn("watchdog: the phone engine has not answered for 20 s");
            return;
        }

        // TakeRestart rations restarts; once it refuses, the phone stays up stuck rather than
        // restarting in a loop.
        if (!EngineWatchdog.TakeRestart(DateTime.UtcNow))
        {
            Log.Error("watchdog: the phone engine is stuck, and restarting has not helped (2 restarts in 30 min) — staying up");
            return;
        }

        Log.Error("watchdog: the phone engine has been stuck for 60 s — asking for a restart");
        try { RestartNeeded?.Invoke(); }
        catch (Exception e) { Log.Error("phone: RestartNeeded handler failed", e); }
    }
}
