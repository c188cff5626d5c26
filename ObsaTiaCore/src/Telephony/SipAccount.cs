using ObsaTia.Core.Infra;
using pjsua2;

namespace ObsaTia.Core.Telephony;

/// <summary>Account: registration state + the inbound-call callback, both handed to the engine.</summary>
internal sealed class SipAccount : Account
{
    private readonly SipEngine _engine;

    public SipAccount(SipEngine engine) => _engine = engine;

    public override void onRegState(OnRegStateParam prm)
    {
        try
        {
            // A null reason is passed on as empty, so the engine never sees a null reason.
            _engine.OnRegState(this, (int)prm.code, prm.reason ?? "", prm.expiration, prm.status);
        }
        catch (Exception e)
        {
            Log.Error("sip: onRegState handler failed", e);
        }
    }

    public override void onIncomingCall(OnIncomingCallParam iprm)
    {
        try
        {
            // The whole INVITE text goes to the engine along with the call id.
            string? msg = null;
            // Reading the INVITE can fail; then the call still goes to the engine, with a null
            // message.
            try { msg = iprm.rdata?.wholeMsg; } catch { /* best effort */ }
            // The engine receives the call even when the INVITE text is missing.
            _engine.OnIncomingCall(this, iprm.callId, msg);
        }
        catch (Exception e)
        {
            Log.Error("sip: onIncomingCall handler failed", e);
        }
    }
}
