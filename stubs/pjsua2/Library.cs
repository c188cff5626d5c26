// Stand-in for the native pjsua library behind PJSIP's pjsua2 binding, and for the network it talks
// over. One library per process, as with pjsua: its accounts, its calls, the registrar of an
// in-process network whose far side is FarEnd, the conference bridge of the sound device, and the
// queue of events that Endpoint.libHandleEvents delivers on the thread that calls it.
namespace pjsua2;

internal static class Library
{
    /// <summary>Guards everything below; callbacks into the caller are never made while it is held.</summary>
    internal static readonly object Gate = new();

    /// <summary>The created library, or null.</summary>
    internal static Endpoint? Ep;

    /// <summary>Registered contacts: user → the account registered for it.</summary>
    internal static readonly Dictionary<string, Account> Registrar = new();

    /// <summary>Every call of the process, by its id; the far end's view of them too.</summary>
    internal static readonly List<CallRecord> Calls = new();

    /// <summary>Conference bridge links (source slot → sink slot). Slot 0 is the sound device.</summary>
    internal static readonly HashSet<(int Source, int Sink)> Links = new();

    private static readonly Queue<Action> Events = new();
    private static int _nextCall, _nextAccount, _nextSlot = 1;

    internal static int NewCallId() => _nextCall++;
    internal static int NewAccountId() => _nextAccount++;
    internal static int NewSlot() => _nextSlot++;

    /// <summary>Queue an event for the library's next libHandleEvents. Dropped when no library runs.</summary>
    internal static void Post(Action e)
    {
        lock (Gate)
        {
            if (Ep is null) return;
            Events.Enqueue(e);
            Monitor.PulseAll(Gate);
        }
    }

    /// <summary>Run the queued events on this thread, waiting up to <paramref name="ms"/> for the first.</summary>
    internal static int Handle(int ms)
    {
        var n = 0;
        while (true)
        {
            Action? next;
            lock (Gate)
            {
                if (Events.Count == 0 && n == 0 && ms > 0) Monitor.Wait(Gate, ms);
                ms = 0;
                if (!Events.TryDequeue(out next)) return n;
            }
            next();
            n++;
        }
    }

    /// <summary>Drop what is queued and every registration and call of the ending library.</summary>
    internal static void Destroy()
    {
        lock (Gate)
        {
            Events.Clear();
            Registrar.Clear();
            Links.Clear();
            foreach (var c in Calls)
            {
                if (c.Far != FarState.Ended) c.EndFar(200);
                c.State = pjsip_inv_state.PJSIP_INV_STATE_DISCONNECTED;
            }
            Ep = null;
        }
    }

    /// <summary>A line for the log writer, when the log level takes it.</summary>
    internal static void Log(int level, string text)
    {
        var ep = Ep;
        if (ep?.Writer is { } w && level <= ep.LogLevel)
            w.write(new LogEntry { msg = $"{DateTime.Now:HH:mm:ss.fff} {text}" });
    }

    /// <summary>A SIP message as sent or received, logged when message logging is on.</summary>
    internal static string Message(string direction, string text)
    {
        if (Ep is { MsgLogging: true }) Log(4, direction + ":\n" + text);
        return text;
    }

    /// <summary>The text of a request or response of the call's INVITE dialog.</summary>
    internal static string Text(string firstLine, CallRecord c, string cseq = "1 INVITE")
    {
        var farUri = c.FarUri;
        var from = c.FromOperator ? c.Account.IdUri : farUri;
        var to = c.FromOperator ? farUri : $"<sip:{c.Account.User}@{c.Host}>";
        var header = c.Header is null ? "" : $"{FarEnd.CallHeader}: {c.Header}\r\n";
        return $"{firstLine}\r\nFrom: {from};tag=f{c.Id}\r\nTo: {to}\r\nCall-ID: {c.SipCallId}\r\nCSeq: {cseq}\r\n{header}Content-Length: 0\r\n\r\n";
    }

    internal static string Reason(int code) => code switch
    {
        180 => "Ringing",
        200 => "OK",
        202 => "Accepted",
        401 => "Unauthorized",
        480 => "Temporarily Unavailable",
        486 => "Busy Here",
        487 => "Request Terminated",
        488 => "Not Acceptable Here",
        603 => "Decline",
        _ => "",
    };

    /// <summary>The call's invite state moves, and its Call object is told (onCallState).</summary>
    internal static void State(CallRecord c, pjsip_inv_state state, int code, string? reason = null, string? received = null)
        => Post(() =>
        {
            lock (Gate)
            {
                // Disconnected is final; a second end (both sides hanging up at once) is dropped.
                if (c.State == pjsip_inv_state.PJSIP_INV_STATE_DISCONNECTED) return;
                c.State = state;
                c.LastCode = code;
                c.LastReason = reason ?? Reason(code);
                if (state == pjsip_inv_state.PJSIP_INV_STATE_DISCONNECTED)
                {
                    c.SetMedia(pjsua_call_media_status.PJSUA_CALL_MEDIA_NONE);
                    Links.RemoveWhere(l => l.Source == c.Slot || l.Sink == c.Slot);
                }
            }
            if (received is not null) Message("RX", received);
            Log(3, $"Call {c.Id} state changed to {state} {code} {c.LastReason}".TrimEnd());
            c.Wrapper?.onCallState(new OnCallStateParam { e = SipEvent.Of(received) });
        });

