using ObsaTia.Core.Infra;
using pjsua2;

namespace ObsaTia.Core.Telephony;

/// <summary>Call: state, media and transfer events → engine. Holds a reference to its <see cref="LineData"/>.</summary>
internal sealed class SipCall : Call
{
    private readonly SipEngine _engine;
    public LineData Line { get; }

    /// <summary>
    /// For a call pjsip announces as incoming, bound to the existing call id.
    /// </summary>
    public SipCall(SipEngine engine, Account acc, int callId, LineData line) : base(acc, callId)
    {
        _engine = engine;
        Line = line;
    }

    /// <summary>
    /// For a call we place; pjsip gives it an id only once it is made.
    /// </summary>
    public SipCall(SipEngine engine, Account acc, LineData line) : base(acc)
    {
        _engine = engine;
        Line = line;
    }

    public override void onCallState(OnCallStateParam prm)
    {
        try
        {
            _engine.OnCallState(this, ReceivedMessage(prm.e));
        }
        catch (Exception e)
        {
            // Never let an exception unwind into pjsip's work thread — a native crash.
            Log.Error("sip: onCallState handler failed", e);
        }
    }

    /// <summary>
    /// The text of the SIP message that triggered this state. Null when no message
    /// triggered the change (a user hangup) or the text is absent.
    /// </summary>
    private static string? ReceivedMessage(pjsua2.SipEvent? e)
    {
        try
        {
            if (e == null)
            {
                return null;
            }

            if (e.type == pjsip_event_id_e.PJSIP_EVENT_TSX_STATE)
            {
                var tsx = e.body.tsxState;
                // Only a received message carries text; a state change set off by our own request
                // or a timer gives null.
                return tsx.type == pjsip_event_id_e.PJSIP_EVENT_RX_MSG ? tsx.src.rdata!.wholeMsg : null;
            }

            if (e.type == pjsip_event_id_e.PJSIP_EVENT_RX_MSG)
            {
                return e.body.rxMsg.rdata!.wholeMsg;
            }
        }
        catch
        {
            // The message text is best effort.
        }

        return null;
    }

    /// <summary>
    /// Same rule as onCallState: nothing may escape into pjsip's thread.
    /// </summary>
    public override void onCallMediaState(OnCallMediaStateParam prm)
    {
        try
        {
            _engine.OnCallMediaState(this);
        }
        catch (Exception e)
        {
            Log.Error("sip: onCallMediaState handler failed", e);
        }
    }

    public override void onCallTransferStatus(OnCallTransferStatusParam prm)
    {
        try
        {
            // Transfer status goes to the engine with a null reason as empty and the final-notify
            // flag unchanged.
            _engine.OnTransferStatus(this, (int)prm.statusCode, prm.reason ?? "", prm.finalNotify);
        }
        catch (Exception e)
        {
            Log.Error("sip: onCallTransferStatus handler failed", e);
        }
    }
}

/// <summary>Per-call data the engine keeps on the calls table — the operator-visible call.</summary>
internal sealed class LineData
{
    public int LineId;
    /// <summary>
    /// -1 means pjsip has not assigned a call id yet.
    /// </summary>
    public int CallId = -1;
    public CallDir Dir;
    public string Number = "";
    public string? Phone;
    public string Display = "";
    public LineState State;
    public DateTime StartedUtc = DateTime.UtcNow;
    public string Reason = "";
    public string? CallHeader;
    public bool Consult;
    public int? ConsultOf;
    public int? ConsultLine;
    public bool Transferring;
    public bool XferAttended;
    public bool XferAccepted;
    public bool AnsweredRaised;
    public bool Closing;
    public bool RemoteHold; // the other side put this call on hold
    public bool HoldWanted; // our intent
    public bool Muted;
    public DateTime? ConnectedUtc;
    public bool Ended;
    public uint RxPkts;
    public uint TxPkts;
    /// <summary>
    /// Packet-change times start at creation, so a line whose counters never move counts as silent
    /// from the moment it exists.
    /// </summary>
    public DateTime RxChangedUtc = DateTime.UtcNow;
    public DateTime TxChangedUtc = DateTime.UtcNow;
    public DateTime? AudioRecoveredUtc;
    public int AudioRecoveries;

    // The microphone check's state.
    public bool MicHeard;
    public DateTime MicWatchUtc = DateTime.UtcNow;
    public bool MicReopened;
    public bool MicWarned;
    public bool MicSwitchChecked;
    public LineInfo ToInfo() => new(LineId, Dir, Number, Display, Phone, State, RemoteHold, Muted, StartedUtc, ConnectedUtc, CallHeader, Consult, Reason);
}
