using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using ObsaTia.Core;
using ObsaTia.Core.Infra;

namespace ObsaTia.Services;

/// <summary>
/// One running copy per Windows session: a named mutex says whether one runs, and a named pipe
/// carries a second launch's arguments to it.
/// </summary>
internal static class SingleInstance
{
    // Both names carry the session, so two users signed in to one machine each get their own copy.
    static readonly string Name = Product.Key + ".Operator." + System.Diagnostics.Process.GetCurrentProcess().SessionId;
    static Mutex? _mutex;

    /// <summary>True when this process now holds the lock; false when another copy does.</summary>
    public static bool TryAcquire()
    {
        var m = new Mutex(true, @"Local\" + Name, out var created);
        if (!created) { m.Dispose(); return false; }
        _mutex = m;
        return true;
    }

    public static void Release()
    {
        if (_mutex == null) return;
        _mutex.ReleaseMutex();
        _mutex.Dispose();
        _mutex = null;
    }

    /// <summary>Hands the arguments to the running copy, waiting up to <paramref name="timeoutMs"/> for it.</summary>
    public static void Forward(string[] args, int timeoutMs)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", Name, PipeDirection.Out, PipeOptions.CurrentUserOnly);
            pipe.Connect(timeoutMs);
            using var w = new BinaryWriter(pipe);
            w.Write(args.Length);
            foreach (var a in args) w.Write(a);
        }
        catch (Exception e) { Log.Warn("single instance: forward failed: " + e.Message); }
    }

    /// <summary>Listens for forwarded arguments until <paramref name="ct"/> is cancelled; each
    /// launch's arguments arrive on a pool thread.</summary>
    public static void StartServer(Action<string[]> onArgs, CancellationToken ct)
    {
        _ = Task.Run(async () =>
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    using var pipe = new NamedPipeServerStream(Name, PipeDirection.In, 1, PipeTransmissionMode.Byte,
                        PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                    await pipe.WaitForConnectionAsync(ct);
                    using var r = new BinaryReader(pipe);
                    var args = new string[r.ReadInt32()];
                    for (var i = 0; i < args.Length; i++) args[i] = r.ReadString();
                    onArgs(args);
                }
                catch (OperationCanceledException) { }
                catch (Exception e) { Log.Warn("single instance: " + e.Message); }
            }
        });
    }
}
