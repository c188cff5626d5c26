/*
 * Polls the engine heartbeat on a timer and passes the previous reading, the current one and the
 * strike count to StallPolicy.Next, which returns a new count and an action; any action other than
 * None goes to the callback. Heartbeat and strike state belong to each instance, while the restart
 * budget is a static file of timestamps shared by every caller of TakeRestart.
 */
using ObsaTia.Core.Infra;

namespace ObsaTia.Core.Telephony;

/// <summary>
/// Следи пулса на двигателя на всеки 5 секунди и докладва заклещване.
/// </summary>
internal sealed class EngineWatchdog : IDisposable
{
    private readonly SipEngine _engine;
    private readonly Action<StallAction> _onStall;
    private readonly Timer _timer;
    /// <summary>
    /// Holds -1 until the first check stores a real heartbeat.
    /// </summary>
    private long _last = -1;
    private int _strikes;

    public EngineWatchdog(SipEngine engine, Action<StallAction> onStall)
    {
        _engine = engine;
        _onStall = onStall;
        var every = TimeSpan.FromSeconds(StallPolicy.CheckSec);
        // The first check runs one interval after construction, not at once.
        _timer = new Timer(_ => Check(), null, every, every);
    }

    private void Check()
    {
        try
        {
            if (_engine.Stopping) return; // сами спираме — не е заклещване
            var hb = _engine.Heartbeat;
            var (strikes, act) = StallPolicy.Next(_last, hb, _strikes);
            // Stored on every check, so the next check compares against this reading.
            _last = hb;
            _strikes = strikes;
            if (act != StallAction.None) _onStall(act);
        }
        catch (Exception ex) { Log.Error("watchdog: check failed", ex); }
    }

    // ---- бюджетът за рестартиране --------------------------

    private static string RestartsFile => Path.Combine(AppPaths.DataRoot, "stall-restarts.txt");

    /// <summary>
    /// Разрешено ли е рестартиране — ако да, то се записва заедно с тези от последните 30 минути.
    /// </summary>
    public static bool TakeRestart(DateTime nowUtc)
    {
        try
        {
            // Lines that fail to parse are dropped instead of failing the read.
            var stamps = File.Exists(RestartsFile)
                ? File.ReadAllLines(RestartsFile).Select(l => DateTime.TryParse(l, null, System.Globalization.DateTimeStyles.RoundtripKind, out var t) ? t : (DateTime?)null)
                    .Where(t => t.HasValue).Select(t => t!.Value).ToList()
                : [];
            if (!StallPolicy.MayRestart(stamps, nowUtc)) return false;
            // Pruning runs only after approval, so the file keeps just stamps inside the window
            // plus the new one.
            stamps = stamps.Where(t => (nowUtc - t).TotalMinutes < StallPolicy.RestartWindowMin).ToList();
            stamps.Add(nowUtc);
            File.WriteAllLines(RestartsFile, stamps.Select(t => t.ToString("o")));
            return true;
        }
        catch (Exception ex) { Log.Warn("watchdog: restart budget unreadable (" + ex.Message + ") — not restarting"); return false; }
    }

    public void Dispose() => _timer.Dispose();
}
