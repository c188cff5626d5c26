using Windows.System;

using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;

using ObsaTia.Core;
using ObsaTia.Core.Infra;
using ObsaTia.Core.Logic;
using ObsaTia.Core.Telephony;
using ObsaTia.Core.Text;
using ObsaTia.UI;
using ObsaTia.ViewModels;
using ObsaTia.Views.Parts;

using StatusLabel = ObsaTia.Core.Logic.StatusText;

namespace ObsaTia.Views.Cockpit;

/// <summary>
/// The one screen. Three columns divided by full-height hairlines: the action rail (with the call
/// item on top while a call is up and operator/settings docked under it), the constant phone, and
/// the work surface where home, the queue, contacts, reports and then whole calls all live. Toasts
/// and the incoming card ride in the title strip.
/// </summary>
public sealed partial class CockpitShell : UserControl
{
    private DayVm? _vm;

    private static Style S(string k) => (Style)Application.Current.Resources[k];

    // The shift clock: counts up from the shift start.
    private readonly DispatcherTimer _shiftTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    private DateTimeOffset _shiftStart = Clock.UtcNow();

    public CockpitShell(bool shots)
    {
        InitializeComponent();
        // The caption glyphs only appear in shots mode. Otherwise they stay collapsed and take no
        // width.
        CaptionStandIns.Visibility = shots ? Visibility.Visible : Visibility.Collapsed;
        CommandText.Text = L.T("search.cmd");
        ApplyTheme();
        App.Theme.Changed += ApplyTheme;
        // A handler that doesn't come off keeps this shell alive for the session after it's swapped out.
        Unloaded += (_, _) => App.Theme.Changed -= ApplyTheme;

        Accel(VirtualKey.L, VirtualKeyModifiers.Control | VirtualKeyModifiers.Shift, () => App.Theme.Cycle());
        // This does nothing while the phone pane holds anything other than the idle phone.
        Accel(VirtualKey.D, VirtualKeyModifiers.Control, () => (PhonePane.Content as PhoneIdle)?.ToggleDialpad());
        Accel(VirtualKey.K, VirtualKeyModifiers.Control, () => Command.Flyout?.ShowAt(Command));
        Accel(VirtualKey.Enter, VirtualKeyModifiers.Control, () => Navigate?.Invoke("call-next"));
        string[] order = ["home", "queue", "history", "contacts", "results", "coach"];
        for (int i = 0; i < order.Length; i++)
        {
            // Each pass copies its own target, so every Ctrl+digit shortcut keeps its own place
            // instead of sharing the loop counter.
            string target = order[i];
            // Number1 plus the index maps the list in order: i = 0 gives Ctrl+1 for home, and i =
            // 5 gives Ctrl+6 for coach. This order must match the "Ctrl+n" hints the rail tooltips
            // show.
            Accel((VirtualKey)((int)VirtualKey.Number1 + i), VirtualKeyModifiers.Control,
                  () => Navigate?.Invoke(target));
        }

        Command.Flyout = CommandFlyout();
        Bell.Click += (_, _) => BellClicked?.Invoke(Bell);
        ToolTipService.SetToolTip(Bell, L.T("notif.title"));
        Status.Flyout = StatusMenu();

        _shiftTimer.Tick += (_, _) =>
            ShiftText.Text = Fmt.Elapsed((Clock.UtcNow() - _shiftStart).TotalSeconds);
        // The shift clock only ticks while the shell is in the tree. Unloading stops it, so a
        // swapped-out shell does no work.
        Loaded += (_, _) => _shiftTimer.Start();
        Unloaded += (_, _) => _shiftTimer.Stop();
    }

    /// <summary>The bell in the title strip was clicked; the holder opens the notifications beside it.</summary>
    public event Action<FrameworkElement>? BellClicked;

    /// <summary>The operator picked a status from the topbar menu, with the reason when it's a break.</summary>
    public event Action<OperatorStatus, string?>? StatusPicked;

    /// <summary>Ctrl+K entered a line. The holder resolves it.</summary>
    public event Action<string>? CommandEntered;

    /// <summary>Red dot on the bell with the unread count.</summary>
    public void SetUnread(int n)
    {
        BellBadge.Visibility = n > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Counts above 99 show as "99+", so 100 shows "99+". Zero hides the badge, but its text is
        // still set.
        BellCount.Text = n > 99 ? "99+" : n.ToString();
    }

