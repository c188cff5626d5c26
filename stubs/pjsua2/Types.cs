// Stand-in for the enums and vector types of PJSIP's pjsua2 C# binding: the values and members the
// telephony engine uses.
namespace pjsua2;

public enum pjsip_status_code
{
    PJSIP_SC_RINGING = 180,
    PJSIP_SC_OK = 200,
    PJSIP_SC_TEMPORARILY_UNAVAILABLE = 480,
    PJSIP_SC_BUSY_HERE = 486,
}

public enum pjsip_inv_state
{
    PJSIP_INV_STATE_NULL,
    PJSIP_INV_STATE_CALLING,
    PJSIP_INV_STATE_INCOMING,
    PJSIP_INV_STATE_EARLY,
    PJSIP_INV_STATE_CONNECTING,
    PJSIP_INV_STATE_CONFIRMED,
    PJSIP_INV_STATE_DISCONNECTED,
}

public enum pjsip_event_id_e
{
    PJSIP_EVENT_TX_MSG = 2,
    PJSIP_EVENT_RX_MSG = 3,
    PJSIP_EVENT_TSX_STATE = 5,
}

public enum pjsip_transport_type_e { PJSIP_TRANSPORT_TLS = 3 }

public enum pjsip_transport_state { PJSIP_TP_STATE_CONNECTED }

public enum pjmedia_type { PJMEDIA_TYPE_AUDIO = 1 }

public enum pjmedia_dir { PJMEDIA_DIR_ENCODING = 1, PJMEDIA_DIR_ENCODING_DECODING = 3 }

public enum pjsua_call_media_status
{
    PJSUA_CALL_MEDIA_NONE,
    PJSUA_CALL_MEDIA_ACTIVE,
    PJSUA_CALL_MEDIA_LOCAL_HOLD,
    PJSUA_CALL_MEDIA_REMOTE_HOLD,
}

public enum pjsua_stun_use { PJSUA_STUN_USE_DISABLED = 1 }

public enum pjmedia_srtp_use { PJMEDIA_SRTP_DISABLED, PJMEDIA_SRTP_OPTIONAL, PJMEDIA_SRTP_MANDATORY }

public enum pjsua_call_flag { PJSUA_CALL_UNHOLD = 1 }

public enum pjsua_ip_change_op { PJSUA_IP_CHANGE_OP_RESTART_LIS = 1 }

// The binding's vectors: lists the caller may dispose.
public sealed class StringVector : List<string>, IDisposable { public void Dispose() { } }

/// <summary>
/// Dispose does nothing in these vectors, while in the binding it frees the native vector.
/// </summary>
public sealed class IntVector : List<int>, IDisposable { public void Dispose() { } }

public sealed class AuthCredInfoVector : List<AuthCredInfo>, IDisposable { public void Dispose() { } }

public sealed class CodecInfoVector2 : List<CodecInfo>, IDisposable { public void Dispose() { } }

public sealed class CallMediaInfoVector : List<CallMediaInfo>, IDisposable { public void Dispose() { } }

public sealed class AudioDevInfoVector2 : List<AudioDevInfo>, IDisposable { public void Dispose() { } }
