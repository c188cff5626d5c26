namespace ObsaTia.Core;

/// <summary>
/// Tiny time source. Indirected through a mutable delegate so it can be
/// replaced; by default <see cref="UtcNow"/> returns the system UTC time.
/// </summary>
public static class Clock
{
    /// <summary>
    /// Replacing the delegate changes time for every caller process-wide; assigning null makes
    /// calls throw.
    /// </summary>
    public static Func<DateTimeOffset> UtcNow { get; set; } = () => DateTimeOffset.UtcNow;
}
