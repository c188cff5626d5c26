/*
 * Records the arguments, starts logging and logs unhandled exceptions, then uses the command line
 * to choose a path: exit, forward to the running instance, run the phone check without a window,
 * or start WinUI. Check modes skip the single-instance lock, so they can run beside a normal
 * instance.
 */
namespace ObsaTia;

using ObsaTia.Core.Infra;
using ObsaTia.Services;

/// <summary>
/// Plain entry: decide startup mode from the command line, then run WinUI.
/// </summary>
public static class Program
{
    public static string[] Args { get; private set; } = Array.Empty<string>();

    [STAThread]
    public static int Main(string[] args)
    {
        Args = args;
        Log.Init("app");
        Log.Cleanup();
        Log.Info($"=== {Core.Product.Title} {AppInfo.Version} start; args=[{string.Join(' ', args)}]");
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Log.Error("unhandled", e.ExceptionObject as Exception);
        // With --trace, every first-chance exception is logged, including ones that are later
        // caught.
        if (Array.IndexOf(args, "--trace") >= 0)
            AppDomain.CurrentDomain.FirstChanceException += (_, e) => Log.Warn("first-chance " + e.Exception.GetType().Name + ": " + e.Exception.Message + " @ " + Environment.StackTrace);

        bool IsCheckMode(string a) => a == "--screenshots" || a == "--design" || a == "--phone-check" || a == "--live-shots";
        bool checkMode = Array.Exists(args, IsCheckMode);

        // --quit with no running instance has nothing to do; otherwise it is
        // forwarded to the running instance below.
        if (Array.IndexOf(args, "--quit") >= 0 && SingleInstance.TryAcquire())
        {
            // The lock was taken only to test for a running instance, so it is released before
            // exiting.
            SingleInstance.Release();
            return 0;
        }

        if (!checkMode && !SingleInstance.TryAcquire())
        {
            Log.Info("single instance: forwarding to the running app");
            SingleInstance.Forward(args, 4000);
            return 0;
        }

        if (Array.IndexOf(args, "--phone-check") >= 0)
            return Check.PhoneCheckRun.Run(args);

        // COM wrappers must be set up before Application.Start creates any WinRT objects.
        WinRT.ComWrappersSupport.InitializeComWrappers();
        Microsoft.UI.Xaml.Application.Start(_ =>
        {
            // Installing the dispatcher context makes awaits inside App resume on the UI thread.
            var context = new Microsoft.UI.Dispatching.DispatcherQueueSynchronizationContext(
                Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread());
            System.Threading.SynchronizationContext.SetSynchronizationContext(context);
            new App();
        });
        return 0;
    }
}