    /// <summary>Paints the topbar status. An Available pulse means they're reachable; anything else is a stop light.</summary>
    public void SetStatus(OperatorStatus status, string? reason, DateTimeOffset shiftStart)
    {
        // The start is stored so later timer ticks count from this shift start and not the one
        // given at construction.
        _shiftStart = shiftStart;
        StatusText.Text = StatusLabel.Label(status, reason);
        bool live = status == OperatorStatus.Available;
        StatusPulse.Visibility = live ? Visibility.Visible : Visibility.Collapsed;
        StatusDot.Visibility = live ? Visibility.Collapsed : Visibility.Visible;
        // Only Break gets the warm dot. Every other status that isn't Available gets the off dot.
        StatusDot.Style = S(status == OperatorStatus.Break ? "Dot.Warm" : "Dot.Off");
        // The clock is painted right away, so the text does not show the old value until the next
        // tick, which can take up to a second.
        ShiftText.Text = Fmt.Elapsed((Clock.UtcNow() - _shiftStart).TotalSeconds);
    }

    private MenuFlyout StatusMenu()
    {
        var menu = new MenuFlyout { Placement = FlyoutPlacementMode.BottomEdgeAlignedRight };
        var active = new MenuFlyoutItem { Text = StatusLabel.Label(OperatorStatus.Available, null) + " — " + StatusLabel.Hint(OperatorStatus.Available) };
        active.Click += (_, _) => StatusPicked?.Invoke(OperatorStatus.Available, null);
        menu.Items.Add(active);
        var br = new MenuFlyoutSubItem { Text = StatusLabel.Label(OperatorStatus.Break, null) };
        foreach (string reason in StatusLabel.Reasons)
        {
            // The reason code is captured per item, so each break entry reports its own reason.
            string code = reason;
            var item = new MenuFlyoutItem { Text = StatusLabel.Reason(code) };
            item.Click += (_, _) => StatusPicked?.Invoke(OperatorStatus.Break, code);
            br.Items.Add(item);
        }
        menu.Items.Add(br);
        var away = new MenuFlyoutItem { Text = StatusLabel.Label(OperatorStatus.Offline, null) + " — " + StatusLabel.Hint(OperatorStatus.Offline) };
        away.Click += (_, _) => StatusPicked?.Invoke(OperatorStatus.Offline, null);
        menu.Items.Add(away);
        return menu;
    }

    // ——— Command bar (Ctrl+K) ———————————— one box, every reach ————————————

    private Flyout CommandFlyout()
    {
        var box = new TextBox
        {
            Width = 500, FontSize = 15,
            PlaceholderText = L.T("search.cmd"), Padding = new Thickness(12, 9, 12, 0), Height = 42,
        };
        var f = new Flyout { Content = box, Placement = FlyoutPlacementMode.Bottom };
        box.KeyDown += (_, e) =>
        {
            // Enter on a blank or whitespace-only line leaves the box open and raises nothing.
            if (e.Key != VirtualKey.Enter || box.Text.Trim().Length == 0) return;
            string input = box.Text.Trim();
            // The box is cleared and the flyout closed before the event is raised. The next open
            // starts empty, and the holder acts with the flyout already gone.
            box.Text = "";
            f.Hide();
            CommandEntered?.Invoke(input);
        };
        // Focus moves into the box on open, so typing after Ctrl+K goes straight in.
        f.Opened += (_, _) => box.Focus(FocusState.Programmatic);
        return f;
    }

    // ——— The three columns ————————————

    public void SetWork(UIElement view) => Work.Content = view;

    public void SetPhone(UIElement view) => PhonePane.Content = view;

    /// <summary>The card and the toasts. The holder stacks them; the shell only gives them a place.</summary>
    public void SetToast(UIElement view) => Toast.Content = view;

    public UIElement? PhoneView => PhonePane.Content as UIElement;

    public UIElement? WorkView => Work.Content as UIElement;

    public void SetPlace(DayVm vm, string selected, bool call) => Chrome(vm, selected, call);

    public FrameworkElement DragRegion => TitleBar;

    /// <summary>A rail item, menu entry or shortcut asked for a place by its id.</summary>
    public event Action<string>? Navigate;

