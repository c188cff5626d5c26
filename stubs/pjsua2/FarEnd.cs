// The far side of the pjsua2 stand-in's in-process network: the PBX the operator's account registers
// with and the parties at the other end of its calls. A test or an example drives it; the code under
// test only sees the binding, and everything the far end does reaches it through libHandleEvents.
namespace pjsua2;

public static class FarEnd
{
    /// <summary>The header that carries the far end's id of a call (the desktop config's callHeader).</summary>
    public const string CallHeader = "X-TalbeRix-Call";

    /// <summary>Whether an account is registered as <paramref name="user"/>.</summary>
    public static bool Registered(string user)
    {
        lock (Library.Gate) return Library.Registrar.ContainsKey(user);
    }

    /// <summary>Every call of the process as the far end sees it, oldest first.</summary>
    public static IReadOnlyList<FarCall> Calls
    {
        get { lock (Library.Gate) return Library.Calls.Select(c => c.View()).ToList(); }
    }

    /// <summary>
    /// Ring the account registered as <paramref name="user"/>: an INVITE from
    /// <paramref name="number"/> with <paramref name="displayName"/> and, when given,
    /// <paramref name="callId"/> in the <see cref="CallHeader"/> header. Returns the call's id.
    /// </summary>
    public static int Ring(string user, string number, string displayName, string? callId = null)
    {
        lock (Library.Gate)
        {
            if (!Library.Registrar.TryGetValue(user, out var acc)) throw new InvalidOperationException(user + " is not registered");
            var c = new CallRecord
            {
                Id = Library.NewCallId(), Account = acc, FromOperator = false, Number = number,
                Display = displayName, Host = acc.Host, Header = callId,
            };
            Library.Calls.Add(c);
            var invite = Library.Text($"INVITE sip:{user}@{acc.Host} SIP/2.0", c);
            Library.Post(() =>
            {
                lock (Library.Gate)
                {
                    if (c.Far == FarState.Ended) return;   // cancelled before it arrived
                    if (!acc.Valid)
                    {
                        c.EndFar(480);
                        c.State = pjsip_inv_state.PJSIP_INV_STATE_DISCONNECTED;
                        return;
                    }
                    c.State = pjsip_inv_state.PJSIP_INV_STATE_INCOMING;
                }
                Library.Message("RX", invite);
                acc.onIncomingCall(new OnIncomingCallParam { callId = c.Id, rdata = new SipRxData { wholeMsg = invite } });
            });
            return c.Id;
        }
    }

    /// <summary>The party the operator dialed answers (200 OK, with <paramref name="callId"/> in the call header when given).</summary>
    public static void Answer(int id, string? callId = null)
    {
        lock (Library.Gate)
        {
            var c = Find(id);
            if (!c.FromOperator || c.Far != FarState.Ringing) throw new InvalidOperationException($"call {id} is not ringing at the far end");
            c.Header = callId ?? c.Header;
            Library.Connect(c, Library.Text("SIP/2.0 200 OK", c));
        }
    }

    /// <summary>The far party hangs up: BYE once talking, 603 to a call it was ringing for, CANCEL of its own ring.</summary>
    public static void Hangup(int id)
    {
        lock (Library.Gate)
        {
            var c = Find(id);
            if (c.Far == FarState.Ended) return;
            if (c.Far == FarState.Talking)
            {
                c.EndFar(200);
                Library.State(c, pjsip_inv_state.PJSIP_INV_STATE_DISCONNECTED, 200, "Normal call clearing", Library.Text("BYE sip:" + c.Account.User + "@" + c.Host + " SIP/2.0", c, "2 BYE"));
            }
            else if (c.FromOperator)
            {
                c.EndFar(603);
                Library.State(c, pjsip_inv_state.PJSIP_INV_STATE_DISCONNECTED, 603, null, Library.Text("SIP/2.0 603 Decline", c));
            }
            else
            {
                c.EndFar(487);
                Library.State(c, pjsip_inv_state.PJSIP_INV_STATE_DISCONNECTED, 487, null, Library.Text("CANCEL sip:" + c.Account.User + "@" + c.Host + " SIP/2.0", c, "1 CANCEL"));
            }
        }
    }

    /// <summary>
    /// Accept the transfer the operator asked on call <paramref name="id"/>: 202 Accepted, the
    /// replaced call ended (attended), then the final NOTIFY 200.
    /// </summary>
    public static void AcceptTransfer(int id)
    {
        lock (Library.Gate)
        {
            var c = Pending(id);
            Library.Transfer(c, 202, false);
            if (c.Replaces is { Far: FarState.Talking } replaced)
            {
                replaced.EndFar(200);
                Library.State(replaced, pjsip_inv_state.PJSIP_INV_STATE_DISCONNECTED, 200, "Normal call clearing");
            }
            Library.Transfer(c, 200, true);
        }
    }

    /// <summary>Refuse the transfer the operator asked on call <paramref name="id"/> (603 Decline).</summary>
    public static void RefuseTransfer(int id)
    {
        lock (Library.Gate) Library.Transfer(Pending(id), 603, true);
    }

    private static CallRecord Find(int id)
        => Library.Calls.FirstOrDefault(c => c.Id == id) ?? throw new ArgumentException("no call " + id);

    private static CallRecord Pending(int id)
    {
        var c = Find(id);
        if (!c.TransferPending) throw new InvalidOperationException($"no transfer asked on call {id}");
        c.TransferPending = false;
        return c;
    }
}

/// <summary>
/// One call as the far end sees it. <paramref name="FromOperator"/>: the operator dialed it.
/// <paramref name="EndCode"/>: the status it ended with (200 for a BYE). <paramref name="Held"/>:
/// the operator holds it. <paramref name="HearsOperator"/>: the operator's microphone is linked into
/// it. <paramref name="Digits"/>: DTMF received. <paramref name="TransferTo"/> and
/// <paramref name="Replaces"/>: the last transfer the operator asked, and the call it replaces.
/// </summary>
public sealed record FarCall(int Id, string Number, bool FromOperator, FarState State, int EndCode, bool Held,
    bool HearsOperator, string Digits, string? TransferTo, int? Replaces);

public enum FarState { Ringing, Talking, Ended }
