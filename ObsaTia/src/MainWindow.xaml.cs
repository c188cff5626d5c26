namespace ObsaTia;

using System.Runtime.InteropServices;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using ObsaTia.Core.Infra;
using ObsaTia.Core.Logic;
using ObsaTia.Core.Telephony;
using ObsaTia.UI;

/// <summary>
/// The single window. It does not switch pages: it is given a view and shows it,
/// painting the window chrome to suit (a page on white wants dark caption buttons).
/// Opened with --screenshots it becomes a plain window of a known size.
/// </summary>
public sealed partial class MainWindow : Window
{
    private readonly bool _shots;

    public MainWindow(bool screenshotMode)
    {
        _shots = screenshotMode;
        InitializeComponent();
        Title = Core.Product.Title;
        ExtendsContentIntoTitleBar = true;
        AppWindow.TitleBar.PreferredHeightOption = Microsoft.UI.Windowing.TitleBarHeightOption.Tall;
        try { AppWindow.SetIcon(System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "app.ico")); }
        catch { }

        // Screenshot mode gets a window of a known size, so captures come out the same every time;
        // other runs get the normal sizing for a 1024 by 680 minimum.
        Native.WindowSizing.Apply(Hwnd, 1024, 680, screenshotMode);

        // Screenshots get an opaque backplate instead of Mica, since Mica shows the desktop behind
        // the window and would make captures differ between machines.
        if (_shots) Backplate.Visibility = Visibility.Visible;
        else SystemBackdrop = new MicaBackdrop();

        Root.RequestedTheme = App.Theme.Chrome;
        Root.ActualThemeChanged += (_, _) => PaintCaptionButtons();
        Root.Loaded += (_, _) => PaintCaptionButtons();
        _notice.Tick += (_, _) => { _notice.Stop(); NoticeBar.Visibility = Visibility.Collapsed; };

