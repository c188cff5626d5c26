/*
 * Holds at most one session (token, member, company) in memory. Save replaces it, Clear drops it,
 * and Load returns null until Save runs.
 */
using ObsaTia.Core.Api;

namespace ObsaTia.Core.Session;

public sealed class MemoryTokenStore : ITokenStore
{
    private (string Token, MemberInfo Member, CompanyInfo Company)? _session;
    public (string Token, MemberInfo Member, CompanyInfo Company)? Load() => _session;
    public void Save(string token, MemberInfo me, CompanyInfo company) => _session = (token, me, company);
    public void Clear() => _session = null;
}
