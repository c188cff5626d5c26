using ObsaTia.Core.Infra;
using pjsua2;

namespace ObsaTia.Core.Telephony;

/// <summary>
/// The pjsua2 Endpoint. It passes the SIP transport's state changes to the engine and,
/// for diagnostics only, logs IP-change progress. Everything else (media, timers) the
/// library handles.
/// </summary>
internal sealed class SipEndpoint : Endpoint
{
    private readonly SipEngine _engine;

    public SipEndpoint(SipEngine engine) => _engine = engine;

    /// <summary>
    /// This runs on pjsip's thread; an exception let through would unwind into native code, so it
    /// is logged here.
    /// </summary>
    public override void onTransportState(OnTransportStateParam prm)
    {
        try
        {
            _engine.OnTransportState(prm);
        }
        catch (Exception e)
        {
            Log.Error("sip: onTransportState handler failed", e);
        }
    }

    /// <summary>
    /// The callback only logs and takes no action; a failure to log it is dropped.
    /// </summary>
    public override void onIpChangeProgress(OnIpChangeProgressParam prm)
    {
        // Purely diagnostic.
        try
        {
            Log.Info($"sip: ip-change progress op={prm.op} status={prm.status} acc={prm.accId} call={prm.callId}");
        }
        catch
        {
            // ignore
        }
    }
}
