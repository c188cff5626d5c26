using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using ObsaTia.Core.Infra;
using ObsaTia.Core.Telephony.Audio;
using pjsua2;

namespace ObsaTia.Core.Telephony;

/// <summary>
/// The whole SIP side lives on ONE thread. pjsip is not thread-safe, so no other thread may
/// touch the pjsua2 wrappers or call into the library. Every request from another thread is a
/// closure posted to <see cref="_mailbox"/> and run here; the worker is woken at least every
/// 20 ms by <c>libHandleEvents</c>, which is what drives the loop.
/// The UI reads a complete <see cref="SipSnapshot"/> instead of calling properties on these objects.
/// </summary>
internal sealed class SipEngine
{
    /// <summary>Two calls and one consultation leg.</summary>
    public const int MaxLines = 3;

    /// <summary>Echo-canceller tail length.</summary>
    private const int EcTailMs = 200;

    /// <summary>PJMEDIA_ECHO_WEBRTC.</summary>
    private const uint EcWebRtc = 3;

    private readonly Thread _thread;
    /// <summary>Heartbeat of the SIP worker; the supervisor restarts it when this stops moving.
    /// Incremented once per loop iteration.</summary>
    public long Heartbeat => Interlocked.Read(ref _beat);
    /// <summary>True once Shutdown has been requested; the supervisor leaves a deliberate exit alone.</summary>
    public bool Stopping => _stop;

    /// <summary>Fired on the SIP thread with a complete copy of the state.</summary>
    public event Action<SipSnapshot>? Changed;
    public event Action<SipEvent>? Event;

    /// <summary>The latest published state.</summary>
    public SipSnapshot Snapshot { get; private set; } = SipSnapshot.Initial;

    /// <summary>The softphone path is "busy".</summary>
    public bool CallActive => Snapshot.CallActive;

    // ---------------------------------------------------------------------------- mailbox

    private readonly BlockingCollection<Action> _mailbox = new(new ConcurrentQueue<Action>());
    private readonly ManualResetEventSlim _done = new(false);
    private volatile bool _stop;

    private SipEndpoint? _ep;
    private PjLogWriter? _logWriter;
    private bool _libOk;
    /// <summary>The live account handed to pjsua — null while there is no SIP config.</summary>
    private SipAccount? _acc;
    /// <summary>Accounts that were shut down but not yet released. They are only released when
    /// no call exists.</summary>
    private readonly List<SipAccount> _retiredAccounts = new();
    /// <summary>Retired account objects that share their slot with a live account; kept for good.</summary>
    private readonly List<SipAccount> _parkedAccounts = new();
    private void ReleaseRetiredAccounts()
    {
        // Called only from Tick, and only while no call exists, so a call never loses its account
        // wrapper.
        if (_retiredAccounts.Count == 0) return;
        foreach (var dead in _retiredAccounts)
        {
            if (SharesSlotWithLiveAccount(dead))
            {
                // Releasing or disposing it would free the live account. Keep the object without
                // a finalizer instead.
                Log.Error("sip: a retired account object shares its slot with the live account — keeping it for good instead of destroying it", null);
                // Without a finalizer, the collector can never release the shared slot behind the
                // live account's back. The object stays referenced in _parkedAccounts for the rest
                // of the process.
                GC.SuppressFinalize(dead);
                _parkedAccounts.Add(dead);
                continue;
            }
            SafeDispose(dead);
        }
        // Every entry is either disposed or parked; after this nothing is left retired, which is
        // what lets a pending CreateAccount run.
        _retiredAccounts.Clear();
    }
    /// <summary>True if the retired object's id now refers to an account we are still using.</summary>
    private bool SharesSlotWithLiveAccount(SipAccount retired)
    {
        // Any failure to read the id counts as "shared", so the object is parked rather than
        // disposed.
        try
        {
            var id = retired.getId();
            // _offAcc is compared only when it is a different object, because a retired account
            // may itself be the one still unregistering.
            return (_acc is not null && _acc.getId() == id)
                || (_offAcc is not null && !ReferenceEquals(_offAcc, retired) && _offAcc.getId() == id);
        }
        catch { return true; }   // cannot tell — keep it forever rather than risk a double free
    }
    private int _tlsTransportId = -1;
    /// <summary>Source of an account creation that waits for the retired accounts to be released.</summary>
    private string? _createPending;
    private readonly Dictionary<int, SipCall> _calls = new();
    /// <summary>Calls that ended in pjsip's state callback; disposed after that callback has returned.</summary>
    private readonly List<(SipCall Call, DateTime Since)> _disposeQueue = new();
    private void DrainDisposeQueue()
    {
        if (_disposeQueue.Count == 0) return;
        foreach (var (c, _) in _disposeQueue) SafeDispose(c);
        _disposeQueue.Clear();
    }
    private int _nextLineId = 1;

    /// <summary>Armed when the server removed our registration; the account is recreated when it is due.</summary>
    private DateTime? _freshAccountAt;

    /// <summary>Dispose a pjsip wrapper, never letting a disposal failure escape the SIP thread.</summary>
    private static void SafeDispose(IDisposable? d)
    {
        try { d?.Dispose(); }
        catch (Exception ex) { Log.Warn("sip: dispose failed: " + ex.Message); }
    }
    private bool _muted;

    private string _regDetail = "";
    private DateTime _regChanged = DateTime.UtcNow;
    // re-register watchdog
    private DateTime _lastWatchdogKick = DateTime.MinValue;
    private DateTime _lastIpChange = DateTime.MinValue;
    private RegState _reg;
    private DateTime? _unregSince;
    private bool _alert;
    /// <summary>How many times the watchdog has kicked the registration without regaining it.
    /// From the second kick on it recreates the account.</summary>
    private int _watchdogKicks;
    private DateTime _lastTick = DateTime.MinValue;


    private SipConfig? _cfg;
    private string? _cfgKey;
    private bool _hasPendingCfg;
    private SipConfig? _pendingCfg;
    private bool _disabled;
    /// <summary>
    /// The softphone switch: when the phone is off this PC receives no calls. Off means the account
    /// removes its registration from the server, so the PC stops ringing.
    /// </summary>
    private bool _userOff;
    private bool _offWhenIdle;
    /// <summary>A null sound device was asked for — no sound device is opened at all.</summary>
    private readonly bool _forceNullSound;
    private bool _nullSound;
    /// <summary>The account being unregistered; released once the server confirms or on timeout.</summary>
    private SipAccount? _offAcc;
    private DateTime _offSince;
    private bool _offUnregSent;

    private AudioPrefs _audioPrefs;

    private AudioSnapshot _audio = AudioSnapshot.Empty;

    // sound device state
    private pjsua2.ToneGenerator? _warmTone;
    /// <summary>The Windows endpoint of the capture device in use, when it is the one that was asked for.</summary>
    private string? _captureEndpointId;
    private string _audioProblem = "";
    private string _devSignature = "";

    /// <summary>How long the self-check waits for an account before creating one.</summary>
    private int _noAccountWaitSec = 10;
    private DateTime? _regDoubtSince;
    private DateTime? _noAccountSince;

    // Incremented once per worker-loop iteration. The supervisor reads it as the worker's heartbeat.
    private long _beat;


    // ---- owned by the worker thread only

    public SipEngine(AudioPrefs prefs, bool enabled = true, bool nullSound = false)
    {
        EnsureNativeResolver();
        _audioPrefs = prefs;
        _userOff = !enabled;
        _forceNullSound = nullSound;
        // The thread is a background thread so it never keeps the process alive. Shutdown gives it
        // time to clean up explicitly.
        _thread = new Thread(Run, maxStackSize: 4 * 1024 * 1024) { IsBackground = true, Name = "SIP" };
    }

