// Stand-in for the Call of PJSIP's pjsua2 C# binding, with its info, parameter and event types.
// A call runs against FarEnd over the in-process network: INVITE (CALLING, then EARLY on the far
// end's 180, CONFIRMED when it answers), answer and hangup with status codes, hold and resume by
// re-INVITE, DTMF, and REFER transfers whose outcome the far end decides.
using System.Text.RegularExpressions;

namespace pjsua2;

public class Call : IDisposable
{
    private readonly Account _account;
    private CallRecord? _rec;
    private int _id;

    /// <summary>A wrapper for the call <paramref name="call_id"/>, or, without one, for a call still to be made.</summary>
    public Call(Account acc, int call_id = -1)
    {
        _account = acc;
        _id = call_id;
        if (call_id < 0) return;
        lock (Library.Gate)
        {
            _rec = Library.Calls.FirstOrDefault(c => c.Id == call_id) ?? throw new ArgumentException("no call " + call_id);
            _rec.Wrapper = this;
        }
    }

    private CallRecord Rec() => _rec ?? throw new InvalidOperationException("the call is not made");

    public int getId() => _id;

    public void makeCall(string dst_uri, CallOpParam prm)
    {
        if (_rec is not null) throw new InvalidOperationException("the call is already made");
        var uri = Regex.Match(dst_uri, "sips?:(?<u>[^@;>]+)@(?<h>[^;>:]+)");
        if (!uri.Success) throw new ArgumentException("bad uri " + dst_uri);
        CallRecord c;
        lock (Library.Gate)
        {
            var ep = Library.Ep ?? throw new InvalidOperationException("the library is not created");
            if (!_account.Valid) throw new InvalidOperationException("invalid account");
            c = new CallRecord
            {
                Id = Library.NewCallId(), Account = _account, FromOperator = true,
                Number = Uri.UnescapeDataString(uri.Groups["u"].Value), Host = uri.Groups["h"].Value,
                Wrapper = this, State = pjsip_inv_state.PJSIP_INV_STATE_CALLING,
            };
            Library.Calls.Add(c);
            _rec = c;
            _id = c.Id;
            Library.State(c, pjsip_inv_state.PJSIP_INV_STATE_CALLING, 0);
            // The far end rings, or refuses an offer without a codec it speaks.
            if (ep.CommonCodec() is null)
            {
                c.EndFar(488);
                Library.State(c, pjsip_inv_state.PJSIP_INV_STATE_DISCONNECTED, 488, null, Library.Text("SIP/2.0 488 Not Acceptable Here", c));
            }
            else Library.State(c, pjsip_inv_state.PJSIP_INV_STATE_EARLY, 180, null, Library.Text("SIP/2.0 180 Ringing", c));
        }
        Library.Ep?.TransportUsed();
        Library.Message("TX", Library.Text($"INVITE {dst_uri} SIP/2.0", c));
    }

    /// <summary>Answer an incoming call: 1xx rings, 2xx connects, anything else refuses it.</summary>
    public void answer(CallOpParam prm)
    {
        var c = Rec();
        var code = (int)prm.statusCode;
        lock (Library.Gate)
        {
            if (c.FromOperator || c.State is not (pjsip_inv_state.PJSIP_INV_STATE_INCOMING or pjsip_inv_state.PJSIP_INV_STATE_EARLY))
                throw new InvalidOperationException("the call is not ringing here");
            if (c.Far != FarState.Ringing) return;   // the CANCEL is on its way
            if (code >= 300) Library.End(c, code);
            else if (code >= 200) Library.Connect(c, null);
            else Library.State(c, pjsip_inv_state.PJSIP_INV_STATE_EARLY, code);
        }
        Library.Message("TX", Library.Text($"SIP/2.0 {code} {Library.Reason(code)}", c));
    }

    public void hangup(CallOpParam prm)
    {
        var c = Rec();
        lock (Library.Gate) Library.End(c, (int)prm.statusCode);
        Library.Log(4, $"TX end of call {c.Id}");
    }

