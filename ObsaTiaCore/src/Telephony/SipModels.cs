using System.Text.RegularExpressions;
using ObsaTia.Core.Api;
using ObsaTia.Core.Text;

namespace ObsaTia.Core.Telephony;

/// <summary>SIP event: its kind, the line it concerns (if any) and an optional message.</summary>
internal sealed record SipEvent(SipEventKind Kind, LineInfo? Line, string Message = "");

/// <summary>Desired audio devices (capture = microphone, playback = speakers) + AEC preference.</summary>
internal sealed record AudioPrefs(string? Capture, string? Playback, bool EchoCanceller);

/// <summary>
/// Pure softphone policy with no engine dependency.
/// </summary>
internal static class SoftphonePolicy
{
  /// <summary>Idle state by the reason: server disabled, turned off by the user, or no account.</summary>
  internal static RegState IdleState(bool serverDisabled, bool userOff) =>
      serverDisabled ? RegState.Disabled
    : userOff ? RegState.Off
    : RegState.NoAccount;

  /// <summary>
  /// Whether an account should exist: not turned off by the user, not disabled by the server, and a complete config.
  /// </summary>
  internal static bool ShouldHaveAccount(bool userOff, bool serverDisabled, bool hasConfig)
    => !userOff && !serverDisabled && hasConfig;

  /// <summary>
  /// Turning off is only allowed when no lines are live.
  /// </summary>
  internal static bool CanTurnOff(int liveLines) => liveLines == 0;
}

/// <summary>
/// Validated transport config built from the workspace settings DTO.
/// </summary>
internal sealed record SipConfig(
    string SipHost, int Port, string Transport, string Srtp, string AuthUser, string Password, string Realm,
    string DisplayName, string Extension, IReadOnlyList<string> Codecs, string CallHeader,
    bool BlindTransfer, bool AttendedTransfer, string QueuePrefix)
{
  /// <summary>Default call correlation header name.</summary>
  public const string DefaultCallHeader = "X-TalbeRix-Call";

  /// <summary>Workspace DTO → transport contract. Pure; one place with the normalization.</summary>
  public static SipConfig From(DesktopConfigDto d) => new(
      SipHost: (d.SipHost ?? "").Trim(),
      Port: d.Port,
      Transport: string.IsNullOrWhiteSpace(d.Transport) ? "tls" : d.Transport.Trim(),
      Srtp: string.IsNullOrWhiteSpace(d.Srtp) ? "mandatory" : d.Srtp.Trim(),
      AuthUser: (d.AuthUser ?? "").Trim(),
      Password: d.Password ?? "",
      Realm: (d.Realm ?? "").Trim(),
      DisplayName: d.DisplayName ?? "",
      Extension: (d.Extension ?? "").Trim(),
      Codecs: (d.Codecs ?? new List<string>()).ToList(),
      CallHeader: string.IsNullOrWhiteSpace(d.CallHeader) ? DefaultCallHeader : d.CallHeader.Trim(),
      BlindTransfer: d.Transfer?.Blind ?? true,
      AttendedTransfer: d.Transfer?.Attended ?? true,
      QueuePrefix: string.IsNullOrWhiteSpace(d.Transfer?.QueuePrefix) ? "q" : d.Transfer!.QueuePrefix!.Trim());

  /// <summary>Fields that touch registration: a change in these triggers a re-register.</summary>
  public string RegistrationKey => string.Join("\x1F", SipHost, Port, Transport, Srtp, AuthUser, Password, DisplayName);

  public bool IsValid(out string why)
  {
    // Cleared first because an out parameter must be assigned on every path.
    why = "";
    if (string.IsNullOrWhiteSpace(SipHost)) { why = "sipHost empty"; return false; }
    if (string.IsNullOrWhiteSpace(AuthUser)) { why = "authUser empty"; return false; }
    // Whitespace-only passwords are rejected, although From keeps the password untrimmed.
    if (string.IsNullOrWhiteSpace(Password)) { why = "password empty"; return false; }
    // A valid TCP/UDP port is 1..65535; 0 and negatives are rejected.
    if (Port <= 0 || Port > 65535) { why = "bad port"; return false; }
    // Checks the concatenation, so one control char in any listed field fails the whole config.
    // Realm and Extension are not checked here.
    if (ContainsControl(SipHost + AuthUser + Password + DisplayName + Transport + Srtp + CallHeader)) { why = "control chars"; return false; }
    if (!SipText.IsToken(CallHeader)) { why = "bad callHeader"; return false; }
    return true;
  }

  private static bool ContainsControl(string s)
  {
    foreach (var c in s)
      if (char.IsControl(c)) return true;
    return false;
  }

}

