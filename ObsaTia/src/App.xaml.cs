/*
 * Picks one of four launch modes from the command-line arguments: offline screenshots, live
 * screenshots against a local API, a design preview, or the normal cockpit. The constructor
 * installs error logging, and OnLaunched awaits LaunchAsync, exiting if it throws. StartLive
 * builds the workspace, phone, window, hotkeys, tray, toasts, single-instance server and update
 * timer around one CockpitApp, then starts it. OnForwarded handles the arguments that later
 * launches pass to the running instance. The static Settings and Theme are replaced in each mode
 * before any window is built.
 */
using System.Diagnostics;
using ObsaTia.Check;
using ObsaTia.Core.Api;
using ObsaTia.Core.Infra;
using ObsaTia.Core.Logic;
using ObsaTia.Core.Session;
using ObsaTia.Core.Telephony;
using ObsaTia.Services;
using ObsaTia.Shell;
using ObsaTia.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;

namespace ObsaTia;

public partial class App : Application
{
    /// <summary>
    /// Holds a default instance until LaunchAsync or LiveShotsAsync replaces it.
    /// </summary>
    public static AppSettings Settings { get; private set; } = new();
    /// <summary>
    /// Stays null until LaunchAsync assigns it.
    /// </summary>
    public static ThemeService Theme { get; private set; } = null!;
    private MainWindow _window = null!;
    /// <summary>
    /// Assigned only by StartLive and LiveShotsAsync, so it stays null in the screenshot and design
    /// modes.
    /// </summary>
    private CockpitApp _app = null!;
    /// <summary>
    /// Nullable because building the tray may throw, and the app then runs without one.
    /// </summary>
    private Tray? _tray;
    private Hotkeys? _hotkeys;
    private DispatcherQueueTimer? _updates;

    public App()
    {
        // Logs unhandled UI exceptions with their HRESULT and any Exception.Data entries, appended
        // as " [key=value]". Marking them handled keeps the app running instead of terminating.
        UnhandledException += (_, e) =>
        {
            var extra = "";
            foreach (System.Collections.DictionaryEntry d in e.Exception.Data)
                extra += $" [{d.Key}={d.Value}]";
            Log.Error($"ui: unhandled {e.Message} hr=0x{e.Exception.HResult:X8}{extra}", e.Exception);
            e.Handled = true;
        };
        DebugSettings.XamlResourceReferenceFailed += (_, e) => Log.Warn("xaml resource: " + e.Message);
        DebugSettings.BindingFailed += (_, e) => Log.Warn("xaml binding: " + e.Message);
        // If App.xaml fails to load, the error is logged and, in screenshot mode, written to crash
        // files before it is rethrown.
        try { InitializeComponent(); }
        catch (Exception ex)
        {
            Log.Error("ui: App.xaml failed to load", ex);
            ShotsCrash(ex);
            throw;
        }
    }

    /// <summary>
    /// Acts only when "--screenshots" is followed by another argument, which is used as the output
    /// folder. It appends the exception to crash.txt and writes done.txt with a "CRASHED:" line. IO
    /// errors are swallowed so the caller's own handling still runs.
    /// </summary>
    private static void ShotsCrash(Exception ex)
    {
        var a = Program.Args;
        var i = Array.FindIndex(a, x => x == "--screenshots");
        if (i < 0 || i + 1 >= a.Length) return;
        try
        {
            Directory.CreateDirectory(a[i + 1]);
            File.AppendAllText(Path.Combine(a[i + 1], "crash.txt"), DateTime.Now + " " + ex + Environment.NewLine);
            File.WriteAllText(Path.Combine(a[i + 1], "done.txt"), "CRASHED: " + ex.Message);
        }
        catch { }
    }

    /// <summary>
    /// Exceptions cannot escape an async void method to a caller, so launch failures are caught
    /// here, logged, recorded as crash files and followed by Exit.
    /// </summary>
    protected override async void OnLaunched(LaunchActivatedEventArgs args)
    {
        try { await LaunchAsync(); }
        catch (Exception ex)
        {
            Log.Error("ui: launch failed", ex);
            ShotsCrash(ex);
            Exit();
        }
    }