    private void Accel(VirtualKey key, VirtualKeyModifiers mods, Action run)
    {
        var a = new KeyboardAccelerator { Key = key, Modifiers = mods };
        // The key is marked handled so it doesn't also reach the focused control.
        a.Invoked += (_, e) => { e.Handled = true; run(); };
        KeyboardAccelerators.Add(a);
    }

    public void ApplyTheme()
    {
        // The chrome and the work panel take separate themes, so the work surface can differ from
        // the rail and title strip.
        RequestedTheme = App.Theme.Chrome;
        WorkPanel.RequestedTheme = App.Theme.Work;
        // This is raised after both themes are set, so listeners see the applied result.
        ThemeApplied?.Invoke();
    }

    /// <summary>Raised after the theme has been applied.</summary>
    public event Action? ThemeApplied;

    // ——— The action rail ————————————

    private void Chrome(DayVm vm, string selected, bool call)
    {
        _vm = vm;
        // The whole rail is rebuilt on every call. Old items and their click handlers are dropped,
        // not updated.
        RailTop.Children.Clear();
        RailBottom.Children.Clear();

        // The call item heads the rail while a call is up.
        if (call)
            RailTop.Children.Add(RailItem("call", "phone-call-fill", L.T("nav.call"), on: true, live: true));

        RailTop.Children.Add(RailItem("home", selected == "home" ? "house-simple-fill" : "house-simple", L.T("today.title") + "   Ctrl+1", selected == "home"));
        // The count badge shows only when HasQueue is true. Otherwise no badge is added at all.
        RailTop.Children.Add(RailItem("queue", "tray", L.T("queue.title") + "   Ctrl+2", selected == "queue", false, vm.HasQueue ? vm.QueueCount : null));
        RailTop.Children.Add(RailItem("history", "clock-counter-clockwise", L.T("nav.history") + "   Ctrl+3", selected == "history"));
        RailTop.Children.Add(RailItem("contacts", "address-book", L.T("nav.contacts") + "   Ctrl+4", selected == "contacts"));
        RailTop.Children.Add(new Rectangle { Style = S("Hairline"), Width = 24, Margin = new Thickness(0, 6, 0, 6) });
        RailTop.Children.Add(RailItem("results", "trophy", L.T("nav.results") + "   Ctrl+5", selected == "results"));
        RailTop.Children.Add(RailItem("coach", "graduation-cap", L.T("nav.coach") + "   Ctrl+6", selected == "coach"));

        // Settings and the operator's identity sit at the bottom of the rail.
        RailBottom.Children.Add(RailItem("settings", selected == "settings" ? "gear-six-fill" : "gear-six",
                                          L.T("nav.settings"), selected == "settings"));
        RailBottom.Children.Add(Me(vm));
    }

    private FrameworkElement RailItem(string id, string icon, string tip, bool on, bool live = false, string? badge = null)
    {
        var host = new Grid { Width = 44, Height = 44 };
        var btn = new Button
        {
            Style = S(on ? "B.RailOn" : "B.Rail"), Width = 44, Height = 44, Padding = new Thickness(0),
        };
        var glyph = Icon.Of(icon, 22, null);
        if (live)
            glyph.Style = S("Icon.Good");
        btn.Content = glyph;
        btn.Click += (_, _) => Navigate?.Invoke(id);
        ToolTipService.SetToolTip(btn, tip);
        host.Children.Add(btn);
        // The side marker only goes on a selected item that isn't live. The live call item gets
        // the pulse instead.
        if (on && !live)
            host.Children.Add(new Rectangle
            {
                Width = 3, Height = 18, RadiusX = 1.5, RadiusY = 1.5,
                HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(-10, 0, 0, 0),
                Style = S("Tab.Underline"),
            });
        if (live)                                           // the beating pulse on the call item
            host.Children.Add(new Pulse
            {
                Width = 10, Height = 10, Style = S("Pulse.Live"),
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 4, 4, 0),
            });
        // A null badge adds nothing. An empty string still draws the badge.
        if (badge is not null)
            host.Children.Add(new Border
            {
                MinWidth = 17, Height = 17, CornerRadius = new CornerRadius(8.5), Padding = new Thickness(4, 0, 4, 0),
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 2, 1, 0), Style = S("Badge.Hot"),
                Child = new TextBlock { Text = badge, Style = S("N.Badge"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
            });
        return host;
    }

