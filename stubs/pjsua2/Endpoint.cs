// Stand-in for the Endpoint of PJSIP's pjsua2 C# binding (the library's life cycle, its transport,
// codecs, log and event pump) with the config and parameter types the telephony engine uses.
// Callbacks are raised only inside libHandleEvents, on the thread that calls it (threadCnt = 0).
namespace pjsua2;

public class Endpoint : IDisposable
{
    private readonly AudDevManager _audio = new();
    private bool _transportUp;
    private int _transports;

    internal LogWriter? Writer;
    internal uint LogLevel;
    internal bool MsgLogging;

    /// <summary>Codec id → priority; 0 disables it. The far end speaks G.711 only.</summary>
    internal readonly Dictionary<string, byte> Codecs = new()
    {
        ["PCMU/8000/1"] = 128, ["PCMA/8000/1"] = 128, ["G722/16000/1"] = 130,
    };

    public void libCreate()
    {
        lock (Library.Gate)
        {
            if (Library.Ep is not null) throw new InvalidOperationException("the library is already created");
            Library.Ep = this;
        }
    }

    /// <summary>
    /// Reads only the log settings and the user agent here; maxCalls, threadCnt and the media
    /// config are ignored, where pjsua2 applies them.
    /// </summary>
    public void libInit(EpConfig prm)
    {
        Writer = prm.logConfig.writer;
        LogLevel = prm.logConfig.level;
        MsgLogging = prm.logConfig.msgLogging != 0;
        Library.Log(3, $"pjsua initialised, {prm.uaConfig.userAgent}");
    }

    public void libStart() => Library.Log(3, "pjsua started");

    /// <summary>
    /// Returns a fixed string here, not the text of a real library version.
    /// </summary>
    public Version libVersion() => new() { full = "stand-in" };

    /// <summary>
    /// Ignores the type and config, opens no socket and cannot fail; it only hands out 0, 1, 2 in
    /// call order, where pjsua2 creates a real transport and throws when it cannot.
    /// </summary>
    public int transportCreate(pjsip_transport_type_e type, TransportConfig cfg) => _transports++;

    public CodecInfoVector2 codecEnum2()
    {
        var list = new CodecInfoVector2();
        lock (Library.Gate) list.AddRange(Codecs.Keys.Select(id => new CodecInfo { codecId = id }));
        return list;
    }

    public void codecSetPriority(string codec_id, byte priority)
    {
        lock (Library.Gate)
        {
            if (!Codecs.ContainsKey(codec_id)) throw new ArgumentException("no codec " + codec_id);
            Codecs[codec_id] = priority;
        }
    }

    /// <summary>The codec both sides speak: the enabled G.711 law of higher priority, or null.</summary>
    internal string? CommonCodec()
        => Codecs.Where(c => c.Value > 0 && c.Key.StartsWith("PCM", StringComparison.Ordinal))
                 .OrderByDescending(c => c.Value).Select(c => c.Key).FirstOrDefault();

    public void hangupAllCalls()
    {
        lock (Library.Gate)
            foreach (var c in Library.Calls.Where(c => c.State != pjsip_inv_state.PJSIP_INV_STATE_DISCONNECTED))
                Library.End(c, 0);
    }

    public AudDevManager audDevManager() => _audio;

    /// <summary>The listener restarts: progress is reported and every registered account registers again.</summary>
    public void handleIpChange(IpChangeParam param)
    {
        Library.Post(() => onIpChangeProgress(new OnIpChangeProgressParam
        {
            op = pjsua_ip_change_op.PJSUA_IP_CHANGE_OP_RESTART_LIS, accId = -1, callId = -1,
        }));
        List<Account> registered;
        lock (Library.Gate) registered = Library.Registrar.Values.Distinct().ToList();
        foreach (var a in registered) a.setRegistration(true);
    }

    /// <summary>The transport connects on the first request that goes out.</summary>
    internal void TransportUsed()
    {
        if (_transportUp) return;
        _transportUp = true;
        Library.Post(() => onTransportState(new OnTransportStateParam
        {
            type = "TLS", state = pjsip_transport_state.PJSIP_TP_STATE_CONNECTED,
        }));
    }

    public int libHandleEvents(uint msec_timeout) => Library.Handle((int)msec_timeout);

    public void libDestroy()
    {
        lock (Library.Gate)
            if (Library.Ep != this) return;
        Library.Log(3, "pjsua destroyed");
        Library.Destroy();
    }

    public void Dispose() => libDestroy();

    public virtual void onTransportState(OnTransportStateParam prm) { }

    public virtual void onIpChangeProgress(OnIpChangeProgressParam prm) { }
}

public sealed class EpConfig : IDisposable
{
    public UaConfig uaConfig { get; set; } = new();
    public LogConfig logConfig { get; set; } = new();
    public MediaConfig medConfig { get; set; } = new();
    public void Dispose() { }
}

public sealed class UaConfig
{
    public uint maxCalls { get; set; }
    public uint threadCnt { get; set; }
    public bool mainThreadOnly { get; set; }
    public string userAgent { get; set; } = "";
}

public sealed class LogConfig
{
    public uint level { get; set; }
    public uint consoleLevel { get; set; }
    public uint msgLogging { get; set; }
    public LogWriter? writer { get; set; }
}

public sealed class MediaConfig
{
    public bool noVad { get; set; }
    public uint clockRate { get; set; }
    public uint sndClockRate { get; set; }
    public int sndAutoCloseTime { get; set; }
    public uint ecOptions { get; set; }
    public uint ecTailLen { get; set; }
}

public sealed class TransportConfig : IDisposable
{
    public uint port { get; set; }
    public TlsConfig tlsConfig { get; set; } = new();
    public void Dispose() { }
}

public sealed class TlsConfig
{
    public bool verifyServer { get; set; }
    public uint msecTimeout { get; set; }
}

public sealed class IpChangeParam : IDisposable
{
    public bool restartListener { get; set; }
    public void Dispose() { }
}

public class LogWriter
{
    public virtual void write(LogEntry entry) { }
}

public sealed class LogEntry
{
    public string msg { get; set; } = "";
}

public sealed class Version
{
    public string full { get; set; } = "";
}

public sealed class CodecInfo
{
    public string codecId { get; set; } = "";
}

public sealed class OnTransportStateParam
{
    public string type { get; set; } = "";
    public pjsip_transport_state state { get; set; }
    public int lastError { get; set; }
    public TlsInfo tlsInfo { get; set; } = new();
}

/// <summary>TLS details of a transport. The in-process network has no TLS handshake, so it stays empty.</summary>
public sealed class TlsInfo
{
    public bool established { get; set; }
    public string cipherName { get; set; } = "";
    public uint verifyStatus { get; set; }
    public StringVector verifyMsgs { get; set; } = new();
    public bool isEmpty() => !established;
}

public sealed class OnIpChangeProgressParam
{
    public pjsua_ip_change_op op { get; set; }
    public int status { get; set; }
    public int accId { get; set; }
    public int callId { get; set; }
}