    /// <summary>The call's audio stream changes, and its Call object is told (onCallMediaState).</summary>
    internal static void Media(CallRecord c, pjsua_call_media_status status)
        => Post(() =>
        {
            lock (Gate)
            {
                if (c.State == pjsip_inv_state.PJSIP_INV_STATE_DISCONNECTED) return;
                c.SetMedia(status);
                if (c.Slot < 0) c.Slot = NewSlot();
            }
            c.Wrapper?.onCallMediaState(new OnCallMediaStateParam());
        });

    /// <summary>A NOTIFY (or the REFER's answer) about a transfer the call asked for (onCallTransferStatus).</summary>
    internal static void Transfer(CallRecord c, int code, bool final)
        => Post(() =>
        {
            lock (Gate)
                if (c.State == pjsip_inv_state.PJSIP_INV_STATE_DISCONNECTED) return;
            c.Wrapper?.onCallTransferStatus(new OnCallTransferStatusParam
            {
                statusCode = (pjsip_status_code)code, reason = Reason(code), finalNotify = final,
            });
        });

    /// <summary>
    /// End a call from the operator's side: CANCEL while the far end rings for the operator's
    /// INVITE, the given final answer (603 when none) while the operator's phone rings, BYE once
    /// talking. Gate held.
    /// </summary>
    internal static void End(CallRecord c, int statusCode)
    {
        if (c.Far == FarState.Ended) return;   // the far end already ended it; that end is on its way
        var ringing = c.Far == FarState.Ringing;
        var code = !ringing ? 200 : c.FromOperator ? 487 : statusCode == 0 ? 603 : statusCode;
        c.EndFar(code);
        State(c, pjsip_inv_state.PJSIP_INV_STATE_DISCONNECTED, code, ringing ? null : "Normal call clearing");
    }

    /// <summary>
    /// The far end answers (2xx from either side): connecting, the audio stream up, confirmed.
    /// Gate held.
    /// </summary>
    internal static void Connect(CallRecord c, string? received)
    {
        c.Far = FarState.Talking;
        State(c, pjsip_inv_state.PJSIP_INV_STATE_CONNECTING, 200, null, received);
        Media(c, pjsua_call_media_status.PJSUA_CALL_MEDIA_ACTIVE);
        State(c, pjsip_inv_state.PJSIP_INV_STATE_CONFIRMED, 200);
    }
}

/// <summary>One call: the operator's side as pjsua reports it, and what the far end sees of it.</summary>
internal sealed class CallRecord
{
    public required int Id;
    public required Account Account;
    public required bool FromOperator;
    /// <summary>The far party's user part (a number, an extension).</summary>
    public required string Number;
    public string Display = "";
    public required string Host;
    public string SipCallId = Guid.NewGuid().ToString("N");
    /// <summary>The far end's id for the call, sent in the call header <see cref="FarEnd.CallHeader"/>.</summary>
    public string? Header;
    public Call? Wrapper;

    // The operator's side.
    public pjsip_inv_state State = pjsip_inv_state.PJSIP_INV_STATE_NULL;
    public int LastCode;
    public string LastReason = "";
    public pjsua_call_media_status MediaStatus = pjsua_call_media_status.PJSUA_CALL_MEDIA_NONE;
    public int Slot = -1;
    private long _rxMs, _txMs, _tallied = Environment.TickCount64;

    // The far side.
    public FarState Far = FarState.Ringing;
    public int EndCode;
    public bool Held;
    public string Digits = "";
    public string? TransferTo;
    public CallRecord? Replaces;
    public bool TransferPending;

    public string FarUri => string.IsNullOrEmpty(Display) ? $"<sip:{Number}@{Host}>" : $"\"{Display}\" <sip:{Number}@{Host}>";

    public void EndFar(int code)
    {
        Far = FarState.Ended;
        EndCode = code;
        TransferPending = false;
    }

    /// <summary>RTP packets (20 ms each) received while the stream is active and sent while it is active or held.</summary>
    public (uint Rx, uint Tx) Packets()
    {
        Tally();
        return ((uint)(_rxMs / 20), (uint)(_txMs / 20));
    }

    public void SetMedia(pjsua_call_media_status status)
    {
        Tally();
        MediaStatus = status;
    }

    private void Tally()
    {
        var now = Environment.TickCount64;
        var ms = now - _tallied;
        _tallied = now;
        if (MediaStatus == pjsua_call_media_status.PJSUA_CALL_MEDIA_ACTIVE) _rxMs += ms;
        if (MediaStatus is pjsua_call_media_status.PJSUA_CALL_MEDIA_ACTIVE or pjsua_call_media_status.PJSUA_CALL_MEDIA_LOCAL_HOLD) _txMs += ms;
    }

    public FarCall View() => new(Id, Number, FromOperator, Far, EndCode, Held,
        Library.Links.Contains((0, Slot)), Digits, TransferTo, Replaces?.Id);
}