/// <summary>SIP header/URI text helpers, used when building registration/calls.</summary>
internal static class SipText
{
  // Remote party: optional (quoted) display name, then a sip:/sips: URI user part.
  private static readonly Regex RemoteRx = new("^\\s*(?:\"(?<d>[^\"]*)\"|(?<d>[^<\"]*?))?\\s*<?\\s*sips?:(?<u>[^@;>]*)",
      RegexOptions.Compiled);

  /// <summary>User part (percent-unescaped), display name (empty if the same as the user), phone number or null.</summary>
  public static (string User, string Display, string? Phone) ParseRemote(string? remote)
  {
    // A null remote becomes "", which fails the match and yields empty user and display and a null
    // phone.
    var m = RemoteRx.Match(remote ?? "");
    string user = "";
    if (m.Success)
    {
      // UnescapeDataString can throw on bad escapes; the raw trimmed user is kept instead.
      try { user = Uri.UnescapeDataString(m.Groups["u"].Value.Trim()); }
      catch { user = m.Groups["u"].Value.Trim(); }
    }
    string disp = m.Success ? m.Groups["d"].Value.Trim() : "";
    // A display name equal to the user is dropped so the same text is not shown twice.
    return (user, disp == user ? "" : disp, PhoneOf(user));
  }

  /// <summary>Caller phone number out of a SIP user: no letters, normalized, 7+ digits, not an extension — else null.</summary>
  public static string? PhoneOf(string? user)
  {
    // Any letter means a named SIP user, never a phone number.
    if (user == null || user.Any(char.IsLetter)) return null;
    var p = Phone.Normalize(user);
    // The digit check rejects normalized forms that keep a '+' or other non-digits; with fewer
    // than 7 digits the user is treated as non-phone.
    return p != null && !Phone.IsExtension(p) && p.Length >= 7 && p.All(char.IsDigit) ? p : null;
  }

  /// <summary>Value of a single header in a raw SIP message (CallHeader correlation); null if missing, empty, too long or containing control chars.</summary>
  public static string? HeaderValue(string? wholeMsg, string name)
  {
    if (string.IsNullOrEmpty(wholeMsg) || string.IsNullOrWhiteSpace(name)) return null;
    var lines = wholeMsg.Split('\n');
    // Starts at 1 because the first line is the request or status line, not a header.
    for (int i = 1; i < lines.Length; i++)
    {
      var line = lines[i].TrimEnd('\r');
      // A blank line ends the headers, so a matching name in the body is never returned.
      if (line.Length == 0) break; // header end
      int colon = line.IndexOf(':');
      // Skips lines with no colon or a colon at position 0, since such a line has no header name
      // to compare.
      if (colon <= 0) continue;
      if (!string.Equals(line[..colon].Trim(), name, StringComparison.OrdinalIgnoreCase)) continue;
      var v = line[(colon + 1)..].Trim();
      // Only the first header with this name counts; if its value is empty, over 200 chars or
      // holds control chars, null is returned without looking at later duplicates.
      return v.Length == 0 || v.Length > 200 || v.Any(char.IsControl) ? null : v;
    }
    return null;
  }

  /// <summary>Dial address: Phone.Normalize — the same number rules as in the workspace.</summary>
  public static string? DialTarget(string raw) => Phone.Normalize(raw);

  /// <summary>Transfer target: digit string → same address rules as a call; alphanumeric → lowercased SIP user (the bare queue prefix is rejected).</summary>
  public static string? TransferTarget(string? raw, string queuePrefix = "q")
  {
    // Strips spaces, dashes and parentheses before the length check, so "(555) 123-4567" counts as
    // 10 chars.
    string t = new string((raw ?? "").Where(c => !char.IsWhiteSpace(c) && c != '-' && c != '(' && c != ')').ToArray());
    if (t.Length == 0 || t.Length > 32) return null;
    // Digits with '+' go through the dial rules, so the transfer and dial paths agree on numbers.
    if (t.All(c => char.IsDigit(c) || c == '+')) return DialTarget(t);
    t = t.ToLowerInvariant();
    if (!t.All(c => (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '#' || c == '*')) return null;
    var pref = (queuePrefix ?? "").ToLowerInvariant();
    // Only a target exactly equal to the prefix is rejected; "q" fails while "q12" passes. An
    // empty prefix rejects nothing here.
    if (pref.Length > 0 && t.StartsWith(pref, StringComparison.Ordinal) && t.Length == pref.Length) return null;
    return t;
  }

  /// <summary>SIP-URI user part: #→%23, otherwise unchanged.</summary>
  public static string UserPart(string target) => target.Replace("#", "%23");

  /// <summary>Non-empty ASCII header token: letters, digits and -.!%*_+`'~ only.</summary>
  public static bool IsToken(string? s) => !string.IsNullOrEmpty(s)
      && s!.All(c => c < 0x80 && (char.IsLetterOrDigit(c) || "-.!%*_+`'~".IndexOf(c) >= 0));
}