    private FrameworkElement Me(DayVm vm)
    {
        // Avatar on a status ring; the avatar is the profile menu (theme, settings, sign out).
        var ring = new Grid { Width = 40, Height = 40 };
        ring.Children.Add(new Ellipse { Width = 40, Height = 40, StrokeThickness = 2, Style = S("Ring.Status") });
        ring.Children.Add(new Avatar { Initials = vm.MeInitials, Seed = vm.MeName, Size = 32, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
        var chip = new Button
        {
            Style = S("B.Rail"), Width = 44, Height = 44, Padding = new Thickness(0),
            Content = ring,
        };
        ToolTipService.SetToolTip(chip, vm.MeName + " · " + vm.MeLine);
        // A fresh profile menu is built on each rail rebuild. Its checked theme reflects the
        // choice at build time.
        chip.Flyout = ProfileMenu(vm);
        return chip;
    }

    public MenuFlyout ProfileMenu(DayVm vm)
    {
        var menu = new MenuFlyout { Placement = FlyoutPlacementMode.RightEdgeAlignedBottom };
        menu.Items.Add(new MenuFlyoutItem { Text = vm.MeName + " · " + vm.MeLine, IsEnabled = false });
        menu.Items.Add(new MenuFlyoutSeparator());
        var theme = new MenuFlyoutSubItem { Text = L.T("theme.title") };
        foreach (Appearance a in new[] { Appearance.Auto, Appearance.Light, Appearance.Dark, Appearance.TwoTone })
        {
            // The radio items share the "theme" group, so checking one unchecks the others.
            var item = new RadioMenuFlyoutItem { Text = Themes.Name(a), GroupName = "theme", IsChecked = App.Theme.Choice == a };
            if (a == Appearance.TwoTone)
                item.KeyboardAcceleratorTextOverride = "Ctrl+Shift+L";
            item.Click += (_, _) => App.Theme.Set(a);
            theme.Items.Add(item);
        }
        menu.Items.Add(theme);
        var settings = new MenuFlyoutItem { Text = L.T("menu.settings") };
        settings.Click += (_, _) => Navigate?.Invoke("settings");
        menu.Items.Add(settings);
        menu.Items.Add(new MenuFlyoutSeparator());
        var signOut = new MenuFlyoutItem { Text = L.T("menu.signout") };
        signOut.Click += (_, _) => Navigate?.Invoke("signout");
        menu.Items.Add(signOut);
        return menu;
    }

    // ——— Persistent surfaces ————————————

    public void ShowHome(DayVm vm) { SetStatus(OperatorStatus.Available, null, vm.Day.ShiftStart); Chrome(vm, "home", false); Toast.Content = null; Work.Content = new CockpitToday(vm); PhonePane.Content = new PhoneIdle(vm); }

    public void ShowIncoming(DayVm home, CallerVm caller)
    {
        // Home is rebuilt first because ShowHome clears the toast. The card is set afterwards so
        // it survives.
        ShowHome(home);
        var hk = App.Settings.Hotkeys;
        Toast.Content = new IncomingCard(caller, L.T("line.sales"), Services.Hotkeys.Label(hk.Answer), Services.Hotkeys.Label(hk.Hangup));
    }

    public void ShowCall(DayVm vm, string notes)
    {
        // Opening a call always forces the Available status, whatever status was shown before.
        SetStatus(OperatorStatus.Available, null, vm.Day.ShiftStart);
        Chrome(vm, "call", true);
        Toast.Content = null;
        Work.Content = new Customer360(vm, true, true);
        var phone = new DesignPhone();
        var t = DateTime.UtcNow;
        var call = new LiveCall(new PhoneCall(1, true, "998901234567", vm.Caller.Title, "998901234567",
                                              CallState.Connected, false, false, t.AddSeconds(-262), t.AddSeconds(-252)), vm.Caller) { Notes = notes };
        call.Tick(t);
        PhonePane.Content = new PhoneLive(vm, call, phone, recording: true);
    }

    public void ShowSettings(DayVm vm)
    {
        // The status and the shift start are left as they were. Only the rail, toast and panes
        // change.
        Chrome(vm, "settings", false);
        Toast.Content = null;
        Work.Content = new SettingsView();
        // The phone pane goes back to idle unless it already is.
        if (PhonePane.Content is not PhoneIdle) PhonePane.Content = new PhoneIdle(vm);
    }
}
