using ObsaTia.Core.Api;
using ObsaTia.Core.Text;

namespace ObsaTia.Core.Logic;

/// Wrap-up descriptions the operator picks by tapping. Wire ids are fixed English words;
/// only the label is translated.
public static class WrapUpText
{
    /// How long a wrap-up runs before the line is returned on its own.
    public const int AutoReturnSeconds = 15;

    /// What came out of the call.
    public static readonly IReadOnlyList<string> Outcomes =
        ["interested", "sold", "callback", "not_interested", "wrong_number", "no_answer"];

    /// <summary>
    /// Codes with no translation show as the bare key, since L.T returns it unchanged.
    /// </summary>
    public static string OutcomeLabel(string code) => L.T("outcome." + code);

    /// How long until somebody calls back — one tap instead of hunting for a date in a calendar.
    public static readonly IReadOnlyList<string> DueChips = ["hour", "evening", "tomorrow", "3days", "week"];

    /// <summary>
    /// Same rule as OutcomeLabel: an untranslated chip shows its key.
    /// </summary>
    public static string DueLabel(string chip) => L.T("due." + chip);

    /// The resolved due time. "evening" falls back to tomorrow morning once it is already
    /// evening.
    public static DateTimeOffset DueAt(string chip, DateTimeOffset now)
    {
        // The day boundary and the 17:00 cut-off are taken in the app's local offset, not the
        // machine's.
        var n = Fmt.Local(now);
        // Midnight of the local day; every fixed chip is an offset from it, e.g. "tomorrow" is
        // next day 10:00.
        var day = new DateTimeOffset(n.Year, n.Month, n.Day, 0, 0, 0, Fmt.Offset);
        return chip switch
        {
            "hour" => RoundUp(now.AddHours(1)),
            "evening" => n.Hour < 17 ? day.AddHours(18) : day.AddDays(1).AddHours(10),
            "tomorrow" => day.AddDays(1).AddHours(10),
            "3days" => day.AddDays(3).AddHours(10),
            "week" => day.AddDays(7).AddHours(10),
            _ => RoundUp(now.AddHours(1)),
        };
    }

    /// <summary>
    /// Rounds up to the next quarter hour; whole quarters stay put.
    /// </summary>
    private static DateTimeOffset RoundUp(DateTimeOffset t)
    {
        const int quarter = 15;
        var l = Fmt.Local(t);
        // Example: 14:07 gives (15 - 7) % 15 = 8, so 14:15; 14:30 gives 15 % 15 = 0, so unchanged.
        var add = (quarter - l.Minute % quarter) % quarter;
        var r = l.AddMinutes(add);
        // Seconds are dropped, so 14:07:40 becomes 14:15:00.
        return new DateTimeOffset(r.Year, r.Month, r.Day, r.Hour, r.Minute, 0, Fmt.Offset);
    }

    /// What goes into the note field — the outcome first, then the free text.
    public static string NoteFor(WrapupRequest w)
    {
        var parts = new List<string>();
        if (!string.IsNullOrEmpty(w.Outcome)) parts.Add(L.T("wrap.outcome") + ": " + OutcomeLabel(w.Outcome) + ".");
        // Whitespace-only notes are dropped; an empty result means neither part was set.
        if (!string.IsNullOrWhiteSpace(w.Note)) parts.Add(w.Note.Trim());
        return string.Join(" ", parts);
    }
}
