using System.Collections.Concurrent;

namespace ObsaTia.Core.Infra;

// ASYNCHRONOUS BY DESIGN.
// Opening, writing and closing the file once per line on whatever thread wrote it would put
// a flush and a couple of syscalls inside the very call flow the log exists to explain.
// One writer thread owns the file; producers only enqueue. One file per day.
public static class Log
{
    /// <summary>
    /// Serialises file access between the writer thread and Drain on exit.
    /// </summary>
    static readonly object Gate = new();
    static string _tag = "app";
    static readonly BlockingCollection<(string Path, string Line)> Queue = new();
    /// <summary>
    /// Starting the writer in a static initialiser means the first Log call of any kind spins it
    /// up.
    /// </summary>
    static readonly Thread Writer = StartWriter();

    public static void Init(string tag)
    {
        _tag = tag;
        // Logging must not stop startup; if folders cannot be made, writes just fail later in the
        // writer.
        try { AppPaths.EnsureDataDirs(); } catch { }
    }

    /// Daily files with no cap grow without bound on a long shift; the newest 14 are kept.
    public static void Cleanup()
    {
        try
        {
            // Names hold yyyy-MM-dd, so sorting by name is sorting by date; all past the 14th
            // newest go.
            foreach (var f in new DirectoryInfo(AppPaths.LogDir).GetFiles("operator-*.log")
                                                               .OrderByDescending(f => f.Name).Skip(14).ToList())
                try { f.Delete(); } catch { }
        }
        catch { }
    }

    public static void Info(string msg) => Write("INFO", msg);
    public static void Warn(string msg) => Write("WARN", msg);
    public static void Error(string msg, Exception? ex = null) =>
        Write("ERROR", ex is null ? msg : $"{msg} :: {ex}");

    static Thread StartWriter()
    {
        var t = new Thread(WriterLoop) { IsBackground = true, Name = "log", Priority = ThreadPriority.BelowNormal };
        t.Start();
        // The writer is a background thread, so flush what is still queued when the process
        // exits or crashes, or the tail of the session is exactly what gets lost.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Drain();
        AppDomain.CurrentDomain.UnhandledException += (_, _) => Drain();
        return t;
    }

    static void Write(string level, string msg)
    {
        var now = DateTime.Now;
        // Timestamp and file date come from one DateTime.Now, so a line never lands in the other
        // day's file.
        var line = $"{now:yyyy-MM-dd HH:mm:ss.fff} [{level}] [{_tag}:{Environment.ProcessId}] {msg}{Environment.NewLine}";
        var path = Path.Combine(AppPaths.LogDir, $"operator-{now:yyyy-MM-dd}.log");
        // Add throws only once the queue is completed or disposed; a lost line is preferred to a
        // crash.
        try { Queue.Add((path, line)); } catch { }
    }

    static void WriterLoop()
    {
        while (true)
        {
            try
            {
                // Blocks until a line arrives; the writer never exits, which is why it runs as a
                // background thread.
                if (!Queue.TryTake(out var item, Timeout.Infinite)) continue;
                WriteBatch(item);
            }
            catch { Thread.Sleep(50); }
        }
    }

    static void Drain()
    {
        try { while (Queue.TryTake(out var item)) WriteBatch(item); } catch { }
    }

    static void WriteBatch((string Path, string Line) first)
    {
        // Batch whatever backed up behind a slow disk into ONE open/write/close.
        var sb = new System.Text.StringBuilder(first.Line);
        var path = first.Path;
        (string Path, string Line)? carry = null;
        // Caps one batch near 256K chars so a large backlog still flushes in bounded pieces.
        while (sb.Length < 256 * 1024 && Queue.TryTake(out var next))
        {
            // A line for another day ends the batch and is written next, so midnight never mixes
            // files.
            if (next.Path != path) { carry = next; break; }
            sb.Append(next.Line);
        }

        var bytes = System.Text.Encoding.UTF8.GetBytes(sb.ToString());
        // A daily log may be held by another process (a second launch, an external reader).
        // Share the file, then try a few times before giving the batch up.
        lock (Gate)
        {
            // Only IOException is retried, five times 15 ms apart; any other error drops the batch
            // at once.
            for (var attempt = 0; attempt < 5; attempt++)
            {
                try
                {
                    using var fs = new FileStream(path, FileMode.Append, FileAccess.Write,
                        FileShare.Read | FileShare.Write | FileShare.Delete);
                    fs.Write(bytes, 0, bytes.Length);
                    break;
                }
                catch (IOException) { Thread.Sleep(15); }
                catch { break; }
            }
        }

        // Recursion depth grows only with day changes in one backlog, in practice one step.
        if (carry is not null) WriteBatch(carry.Value);
    }
}
