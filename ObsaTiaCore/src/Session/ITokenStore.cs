/*
 * Persists the sign-in token with member and company info; Load may return none.
 */
using ObsaTia.Core.Api;

namespace ObsaTia.Core.Session;

public interface ITokenStore
{
    (string Token, MemberInfo Member, CompanyInfo Company)? Load();
    void Save(string token, MemberInfo me, CompanyInfo company);
    void Clear();
}
