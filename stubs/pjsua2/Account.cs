// Stand-in for the Account of PJSIP's pjsua2 C# binding, with its config and callback parameter
// types. REGISTER goes to the in-process registrar (FarEnd's side): 200 when the account has a
// registrar and credentials, 401 when it has no credentials; Expires 0 removes the registration.
using System.Text.RegularExpressions;

namespace pjsua2;

public class Account : IDisposable
{
    private int _id = -1;
    private string _registrar = "";
    private uint _expires;
    private bool _hasCredentials;

    internal string IdUri = "";
    internal string User = "";
    internal string Host = "";
    internal bool Valid;
    internal bool RegActive;

    public void create(AccountConfig cfg, bool make_default)
    {
        lock (Library.Gate)
        {
            if (Library.Ep is null) throw new InvalidOperationException("the library is not created");
            if (Valid) throw new InvalidOperationException("the account is already created");
            var uri = Regex.Match(cfg.idUri, "sips?:(?<u>[^@;>]+)@(?<h>[^;>:]+)");
            if (!uri.Success) throw new ArgumentException("bad idUri " + cfg.idUri);
            _id = Library.NewAccountId();
            IdUri = cfg.idUri;
            User = uri.Groups["u"].Value;
            Host = uri.Groups["h"].Value;
            _registrar = cfg.regConfig.registrarUri;
            // Only timeoutSec is read from regConfig, and one REGISTER goes out; pjsua2 also
            // renews the registration before it lapses and retries failures at the configured
            // intervals, which this stub never does.
            _expires = cfg.regConfig.timeoutSec;
            _hasCredentials = cfg.sipConfig.authCreds.Any(c => c.User.Length > 0 && c.Data.Length > 0);
            Valid = true;
        }
        Library.Log(3, $"Account {_id} added: {IdUri}");
        if (_registrar.Length > 0) setRegistration(true);
    }

    /// <summary>REGISTER (renew) or REGISTER with Expires: 0; the answer comes through onRegState.</summary>
    public void setRegistration(bool renew)
    {
        if (!Valid) throw new InvalidOperationException("invalid account");
        if (_registrar.Length == 0) throw new InvalidOperationException("the account has no registrar");
        Library.Ep?.TransportUsed();
        Library.Log(4, $"TX REGISTER {_registrar} {User}@{Host} Expires: {(renew ? _expires : 0)}");
        Library.Post(() =>
        {
            int code;
            uint expires = 0;
            lock (Library.Gate)
            {
                if (!Valid) return;
                code = _hasCredentials ? 200 : 401;
                if (code == 200 && renew)
                {
                    expires = _expires;
                    Library.Registrar[User] = this;
                }
                else if (Library.Registrar.TryGetValue(User, out var bound) && bound == this)
                    Library.Registrar.Remove(User);
                RegActive = expires > 0;
            }
            Library.Log(4, $"RX REGISTER answer {code} {Library.Reason(code)} Expires: {expires}");
            onRegState(new OnRegStateParam
            {
                code = (pjsip_status_code)code, reason = Library.Reason(code), expiration = expires,
                status = code == 200 ? 0 : code,
            });
        });
    }

    /// <summary>The account goes away: its registration is dropped without a callback.</summary>
    public void shutdown()
    {
        lock (Library.Gate)
        {
            // pjsua2 sends a REGISTER with Expires 0 when it deletes a registered account; here
            // the registrar binding is just removed and nothing is sent.
            if (!Valid) return;
            Valid = false;
            RegActive = false;
            if (Library.Registrar.TryGetValue(User, out var bound) && bound == this) Library.Registrar.Remove(User);
        }
        Library.Log(3, $"Account {_id} deleted");
    }

    public AccountInfo getInfo()
    {
        if (!Valid) throw new InvalidOperationException("invalid account");
        // Only regIsActive is filled; pjsua2's AccountInfo also gives the account's URI,
        // registration status, status text and expiry.
        return new AccountInfo { regIsActive = RegActive };
    }

    public bool isValid() => Valid;

    public int getId() => _id;

    public void Dispose() => shutdown();

    public virtual void onRegState(OnRegStateParam prm) { }

    public virtual void onIncomingCall(OnIncomingCallParam iprm) { }
}

public sealed class AccountInfo : IDisposable
{
    public bool regIsActive { get; set; }
    public void Dispose() { }
}

public sealed class OnRegStateParam
{
    public pjsip_status_code code { get; set; }
    public string reason { get; set; } = "";
    public uint expiration { get; set; }
    public int status { get; set; }
}

public sealed class OnIncomingCallParam
{
    public int callId { get; set; }
    public SipRxData rdata { get; set; } = new();
}

public sealed class SipRxData
{
    public string wholeMsg { get; set; } = "";
}

public sealed class AccountConfig : IDisposable
{
    public string idUri { get; set; } = "";
    public AccountRegConfig regConfig { get; set; } = new();
    public AccountSipConfig sipConfig { get; set; } = new();
    public AccountNatConfig natConfig { get; set; } = new();
    public AccountMediaConfig mediaConfig { get; set; } = new();
    public AccountIpChangeConfig ipChangeConfig { get; set; } = new();
    public void Dispose() { }
}

public sealed class AccountRegConfig
{
    public string registrarUri { get; set; } = "";
    public uint timeoutSec { get; set; }
    public uint firstRetryIntervalSec { get; set; }
    public uint retryIntervalSec { get; set; }
    public uint randomRetryIntervalSec { get; set; }
    public bool dropCallsOnFail { get; set; }
}

public sealed class AccountSipConfig
{
    public AuthCredInfoVector authCreds { get; set; } = new();
    public StringVector proxies { get; set; } = new();
    public int transportId { get; set; }
    public string contactUriParams { get; set; } = "";
}

public sealed class AuthCredInfo : IDisposable
{
    internal readonly string User;
    internal readonly string Data;

    /// <summary>
    /// Only the user name and the secret are kept, and scheme, realm and data_type are ignored;
    /// pjsua2's AuthCredInfo keeps all five and answers a challenge with them.
    /// </summary>
    public AuthCredInfo(string scheme, string realm, string user_name, int data_type, string data)
    {
        User = user_name ?? "";
        Data = data ?? "";
    }

    public void Dispose() { }
}

public sealed class AccountNatConfig
{
    public bool iceEnabled { get; set; }
    public bool turnEnabled { get; set; }
    public pjsua_stun_use sipStunUse { get; set; }
    public pjsua_stun_use mediaStunUse { get; set; }
    public int contactRewriteUse { get; set; }
    public int viaRewriteUse { get; set; }
    public int sdpNatRewriteUse { get; set; }
    public int sipOutboundUse { get; set; }
}

public sealed class AccountMediaConfig
{
    public pjmedia_srtp_use srtpUse { get; set; }
    public int srtpSecureSignaling { get; set; }
    public SrtpOpt srtpOpt { get; set; } = new();
}

public sealed class SrtpOpt
{
    public IntVector keyings { get; set; } = new();
}

public sealed class AccountIpChangeConfig
{
    public bool shutdownTp { get; set; }
    public bool hangupCalls { get; set; }
}