    /// <summary>re-INVITE with the stream sendonly: the far end is on hold.</summary>
    public void setHold(CallOpParam prm)
    {
        var c = Rec();
        lock (Library.Gate)
        {
            if (c.MediaStatus == pjsua_call_media_status.PJSUA_CALL_MEDIA_NONE) throw new InvalidOperationException("the call has no media");
            if (c.Far != FarState.Talking) return;
            c.Held = true;
            Library.Media(c, pjsua_call_media_status.PJSUA_CALL_MEDIA_LOCAL_HOLD);
        }
        Library.Log(4, $"TX re-INVITE (hold) call {c.Id}");
    }

    /// <summary>re-INVITE; with PJSUA_CALL_UNHOLD the stream is active again.</summary>
    public void reinvite(CallOpParam prm)
    {
        var c = Rec();
        lock (Library.Gate)
        {
            if (c.MediaStatus == pjsua_call_media_status.PJSUA_CALL_MEDIA_NONE) throw new InvalidOperationException("the call has no media");
            if (c.Far != FarState.Talking) return;
            // Only PJSUA_CALL_UNHOLD is read from the flags; other pjsua2 call flags have no
            // effect in this stub.
            if ((prm.opt.flag & (uint)pjsua_call_flag.PJSUA_CALL_UNHOLD) != 0) c.Held = false;
            Library.Media(c, c.Held ? pjsua_call_media_status.PJSUA_CALL_MEDIA_LOCAL_HOLD : pjsua_call_media_status.PJSUA_CALL_MEDIA_ACTIVE);
        }
        Library.Log(4, $"TX re-INVITE call {c.Id}");
    }

    /// <summary>Blind transfer: a REFER to <paramref name="dest"/>, answered when the far end accepts or refuses it.</summary>
    public void xfer(string dest, CallOpParam prm) => Refer(dest, null);

    /// <summary>Attended transfer: a REFER with Replaces naming <paramref name="dest_call"/>.</summary>
    public void xferReplaces(Call dest_call, CallOpParam prm)
    {
        var d = dest_call.Rec();
        Refer($"sip:{d.Number}@{d.Host}", d);
    }

    private void Refer(string target, CallRecord? replaces)
    {
        var c = Rec();
        lock (Library.Gate)
        {
            if (c.Far != FarState.Talking || replaces is { Far: not FarState.Talking })
                throw new InvalidOperationException("no confirmed dialog to transfer");
            c.TransferTo = target;
            c.Replaces = replaces;
            c.TransferPending = true;
        }
        Library.Log(4, $"TX REFER call {c.Id} Refer-To: {target}" + (replaces is null ? "" : $"?Replaces={replaces.SipCallId}"));
    }

    /// <summary>DTMF digits as RFC 4733 events on the audio stream.</summary>
    public void dialDtmf(string digits)
    {
        var c = Rec();
        lock (Library.Gate)
        {
            if (c.MediaStatus != pjsua_call_media_status.PJSUA_CALL_MEDIA_ACTIVE) throw new InvalidOperationException("no active audio stream");
            if (c.Far == FarState.Talking) c.Digits += digits;
        }
    }

    /// <summary>
    /// Only the id, state, last reason and code, remote URI and one audio entry are filled; other
    /// pjsua2 CallInfo fields, such as the local URI, the Call-ID string and the durations, stay
    /// unset.
    /// </summary>
    public CallInfo getInfo()
    {
        var c = Rec();
        lock (Library.Gate)
        {
            var info = new CallInfo
            {
                id = c.Id, state = c.State, lastReason = c.LastReason, lastStatusCode = (pjsip_status_code)c.LastCode,
                remoteUri = c.FarUri,
            };
            if (c.MediaStatus != pjsua_call_media_status.PJSUA_CALL_MEDIA_NONE)
                info.media.Add(new CallMediaInfo
                {
                    type = pjmedia_type.PJMEDIA_TYPE_AUDIO, status = c.MediaStatus,
                    dir = c.MediaStatus == pjsua_call_media_status.PJSUA_CALL_MEDIA_ACTIVE ? pjmedia_dir.PJMEDIA_DIR_ENCODING_DECODING : pjmedia_dir.PJMEDIA_DIR_ENCODING,
                });
            return info;
        }
    }

