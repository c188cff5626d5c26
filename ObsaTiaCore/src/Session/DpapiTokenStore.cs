using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using ObsaTia.Core.Api;
using ObsaTia.Core.Infra;

namespace ObsaTia.Core.Session;

/// <summary>
/// The remembered session on disk: token, member and company as JSON in AppPaths.TokenFile,
/// encrypted with DPAPI for the current Windows user, so another account or machine cannot read it.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class DpapiTokenStore : ITokenStore
{
    /// <summary>
    /// A missing, unreadable or foreign file counts as no session; the operator signs in again.
    /// </summary>
    public (string Token, MemberInfo Member, CompanyInfo Company)? Load()
    {
        try
        {
            if (!File.Exists(AppPaths.TokenFile)) return null;
            var json = ProtectedData.Unprotect(File.ReadAllBytes(AppPaths.TokenFile), null, DataProtectionScope.CurrentUser);
            var s = JsonSerializer.Deserialize<SessionResponse>(json, ApiClient.Json);
            if (s is null || s.Token.Length == 0) return null;
            return (s.Token, s.Member, s.Company);
        }
        catch (Exception e)
        {
            Log.Warn("session: stored login unreadable: " + e.Message);
            return null;
        }
    }

    /// <summary>
    /// A failed write is only logged: the sign-in stands, it is just not remembered.
    /// </summary>
    public void Save(string token, MemberInfo me, CompanyInfo company)
    {
        try
        {
            var json = JsonSerializer.SerializeToUtf8Bytes(new SessionResponse { Token = token, Member = me, Company = company }, ApiClient.Json);
            Directory.CreateDirectory(AppPaths.DataRoot);
            File.WriteAllBytes(AppPaths.TokenFile, ProtectedData.Protect(json, null, DataProtectionScope.CurrentUser));
        }
        catch (Exception e) { Log.Warn("session: could not remember the login: " + e.Message); }
    }

    public void Clear() => File.Delete(AppPaths.TokenFile);
}
