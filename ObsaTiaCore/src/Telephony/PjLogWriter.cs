using System.Collections.Concurrent;
using ObsaTia.Core.Infra;
using pjsua2;

namespace ObsaTia.Core.Telephony;

/// <summary>
/// pjsip's own log, routed into a daily file (<c>logs/pjsip-&lt;date&gt;.log</c>) — the
/// agent's main way to read what the phone did on a bad day.
/// </summary>
internal sealed class PjLogWriter : LogWriter
{
    /// <summary>
    /// 50 MB: a daily file bigger than this is renamed aside with the time added and a fresh file
    /// started.
    /// </summary>
    private const long MaxBytes = 50L * 1024 * 1024;

    /// <summary>
    /// Bounded at 20000 lines; once full, TryAdd drops new lines instead of blocking pjsip's
    /// threads.
    /// </summary>
    private readonly BlockingCollection<string> _queue = new(new ConcurrentQueue<string>(), 20000);
    private readonly Thread _thread;

    public PjLogWriter()
    {
        // Old files are cleared once, at creation; a long-running process does not prune again.
        Cleanup();
        _thread = new Thread(Pump) { IsBackground = true, Name = "pjsip-log" };
        _thread.Start();
    }

    /// <summary>Called on pjsip's own worker threads — only queue, never block (a dropped line beats a stall).</summary>
    public override void write(LogEntry entry)
    {
        try
        {
            _queue.TryAdd(entry.msg ?? "");
        }
        catch
        {
            // a log line is never worth breaking pjsip over
        }
    }

    /// <summary>Drain what is queued and stop the pump.</summary>
    public void Complete()
    {
        try
        {
            _queue.CompleteAdding();
            // Waits at most 2 s for the drain; a slow disk can lose the tail of the log.
            _thread.Join(2000);
        }
        catch
        {
            // best effort
        }
    }

    private void Pump()
    {
        FileStream? fs = null;
        string? path = null;
        try
        {
            foreach (var msg in _queue.GetConsumingEnumerable())
            {
                try
                {
                    var today = Path.Combine(AppPaths.LogDir, $"pjsip-{DateTime.Now:yyyy-MM-dd}.log");
                    // The file is reopened on a date change, on a prior write failure, or when it
                    // grows past the limit.
                    if (fs == null || path != today || fs.Length > MaxBytes)
                    {
                        fs?.Dispose();
                        if (path == today && File.Exists(today) && new FileInfo(today).Length > MaxBytes)
                        {
                            // Example: pjsip-2024-05-01.log over the limit at 14:03:07 becomes
                            // pjsip-2024-05-01-140307.log; an existing file of that name is
                            // overwritten.
                            File.Move(today, today.Replace(".log", $"-{DateTime.Now:HHmmss}.log"), overwrite: true);
                        }

                        path = today;
                        // share read/write/delete with any other reader or session that has the file open
                        fs = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
                    }

                    var line = msg.EndsWith("\n", StringComparison.Ordinal) ? msg : msg + Environment.NewLine;
                    var bytes = System.Text.Encoding.UTF8.GetBytes(line);
                    fs.Write(bytes, 0, bytes.Length);
                    // Flushing only when the queue is empty keeps bursts fast while an idle log is
                    // complete on disk.
                    if (_queue.Count == 0)
                    {
                        fs.Flush();
                    }
                }
                catch
                {
                    // On a write error the file is dropped and reopened with the next line; the
                    // 200 ms pause keeps a failing disk from spinning. The failed line is lost.
                    try { fs?.Dispose(); } catch { /* ignore */ }
                    fs = null;
                    Thread.Sleep(200);
                }
            }
        }
        finally
        {
            try { fs?.Dispose(); } catch { /* ignore */ }
        }
    }

    /// <summary>Keep a week of pjsip logs.</summary>
    private static void Cleanup()
    {
        try
        {
            // Age is by last write time: a file untouched for 7 days goes, whatever the date in
            // its name.
            foreach (var f in new DirectoryInfo(AppPaths.LogDir).GetFiles("pjsip-*.log").Where(f => f.LastWriteTimeUtc < DateTime.UtcNow.AddDays(-7)))
            {
                try { f.Delete(); } catch { /* ignore */ }
            }
        }
        catch
        {
            // ignore
        }
    }
}
