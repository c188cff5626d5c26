using System.Text.Json;
using ObsaTia.Core.Infra;
using ObsaTia.Core.Telephony;

namespace ObsaTia.Check;

/// <summary>
/// Драйвер отладки для исправления телефонии, без разговоров с живым клиентом.
/// `--phone-check &lt;конфиг&gt; [--dial N] [--out файл]`. Печатает каждый шаг в консоль и, по `--out`,
/// в файл. Всегда выходит с кодом: 0 — проверка прошла, 1 — не прошла, 2 — нет конфига, 3 — сбой.
/// </summary>
internal static class PhoneCheckRun
{
    public static int Run(string[] args)
    {
        string? cfg = Arg(args, "--phone-check"), outFile = Arg(args, "--out");
        if (cfg == null || !File.Exists(cfg))
        {
            Console.Error.WriteLine("usage: --phone-check <desktop-config.json> [--dial N] [--out file]");
            return 2;
        }
        // The file is overwritten, and AutoFlush keeps every line already written if the run later
        // crashes.
        StreamWriter? w = outFile == null ? null : new StreamWriter(outFile, false) { AutoFlush = true };
        void Line(string s) { Console.WriteLine(s); w?.WriteLine(s); Log.Info("phone-check: " + s); }

        try
        {
            // The check runs on the thread pool, so blocking here cannot deadlock against a
            // synchronization context on the calling thread.
            var r = Task.Run(() => PhoneCheck.RunAsync(cfg,
                new PhoneCheckOptions { Dial = Arg(args, "--dial") }, Line)).GetAwaiter().GetResult();
            return r.Ok ? 0 : 1;
        }
        catch (Exception e) { Line("{\"step\":\"crash\",\"detail\":" + JsonSerializer.Serialize(e.Message) + "}"); return 3; }
        finally { w?.Dispose(); }
    }

    private static string? Arg(string[] args, string key)
    {
        int i = Array.IndexOf(args, key);
        // A key given as the last argument, with no value after it, counts as absent.
        return i < 0 || i + 1 >= args.Length ? null : args[i + 1];
    }
}