    /// <summary>
    /// Only the RTCP packet counts are filled; pjsua2's stream statistics also carry byte counts,
    /// loss, jitter and round-trip figures, which stay zero here.
    /// </summary>
    public StreamStat getStreamStat(uint med_idx)
    {
        var c = Rec();
        lock (Library.Gate)
        {
            if (med_idx != 0 || c.MediaStatus == pjsua_call_media_status.PJSUA_CALL_MEDIA_NONE) throw new InvalidOperationException("no stream " + med_idx);
            var (rx, tx) = c.Packets();
            return new StreamStat { rtcp = new RtcpStat { rxStat = new RtcpStreamStat { pkt = rx }, txStat = new RtcpStreamStat { pkt = tx } } };
        }
    }

    /// <summary>The call's port in the conference bridge.</summary>
    public AudioMedia getAudioMedia(int med_idx)
    {
        var c = Rec();
        lock (Library.Gate)
        {
            if (med_idx != 0 || c.MediaStatus == pjsua_call_media_status.PJSUA_CALL_MEDIA_NONE) throw new InvalidOperationException("no audio media " + med_idx);
            return new AudioMedia(c.Slot);
        }
    }

    public void Dispose()
    {
        lock (Library.Gate)
            if (_rec?.Wrapper == this) _rec.Wrapper = null;
    }

    public virtual void onCallState(OnCallStateParam prm) { }

    public virtual void onCallMediaState(OnCallMediaStateParam prm) { }

    public virtual void onCallTransferStatus(OnCallTransferStatusParam prm) { }
}

public sealed class CallInfo : IDisposable
{
    public int id { get; set; }
    public pjsip_inv_state state { get; set; }
    public string lastReason { get; set; } = "";
    public pjsip_status_code lastStatusCode { get; set; }
    public string remoteUri { get; set; } = "";
    public CallMediaInfoVector media { get; set; } = new();
    public void Dispose() { }
}

public sealed class CallMediaInfo
{
    public pjmedia_type type { get; set; }
    public pjsua_call_media_status status { get; set; }
    public pjmedia_dir dir { get; set; }
}

public sealed class CallOpParam : IDisposable
{
    /// <summary>
    /// useDefaultCallSetting is ignored and opt stays all zero; in pjsua2, true fills opt with the
    /// default call settings.
    /// </summary>
    public CallOpParam(bool useDefaultCallSetting = false) { }
    public pjsip_status_code statusCode { get; set; }
    public CallSetting opt { get; set; } = new();
    public void Dispose() { }
}

public sealed class CallSetting
{
    public uint flag { get; set; }
}

public sealed class StreamStat : IDisposable
{
    public RtcpStat rtcp { get; set; } = new();
    public void Dispose() { }
}

public sealed class RtcpStat : IDisposable
{
    public RtcpStreamStat rxStat { get; set; } = new();
    public RtcpStreamStat txStat { get; set; } = new();
    public void Dispose() { }
}

public sealed class RtcpStreamStat : IDisposable
{
    public uint pkt { get; set; }
    public void Dispose() { }
}

public sealed class OnCallStateParam
{
    public SipEvent e { get; set; } = new();
}

public sealed class SipEvent
{
    public pjsip_event_id_e type { get; set; }
    public SipEventBody body { get; set; } = new();

    /// <summary>A transaction's state change, set off by a received message or by our own request.</summary>
    internal static SipEvent Of(string? received) => new()
    {
        type = pjsip_event_id_e.PJSIP_EVENT_TSX_STATE,
        body = new SipEventBody
        {
            tsxState = new TsxStateEvent
            {
                type = received is null ? pjsip_event_id_e.PJSIP_EVENT_TX_MSG : pjsip_event_id_e.PJSIP_EVENT_RX_MSG,
                src = new TsxStateEventSrc { rdata = new SipRxData { wholeMsg = received ?? "" } },
            },
        },
    };
}

public sealed class SipEventBody
{
    public TsxStateEvent tsxState { get; set; } = new();
    public RxMsgEvent rxMsg { get; set; } = new();
}

public sealed class TsxStateEvent
{
    public pjsip_event_id_e type { get; set; }
    public TsxStateEventSrc src { get; set; } = new();
}

public sealed class TsxStateEventSrc
{
    public SipRxData rdata { get; set; } = new();
}

public sealed class RxMsgEvent
{
    public SipRxData rdata { get; set; } = new();
}

public sealed class OnCallMediaStateParam { }

public sealed class OnCallTransferStatusParam
{
    public pjsip_status_code statusCode { get; set; }
    public string reason { get; set; } = "";
    public bool finalNotify { get; set; }
}