    private async Task LaunchAsync()
    {
        var a = Program.Args;
        // Case-insensitive exact match; returns -1 when the flag is absent.
        int Idx(string k) => Array.FindIndex(a, x => string.Equals(x, k, StringComparison.OrdinalIgnoreCase));
        // Screenshot and design runs use transient settings instead of the saved ones.
        Settings = Idx("--screenshots") >= 0 || Idx("--design") >= 0
            ? new AppSettings { Transient = true }
            : AppSettings.Load();
        Theme = new ThemeService(Settings, DispatcherQueue.GetForCurrentThread());
        // Russian is chosen either by the saved language or by the "--ru" flag.
        if (Settings.Lang == "ru") ObsaTia.Core.L.Set("ru");
        if (Idx("--ru") >= 0) ObsaTia.Core.L.Set("ru");

        if (Idx("--screenshots") >= 0)
        {
            var i = Idx("--screenshots");
            // The folder is the next argument unless that is another flag, so "--screenshots
            // --only home" falls back to a "talberix-shots" folder under the temp path.
            var dir = i + 1 < a.Length && !a[i + 1].StartsWith("--") ? a[i + 1] : Path.Combine(Path.GetTempPath(), "talberix-shots");
            var only = Idx("--only") >= 0 && Idx("--only") + 1 < a.Length ? a[Idx("--only") + 1] : null;
            _window = new MainWindow(true);
            await Shots.RunAsync(_window, dir, only);
            Exit();
            return;
        }
        var live = Idx("--live-shots");
        if (live >= 0)
        {
            await LiveShotsAsync(a, Idx, a[live + 1]);
            Exit();
            return;
        }
        var d = Idx("--design");
        if (d >= 0)
        {
            _window = new MainWindow(false);
            // Takes the first later non-flag argument longer than one character: "--design queue"
            // gives "queue", while "--design x" falls back to "home".
            var word = a.Skip(d + 1).Where(x => !x.StartsWith("--")).FirstOrDefault(x => x.Length > 1) ?? "home";
            // "--theme light" parses case-insensitively; a missing or unknown value passes null.
            _window.ShowDesign('A', word, Idx("--theme") >= 0 && Idx("--theme") + 1 < a.Length
                && Enum.TryParse<Appearance>(a[Idx("--theme") + 1], true, out var th) ? th : null);
            _window.Activate();
            return;
        }

        StartLive(a, Idx);
    }