        // The place is saved before the hide-or-close decision, so a window sent to the tray is
        // restored where it was left.
        AppWindow.Closing += (_, e) =>
        {
            SavePlace();
            // The close goes ahead in screenshot mode, when the tray setting is off, or when a
            // real quit was asked for; otherwise it is cancelled and the window only hidden.
            if (_shots || !App.Settings.KeepRunningInTray || QuitRequested) return;
            e.Cancel = true;
            AppWindow.Hide();
        };
        // Only a move or a resize marks the place dirty, so SavePlace writes settings only after
        // the window has actually changed.
        AppWindow.Changed += (_, a) => { if (a.DidPositionChange || a.DidSizeChange) _placeDirty = true; };
    }

    public nint Hwnd => WinRT.Interop.WindowNative.GetWindowHandle(this);

    /// <summary>In --screenshots mode the page and the sheets go in here and nowhere else.</summary>
    public FrameworkElement ShotRoot => Root;
    public Canvas? ShotHost { get; private set; }
    public bool QuitRequested { get; set; }

    // ---------------------------------------------------------------- hosting

    /// <summary>Show a piece of the interface. <paramref name="dragRegion"/> is the strip the window may be dragged by.</summary>
    public void Host(FrameworkElement view, FrameworkElement dragRegion)
    {
        PageHost.Content = view;
        // In screenshot mode no drag region is set, so the page's own title strip stays part of
        // the captured page.
        if (!_shots) SetTitleBar(dragRegion);
        PaintChrome();
    }

    /// <summary>The caption buttons follow the page's own colours.</summary>
    public void PaintChrome()
    {
        Root.RequestedTheme = App.Theme.Chrome;
        PaintCaptionButtons();
    }

    /// <summary>
    /// The colours follow the root's actual theme rather than the app setting, so a page that
    /// forces light or dark gets caption buttons that can be seen on it.
    /// </summary>
    private void PaintCaptionButtons()
    {
        var t = AppWindow.TitleBar;
        var dark = Root.ActualTheme == ElementTheme.Dark;
        t.ButtonBackgroundColor = Microsoft.UI.Colors.Transparent;
        t.ButtonInactiveBackgroundColor = Microsoft.UI.Colors.Transparent;
        t.ButtonForegroundColor = dark ? Ui.Hex("#F2F3F8") : Ui.Hex("#0B1026");
        t.ButtonInactiveForegroundColor = dark ? Ui.Hex("#6E7186") : Ui.Hex("#565C78");
        t.ButtonHoverBackgroundColor = dark ? Ui.Hex("#1AFFFFFF") : Ui.Hex("#140B1026");
        t.ButtonHoverForegroundColor = t.ButtonForegroundColor;
        t.ButtonPressedBackgroundColor = dark ? Ui.Hex("#26FFFFFF") : Ui.Hex("#1F0B1026");
        t.ButtonPressedForegroundColor = t.ButtonForegroundColor;
    }

    // ------------------------------------------------------------ little notice

    private readonly DispatcherTimer _notice = new() { Interval = TimeSpan.FromSeconds(4) };

    /// <summary>
    /// A quiet notice along the bottom edge - for things that need no answer. It hides
    /// itself after a few seconds.
    /// </summary>
    public void Notice(string text)
    {
        NoticeText.Text = text;
        NoticeBar.Visibility = Visibility.Visible;
        // Stopping before starting restarts the countdown, so a second notice gets its full four
        // seconds instead of the time left over from the first.
        _notice.Stop();
        _notice.Start();
    }

    // ---------------------------------------------------------------- display

    /// <summary>Is this window the one the user is looking at?</summary>
    public bool IsForeground => GetForegroundWindow() == Hwnd;

    /// <summary>Show the window. <paramref name="noActivate"/> when it is already shown.</summary>
    public void BringToFront(bool noActivate = false)
    {
        // In screenshot mode the window is parked off screen and must stay there.
        if (_shots) return;
        if (!AppWindow.IsVisible) AppWindow.Show(activateWindow: !noActivate);
        // Nine restores a minimized window; Show alone leaves an iconic window minimized.
        if (IsIconic(Hwnd)) ShowWindow(Hwnd, 9);
        // Without activation only the taskbar button flashes, so focus is not taken from what the
        // user is doing.
        if (noActivate) FlashWindow(Hwnd, true);
        else { Activate(); SetForegroundWindow(Hwnd); }
    }

    public void RestorePlace()
    {
        var p = App.Settings.Window;
        // A missing or too small saved place counts as none, so the window opens at the default
        // size.
        if (p is null || p.Width < 600 || p.Height < 400)
        {
            AppWindow.Resize(new Windows.Graphics.SizeInt32(1440, 900));
            return;                       // the default: fills Full HD
        }
        // do not bring the window onto a screen that is no longer there
        var area = Microsoft.UI.Windowing.DisplayArea.GetFromRect(
            new Windows.Graphics.RectInt32(p.X, p.Y, p.Width, p.Height), Microsoft.UI.Windowing.DisplayAreaFallback.Nearest).WorkArea;
        // The clamp keeps at least 200 by 120 pixels of the window inside the work area. Max stops
        // the upper bound from falling below the lower on a very small area.
        var x = Math.Clamp(p.X, area.X, Math.Max(area.X, area.X + area.Width - 200));
        var y = Math.Clamp(p.Y, area.Y, Math.Max(area.Y, area.Y + area.Height - 120));
        // The size is cut down to the work area so a place saved on a larger screen still fits.
        AppWindow.MoveAndResize(new Windows.Graphics.RectInt32(x, y, Math.Min(p.Width, area.Width), Math.Min(p.Height, area.Height)));
        if (p.Maximized)
            (AppWindow.Presenter as Microsoft.UI.Windowing.OverlappedPresenter)?.Maximize();
    }

    private bool _placeDirty;

    public void SavePlace()
    {
        // Screenshot runs never write settings, so the user's real window place is kept.
        if (_shots || !_placeDirty) return;   // only when the place actually changed
        var max = AppWindow.Presenter is Microsoft.UI.Windowing.OverlappedPresenter p
                  && p.State == Microsoft.UI.Windowing.OverlappedPresenterState.Maximized;
        // a minimized window's place is not worth remembering
        if (AppWindow.Presenter is Microsoft.UI.Windowing.OverlappedPresenter q
            && q.State == Microsoft.UI.Windowing.OverlappedPresenterState.Minimized) return;
        var pos = AppWindow.Position;
        var size = AppWindow.Size;
        // remember the restored (normal) rectangle, not the maximized one
        App.Settings.Window = (max && App.Settings.Window is { } prior)
            ? prior with { Maximized = true }
            : new WindowPlace(pos.X, pos.Y, size.Width, size.Height, max);
        App.Settings.Save();
        _placeDirty = false;
    }

    // ---------------------------------------------- things the App wires up

    public Action? HotkeysChanged { get; set; }
    public Action? StartupChanged { get; set; }
    public Action<OperatorStatus>? OnStatus { get; set; }
    public Action<PhoneSnapshot>? OnPhone { get; set; }
    public void ApplyHotkeys() => HotkeysChanged?.Invoke();
    public void ApplyStartup() => StartupChanged?.Invoke();
    public void StatusChanged(OperatorStatus s) => OnStatus?.Invoke(s);
    public void PhoneChanged(PhoneSnapshot s) => OnPhone?.Invoke(s);

    // ---------------------------------------------------- screenshot cockpit

    private Core.Demo.DemoData? _demo;
    private Core.Demo.DemoData Demo() => _demo ??= new Core.Demo.DemoData();

    /// <summary>--design: one screen of the cockpit, with demo data, for the mockups.</summary>
    public void ShowDesign(char direction, string screen, Appearance? appearance = null)
    {
        // The clock is pinned to the demo time so times and durations on the mockups come out the
        // same on every run.
        Core.Clock.UtcNow = () => Core.Demo.DemoData.DemoNow();
        var d = Demo();
        if (appearance.HasValue) App.Theme.Set(appearance.Value);
        var known = new ViewModels.CallerVm(d.Caller());
        ViewModels.DayVm Day(bool empty = false) =>
            new(Core.Demo.DemoDay.Day(d, empty), d.Me, d.Company, d.Now, known);

        if (screen is "signin")
        {
            var page = new Views.Parts.SignInStage(known, App.Theme.Chrome == ElementTheme.Dark, _shots);
            Host(page, page.DragRegion);
            return;
        }
        var shell = new Views.Cockpit.CockpitShell(_shots);
        shell.ThemeApplied += PaintChrome;
        // Navigation rebuilds the day each time so the settings and home screens start from fresh
        // demo data.
        shell.Navigate += place => { if (place == "settings") shell.ShowSettings(Day()); else if (place == "home") shell.ShowHome(Day()); };

        switch (screen)
        {
            case "settings":       shell.ShowSettings(Day()); break;
            case "incoming-known": shell.ShowIncoming(Day(), known); break;
            case "incoming-new":   shell.ShowIncoming(Day(), new ViewModels.CallerVm(CallerProfile.Unknown("998900000000"))); break;
            case "call":           shell.ShowCall(Day(), "Stol va kreslolar uchun yangi narx kerak. 7% gacha chegirma mumkin, rahbardan soʻrash kerak."); break;
            case "idle":           shell.ShowHome(Day(empty: true)); break;     // an empty day
            default:               shell.ShowHome(Day()); break;
        }
        Host(shell, shell.DragRegion);
    }

    /// <summary>
    /// Move the root into a <see cref="Canvas"/> of exactly the page size, scaled by
    /// <paramref name="zoom"/>, so the whole page can be captured.
    /// </summary>
    public void PlaceForShots(int width, int height, double zoom = 1)
    {
        // The canvas is made only once; a repeat call just resizes. Content is cleared first
        // because an element cannot have two parents.
        if (Content is not Canvas)
        {
            Content = null;
            var c = new Canvas();
            c.Children.Add(Root);
            Content = c;
        }
        Root.Width = width;
        Root.Height = height;
        // The clip cuts off anything drawn outside the page, so the capture is exactly the page.
        Root.Clip = new RectangleGeometry { Rect = new Windows.Foundation.Rect(0, 0, width, height) };
        Root.RenderTransform = zoom == 1 ? null : new ScaleTransform { ScaleX = zoom, ScaleY = zoom };
        ShotHost = (Canvas)Content;
        ShotHost.Width = width * zoom;
        ShotHost.Height = height * zoom;
        // From here the sizes are the zoomed ones, which the window must match to hold the whole
        // scaled page.
        width = (int)(width * zoom);
        height = (int)(height * zoom);

        // Park the window beyond the right edge of the virtual screen, out of sight.
        // Its size is in physical pixels at the window's dpi.
        var dpi = GetDpiForWindow(Hwnd); var scale = dpi == 0 ? 1.0 : dpi / 96.0;
        // The right edge of the virtual screen is its left plus its width, so the window lands
        // past every monitor.
        var x0 = GetSystemMetrics(76) + GetSystemMetrics(78);   // SM_XVIRTUALSCREEN + SM_CXVIRTUALSCREEN
        const int off = 400;           // clear of the last screen
        // Hidden from Alt+Tab and the taskbar switcher, so the parked window cannot be brought
        // back by accident.
        AppWindow.IsShownInSwitchers = false;
        AppWindow.MoveAndResize(new Windows.Graphics.RectInt32(x0 + off, 0,
            (int)(width * scale), (int)(height * scale)));
    }

    // --------------------------------------------------------- win32 helpers

    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint hWnd);
    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] private static extern bool ShowWindow(nint hWnd, int cmd);
    [DllImport("user32.dll")] private static extern bool IsIconic(nint hWnd);
    [DllImport("user32.dll")] private static extern bool FlashWindow(nint hWnd, bool invert);
    [DllImport("user32.dll")] private static extern int GetSystemMetrics(int index);
    [DllImport("user32.dll")] private static extern uint GetDpiForWindow(nint hwnd);
}
