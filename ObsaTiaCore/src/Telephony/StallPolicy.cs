namespace ObsaTia.Core.Telephony;

/// <summary>
/// Pure model of the phone's watchdog.
///
/// Stall rule: poll the stack heartbeat every <see cref="CheckSec"/>s while
/// registered+enabled. A beat frozen across <see cref="WarnChecks"/> checks
/// raises the health banner; <see cref="RestartChecks"/> escalates to a
/// bounded auto-restart (at most <see cref="MaxRestarts"/> per
/// <see cref="RestartWindowMin"/> minutes).
/// Any beat movement clears strikes and the banner.
/// </summary>
internal static class StallPolicy
{
    public const int CheckSec = 5;
    public const int WarnChecks = 4;       // ≥ 20 s frozen → banner
    public const int RestartChecks = 12;   // ≥ 60 s frozen → restart
    public const int MaxRestarts = 2;
    public const int RestartWindowMin = 30;

    /// <summary>Next (strikes, action) for this check given the last beat seen.</summary>
    public static (int strikes, StallAction action) Next(long previousBeat, long beat, int strikes)
    {
        // Any change in the beat, either direction, resets the strikes.
        if (beat != previousBeat)
            return (0, StallAction.None);
        var n = strikes + 1;
        // Only exact counts act, so the banner fires once at 4 and the restart once at 12; strikes
        // past 12 do nothing more until the beat moves.
        return n switch
        {
            RestartChecks => (n, StallAction.Restart),
            WarnChecks => (n, StallAction.Warn),
            _ => (n, StallAction.None),
        };
    }

    /// <summary>True while a restart may run: at most <see cref="MaxRestarts"/> in the last <see cref="RestartWindowMin"/> minutes.</summary>
    public static bool MayRestart(IEnumerable<DateTime> earlierUtc, DateTime nowUtc) =>
        earlierUtc.Count(t => (nowUtc - t).TotalMinutes < RestartWindowMin) < MaxRestarts;
}
