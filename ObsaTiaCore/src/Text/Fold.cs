namespace ObsaTia.Core.Text;

/// <summary>
/// What the operator types, folded into the text the directory search sends: the server matches
/// it against names regardless of case, and against phone numbers by their digits.
/// </summary>
public static class Fold
{
    /// <summary>
    /// A number in any grouping ("+998 90 123-45") goes as its digits, as the caller lookup sends
    /// it; any other text goes trimmed, each run of white space made one space, in lower case.
    /// Blank text gives "", which asks for the whole list.
    /// </summary>
    public static string SearchQuery(string text)
    {
        // Splitting on null splits on every white space, the NBSP of a pasted pretty number too.
        var t = string.Join(' ', (text ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        if (t.Any(char.IsDigit) && !t.Any(char.IsLetter)) return Phone.DigitsOf(t);
        return t.ToLowerInvariant();
    }
}
