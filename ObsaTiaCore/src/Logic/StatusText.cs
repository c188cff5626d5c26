namespace ObsaTia.Core.Logic;

/// Texts for the one-click status bar (Active / On break / Offline) and for break reasons.
/// The API speaks available / break / offline; any other token is read as Offline.
public static class StatusText
{
    /// <summary>
    /// Break reason that marks a wrap-up; Label keys on it, so it must match the reason the break
    /// was set with exactly.
    /// </summary>
    public const string WrapUpReason = "wrapup";

    /// The status token the API speaks.
    public static string Api(OperatorStatus s) => s switch
    {
        OperatorStatus.Available => "available",
        OperatorStatus.Break => "break",
        _ => "offline",
    };

    /// A token back into the status enum. Anything unrecognised is Offline.
    public static OperatorStatus Parse(string? s) => s switch
    {
        "available" => OperatorStatus.Available,
        "break" => OperatorStatus.Break,
        _ => OperatorStatus.Offline,
    };

    /// Label for the status control. While wrap-up runs it says so instead of the plain
    /// break label.
    public static string Label(OperatorStatus s, string? reason = null)
    {
        // Wrap-up is a break on the wire; only this reason turns it into its own label.
        if (s == OperatorStatus.Break && reason == WrapUpReason) return L.T("status.wrapup");
        return L.T(s switch { OperatorStatus.Available => "status.available", OperatorStatus.Break => "status.break", _ => "status.offline" });
    }

    /// The hint shown next to the status control.
    public static string Hint(OperatorStatus s) => L.T(s switch
    {
        OperatorStatus.Available => "status.available.hint",
        OperatorStatus.Break => "status.break.hint",
        _ => "status.offline.hint",
    });

    /// Why somebody is on a break. A reason without a translated label is shown as it is.
    public static string Reason(string? reason)
    {
        // Null, empty or blank reasons show nothing rather than a bare "reason." key.
        if (string.IsNullOrWhiteSpace(reason)) return "";
        var key = "reason." + reason;
        var label = L.T(key);
        // A missing translation comes back as the key itself; then the raw wire id is shown
        // instead.
        return label == key ? reason : label;
    }

    /// True whenever the phone is showing this line — in Available or on a break,
    /// wrap-up included.
    public static bool PhoneOn(OperatorStatus s) => s != OperatorStatus.Offline;

    /// The "why am I on a break" choices. Wire ids, kept in English: they go to the API and
    /// must not depend on the language the app happens to show.
    public static readonly IReadOnlyList<string> Reasons = ["lunch", "short", "meeting", "training", "other"];
}