    /// <summary>
    /// Load pjsua2.dll from <see cref="AppContext.BaseDirectory"/>. Both the pjsua2 wrapper
    /// assembly and our own P/Invoke (PjNative) resolve it, so the resolver is registered for both.
    /// </summary>
    private static int _resolverSet;
    private static void EnsureNativeResolver()
    {
        // The resolver is registered once per process; a second SetDllImportResolver on the same
        // assembly would throw.
        if (Interlocked.Exchange(ref _resolverSet, 1) == 1) return;
        try
        {
            IntPtr Resolve(string name, System.Reflection.Assembly asm, DllImportSearchPath? path)
            {
                // Only pjsua2 is redirected; returning Zero lets every other library use the
                // default search.
                if (!string.Equals(name, "pjsua2", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(name, "pjsua2.dll", StringComparison.OrdinalIgnoreCase))
                    return IntPtr.Zero;
                var file = Path.Combine(AppContext.BaseDirectory, "pjsua2.dll");
                if (NativeLibrary.TryLoad(file, out var h))
                {
                    Log.Info("sip: loaded " + file);
                    return h;
                }
                Log.Error("sip: could not load " + file, null);
                return IntPtr.Zero;
            }
            NativeLibrary.SetDllImportResolver(typeof(pjsua2.Endpoint).Assembly, Resolve);
            NativeLibrary.SetDllImportResolver(typeof(SipEngine).Assembly, Resolve);
        }
        catch (Exception ex) { Log.Warn("sip: native resolver: " + ex.Message); }
    }

    public void Start() => _thread.Start();

    // ---------------------------------------------------------------- requests (any thread)

    public void ApplyConfig(SipConfig? cfg, string source)
        => Post(() => ApplyConfigCore(cfg, source));

    public void SetDisabled()
        => Post(() => { _disabled = true; ApplyConfigCore(null, "server disabled the softphone"); });

    /// <summary>
    /// Raised on the calling thread just before a call is answered — the shell silences its ring here,
    /// synchronously, before the answer is posted to the SIP thread.
    /// </summary>
    public event Action? BeforeAnswer;

    private void NotifyBeforeAnswer()
    {
        try { BeforeAnswer?.Invoke(); }
        catch (Exception ex) { Log.Warn("sip: BeforeAnswer handler failed: " + ex.Message); }
    }

    public void Answer(int lineId, string via)
    {
        NotifyBeforeAnswer();
        Post(() => AnswerCore(lineId, via));
    }

    public void AnswerFirstRinging(string via = "hotkey")
    {
        NotifyBeforeAnswer();
        Post(() =>
        {
            var ringing = Lines().Where(c => c.Line.State == LineState.Ringing)
                                 .OrderBy(c => c.Line.StartedUtc).FirstOrDefault();
            if (ringing is not null) AnswerCore(ringing.Line.LineId, via);
        });
    }

    public void Decline(int lineId) => Post(() => HangupCore(lineId, "decline"));
    public void Hangup(int lineId) => Post(() => HangupCore(lineId, "hangup"));

    /// <summary>Hang up the relevant line: the active one first, then one that is calling, then the oldest ringing one.</summary>
    public void HangupCurrent() => Post(() =>
    {
        var l = Lines().FirstOrDefault(x => x.Line.State is LineState.Connecting or LineState.Connected)
                 ?? Lines().FirstOrDefault(x => x.Line.State == LineState.Calling)
                 ?? Lines().Where(x => x.Line.State == LineState.Ringing).OrderBy(x => x.Line.StartedUtc).FirstOrDefault();
        if (l is not null) HangupCore(l.Line.LineId, "hotkey");
    });

    public void ToggleHold(int lineId) => Post(() => ToggleHoldCore(lineId));

    public void ToggleMute() => Post(ToggleMuteCore);

    public void SendDtmf(int lineId, string digit) => Post(() => DtmfCore(lineId, digit));

    public void Dial(string number) => Post(() => DialCore(number));

    public void BlindTransfer(int lineId, string target) => Post(() => BlindTransferCore(lineId, target));

    public void StartConsult(int lineId, string target) => Post(() => StartConsultCore(lineId, target));
    public void CompleteConsult(int lineId) => Post(() => CompleteConsultCore(lineId));
    public void CancelConsult(int lineId) => Post(() => CancelConsultCore(lineId));

    /// <summary>User switch. ON creates the account and registers. OFF unregisters, or waits until no line is in progress.</summary>
    public void SetEnabled(bool on, string reason) => Post(() => SetEnabledCore(on, reason));

    /// <summary>Re-register now: a fresh account when idle, handleIpChange during a call.</summary>
    public void Reconnect(string reason) => Post(() => ReconnectCore(reason, force: true));

    /// <summary>Called by the network watchdog on a network change.</summary>
    public void NetworkChanged(string reason) => Post(() => NetworkChangedCore(reason));

    /// <summary>Re-enumerate devices and reopen the sound device.</summary>
    public void RefreshAudio(string reason) => Post(() => RefreshAudioCore(reason, forceReopen: true));
    public void SetAudioPrefs(AudioPrefs prefs) => Post(() =>
    {
        var ecChanged = prefs.EchoCanceller != _audioPrefs.EchoCanceller;
        _audioPrefs = prefs;
        if (ecChanged) ApplyEchoCanceller();
        RefreshAudioCore("settings", forceReopen: true);
    });

    /// <summary>
    /// Stop the worker and give it up to <paramref name="timeoutMs"/> to hang calls up and
    /// deregister (the supervisor is told <see cref="Stopping"/> first, so a deliberate exit is not
    /// restarted).
    /// </summary>
    public void Shutdown(int timeoutMs = 8000)
    {
        if (!_thread.IsAlive) return;
        _stop = true;
        // An empty action so a blocked take returns; the loop then sees _stop.
        _mailbox.Add(() => { }); // wake take()
        _done.Wait(timeoutMs);
    }

    private void Post(Action a)
    {
        // Requests after Shutdown are dropped silently. The mailbox may already be completing,
        // hence the catch.
        if (_stop) return;
        try { _mailbox.Add(a); } catch (InvalidOperationException) { /* shutting down */ }
    }

    // =========================================================================== worker thread

    private void Run()
    {
        try { InitLibrary(); }
        catch (Exception ex) { Log.Error("sip: library init failed", ex); _libOk = false; SetReg(RegState.EngineError, ex.Message); }

        while (!_stop)
        {
            Interlocked.Increment(ref _beat);
            try
            {
                // Drain commands first: a Dial/Hangup clicked now must not wait for the
                // libHandleEvents() call below to time out.
                while (_mailbox.TryTake(out var cmd))
                {
                    try { cmd(); }
                    catch (Exception ex) { Log.Error("sip: command failed", ex); }
                    // Leave the drain at once on stop so queued commands do not run against a
                    // library being torn down.
                    if (_stop) break;
                }
                if (_stop) break;

                if (_libOk)
                {
                    // The 20 ms wait bounds how long a posted command can sit unnoticed while the
                    // library is idle.
                    _ep!.libHandleEvents(20);
                    // Draining here, after libHandleEvents has returned, guarantees no pjsip
                    // callback is still on the stack for a call being disposed.
                    DrainDisposeQueue();
                }
                else
                {
                    // Nothing to poll: wait on the mailbox itself, so a command posted meanwhile
                    // is handled the moment it arrives.
                    if (_mailbox.TryTake(out var cmd, millisecondsTimeout: 200))
                        try { cmd(); }
                        catch (Exception ex) { Log.Error("sip: command failed", ex); }
                }
                Tick();
            }
            catch (Exception ex)
            {
                Log.Error("sip: loop error", ex);
                // A short pause so a loop error that repeats every iteration does not spin the
                // CPU.
                Thread.Sleep(50);
            }
        }

        try { ShutdownLibrary(); }
        catch (Exception ex) { Log.Error("sip: shutdown failed", ex); }
        _done.Set();
    }

    private void InitLibrary()
    {
        Log.Info("sip: initialising pjsua2");
        _ep = new SipEndpoint(this);
        _ep.libCreate();

        _logWriter = new PjLogWriter();
        // The writer is handed to the native log config and outlives the endpoint; it is finished
        // with Complete at shutdown, never disposed here.
        GC.SuppressFinalize(_logWriter);

        using (var epConfig = new EpConfig())
        {
            epConfig.uaConfig.maxCalls = 8;
            // Zero worker threads: pjsip runs only when this thread calls libHandleEvents, which
            // keeps every callback on the SIP thread.
            epConfig.uaConfig.threadCnt = 0;       // we poll
            epConfig.uaConfig.mainThreadOnly = false;
            epConfig.uaConfig.userAgent = "ObsaTia/" + AppInfo.Version;
            epConfig.logConfig.level = 4;
            epConfig.logConfig.consoleLevel = 4;
            epConfig.logConfig.msgLogging = 1;   // include full SIP messages
            epConfig.logConfig.writer = _logWriter;
            epConfig.medConfig.noVad = true;
            epConfig.medConfig.clockRate = 16000;
            // 0 lets the sound device run at its own rate; pjsip resamples to the 16 kHz
            // conference clock.
            epConfig.medConfig.sndClockRate = 0;  // native rate
            // -1 keeps the device open between calls, so the first audio of a call is not lost to
            // a device opening.
            epConfig.medConfig.sndAutoCloseTime = -1; // keep the sound device open
            // Echo-canceller settings match ApplyEchoCanceller: WebRTC with a 200 ms tail, or both
            // zero when off.
            epConfig.medConfig.ecOptions = _audioPrefs.EchoCanceller ? EcWebRtc : 0u;
            epConfig.medConfig.ecTailLen = (uint)(_audioPrefs.EchoCanceller ? EcTailMs : 0);
            _ep.libInit(epConfig);
        }

        using (var tc = new TransportConfig())
        {
            // Port 0 takes any free local port; TLS here only connects out to the registrar.
            tc.port = 0;
            tc.tlsConfig.verifyServer = true;
            tc.tlsConfig.msecTimeout = 10000;
            // The id is reused by every account, since all of them register over this one
            // transport.
            _tlsTransportId = _ep.transportCreate(pjsip_transport_type_e.PJSIP_TRANSPORT_TLS, tc);
        }

        _ep.libStart();
        _libOk = true;
        // Null order means PCMA is preferred until a config supplies its own order.
        ConfigureCodecs(null);

        Log.Info($"sip: library started (pjsua2 {_ep.libVersion().full}), tls transport id={_tlsTransportId}" +
                 (_userOff ? " — softphone switch is OFF: will not register" : ""));
        // This is the idle state shown until a config arrives or the switch goes on.
        SetReg(SoftphonePolicy.IdleState(_disabled, _userOff), "");

        RefreshAudioCore("init", forceReopen: false);
    }

    /// <summary>Only PCMA and PCMU stay enabled; the first of them in <paramref name="order"/> is preferred (PCMA by default), every other codec is disabled.</summary>
    private void ConfigureCodecs(IReadOnlyList<string>? order)
    {
        var wantPcmu = false;
        foreach (var c in order ?? System.Array.Empty<string>())
        {
            var n = (c ?? "").Trim().ToLowerInvariant();
            // The first recognised G.711 name decides. A PCMA alias ends the search with PCMA
            // preferred, so with "pcma,pcmu" PCMU stays second.
            if (n is "pcma" or "alaw" or "g711a") break;
            if (n is "pcmu" or "ulaw" or "g711u") { wantPcmu = true; break; }
        }

        var codecs = _ep!.codecEnum2();
        try
        {
            var ids = new List<string>();
            for (var i = 0; i < codecs.Count; i++) ids.Add(codecs[i].codecId);

            foreach (var id in ids)
            {
                var isPcma = id.StartsWith("PCMA/", StringComparison.OrdinalIgnoreCase);
                var isPcmu = id.StartsWith("PCMU/", StringComparison.OrdinalIgnoreCase);
                // 255 marks the preferred codec, 254 the other G.711 law, and 0 disables every
                // remaining codec. With wantPcmu, PCMU/8000 gets 255 and PCMA/8000 gets 254.
                byte prio = isPcma ? (byte)(wantPcmu ? 254 : 255) : isPcmu ? (byte)(wantPcmu ? 255 : 254) : (byte)0;
                try { _ep.codecSetPriority(id, prio); }
                catch (Exception ex) { Log.Warn("sip: codec " + id + ": " + ex.Message); }
            }
            Log.Info("sip: codecs " + string.Join(", ", ids) + (wantPcmu ? " -> PCMU, PCMA only" : " -> PCMA, PCMU only"));
        }
        finally
        {
            // The enumerated list is a native wrapper; disposing it in finally keeps it from
            // leaking when a priority call throws.
            codecs.Dispose();
        }
    }

    private void ShutdownLibrary()
    {
        if (_ep is null) return;
        Log.Info("sip: shutting down");
        if (_libOk)
        {
            try { if (_calls.Count > 0) _ep.hangupAllCalls(); } catch (Exception ex) { Log.Warn("hangupAllCalls: " + ex.Message); }
            // Gives pjsip 600 ms to send the BYEs before the call wrappers are disposed.
            Pump(600);
            // Dispose every wrapper BEFORE libDestroy().
            foreach (var c in _calls.Values.ToList()) SafeDispose(c);
            _calls.Clear();
            foreach (var (c, _) in _disposeQueue) SafeDispose(c);
            _disposeQueue.Clear();
            if (_acc is not null)
            {
                try { _acc.shutdown(); } catch (Exception ex) { Log.Warn("account shutdown: " + ex.Message); }
                // Lets the unregister go out and, ideally, get its reply before the account is
                // freed.
                Pump(1200);
                SafeDispose(_acc);
                _acc = null;
            }
            if (_offAcc is not null)
            {
                try { _offAcc.shutdown(); } catch (Exception ex) { Log.Warn("account shutdown (off): " + ex.Message); }
                Pump(600);
                SafeDispose(_offAcc);
                _offAcc = null;
            }
            foreach (var a in _retiredAccounts) SafeDispose(a);
            _retiredAccounts.Clear();
        }
        SafeDispose(_warmTone);
        _warmTone = null;
        try { _ep.libDestroy(); }
        catch (Exception ex) { Log.Warn("libDestroy: " + ex.Message); }
        // Failures here are ignored; the process is ending the SIP side anyway.
        try { _ep.Dispose(); } catch { }
        _ep = null;
        _logWriter?.Complete();
        Log.Info("sip: stopped");
    }

    /// <summary>Keep handling library events until <paramref name="ms"/> elapses (shutdown only).</summary>
    private void Pump(int ms)
    {
        var deadline = Environment.TickCount64 + ms;
        while (Environment.TickCount64 < deadline)
        {
            try { _ep!.libHandleEvents(20); } catch { break; }
        }
    }

    /// <summary>The lines that have not ended.</summary>
    private IEnumerable<SipCall> Lines() => _calls.Values.Where(c => !c.Line.Ended);

    /// <summary>Once a second: housekeeping, self-checks and the re-register watchdog.</summary>
    private void Tick()
    {
        var now = DateTime.UtcNow;
        // Work below runs at most once a second, although Tick is called on every loop iteration
        // (about every 20 ms).
        if ((now - _lastTick).TotalMilliseconds < 1000) return;
        _lastTick = now;

        // Retired wrappers are released only with no calls at all. An account that still has calls
        // in pjsip must not be freed.
        if (_calls.Count == 0) ReleaseRetiredAccounts();

        // Create the account only after the last retired one is released.
        if (_createPending is not null && _retiredAccounts.Count == 0)
        {
            var source = _createPending;
            _createPending = null;
            if (_acc is null && _offAcc is null && _cfg is not null && SoftphonePolicy.ShouldHaveAccount(_userOff, _disabled, true)) CreateAccount(_cfg, source);
        }

        SweepStaleLines(now);
        WatchCallSound(now);
        VerifyRegistration(now);

        // off waits for calls
        if (_offWhenIdle && !Lines().Any())
        {
            // The flag is cleared first so SetEnabledCore does not just re-arm the deferral.
            _offWhenIdle = false;
            SetEnabledCore(false, "deferred until the calls ended");
        }

        // off confirm or timeout
        if (_offAcc is not null)
        {
            var sec = (now - _offSince).TotalSeconds;
            // After 8 s without a reply the account is released anyway. Between 1 s and 8 s a
            // failed unregister is sent again once per tick until it goes out.
            if (sec > 8)
                FinishOff("timeout waiting for the unregister reply");
            else if (!_offUnregSent && sec > 1)
                TryUnregister(_offAcc);
        }

        // apply config
        if (_hasPendingCfg && _calls.Count == 0)
        {
            _hasPendingCfg = false;
            var c = _pendingCfg;
            _pendingCfg = null;
            Log.Info("sip: applying deferred config after call end");
            ApplyConfigCore(c, "deferred");
        }

        // recreate after the server removed our registration
        if (_freshAccountAt is { } due && now >= due)
        {
            _freshAccountAt = null;
            // Only rebuilt if still not registered and idle; a registration regained within the 2
            // s cancels the rebuild.
            if (_acc is not null && _reg != RegState.Registered && _calls.Count == 0)
                RecreateAccount("server removed our registration");
        }

        if (_acc is not null && _libOk)
        {
            if (_reg == RegState.Registered)
            {
                _unregSince = null;
                _watchdogKicks = 0;
                if (_alert)
                {
                    _alert = false;
                    Publish();
                }
            }
            else
            {
                // Starts the outage clock on the first unregistered tick and keeps it until
                // Registered.
                _unregSince ??= now;
                var down = (now - _unregSince.Value).TotalSeconds;
                // Only the first crossing of 15 s raises the alert and publishes; the flag stops
                // it repeating every second.
                if (down > 15 && !_alert)
                {
                    _alert = true;
                    Log.Warn($"sip: watchdog — not registered for {down:0}s ({_reg} {_regDetail})");
                    Publish();
                }
                // Once the line has been down for over 10 s, at most one kick every 20 s.
                if (down > 10 && (now - _lastWatchdogKick).TotalSeconds > 20)
                {
                    _lastWatchdogKick = now;
                    _watchdogKicks++;
                    // The first kick only refreshes the registration; from the second on, the
                    // account is rebuilt. Kicks are at least 20 s apart and start after 10 s down.
                    // For example, losing the registration at t=0 gives a refresh at about t=11
                    // and a new account at about t=32. With calls up, the refresh path is always
                    // used, so no call is dropped.
                    if (_watchdogKicks >= 2 && _calls.Count == 0)
                        RecreateAccount($"watchdog: not registered for {down:0}s");
                    else
                        ReconnectCore("watchdog", force: false);
                }
            }
        }
        else
        {
            // Without a live account, the watchdog has nothing to watch, and any alert is
            // withdrawn.
            _unregSince = null;
            if (_alert)
            {
                _alert = false;
                Publish();
            }
        }
    }

    /// <summary>
    /// Hang a call up locally when the server will not end it: a ring without CANCEL, or a
    /// connected call that receives no audio.
    /// </summary>
    private void SweepStaleLines(DateTime now)
    {
        foreach (var call in Lines().ToList())
        {
            var l = call.Line;

            // Track when the received packet count last moved.
            if (l.State == LineState.Connected && !l.RemoteHold && !l.HoldWanted)
            {
                uint rx;
                try
                {
                    using var media = call.getStreamStat(0);
                    using var rtcp = media.rtcp;
                    using var stat = rtcp.rxStat;
                    rx = stat.pkt;
                }
                catch { continue; }
                if (rx != l.RxPkts)
                {
                    l.RxPkts = rx;
                    l.RxChangedUtc = now;
                }
            }

            switch (StaleLinePolicy.Check(
                l.State, l.Dir, l.RemoteHold || l.HoldWanted, l.StartedUtc, l.RxChangedUtc, now))
            {
                case StaleAction.EndRing:
                    Log.Warn($"sip: line {l.LineId} rang over 120 s without a CANCEL — ending it locally");
                    HangupCore(l.LineId, "stale ring");
                    break;
                case StaleAction.EndNoMedia:
                    Log.Warn($"sip: line {l.LineId} received no audio for 60 s — the call is gone, ending it locally");
                    // Resetting the timestamp prevents a second hangup on the next tick while the
                    // BYE is outstanding.
                    l.RxChangedUtc = now;   // do not re-fire while the call is being torn down
                    HangupCore(l.LineId, "no media");
                    break;
                case StaleAction.None:
                    // Restarting the clock whenever the call is not connected or is held makes the
                    // 60 s no-media window count only from connect or resume.
                    if (l.State != LineState.Connected || l.RemoteHold || l.HoldWanted)
                        l.RxChangedUtc = now;
                    break;
            }
        }
    }

    /// <summary>
    /// Per connected call: switch a microphone muted in Windows back on once, reopen the sound
    /// device when nothing has been sent for a while, and tell the operator when the microphone
    /// stays silent.
    /// </summary>
    private void WatchCallSound(DateTime now)
    {
        if (!_libOk) return;

        foreach (var call in Lines().ToList())
        {
            var l = call.Line;
            // Silence is expected when muted, held, without a microphone or on the null device, so
            // those calls are not watched.
            var watch = l.State == LineState.Connected && !l.RemoteHold && !l.HoldWanted && !l.Muted
                        && !_muted && !_audio.NoMic && !_nullSound;
            uint tx = 0;
            if (watch)
            {
                try
                {
                    using var media = call.getStreamStat(0);
                    using var rtcp = media.rtcp;
                    using var stat = rtcp.txStat;
                    tx = stat.pkt;
                }
                catch { watch = false; }
            }

            if (!watch)
            {
                // Restarting both clocks here means a call that becomes watchable starts with full
                // grace periods.
                l.TxChangedUtc = now;
                l.MicWatchUtc = now;
                continue;
            }

            // The Windows mute and volume check runs once per call.
            if (!l.MicSwitchChecked)
            {
                l.MicSwitchChecked = true;
                if (AudioEndpoints.EnsureMicrophoneOn(_captureEndpointId) is { } mic)
                {
                    // A microphone that was switched on had been muted. Otherwise its volume is
                    // warned about below 5 %.
                    if (mic.SwitchedOn)
                    {
                        Log.Warn($"sip: line {l.LineId}: the microphone was muted in Windows — switched it on");
                        RaiseEvent(new SipEvent(SipEventKind.Error, l.ToInfo(), PhoneText.MicWasMuted));
                    }
                    else if (mic.Volume < 0.05f)
                    {
                        Log.Warn($"sip: line {l.LineId}: Windows microphone volume is {mic.Volume:P0}");
                        RaiseEvent(new SipEvent(SipEventKind.Error, l.ToInfo(), PhoneText.MicQuiet));
                    }
                }
            }

            if (tx != l.TxPkts)
            {
                l.TxPkts = tx;
                l.TxChangedUtc = now;
            }

            // Each recovery also restarts both clocks so the reopen gets its own grace period.
            if (AudioHealthPolicy.TxStalled(l.TxChangedUtc, l.AudioRecoveredUtc, l.AudioRecoveries, now))
            {
                l.AudioRecoveries++;
                l.AudioRecoveredUtc = now;
                l.TxChangedUtc = now;
                l.MicWatchUtc = now;
                Log.Warn($"sip: line {l.LineId}: no audio sent for 4 s — the sound device stopped; reopening (attempt {l.AudioRecoveries})");
                RefreshAudioCore("sound stopped", forceReopen: true);
                // The operator is told once, on the third attempt, rather than on every reopen.
                if (l.AudioRecoveries == AudioHealthPolicy.MaxRecoveries)
                    RaiseEvent(new SipEvent(SipEventKind.Error, l.ToInfo(), PhoneText.SoundDead));
            }
            else if (!l.MicHeard)
            {
                uint level = 0;
                try { level = _ep!.audDevManager().getCaptureDevMedia().getRxLevel(); }
                catch { }

                // Any non-zero level proves the microphone works; the silence checks stop for this
                // call.
                if (level > 0)
                {
                    l.MicHeard = true;
                    continue;
                }

                switch (AudioHealthPolicy.Microphone(l.MicWatchUtc, l.MicReopened, l.MicWarned, now))
                {
                    case MicCheck.Reopen:
                        l.MicReopened = true;
                        Log.Warn($"sip: line {l.LineId}: nothing from the microphone for 8 s — reopening the sound device");
                        RefreshAudioCore("microphone silent", forceReopen: true);
                        break;
                    case MicCheck.Warn:
                        l.MicWarned = true;
                        Log.Warn($"sip: line {l.LineId}: nothing from the microphone for 15 s — telling the operator");
                        RaiseEvent(new SipEvent(SipEventKind.Error, l.ToInfo(), PhoneText.MicSilent));
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Every second: is the account object still an account in pjsip, does pjsip still consider
    /// it registered, and is there an account at all when there should be one?
    /// </summary>
    private void VerifyRegistration(DateTime now)
    {
        if (!_libOk) return;

        // Both self-checks below run only while idle, because replacing the account would end live
        // calls.
        if (_acc is not null && _calls.Count == 0)
        {
            bool alive;
            try { alive = _acc.isValid(); }
            catch { alive = false; }
            if (!alive)
            {
                Log.Error("sip: self-check — the account object is no longer an account in pjsip; replacing it", null);
                // A dead object still goes through the retired list; CreateAccount then waits for
                // it to be released.
                _retiredAccounts.Add(_acc);   // released later, never directly
                _acc = null;
                _regDoubtSince = null;
                if (SoftphonePolicy.ShouldHaveAccount(_userOff, _disabled, _cfg is not null)) CreateAccount(_cfg!, "account object was dead");
                else SetReg(SoftphonePolicy.IdleState(_disabled, _userOff), "");
                return;
            }
        }

        // "Registered" is our copy of a pjsip event; ask pjsip whether the registration is still active.
        if (_acc is not null && _reg == RegState.Registered && _calls.Count == 0)
        {
            bool active;
            try { using var info = _acc.getInfo(); active = info.regIsActive; }
            catch { active = false; }

            if (active)
            {
                _regDoubtSince = null;
            }
            else
            {
                _regDoubtSince ??= now;
                // pjsip must disagree for 20 s in a row before the displayed state is overridden,
                // so a refresh in flight does not trigger recovery.
                if ((now - _regDoubtSince.Value).TotalSeconds >= 20)
                {
                    _regDoubtSince = null;
                    Log.Warn("sip: self-check — pjsip says the account is NOT registered while the phone shows registered; recovering");
                    // Backdating the outage by 11 s puts it past the 10 s threshold of the
                    // ordinary watchdog in Tick, so a kick can follow on the next tick if the last
                    // one was over 20 s ago. The 15 s alert then shows about 4 s later.
                    _unregSince = now.AddSeconds(-11);   // take the ordinary watchdog path
                    SetReg(RegState.Registering, PhoneText.RegLost);
                }
            }
        }
        else _regDoubtSince = null;

        // An account is created here only when nothing else is already bringing one up: no
        // unregister in progress, no deferred config, no pending creation, no calls.
        if (_acc is null && _offAcc is null && !_hasPendingCfg && _createPending is null && _calls.Count == 0
            && SoftphonePolicy.ShouldHaveAccount(_userOff, _disabled, _cfg is not null))
        {
            _noAccountSince ??= now;
            if ((now - _noAccountSince.Value).TotalSeconds >= _noAccountWaitSec)
            {
                _noAccountSince = null;
                Log.Warn($"sip: self-check — a config, the switch on, and no account for {_noAccountWaitSec} s; creating it");
                // After a self-check creation the next wait is 30 s, so a failing server is not
                // hammered. A successful registration sets it back to 10 s.
                _noAccountWaitSec = 30;
                CreateAccount(_cfg!, "self-check");
            }
        }
        else
        {
            _noAccountSince = null;
            if (_acc is not null && _reg == RegState.Registered) _noAccountWaitSec = 10;
        }
    }

    private void ApplyConfigCore(SipConfig? cfg, string source)
    {
        // Any real config lifts a server-side disable; a null config keeps it.
        if (cfg is not null) _disabled = false;
        var key = cfg?.RegistrationKey;

        // Equal keys include both being null, so a repeated null config only refreshes the
        // disabled state.
        if (key == _cfgKey)
        {
            // Same credentials. Without a live account, fall through and create it.
            if (cfg is null || _acc is not null)
            {
                // A null config keeps the stored one so the self-check can still create the
                // account with it.
                _cfg = cfg ?? _cfg;  // display name / header may still change
                if (cfg is null && _disabled && _reg != RegState.Disabled) SetReg(RegState.Disabled, "");
                return;
            }
        }

        // A config change during a call is applied once the calls are down.
        if (_calls.Count > 0)
        {
            _hasPendingCfg = true;
            _pendingCfg = cfg;
            Log.Info("sip: config change from " + source + " deferred — call in progress");
            return;
        }

        if (!_libOk)
        {
            Log.Warn("sip: config ignored, library not running");
            return;
        }

        // Softphone is OFF, or being switched OFF: keep the config and do not register.
        if (_userOff || _offAcc is not null)
        {
            if (key != _cfgKey)
                Log.Info($"sip: config from {source} stored — softphone switch is {(_userOff ? "OFF" : "finishing OFF")}, not registering");
            // A config that arrives while off still removes any live account, so no registration
            // outlives the OFF switch.
            DeleteAccount();
            _cfg = cfg;
            _cfgKey = key;
            var off = SoftphonePolicy.IdleState(_disabled, _userOff);
            // Only while the user switch is off; during an OFF still finishing, the state is left
            // to FinishOff.
            if (_userOff && _reg != off) SetReg(off, "");
            return;
        }

        _cfg = cfg;
        _cfgKey = key;

        if (cfg is null)
        {
            DeleteAccount();
            SetReg(SoftphonePolicy.IdleState(_disabled, _userOff), "");
            return;
        }

        // The current account is unregistered first; FinishOff then creates the new one with the
        // stored config.
        if (_acc is not null)
            RetireAccount("config changed: " + source);
        else
            CreateAccount(cfg, source);
    }

    private void CreateAccount(SipConfig cfg, string source)
    {
        // Create only when the retired accounts have been released; otherwise keep it pending.
        if (_retiredAccounts.Count > 0)
        {
            // Tick retries this as soon as the retired list empties.
            _createPending = source;        // try again the moment the last retired one is released
            Log.Info($"sip: account creation ({source}) waits for {_retiredAccounts.Count} retired account object(s) to be released");
            // The outage clock runs during the wait, so the watchdog alert still fires if the wait
            // drags on.
            _unregSince ??= DateTime.UtcNow;
            if (_reg != RegState.Registering) SetReg(RegState.Registering, "");
            return;
        }
        _createPending = null;
        // Empty transport means TLS. Any other value is logged and TLS is still used.
        var t = string.IsNullOrWhiteSpace(cfg.Transport) ? "tls" : cfg.Transport.Trim().ToLowerInvariant();
        // This build has one TLS transport; say so rather than silently ignoring the setting.
        if (t != "tls") Log.Warn("sip: desktop-config transport '" + t + "' — this build only opens TLS; using tls");
        var reg = $"{cfg.SipHost}:{cfg.Port}";
        // Quotes and backslashes would break the quoted display name in the From URI, so they are
        // replaced or dropped.
        var safeName = (cfg.DisplayName ?? "").Replace("\"", "'").Replace("\\", "");

        // Each config may change the codec order, so priorities are set again before the account
        // exists.
        ConfigureCodecs(cfg.Codecs);

        using var acc = new AccountConfig();
        acc.idUri = $"\"{safeName}\" <sip:{cfg.AuthUser}@{cfg.SipHost}>";
        acc.regConfig.registrarUri = $"sip:{reg};transport=tls";
        acc.regConfig.timeoutSec = 300;
        acc.regConfig.firstRetryIntervalSec = 5;
        acc.regConfig.retryIntervalSec = 30;
        acc.regConfig.randomRetryIntervalSec = 5;
        // A failed refresh must not drop calls that are in progress; the watchdog handles
        // recovery.
        acc.regConfig.dropCallsOnFail = false;
        using (var cred = new AuthCredInfo("digest", "*", cfg.AuthUser, 0, cfg.Password))
            acc.sipConfig.authCreds.Add(cred);
        acc.sipConfig.proxies.Add($"sip:{reg};transport=tls;lr");
        acc.sipConfig.transportId = _tlsTransportId;
        acc.natConfig.iceEnabled = false;
        acc.natConfig.turnEnabled = false;
        acc.natConfig.sipStunUse = pjsua_stun_use.PJSUA_STUN_USE_DISABLED;
        acc.natConfig.mediaStunUse = pjsua_stun_use.PJSUA_STUN_USE_DISABLED;
        acc.natConfig.contactRewriteUse = 0;
        acc.natConfig.viaRewriteUse = 1;
        acc.natConfig.sdpNatRewriteUse = 0;
        acc.natConfig.sipOutboundUse = 0;
        // A per-account Contact parameter, so the registrations of two account objects can be told apart.
        acc.sipConfig.contactUriParams = $";vt={Guid.NewGuid().ToString("N")[..8]}";

        // Any unrecognised or empty value falls through to mandatory SRTP.
        acc.mediaConfig.srtpUse = (cfg.Srtp ?? "").Trim().ToLowerInvariant() switch
        {
            "disabled" or "none" or "no" => pjmedia_srtp_use.PJMEDIA_SRTP_DISABLED,
            "optional"                   => pjmedia_srtp_use.PJMEDIA_SRTP_OPTIONAL,
            _                            => pjmedia_srtp_use.PJMEDIA_SRTP_MANDATORY,
        };
        acc.mediaConfig.srtpSecureSignaling = 0;

        // SDES keying only.
        acc.mediaConfig.srtpOpt.keyings.Clear();
        // The list is cleared first so SDES is the only keying offered.
        acc.mediaConfig.srtpOpt.keyings.Add(0);   // PJMEDIA_SRTP_KEYING_SDES
        acc.ipChangeConfig.shutdownTp = false;
        // An IP change neither closes the transport nor hangs calls up; IpChangeCore handles the
        // recovery.
        acc.ipChangeConfig.hangupCalls = false;

        var account = new SipAccount(this);
        try { account.create(acc, true); }
        catch (Exception ex)
        {
            // The wrapper was never installed as _acc, so it is disposed straight away; the
            // self-check retries later.
            SafeDispose(account);
            Log.Error("sip: account creation failed (" + source + ") — the self-check will try again", ex);
            SetReg(RegState.Failed, PhoneText.AccountNotCreated);
            return;
        }
        _acc = account;
        Log.Info($"sip: account created ({source}) {cfg.AuthUser}@{reg} tls srtp={acc.mediaConfig.srtpUse} realm='{cfg.Realm}'");
        // The watchdog counts from creation, so an account that never registers is kicked after 10
        // s.
        _unregSince = DateTime.UtcNow;
        SetReg(RegState.Registering, "");
    }

    private void DeleteAccount()
    {
        if (_acc is null) return;
        var old = _acc;
        _acc = null;
        try { old.shutdown(); }
        catch (Exception ex) { Log.Warn("sip: account shutdown: " + ex.Message); }
        _retiredAccounts.Add(old);   // never Dispose here — released later by ReleaseRetiredAccounts
        Log.Info("sip: account removed");
    }

    private void SetEnabledCore(bool on, string reason)
    {
        if (on)
        {
            // ON cancels an OFF that is still waiting for idle.
            if (_offWhenIdle)
            {
                _offWhenIdle = false;
                Log.Info("sip: switch ON (" + reason + ") — the pending OFF is cancelled");
            }
            if (!_userOff) return;
            _userOff = false;
            Log.Info("sip: softphone switch ON (" + reason + ")");
            // _userOff is already cleared, so InitLibrary will register once the library comes up.
            if (!_libOk) return;   // will register when the library is up
            if (_offAcc is not null)
            {
                // The old registration has not been confirmed removed yet; FinishOff registers again.
                Log.Info("sip: switch ON — waiting for the previous unregister to finish first");
                SetReg(RegState.Registering, "");
                return;
            }
            if (SoftphonePolicy.ShouldHaveAccount(_userOff, _disabled, _cfg is not null))
            { if (_acc is null) CreateAccount(_cfg!, "switch on"); }
            else SetReg(SoftphonePolicy.IdleState(_disabled, _userOff), "");
        }
        else
        {
            if (_userOff) return;
            // Every line that has not ended counts, whether ringing, held or connected.
            var busy = Lines().Count();
            if (!SoftphonePolicy.CanTurnOff(busy))
            {
                Log.Info($"sip: softphone switch OFF ({reason}) waits — {busy} line(s) in progress");
                _offWhenIdle = true;
                return;
            }
            _userOff = true;
            Log.Info("sip: softphone switch OFF (" + reason + ") — unregistering, the server will stop ringing this PC");

            // Remove the registration and keep the account object until the server confirms it (Expires: 0 + 2xx).
            _unregSince = null;
            _alert = false;
            if (_acc is not null && _libOk)
            {
                // Moving the account to _offAcc sends its further registration callbacks to the
                // retiring branch of OnRegState.
                var doomed = _acc;
                _acc = null;
                _offAcc = doomed;
                _offSince = DateTime.UtcNow;
                _offUnregSent = false;
                // Without a registration there is nothing to remove, so the account is released at
                // once.
                if (_reg is RegState.Registered or RegState.Registering)
                    TryUnregister(doomed);
                else
                    FinishOff($"not registered ({_reg})");
            }
            SetReg(SoftphonePolicy.IdleState(_disabled, _userOff), "");
        }
    }

    /// <summary>setRegistration(false) sends REGISTER Expires: 0. Only from the worker thread.</summary>
    private void TryUnregister(SipAccount a)
    {
        // _offUnregSent is only set on success; Tick and OnRegState retry when it is false.
        try { a.setRegistration(false); _offUnregSent = true; Log.Info("sip: retiring account — REGISTER Expires: 0 sent"); }
        catch (Exception ex) { Log.Info("sip: retiring account — unregister not sent yet (" + ex.Message + "), will retry"); }
    }

    /// <summary>Release the account being unregistered — on the confirmed unregister or on timeout — and register again if the softphone should be on.</summary>
    private void FinishOff(string why)
    {
        var doomed = _offAcc;
        // A second confirmation or timeout finds nothing to release.
        if (doomed is null) return;
        _offAcc = null;
        try { doomed.shutdown(); } catch (Exception ex) { Log.Warn("sip: retired account shutdown: " + ex.Message); }

        _retiredAccounts.Add(doomed);
        Log.Info("sip: retired account removed (" + why + ")");

        if (SoftphonePolicy.ShouldHaveAccount(_userOff, _disabled, _cfg is not null) && _acc is null)
        {
            Log.Info("sip: previous registration released — registering again");
            // Works even now: CreateAccount defers itself until this retired wrapper has been
            // released in Tick.
            CreateAccount(_cfg!, "switch on");   // waits for the retired accounts by itself
        }
        else if (!_userOff && _acc is null)
        {
            SetReg(SoftphonePolicy.IdleState(_disabled, _userOff), "");
        }
    }

    /// <summary>
    /// Re-register. Forced and idle: a fresh account; forced during a call: handleIpChange;
    /// otherwise a registration refresh.
    /// </summary>
    private void ReconnectCore(string reason, bool force)
    {
        if (!_libOk) return;
        // The operator's switch decides whether this PC is registered at all.
        if (_userOff)
        {
            Log.Info("sip: reconnect (" + reason + ") ignored — softphone switch is OFF");
            return;
        }
        // Wait while the previous account still unregisters.
        if (_offAcc is not null) return;
        if (_acc is null)
        {
            if (_cfg is not null) { Log.Info("sip: reconnect (" + reason + ") — recreating account"); CreateAccount(_cfg, reason); }
            return;
        }
        if (force && _calls.Count == 0) { RecreateAccount(reason); return; }

        // In a call: handleIpChange only — rebuilding the account would hang the call up.
        if (force) { IpChangeCore(reason, force: true); return; }
        Log.Info("sip: reconnect (" + reason + ") — re-register");
        try { _acc.setRegistration(true); }
        catch (Exception ex) { Log.Warn("setRegistration: " + ex.Message); }
    }

    /// <summary>
    /// Replace the account object: the current one is unregistered first, and the new one is
    /// created once that is finished. Never while the softphone switch is OFF.
    /// </summary>
    private void RecreateAccount(string why)
    {
        // One retirement at a time, and never while off or without a config.
        if (!_libOk || _userOff || _offAcc is not null || _cfg is null) return;
        Log.Warn("sip: recreating account (" + why + ")");
        if (_acc is null) { CreateAccount(_cfg, why); return; }
        RetireAccount(why);
    }

    /// <summary>Unregister the current account; the new one is created once that is finished.</summary>
    private void RetireAccount(string why)
    {
        var doomed = _acc;
        // A second retirement is refused while one is in flight, so _offAcc is never overwritten.
        if (doomed is null || _offAcc is not null) return;
        Log.Info("sip: retiring account (" + why + ")");
        _acc = null;
        _offAcc = doomed;
        _offSince = DateTime.UtcNow;
        _offUnregSent = false;
        TryUnregister(doomed);
    }

    private void NetworkChangedCore(string reason)
    {
        // The same guards as ReconnectCore: the switch, and a pending unregister, win over a
        // network change.
        if (!_libOk || _userOff || _offAcc is not null) return;
        if (_acc is null)
        {
            if (_cfg is not null && !_disabled) { Log.Info("sip: network changed (" + reason + ") — creating the account"); CreateAccount(_cfg, reason); }
            return;
        }
        Log.Info("sip: network changed (" + reason + ") — refreshing the registration");
        try { _acc.setRegistration(true); }
        catch (Exception ex) { Log.Info("sip: re-register after network change not sent (" + ex.Message + ") — the watchdog will retry"); }
    }

    private void IpChangeCore(string reason, bool force)
    {
        if (!_libOk) return;

        var now = DateTime.UtcNow;
        // Not forced: at most one transport rebuild every 5 s.
        if (!force && (now - _lastIpChange).TotalSeconds < 5) return;
        _lastIpChange = now;

        Log.Info($"sip: handleIpChange ({reason}) calls={_calls.Count}");
        try
        {
            using var ip = new IpChangeParam();
            ip.restartListener = true;
            _ep!.handleIpChange(ip);
            // The rebuilt transport needs a new registration, so the display goes back to
            // Registering until the server answers.
            if (_acc is not null && _reg != RegState.Registered) SetReg(RegState.Registering, "");
        }
        catch (Exception ex)
        {
            Log.Warn("sip: handleIpChange failed: " + ex.Message);
            // If the transport rebuild itself fails, a plain re-register is the remaining step;
            // errors from it are swallowed.
            try { _acc?.setRegistration(true); } catch { }
        }
    }

    // ---------------------------------------------------------------- events (pjsip thread)

    internal void OnTransportState(OnTransportStateParam prm)
    {
        string extra = "";
        try
        {
            var tls = prm.tlsInfo;
            if (tls is not null && !tls.isEmpty())
                extra = $" tls: established={tls.established} cipher={tls.cipherName} verifyStatus=0x{tls.verifyStatus:x} ({(tls.verifyStatus == 0 ? "cert OK" : "cert NOT verified: " + string.Join("; ", tls.verifyMsgs))})";
        }
        catch { }
        Log.Info($"sip: transport {prm.type} state={prm.state} lastError={prm.lastError}{extra}");
    }

    internal void OnRegState(SipAccount acc, int code, string reason, uint expiration, int status)
    {
        // Callbacks for the account being retired only drive the OFF flow, never the displayed
        // registration.
        if (_offAcc is not null && acc == _offAcc)
        {
            Log.Info($"sip: (retiring account) reg state code={code} reason='{reason}' expires={expiration}");
            // A 2xx with expiry 0 is the server confirming the removal.
            if (code / 100 == 2 && expiration == 0) { FinishOff("server confirmed the unregister"); return; }
            // A 2xx that still grants a registration is not a release — unregister again.
            if (code / 100 == 2) { TryUnregister(acc); return; }
            // A failed unregister clears the flag so Tick sends it again within the 8 s limit.
            _offUnregSent = false;          // the unregister itself failed — try again
            return;
        }
        // Late callbacks from a replaced account are only logged.
        if (acc != _acc) { Log.Info($"sip: (old account) reg {code} {reason}"); return; }
        bool active = false;
        try { using var info = acc.getInfo(); active = info.regIsActive; } catch { }
        Log.Info($"sip: reg state code={code} reason='{reason}' expires={expiration} status={status} active={active}");

        if (code / 100 == 2 && expiration > 0)
        {
            SetReg(RegState.Registered, "");
            return;
        }
        if (code / 100 == 2)
        {
            // The server removed our registration.
            SetReg(RegState.NoAccount, PhoneText.RegRemoved);
            if (!_userOff && !_disabled && _cfg is not null)
            {
                Log.Warn("sip: current account was unregistered unexpectedly — fresh account in 2 s");
                // The rebuild runs from Tick after 2 s, so this callback does not tear down the
                // account it is running for.
                _freshAccountAt = DateTime.UtcNow.AddSeconds(2);
                return;
            }
        }
        else
        {
            var why = code switch
            {
                401 or 403 => PhoneText.AuthFailed,
                408 => PhoneText.NoReply,
                503 => PhoneText.Unavailable,
                0 or 500 or 502 when status != 0 => PhoneText.NetworkError,
                _ => $"{code} {reason}".Trim(),
            };
            SetReg(RegState.Failed, why);
        }
    }

    internal void OnIncomingCall(SipAccount acc, int callId, string? invite)
    {
        // Line ids only grow, so a new call never reuses an old line's id.
        var d = new LineData { LineId = _nextLineId++, CallId = callId, Dir = CallDir.In, State = LineState.Ringing };
        var call = new SipCall(this, acc, callId, d);
        string remote = "";
        try { using var info = call.getInfo(); remote = info.remoteUri; } catch { }
        (d.Number, d.Display, d.Phone) = SipText.ParseRemote(remote);
        d.CallHeader = SipText.HeaderValue(invite, _cfg?.CallHeader ?? SipConfig.DefaultCallHeader);

        // Registered before the first reply goes out, so pjsip's events for it find the line.
        _calls[callId] = call;

        // off: reject as temporarily unavailable
        if (_userOff || (_offAcc is not null && acc == _offAcc))
        {
            Log.Info($"sip: INCOMING call id={callId} from='{remote}' while softphone switch is OFF -> 480");
            d.Ended = true;
            // Marked ended before the reject, so Lines() and the snapshot never show it. The
            // wrapper stays in _calls until its DISCONNECTED state.
            try { using var p = new CallOpParam { statusCode = pjsip_status_code.PJSIP_SC_TEMPORARILY_UNAVAILABLE }; call.hangup(p); }
            catch (Exception ex) { Log.Warn("sip: 480 reject failed: " + ex.Message); }
            return;
        }

        // The new call is already in _calls, so it is left out of the count. With three live
        // lines, a fourth call gets 486.
        var busy = Lines().Count(c => !ReferenceEquals(c, call)) >= MaxLines;
        Log.Info($"sip: INCOMING call id={callId} line={d.LineId} from='{remote}' phone={d.Phone ?? "-"} " +
                 $"call={d.CallHeader ?? "-"}" + (busy ? " -> 486 (all lines busy)" : ""));

        if (busy)
        {
            d.Ended = true;
            try { using var p = new CallOpParam { statusCode = pjsip_status_code.PJSIP_SC_BUSY_HERE }; call.hangup(p); }
            catch (Exception ex) { Log.Warn("sip: busy reject failed: " + ex.Message); }
            return;
        }

        // 180 Ringing only; the answer comes later from AnswerCore.
        try { using var p = new CallOpParam { statusCode = pjsip_status_code.PJSIP_SC_RINGING }; call.answer(p); }
        catch (Exception ex) { Log.Warn("sip: 180 failed: " + ex.Message); }

        Publish();
        RaiseEvent(new SipEvent(SipEventKind.IncomingCall, d.ToInfo(), ""));
    }

    private void RaiseEvent(SipEvent e)
    {
        try { Event?.Invoke(e); }
        catch (Exception ex) { Log.Error("sip: Event handler failed", ex); }
    }

    internal void OnCallState(SipCall call, string? receivedMessage)
    {
        var d = call.Line;
        pjsip_inv_state state;
        string reason; int code;
        using (var info = call.getInfo())
        {
            state = info.state;
            reason = info.lastReason ?? "";
            code = (int)info.lastStatusCode;
            // An outgoing call may get its id only from the first state callback.
            if (d.CallId < 0) d.CallId = info.id;
        }

        // An outgoing call learns its call header from a response.
        if (d.CallHeader is null && receivedMessage is not null)
        {
            d.CallHeader = SipText.HeaderValue(receivedMessage, _cfg?.CallHeader ?? SipConfig.DefaultCallHeader);
            if (d.CallHeader is not null) Log.Info($"sip: call {d.CallId} line={d.LineId} call id {d.CallHeader} (from a response)");
        }
        Log.Info($"sip: call {d.CallId} line={d.LineId} state={state} last={code} {reason}");

        switch (state)
        {
            case pjsip_inv_state.PJSIP_INV_STATE_CALLING:
            case pjsip_inv_state.PJSIP_INV_STATE_EARLY:
                // Incoming calls stay Ringing through the early states; only outgoing ones show
                // Calling with the provisional reason.
                if (d.Dir == CallDir.Out) { d.State = LineState.Calling; d.Reason = $"{code} {reason}".Trim(); }
                break;
            case pjsip_inv_state.PJSIP_INV_STATE_CONNECTING:
                d.State = LineState.Connecting;
                break;
            case pjsip_inv_state.PJSIP_INV_STATE_CONFIRMED:
                // A held call stays Held when a re-INVITE confirms; the media callback decides
                // hold.
                if (d.State != LineState.Held) d.State = LineState.Connected;
                d.ConnectedUtc ??= DateTime.UtcNow;
                d.Reason = "";
                if (!d.AnsweredRaised)
                {
                    d.AnsweredRaised = true;
                    Publish();
                    RaiseEvent(new SipEvent(SipEventKind.Answered, d.ToInfo(), "remote"));
                    // Publish has already run, so the shared Publish at the end is skipped.
                    return;
                }
                break;
            case pjsip_inv_state.PJSIP_INV_STATE_DISCONNECTED:
                d.Ended = true;
                d.Reason = $"{code} {reason}".Trim();
                // An attended transfer whose REFER was accepted counts as done when the caller's
                // leg ends.
                if (d.Transferring && d.XferAccepted)
                {
                    d.Transferring = false;
                    RaiseEvent(new SipEvent(SipEventKind.TransferDone, d.ToInfo(), "attended"));
                }
                // Removed before the events are raised, so handlers see the line gone from the
                // snapshot.
                _calls.Remove(d.CallId);
                _disposeQueue.Add((call, DateTime.UtcNow));  // disposed once this callback has returned
                UnlinkConsult(d);
                // Mute is global; it resets when the last call ends so the next call starts
                // unmuted.
                if (_calls.Count == 0 && _muted) _muted = false;
                Publish();
                RaiseEvent(new SipEvent(SipEventKind.CallEnded, d.ToInfo(), d.Reason));
                return;
        }
        Publish();
    }

    /// <summary>
    /// Unlink the other leg of a consultation when one of the two ends: a surviving consultation
    /// leg goes on as an ordinary call, a surviving caller loses its consultation link.
    /// </summary>
    private void UnlinkConsult(LineData ended)
    {
        // A consultation leg that outlives its caller becomes an ordinary call.
        if (ended.ConsultLine is int consultId && FindAny(consultId) is { } leg)
        {
            leg.Line.Consult = false;
            leg.Line.ConsultOf = null;
            Log.Info($"sip: line {ended.LineId} ended — its consultation leg {consultId} goes on as a call");
        }
        if (ended.ConsultOf is int holderId && FindAny(holderId) is { } holder)
        {
            holder.Line.ConsultLine = null;
            Log.Info($"sip: consultation leg {ended.LineId} ended — line {holderId} stays as it is ({holder.Line.State})");
        }
    }

    internal void OnCallMediaState(SipCall call)
    {
        var d = call.Line;
        bool connected = false;
        try
        {
            using var info = call.getInfo();
            for (int i = 0; i < info.media.Count; i++)
            {
                var m = info.media[i];
                if (m.type != pjmedia_type.PJMEDIA_TYPE_AUDIO) continue;
                var status = m.status;
                Log.Info($"sip: call {d.CallId} media[{i}] status={status} dir={m.dir}");

                // Remote hold still carries audio both ways in the bridge, so it is wired like an
                // active stream.
                if (status == pjsua_call_media_status.PJSUA_CALL_MEDIA_ACTIVE || status == pjsua_call_media_status.PJSUA_CALL_MEDIA_REMOTE_HOLD)
                {
                    connected = true;
                    d.RemoteHold = status == pjsua_call_media_status.PJSUA_CALL_MEDIA_REMOTE_HOLD;
                    if (d.State == LineState.Held) d.State = LineState.Connected;
                    // A confirmed media state ends a pending hold request.
                    d.HoldWanted = false;
                    if (!ConnectCallAudio(call, i))
                    {
                        Log.Warn($"sip: call {d.CallId}: audio not connected — reopening the sound device and retrying");
                        RefreshAudioCore("media-retry", forceReopen: true);
                        // One retry after reopening the device; if it fails again, the operator is
                        // told.
                        if (!ConnectCallAudio(call, i))
                            RaiseEvent(new SipEvent(SipEventKind.Error, d.ToInfo(), PhoneText.AudioNotConnected));
                    }
                }
                else if (status == pjsua_call_media_status.PJSUA_CALL_MEDIA_LOCAL_HOLD)
                {
                    d.State = LineState.Held;
                    d.RemoteHold = false;
                }
            }
        }
        catch (Exception ex) { Log.Error($"sip: call {d.CallId} media state failed", ex); }
        finally
        {
            // Media is up, so an answered call no longer shows as connecting.
            if (connected && d.State == LineState.Connecting) d.State = LineState.Connected;
            Publish();
        }
    }

    /// <summary>Wire one call's audio stream to the playback device and, unless muted, the capture device to the call. SIP thread only.</summary>
    private bool ConnectCallAudio(SipCall call, int mediaIndex)
    {
        try
        {
            var dev  = _ep!.audDevManager();
            using var m = call.getAudioMedia(mediaIndex);
            m.startTransmit(dev.getPlaybackDevMedia());
            // Both mute flags are checked, so reconnecting media never unmutes a muted call.
            if (call.Line.Muted || _muted)
                dev.getCaptureDevMedia().stopTransmit(m);
            else
                dev.getCaptureDevMedia().startTransmit(m);   // capture -> call
            return true;
        }
        catch (Exception ex)
        {
            Log.Warn($"sip: call {call.Line.CallId}: connecting audio failed: {ex.Message}");
            return false;
        }
    }

    internal void OnTransferStatus(SipCall call, int code, string reason, bool final)
    {
        var d = call.Line;
        Log.Info($"sip: call {d.CallId} line={d.LineId} transfer status {code} {reason} final={final}");
        // Provisional non-2xx NOTIFYs are ignored; a provisional 2xx matters only for attended
        // transfers.
        if (!final && code / 100 != 2) return;
        if (!d.Transferring) return;

        // An attended transfer is only accepted here; it completes when the call ends.
        if (code / 100 == 2 && !final && d.XferAttended)
        {
            d.XferAccepted = true;
            return;
        }

        d.Transferring = false;
        if (code / 100 == 2)
        {
            d.Reason = $"{code} {reason}".Trim();
            // The leg id is read before the caller is hung up, since UnlinkConsult clears it when
            // the caller ends.
            int? consultId = d.XferAttended ? d.ConsultLine : null;
            RaiseEvent(new SipEvent(SipEventKind.TransferDone, d.ToInfo(), d.XferAttended ? "attended" : "blind"));
            // Closing marks the line as ending on purpose; the BYE here finishes our side once the
            // transfer succeeded.
            if (!d.Ended) { d.Closing = true; try { using var p = new CallOpParam(); call.hangup(p); } catch (Exception ex) { Log.Warn("hangup after transfer: " + ex.Message); } }
            // When the transfer succeeds the consultation leg is over too.
            if (consultId is { } cid && FindAny(cid) is { } cleg && cleg.Line is { Ended: false })
            {
                cleg.Line.Closing = true;
                try { using var p = new CallOpParam(); cleg.hangup(p); } catch (Exception ex) { Log.Warn("hangup of the consultation leg after transfer: " + ex.Message); }
            }
        }
        else
        {
            d.Reason = $"{code} {reason}".Trim();
            RaiseEvent(new SipEvent(SipEventKind.TransferFailed, d.ToInfo(), PhoneText.TransferFailed(d.Reason)));
            Publish();
        }
    }

    // ---------------------------------------------------------------- commands (SIP thread)

    private SipCall? Find(int lineId) => Lines().FirstOrDefault(c => c.Line.LineId == lineId);

    /// <summary>Any call by line id, including one that has already ended.</summary>
    private SipCall? FindAny(int lineId) => _calls.Values.FirstOrDefault(c => c.Line.LineId == lineId);

    private void AnswerCore(int lineId, string via)
    {
        var cl = Find(lineId);
        if (cl is null || cl.Line.State != LineState.Ringing) return;
        // Other connected calls go on hold first, so the operator is never in two live calls at
        // once.
        HoldOthers(cl);
        try
        {
            using var p = new CallOpParam { statusCode = pjsip_status_code.PJSIP_SC_OK };
            cl.answer(p);
            cl.Line.State = LineState.Connecting;
            // Set here so the CONFIRMED state does not raise a second Answered event.
            cl.Line.AnsweredRaised = true;
            Log.Info($"sip: ANSWER line={lineId} call={cl.Line.CallId} phone={cl.Line.Phone ?? cl.Line.Number} via={via}");
            Publish();
            RaiseEvent(new SipEvent(SipEventKind.Answered, cl.Line.ToInfo(), via));
        }
        catch (Exception ex)
        {
            Log.Error("sip: answer failed", ex);
            RaiseEvent(new SipEvent(SipEventKind.Error, cl.Line.ToInfo(), PhoneText.AnswerFailed(ex.Message)));
        }
    }

    /// <summary>Put every other connected call on hold.</summary>
    private void HoldOthers(SipCall? except)
    {
        foreach (var c in Lines().ToList())
        {
            // Calls that are closing, not connected, or already asked to hold are skipped.
            if (ReferenceEquals(c, except) || c.Line.Closing || c.Line.State != LineState.Connected || c.Line.HoldWanted) continue;
            try
            {
                using var p = new CallOpParam(true);
                c.setHold(p);
                // Intent only; the Held state follows the media callback.
                c.Line.HoldWanted = true;
                Log.Info($"sip: auto-hold line={c.Line.LineId}");
            }
            catch (Exception ex) { Log.Warn($"sip: auto-hold line={c.Line.LineId} failed: {ex.Message}"); }
        }
    }

    private void HangupCore(int lineId, string why)
    {
        var cl = Find(lineId);
        if (cl is null) return;
        try
        {
            using var p = new CallOpParam();
            // A ringing incoming call is declined with 486 Busy Here.
            if (cl.Line.Dir == CallDir.In && cl.Line.State == LineState.Ringing) p.statusCode = pjsip_status_code.PJSIP_SC_BUSY_HERE;
            cl.Line.Closing = true;
            cl.hangup(p);
            Log.Info($"sip: HANGUP ({why}) line={lineId} call={cl.Line.CallId} state={cl.Line.State}");
        }
        catch (Exception ex) { Log.Warn($"sip: hangup line={lineId} failed: {ex.Message}"); }
    }

    private void ToggleHoldCore(int lineId)
    {
        var cl = Find(lineId);
        if (cl is null) return;
        try
        {
            if (cl.Line.State == LineState.Held) Resume(cl);
            else if (cl.Line.State == LineState.Connected)
            {
                using var p = new CallOpParam(true);
                cl.setHold(p);
                // Intent only; the state follows the media event.
                cl.Line.HoldWanted = true;
                Log.Info($"sip: HOLD line={lineId}");
            }
        }
        catch (Exception ex) { Log.Warn($"sip: hold/resume line={lineId} failed: {ex.Message}"); RaiseEvent(new SipEvent(SipEventKind.Error, cl.Line.ToInfo(), PhoneText.HoldFailed(ex.Message))); }
    }

    private void ToggleMuteCore()
    {
        // The flag flips first, so ConnectCallAudio for later calls uses the new state.
        _muted = !_muted;
        var dev = _ep!.audDevManager();
        foreach (var cl in Lines())
        {
            cl.Line.Muted = _muted;
            // Only calls that may have media get the bridge changed; all lines keep the flag.
            if (cl.Line.State is LineState.Connecting or LineState.Connected)
            {
                try
                {
                    using var info = cl.getInfo();
                    for (int i = 0; i < info.media.Count; i++)
                    {
                        var m = info.media[i];
                        if (m.type != pjmedia_type.PJMEDIA_TYPE_AUDIO) continue;
                        if (m.status is pjsua_call_media_status.PJSUA_CALL_MEDIA_ACTIVE or pjsua_call_media_status.PJSUA_CALL_MEDIA_REMOTE_HOLD)
                        {
                            using var am = cl.getAudioMedia(i);
                            if (_muted) dev.getCaptureDevMedia().stopTransmit(am);
                            else dev.getCaptureDevMedia().startTransmit(am);
                        }
                    }
                }
                catch (Exception ex) { Log.Warn("sip: mute failed: " + ex.Message); }
            }
        }
        Log.Info("sip: mute=" + _muted);
        Publish();
    }

    private void DtmfCore(int lineId, string digit)
    {
        var cl = Find(lineId);
        if (cl is null || cl.Line.State != LineState.Connected) return;
        // Only 0-9, *, # and A-D survive; anything else is dropped, and an empty result sends
        // nothing.
        var s = new string((digit ?? "").ToUpperInvariant().Where(c => char.IsDigit(c) || c is '#' or '*' or 'A' or 'B' or 'C' or 'D').ToArray());
        if (s.Length == 0) return;
        try { cl.dialDtmf(s); Log.Info($"sip: DTMF '{s}' line={lineId}"); }
        catch (Exception ex) { Log.Warn("sip: dtmf failed: " + ex.Message); }
    }

    private void BlindTransferCore(int lineId, string rawTarget)
    {
        var cl = Find(lineId);
        if (cl is null || _cfg is null || cl.Line.State is not (LineState.Connected or LineState.Held))
        { RaiseEvent(new SipEvent(SipEventKind.TransferFailed, cl?.Line.ToInfo(), PhoneText.TransferNoCall)); return; }
        if (!_cfg.BlindTransfer) { RaiseEvent(new SipEvent(SipEventKind.TransferFailed, cl.Line.ToInfo(), PhoneText.TransferOff)); return; }
        var target = SipText.TransferTarget(rawTarget, _cfg.QueuePrefix);
        if (target is null) { RaiseEvent(new SipEvent(SipEventKind.TransferFailed, cl.Line.ToInfo(), PhoneText.TransferBadTarget)); return; }
        Refer(cl, target);
    }

    private void Refer(SipCall call, string target)
    {
        try
        {
            using var p = new CallOpParam(true);
            // Only the user part of the target is used; the host is always the configured SIP
            // host.
            string uri = "sip:" + SipText.UserPart(target) + "@" + _cfg!.SipHost;
            call.Line.Transferring = true;
            call.Line.XferAttended = false;
            call.Line.XferAccepted = false;
            call.xfer(uri, p);
            Log.Info($"sip: TRANSFER (blind) line={call.Line.LineId} -> {uri}");
            Publish();
        }
        catch (Exception ex)
        {
            call.Line.Transferring = false;
            Log.Warn("sip: transfer failed: " + ex.Message);
            RaiseEvent(new SipEvent(SipEventKind.TransferFailed, call.Line.ToInfo(), PhoneText.TransferFailed(ex.Message)));
        }
    }

    /// <summary>Start a consultation: the caller is held and a new leg is dialled to the target, with the same checks as the blind transfer.</summary>
    private void StartConsultCore(int lineId, string rawTarget)
    {
        var cl = Find(lineId);
        // A line that is itself a consultation leg cannot start another.
        if (cl is null || _cfg is null || cl.Line.Consult || cl.Line.State is not (LineState.Connected or LineState.Held))
        { RaiseEvent(new SipEvent(SipEventKind.TransferFailed, cl?.Line.ToInfo(), PhoneText.TransferNoCall)); return; }
        if (!_cfg.AttendedTransfer) { RaiseEvent(new SipEvent(SipEventKind.TransferFailed, cl.Line.ToInfo(), PhoneText.TransferOff)); return; }
        var target = SipText.TransferTarget(rawTarget, _cfg.QueuePrefix);
        if (target is null) { RaiseEvent(new SipEvent(SipEventKind.TransferFailed, cl.Line.ToInfo(), PhoneText.TransferBadTarget)); return; }
        // one consultation leg at a time
        if (cl.Line.ConsultLine is int open && Find(open) is not null)
        { Log.Info($"sip: CONSULT line={lineId} already has leg {open}"); return; }

        // The caller is held first.
        if (cl.Line.State == LineState.Connected && !cl.Line.HoldWanted)
        {
            // If the caller cannot be held, the consultation is abandoned, so the caller never
            // hears the new leg.
            try { using var p = new CallOpParam(true); cl.setHold(p); cl.Line.HoldWanted = true; }
            catch (Exception ex) { Log.Warn($"sip: consult: hold line={lineId} failed: {ex.Message}"); RaiseEvent(new SipEvent(SipEventKind.Error, cl.Line.ToInfo(), PhoneText.HoldFailed(ex.Message))); return; }
        }
        Log.Info($"sip: CONSULT line={lineId} -> {target}");
        // The target was already checked by TransferTarget, so DialCore skips DialTarget for it.
        DialCore(target, consultOf: cl);
    }

    /// <summary>Attended transfer. An answered leg becomes the <c>Replaces</c> target of a REFER on the caller; a leg still calling is dropped and the caller is transferred blind to its number.</summary>
    private void CompleteConsultCore(int lineId)
    {
        var (caller, leg) = ConsultPair(lineId);
        if (caller is null || leg is null || _cfg is null)
        { RaiseEvent(new SipEvent(SipEventKind.TransferFailed, Find(lineId)?.Line.ToInfo(), PhoneText.ConsultNone)); return; }

        // An unanswered leg cannot be the target of Replaces, so the caller is sent blind to the
        // same number instead.
        if (leg.Line.State == LineState.Calling)
        {
            Log.Info($"sip: CONSULT complete line={caller.Line.LineId}: leg {leg.Line.LineId} not answered yet — blind to {leg.Line.Number}");
            var target = leg.Line.Number;
            leg.Line.Closing = true;
            try { using var hp = new CallOpParam(); leg.hangup(hp); } catch (Exception ex) { Log.Warn("sip: dropping the ringing consultation leg: " + ex.Message); }
            Refer(caller, target);
            return;
        }

        try
        {
            using var p = new CallOpParam(true);
            caller.Line.Transferring = true;
            caller.Line.XferAttended = true;
            caller.Line.XferAccepted = false;
            caller.xferReplaces(leg, p);
            Log.Info($"sip: TRANSFER (attended) line={caller.Line.LineId} -> leg {leg.Line.LineId} ({leg.Line.Number})");
            Publish();
        }
        catch (Exception ex)
        {
            caller.Line.Transferring = false;
            Log.Warn("sip: attended transfer failed: " + ex.Message);
            RaiseEvent(new SipEvent(SipEventKind.TransferFailed, caller.Line.ToInfo(), PhoneText.TransferFailed(ex.Message)));
        }
    }

    /// <summary>Cancel a consultation: hang up the consultation leg and take the caller off hold.</summary>
    private void CancelConsultCore(int lineId)
    {
        var (caller, leg) = ConsultPair(lineId);
        if (caller is null) { RaiseEvent(new SipEvent(SipEventKind.Error, Find(lineId)?.Line.ToInfo(), PhoneText.ConsultNone)); return; }
        Log.Info($"sip: CONSULT cancel line={caller.Line.LineId} leg={leg?.Line.LineId.ToString() ?? "-"}");
        if (leg is not null)
        {
            leg.Line.Closing = true;
            try { using var p = new CallOpParam(); leg.hangup(p); } catch (Exception ex) { Log.Warn("sip: consultation hangup failed: " + ex.Message); }
        }
        // A pending hold request is also reversed, not just a confirmed hold.
        if (caller.Line.State == LineState.Held || caller.Line.HoldWanted) Resume(caller);
    }

    /// <summary>Either end of a consultation pair, given the line the operator pressed the button on.</summary>
    private (SipCall? Caller, SipCall? Leg) ConsultPair(int lineId)
    {
        var cl = Find(lineId);
        if (cl is null) return (null, null);
        // Pressed on the leg: its caller is found through ConsultOf.
        if (cl.Line.Consult) return (cl.Line.ConsultOf is int of ? Find(of) : null, cl);
        return (cl, cl.Line.ConsultLine is int leg ? Find(leg) : null);
    }

    /// <summary>Re-INVITE with the unhold flag: every other call is put on hold first, so the
    /// operator never ends up in two live calls at once.</summary>
    private void Resume(SipCall call)
    {
        try
        {
            // Other calls are held before this one resumes, so only one call is ever live.
            HoldOthers(call);
            using var p = new CallOpParam(true);
            p.opt.flag = (uint)pjsua_call_flag.PJSUA_CALL_UNHOLD;
            call.reinvite(p);
            Log.Info($"sip: RESUME line={call.Line.LineId}");
        }
        catch (Exception ex)
        {
            Log.Warn($"sip: resume line={call.Line.LineId} failed: {ex.Message}");
            RaiseEvent(new SipEvent(SipEventKind.Error, call.Line.ToInfo(), PhoneText.HoldFailed(ex.Message)));
        }
    }

    /// <summary>Place an outgoing call, optionally as the consultation leg of <paramref name="consultOf"/>.</summary>
    private void DialCore(string number, SipCall? consultOf = null)
    {
        if (_acc is null || _cfg is null)
        { RaiseEvent(new SipEvent(SipEventKind.Error, null, _userOff ? PhoneText.PhoneOff : PhoneText.NotConnected)); return; }
        // A null target from DialTarget ends the dial silently.
        var target = consultOf is null ? SipText.DialTarget(number) : number;  // consult target is already checked
        if (target is null) return;
        // The limit counts every line that has not ended, including ringing and held ones.
        if (Lines().Count() >= MaxLines) { RaiseEvent(new SipEvent(SipEventKind.Error, null, PhoneText.AllLinesBusy)); return; }
        HoldOthers(null);             // the new call gets the line

        var d = new LineData { LineId = _nextLineId++, Dir = CallDir.Out, State = LineState.Calling, Number = target };
        d.Phone = SipText.PhoneOf(target);
        if (consultOf is not null) { d.Consult = true; d.ConsultOf = consultOf.Line.LineId; }
        var call = new SipCall(this, _acc, d);
        try
        {
            using var p = new CallOpParam(true);
            call.makeCall("sip:" + SipText.UserPart(target) + "@" + _cfg.SipHost, p);
            // CallId is known only after makeCall; the wrapper is keyed by it in _calls.
            d.CallId = call.getId();
            d.Muted = _muted;
            // A call can end synchronously inside makeCall; then it is not registered.
            if (!d.Ended) _calls[d.CallId] = call;
            // The caller is linked only once the leg is really up.
            if (consultOf is not null && !d.Ended) consultOf.Line.ConsultLine = d.LineId;
            Log.Info($"sip: DIAL '{number}' -> {target} line={d.LineId} call={d.CallId}{(consultOf is null ? "" : $" consult-of={consultOf.Line.LineId}")}");
            Publish();
        }
        catch (Exception ex)
        {
            Log.Warn("sip: makeCall failed: " + ex.Message);
            // This wrapper was never registered, so it is released here.
            SafeDispose(call);
            RaiseEvent(new SipEvent(SipEventKind.Error, null, PhoneText.DialFailed(ex.Message)));
        }
    }

    // ---------------------------------------------------------------- audio devices (SIP thread)

    /// <summary>Apply the echo canceller setting to the sound device.</summary>
    private void ApplyEchoCanceller()
    {
        if (!_libOk) return;
        try
        {
            // Same values as at init: a 200 ms WebRTC tail, or zeros when off.
            _ep!.audDevManager().setEcOptions((uint)(_audioPrefs.EchoCanceller ? EcTailMs : 0), _audioPrefs.EchoCanceller ? EcWebRtc : 0u);
            Log.Info("sip: echo canceller " + (_audioPrefs.EchoCanceller ? "ON (WebRTC, 200 ms)" : "OFF"));
        }
        catch (Exception ex) { Log.Warn("sip: setEcOptions failed: " + ex.Message); }
    }

    /// <summary>Enumerate devices, choose the active pair, and reopen only if asked or if the device set changed.</summary>
    private void RefreshAudioCore(string reason, bool forceReopen)
    {
        if (!_libOk) return;
        var amgr = _ep!.audDevManager();

        // force null sound device
        if (_forceNullSound)
        {
            // The null device is set once; later refreshes only publish the empty snapshot again.
            if (!_nullSound)
                try { amgr.setNullDev(); _nullSound = true; Log.Info("sip: audio (" + reason + "): null sound device (asked for)"); }
                catch (Exception ex) { Log.Warn("sip: null sound device failed: " + ex.Message); }
            _audio = AudioSnapshot.Empty with { NoMic = true, NoSpeaker = true };
            Publish();
            return;
        }

        try { amgr.refreshDevs(); } catch (Exception ex) { Log.Warn("sip: refreshDevs failed: " + ex.Message); }

        var caps = new List<(int idx, string name)>();
        var plays = new List<(int idx, string name)>();
        try
        {
            using var info = amgr.enumDev2();
            for (int i = 0; i < info.Count; i++)
            {
                var d = info[i];
                var name = d.name ?? "";
                // Mapper entries are skipped so only physical devices are listed and picked.
                if (IsMapper(name)) continue;
                if (d.inputCount > 0) caps.Add((i, name));
                if (d.outputCount > 0) plays.Add((i, name));
            }
        }
        catch (Exception ex) { Log.Warn("sip: enumDev2 failed: " + ex.Message); }

        caps = Labelled(caps);
        plays = Labelled(plays);

        // Both pjsip indices and labels go into the signature, so a device that moves index also
        // counts as a change and forces a reopen.
        var sig = string.Join("|", caps.Select(c => "c" + c.idx + c.name))
                + "#"
                + string.Join("|", plays.Select(p => "p" + p.idx + p.name));
        var devicesChanged = sig != _devSignature;
        _devSignature = sig;

        var plan = AudioPlanner.Plan(
            _audioPrefs.Capture, _audioPrefs.Playback,
            caps.Select(c => c.name).ToList(), plays.Select(p => p.name).ToList());

        // -1 and -2 stand for the Windows default capture and playback; they are used when the
        // preference does not resolve.
        var capIdx = Pick(caps, plan.CaptureLabel, -1);
        var playIdx = Pick(plays, plan.PlaybackLabel, -2);
        var noMic = caps.Count == 0;
        var noSpk = plays.Count == 0;

        var reopen = forceReopen || devicesChanged;

        var problem = OpenSound(capIdx, playIdx, noMic, noSpk, reopen, out var usedCap, out var usedPlay);
        // The Windows endpoint is kept only when the requested capture device actually opened, so
        // the mute check never touches a fallback device.
        _captureEndpointId = problem.Length == 0 && usedCap == capIdx ? plan.CaptureEndpointId : null;
        // A privacy block overrides any other problem text.
        if (!noMic && AudioEndpoints.MicrophoneBlockedByPrivacy()) problem = PhoneText.MicBlocked;
        Log.Info($"sip: audio ({reason}): capture={Describe(caps, usedCap, noMic)} playback={Describe(plays, usedPlay, noSpk)} " +
                 $"mode={(noMic ? "speaker-only" : "normal")} reopen={reopen} open={!_nullSound && PjNative.absgo_snd_is_active() != 0} " +
                 $"note='{plan.Note}' problem='{problem}' " +
                 $"[caps: {string.Join(", ", caps.Select(c => c.name))}] [plays: {string.Join(", ", plays.Select(p => p.name))}]");

        _audio = new AudioSnapshot(
            caps.Select(c => c.name).ToList(), plays.Select(p => p.name).ToList(),
            _audioPrefs.Capture, _audioPrefs.Playback, noMic, noSpk, _audioPrefs.EchoCanceller)
        { ActiveCapture = NameOf(caps, usedCap), ActivePlayback = NameOf(plays, usedPlay), Note = plan.Note, Problem = problem };
        Publish();

        // Report a problem once per distinct reason.
        if (problem.Length > 0 && problem != _audioProblem) RaiseEvent(new SipEvent(SipEventKind.Error, null, problem));
        // Storing the problem, even an empty one, lets the same problem be reported again after it
        // once cleared.
        _audioProblem = problem;

        // After a reopen during calls, apply the mute state again.
        if (reopen && _calls.Count > 0 && _muted)
        {
            // Clearing the flag first makes ToggleMuteCore flip it back to true and stop capture
            // on every call again after the reopen.
            _muted = false;
            ToggleMuteCore();
        }
    }

    /// <summary>Open the device pair, falling back to the Windows defaults and then to speaker-only; the null device when nothing opens.</summary>
    private string OpenSound(int capIdx, int playIdx, bool noMic, bool noSpk, bool reopen, out int usedCap, out int usedPlay)
    {
        usedCap = -1; usedPlay = -2;
        var amgr = _ep!.audDevManager();

        // No microphone and no speaker: nothing to open.
        if (noMic && noSpk)
        {
            // With no devices at all, nothing is reported; the snapshot shows both missing.
            try { amgr.setNullDev(); _nullSound = true; } catch (Exception ex) { Log.Warn("sip: null sound device failed: " + ex.Message); }
            return "";
        }

        // Up to three tries: the chosen pair, then the Windows defaults, then the defaults in the
        // mode used without a microphone. Mode 1 is the speaker-only mode in the log.
        var tries = new List<(int cap, int play, uint mode, string note)> { (noMic ? -1 : capIdx, noSpk ? -2 : playIdx, noMic ? 1u : 0u, "") };
        // The default pair is only added when the first try was not already the defaults.
        if ((!noMic && capIdx != -1) || (!noSpk && playIdx != -2))
            tries.Add((-1, -2, noMic ? 1u : 0u, PhoneText.DeviceFallback));
        if (!noMic) tries.Add((-1, -2, 1u, PhoneText.MicNotOpened));

        for (int i = 0; i < tries.Count; i++)
        {
            var (cap, play, mode, note) = tries[i];
            try
            {
                // The null device is left before a real device is tried.
                if (_nullSound) { try { amgr.setNoDev(); } catch (Exception ex) { Log.Warn("sip: leaving the null sound device: " + ex.Message); } _nullSound = false; }
                // Fallback tries always ask for a reopen, since the previous try may have left the
                // device half open.
                var rc = PjNative.absgo_snd_set(cap, play, mode, reopen || i > 0 ? 1 : 0);
                // Success needs both a zero status and the device really running.
                if (rc == 0 && EnsureSoundOpen())
                {
                    usedCap = cap; usedPlay = play;
                    if (i > 0) Log.Warn($"sip: sound device fallback {i} in use (capture={cap} playback={play} mode={mode})");
                    return note;
                }
                Log.Warn($"sip: sound device capture={cap} playback={play} mode={mode} did not open (status={rc})");
            }
            catch (Exception ex) { Log.Warn($"sip: sound device capture={cap} playback={play} failed: {ex.Message}"); }
        }

        // When every try fails, the null device keeps calls possible without sound.
        try { amgr.setNullDev(); _nullSound = true; } catch (Exception ex) { Log.Warn("sip: null sound device failed: " + ex.Message); }
        return PhoneText.NoSound;
    }

    /// <summary>
    /// Open the sound device if it is not open, by connecting a silent tone generator to the
    /// playback device, and report whether it is open.
    /// </summary>
    private bool EnsureSoundOpen()
    {
        try
        {
            if (_warmTone is null)
            {
                var t = new pjsua2.ToneGenerator();
                // The tone generator runs at the 16 kHz conference clock; it is created once and
                // kept for reuse.
                t.createToneGenerator(16000, 1); // a port to start the device from
                _warmTone = t;
            }
            _warmTone.startTransmit(_ep!.audDevManager().getPlaybackDevMedia());   // pulls the sound device open
            // The tone connection alone proves nothing; the native flag reports whether the device
            // really runs.
            return PjNative.absgo_snd_is_active() != 0;
        }
        catch (Exception ex)
        {
            Log.Warn("sip: the sound device did not open: " + ex.Message);
            return false;
        }
    }

    // ----------------------------------------------------------------- device labels

    private static string? NameOf(List<(int idx, string name)> list, int idx)
    {
        foreach (var (i, n) in list) if (i == idx) return n;
        return null;
    }

    // The Wave/Sound mapper pseudo-devices point at some other physical device.
    private static bool IsMapper(string name)
        => name.IndexOf("Wave mapper", StringComparison.OrdinalIgnoreCase) >= 0
        || name.IndexOf("Microsoft Sound Mapper", StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>Replace each device name by its display label.</summary>
    private static List<(int idx, string name)> Labelled(List<(int idx, string name)> list)
    {
        var labels = DeviceNames.Label(list.Select(d => d.name).ToList());
        // The labels list is index-aligned with the input, so each pjsip index keeps its own
        // label.
        return list.Select((d, i) => (d.idx, labels[i])).ToList();
    }

    private static int Pick(List<(int idx, string name)> list, string? wanted, int fallback)
    {
        var i = DeviceNames.Resolve(list.Select(d => d.name).ToList(), wanted);
        // Resolve returns a position in the list, which is mapped back to the pjsip device index.
        return i >= 0 ? list[i].idx : fallback;
    }

    private static string Describe(List<(int idx, string name)> list, int idx, bool none)
        => none ? "(none)" : idx >= 0 ? $"#{idx} {list.FirstOrDefault(d => d.idx == idx).name}" : "(Windows default)";

    // ----------------------------------------------------------------- state

    private void SetReg(RegState s, string detail)
    {
        // The change time moves only on a real state change, not on a new detail.
        if (_reg != s) _regChanged = DateTime.UtcNow;
        _reg = s;
        _regDetail = detail;
        Publish();
    }

    /// <summary>Build an immutable snapshot and raise <see cref="Changed"/>. Worker thread only.</summary>
    private void Publish()
    {
        // Ended lines are left out and the rest are ordered by line id, so the UI order is stable.
        var lines = _calls.Values.Where(c => !c.Line.Ended)
                         .Select(c => c.Line.ToInfo())
                         .OrderBy(l => l.LineId)
                         .ToList();
        var snap = new SipSnapshot(_reg, _regDetail, _regChanged, _alert,
                                   _cfg?.AuthUser, lines, _audio);
        // The snapshot is replaced whole, so readers on other threads never see a half-built
        // state.
        Snapshot = snap;
        try { Changed?.Invoke(snap); }
        catch (Exception ex) { Log.Error("sip: Changed handler failed", ex); }
    }
}
