namespace ObsaTia.Core.Infra;

/// The two theme decisions, kept apart: the chrome around the work area, and the work area
/// itself — so the chrome can be dark around light forms, which is what two-tone is.
public readonly record struct ThemeParts(bool ChromeDark, bool WorkDark);

/// <summary>
/// Turns the stored choice into what paints, which parts go dark, and the toggle order.
/// </summary>
public static class Themes
{
    /// <summary>
    /// Auto is resolved from Windows to Dark or Light only; it never resolves to TwoTone.
    /// </summary>
    public static Appearance Resolve(Appearance a, bool windowsDark) => a == Appearance.Auto
        ? windowsDark ? Appearance.Dark : Appearance.Light : a;

    /// <summary>
    /// Anything unlisted, Auto included, paints fully dark; pass a resolved value.
    /// </summary>
    public static ThemeParts Parts(Appearance resolved) => resolved switch
    {
        Appearance.Light => new(false, false),
        Appearance.TwoTone => new(true, false),
        _ => new(true, true),
    };

    /// Round the three modes, starting from the one that is actually painting.
    public static Appearance Next(Appearance current, bool windowsDark) =>
        Resolve(current, windowsDark) switch
        {
            Appearance.Dark => Appearance.Light,
            Appearance.Light => Appearance.TwoTone,
            _ => Appearance.Dark,
        };

    /// <summary>
    /// Auto has no own key here and falls to the "auto" label.
    /// </summary>
    public static string Name(Appearance a) => a switch
    {
        Appearance.Dark => L.T("theme.dark"),
        Appearance.Light => L.T("theme.light"),
        Appearance.TwoTone => L.T("theme.two"),
        _ => L.T("theme.auto"),
    };
}