    private void StartLive(string[] a, Func<string, int> idx)
    {
        var dispatcher = DispatcherQueue.GetForCurrentThread();
        AppPaths.EnsureDataDirs();
        // The "--api" override must be applied before the API client and the update manifest URL
        // are built from ApiBase.
        if (idx("--api") >= 0 && idx("--api") + 1 < a.Length) AppPaths.ApiBase = a[idx("--api") + 1];
        var api = new OperatorApi(new ApiClient(AppPaths.ApiBase, AppInfo.UserAgent));
        // "--fake-phone" swaps in DesignPhone in place of the phone built from settings.
        IPhone phone = idx("--fake-phone") >= 0 ? new DesignPhone() : PhoneFactory.Create(Settings);
        // Workspace gets a callback that queues its actions on the UI dispatcher.
        var ws = new Workspace(api, new DpapiTokenStore(), phone, Settings, act => dispatcher.TryEnqueue(() => act()));
        _window = new MainWindow(false);
        _window.RestorePlace();
        _app = new CockpitApp(_window, ws, phone);
        _hotkeys = new Hotkeys(_window.Hwnd);
        // Hotkey events are marshalled onto the UI thread before CockpitApp handles them.
        _hotkeys.Pressed += k => dispatcher.TryEnqueue(() => _app.Hotkey(k));
        _hotkeys.Apply(Settings.Hotkeys);
        _window.HotkeysChanged = () => _hotkeys.Apply(Settings.Hotkeys);
        // A tray failure is only logged; every later _tray call uses ?. and becomes a no-op.
        try
        {
            _tray = new Tray(_window.Hwnd);
            _tray.Open += () => _window.BringToFront();
            _tray.StatusPicked += s => _app.SetStatusFromTray(s);
            // Sets QuitRequested first, then releases the app, the tray and the toast registration
            // before Exit.
            _tray.Quit += () =>
            {
                _window.QuitRequested = true;
                _app.Dispose();
                _tray?.Dispose();
                Toasts.Unregister();
                Exit();
            };
        }
        catch (Exception e) { Log.Warn("tray: " + e.Message); }
        // keep the tray icon's status current
        _window.OnStatus = s => _tray?.SetStatus(s);
        // The tray shows the phone as up only when its registration is exactly Registered.
        _window.OnPhone = s => _tray?.SetPhone(s.Reg == PhoneReg.Registered);
        Toasts.Init();
        Toasts.Invoked += (action, line) => dispatcher.TryEnqueue(() => _app.ToastAction(action, line));
        // Creates the keep-running task when StartWithWindows is on and removes it otherwise; a
        // refused creation is only logged.
        void ApplyStartup()
        {
            if (Settings.StartWithWindows)
            {
                if (!KeepRunning.EnsureTask()) Log.Warn("keep running: task refused");
            }
            else KeepRunning.RemoveTask();
        }
        _window.StartupChanged = ApplyStartup;
        // The first run happens off the UI thread. Later runs come through StartupChanged on
        // whichever thread raises it.
        _ = Task.Run(ApplyStartup);
        KeepRunning.PreventSleep();
        var cts = new CancellationTokenSource();
        // Arguments forwarded by later launches are handled on the UI dispatcher.
        SingleInstance.StartServer(args => dispatcher.TryEnqueue(() => OnForwarded(args)), cts.Token);

        // updates are checked on the first minute, then every 6 hours
        var updater = new Updater(manifestUrl: AppPaths.ApiBase.TrimEnd('/') + "/download/operator/latest.json");
        // A repeating six-hour timer; the first check comes from the one-minute delayed call
        // below.
        _updates = dispatcher.CreateTimer();
        _updates.Interval = TimeSpan.FromHours(6);
        // The returned task is discarded, so the tick handler does not wait for the update.
        _updates.Tick += (_, _) => _ = _app.BackgroundUpdateAsync();
        _updates.Start();
        dispatcher.TryEnqueue(async () => { await Task.Delay(TimeSpan.FromMinutes(1)); await _app.BackgroundUpdateAsync(); });
        // a wedged phone engine restarts the app
        if (phone is PhoneService ps) ps.RestartNeeded += () => dispatcher.TryEnqueue(() =>
        {
            // The single-instance lock is released before the new process starts, so the new
            // process can claim it. The "--tray" argument keeps the restarted app hidden.
            Log.Error("phone: engine stuck — restarting the app");
            SingleInstance.Release();
            Process.Start(new ProcessStartInfo(AppPaths.ExePath, "--tray") { UseShellExecute = false });
            Environment.Exit(0);
        });
        // Started only after all the window, tray, hotkey and update wiring is in place.
        _app.Start(updater);

        // A deep link is the first argument that begins with the product scheme and a colon.
        var deep = a.FirstOrDefault(x => x.StartsWith(Core.Product.Scheme + ":", StringComparison.OrdinalIgnoreCase));
        // a tray launch stays in the tray
        if (idx("--tray") < 0) _window.Activate();
        // Handled after activation, so the window exists when the link is processed.
        if (deep != null) _app.DeepLink(deep);
    }

    // A real, signed-in cockpit against the local API:
    //   each screen in dark, then home and history in the other themes
    //   an inbound call, ringing then talking
    //   a remote hangup, then the wrap-up
    // Writes done.txt with a line per shot, the phone commands and the status after the call.
    private async Task LiveShotsAsync(string[] a, Func<string, int> idx, string dir)
    {
        // Returns the argument after flag k, or null when the flag is absent or last.
        string? Arg(string k) => idx(k) < 0 || idx(k) + 1 >= a.Length ? null : a[idx(k) + 1];
        var api = Arg("--api") ?? "";
        Directory.CreateDirectory(dir);
        var log = new List<string> { "live shots " + DateTime.Now };
        try
        {
            // Refuses any API that is not on localhost or 127.0.0.1.
            if (!api.StartsWith("http://localhost") && !api.StartsWith("http://127.0.0.1"))
                throw new InvalidOperationException("--live-shots works only against a local API, never production");
            Settings = new AppSettings { Transient = true };
            Theme = new ThemeService(Settings, DispatcherQueue.GetForCurrentThread());
            var dispatcher = DispatcherQueue.GetForCurrentThread();
            var op = new OperatorApi(new ApiClient(api, AppInfo.UserAgent));
            var phone = new FakePhone(registered: true);
            var ws = new Workspace(op, new MemoryTokenStore(), phone, Settings, act => dispatcher.TryEnqueue(() => act()));
            _window = new MainWindow(true);
            _app = new CockpitApp(_window, ws, phone);
            phone.Start();
            await _app.SignInForCheckAsync(Arg("--login") ?? "", Arg("--password") ?? "");
            _window.PlaceForShots(1440, 900, 1.0);
            _window.AppWindow.Show(false);
            // Polls up to 40 times at 500 ms, waiting at most 20 s for the workspace data.
            for (var i = 0; i < 40 && ws.LoadedAt == null; i++) await Task.Delay(500);
            log.Add($"signed in as {ws.Me.Name} ({ws.Company.Name}); data {(ws.LoadedAt != null ? "loaded" : "NOT loaded")}: " +
                $"{ws.MyCalls.Count} calls, {ws.Tasks.Count} tasks, {ws.Team.Count} operators, coach {(ws.Coach != null ? "yes" : "no")}, status {ws.Status.Status}");
            _window.PlaceForShots(1441, 901, 1.0);
            await Task.Delay(300);
            _window.PlaceForShots(1440, 900, 1.0);

            var places = new[] { "home", "queue", "history", "contacts", "results", "coach", "settings" };
            foreach (var theme in new[] { Appearance.Dark, Appearance.Light, Appearance.TwoTone })
            {
                Theme.Set(theme);
                foreach (var p in places)
                {
                    // Dark covers all seven screens; Light and TwoTone only home and history,
                    // giving 7 + 2 + 2 = 11 shots.
                    if (theme != Appearance.Dark && p is not ("home" or "history")) continue;
                    _app.Navigate(p);
                    // Home, settings and queue get 1.5 s to render; the other screens get 3.5 s.
                    await Task.Delay(p is "home" or "settings" or "queue" ? 1500 : 3500);
                    // For example, the history screen in TwoTone is saved as
                    // "live-twotone-history.png".
                    var file = Path.Combine(dir, $"live-{theme.ToString().ToLowerInvariant()}-{p}.png");
                    var (w, h, blank) = await Shots.CaptureAsync(_window.ShotRoot, 1440, 900, file);
                    log.Add($"{Path.GetFileName(file)}: {w}x{h}{(blank ? " BLANK" : "")}");
                }
            }
            Theme.Set(Appearance.Dark);
            _app.Navigate("home");
            await Task.Delay(1000);
            // A fixed number is dialled when "--ring" is not given.
            var msisdn = Arg("--ring") ?? "998000000001";
            // The returned line id is reused for Answer and RemoteHangup.
            var line = phone.Simulate.Incoming(msisdn, "00000000-0000-0000-0000-000000000001");
            await Task.Delay(3000);
            await Shot("call-1-ringing");
            phone.Answer(line);
            await Task.Delay(3500);
            await Shot("call-2-talking");
            phone.Simulate.RemoteHangup(line);
            await Task.Delay(1500);
            await Shot("call-3-wrapup");
            // Each command is rendered as Name, then "#LineId" and "(Arg)" when present.
            log.Add("phone commands: " + string.Join(", ", phone.Commands.Select(c =>
                c.Name + (c.LineId.HasValue ? "#" + c.LineId : "") + (c.Arg != null ? "(" + c.Arg + ")" : ""))));
            log.Add("status after the call: " + ws.Status.Status + " " + ws.Status.Reason);
            // Goes offline before signing out of the session.
            await ws.SetStatusAsync(OperatorStatus.Offline);
            await ws.SignOutAsync();
        }
        catch (Exception e) { log.Add("FAILED: " + e); }
        File.WriteAllLines(Path.Combine(dir, "done.txt"), log);
        // Uses the captured dir and log; the prefix is "dark" because the theme is set to Dark
        // before the call.
        async Task Shot(string name)
        {
            var file = Path.Combine(dir, $"live-dark-{name}.png");
            var (w, h, blank) = await Shots.CaptureAsync(_window.ShotRoot, 1440, 900, file);
            log.Add($"{Path.GetFileName(file)}: {w}x{h}{(blank ? " BLANK" : "")}");
        }
    }

    /// <summary>
    /// Checks a deep link first, then "--tray", then "--quit"; any other forwarded launch brings
    /// the window to the front.
    /// </summary>
    private void OnForwarded(string[] args)
    {
        var deep = args.FirstOrDefault(a => a.StartsWith(Core.Product.Scheme + ":", StringComparison.OrdinalIgnoreCase));
        if (deep != null) { _app?.DeepLink(deep); return; }
        // A second "--tray" launch leaves the window where it is.
        if (args.Contains("--tray")) return;
        if (args.Contains("--quit"))
        {
            Log.Info("quit: asked by another process");
            // Follows the same quit order as the tray's Quit handler.
            if (_window != null) _window.QuitRequested = true;
            _app?.Dispose();
            _tray?.Dispose();
            Toasts.Unregister();
            Exit();
            return;
        }
        _window?.BringToFront();
    }
}
