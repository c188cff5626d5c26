/*
 * Builds the settings page by appending headed rows to the view's More panel, covering the phone,
 * sound, hot keys, the application, the version and update check, and the account. Each control
 * writes its new value straight into App.Settings and saves. Where the running app must react, it
 * then calls the matching Hooks callback. Phone and audio state is read once from the snapshot, so
 * the page shows the state at build time.
 */
using ObsaTia.Core;
using ObsaTia.Core.Telephony;
using ObsaTia.Services;
using ObsaTia.Views.Cockpit;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Collections.Generic;
using System.Linq;
using ObsaTia.Core.Infra;
using ObsaTia.Core.Session;
using System.Threading.Tasks;

namespace ObsaTia.Shell;

/// <summary>Settings body — rows.</summary>
static class SettingsSections
{
    static Style S(string k) => (Style)Application.Current.Resources[k];

    // ── SETTINGS (full page) ──────────────────────────────────
    public sealed record Hooks(
        Action Reconnect, Action ApplyAudio, Action ApplyHotkeys, Action ApplyStartup,
        Func<Task<string>> CheckUpdate, Action SignOut);

    public static void Add(SettingsView view, Workspace ws, Hooks h)
    {
        var s = App.Settings;
        StackPanel more = view.More;

        // ── Phone ─────────────────────────────────────────────
        var snap = ws.Phone.Snapshot;
        more.Children.Add(Heading(L.T("settings.phone")));
        // Only the Registered state counts as ready. Every other registration state is shown as
        // connecting.
        string phoneState = snap.Reg == PhoneReg.Registered ? L.T("phone.ready") : L.T("phone.connecting");
        // The detail is empty while there is no phone config. Otherwise it reads user · host:port
        // followed by TLS · SRTP.
        string phoneDetail = ws.PhoneConfig == null ? "" : $"{ws.PhoneConfig.AuthUser} · {ws.PhoneConfig.SipHost}:{ws.PhoneConfig.Port} · TLS · SRTP";
        var reconnect = new Button { Style = S("B.Line"), Content = L.T("phone.reconnect"), MinHeight = 34, CornerRadius = new(9) };
        reconnect.Click += (_, _) => h.Reconnect();
        more.Children.Add(SettingsView.Row(phoneState, phoneDetail, reconnect));

        // ── Sound ─────────────────────────────────────────────
        more.Children.Add(Heading(L.T("settings.sound")));
        string auto = L.T("settings.auto");
        // The "auto" label is prepended to the device list. Picking it stores null, and a null
        // saved value selects it again, so "auto" means no fixed device.
        more.Children.Add(SettingsView.Row(L.T("settings.mic"), snap.Audio.ActiveMicrophone ?? "",
            Combo(new[] { auto }.Concat(snap.Audio.Microphones).ToList(), s.Microphone ?? auto,
                  v => { s.Microphone = v == auto ? null : v; s.Save(); h.ApplyAudio(); })));
        more.Children.Add(SettingsView.Row(L.T("settings.speaker"), snap.Audio.ActiveSpeaker ?? "",
            Combo(new[] { auto }.Concat(snap.Audio.Speakers).ToList(), s.Speaker ?? auto,
                  v => { s.Speaker = v == auto ? null : v; s.Save(); h.ApplyAudio(); })));
        more.Children.Add(SettingsView.Row(L.T("settings.ringAll"), L.T("settings.ringAll.text"),
            Toggle(s.RingAllOutputs, v => { s.RingAllOutputs = v; s.Save(); h.ApplyAudio(); })));
        // The audio problem line is added only when its text is non-empty.
        if (snap.Audio.Problem.Length > 0)
            more.Children.Add(new TextBlock { Text = snap.Audio.Problem, Style = S("X.Bad"), TextWrapping = TextWrapping.WrapWholeWords });

        // ── Hotkeys ───────────────────────────────────────────
        more.Children.Add(Heading(L.T("settings.hotkeys")));
        more.Children.Add(SettingsView.Row(L.T("settings.hotkeys.on"), L.T("settings.hotkeys.text"),
            Toggle(s.Hotkeys.Enabled, v => { s.Hotkeys.Enabled = v; s.Save(); h.ApplyHotkeys(); })));
        // This is the fixed set of choices. Every entry is a name that Hotkeys.Vk maps to a
        // nonzero key code.
        var keys = new[] { "Add", "Subtract", "Multiply", "Divide", "Decimal", "F8", "F9", "F10", "F11", "F12" };
        List<string> labels = keys.Select(ObsaTia.Services.Hotkeys.Label).ToList();
        // The combo shows labels, and a pick is mapped back to its key name by position. For
        // example, "Num *" sits at index 2 in labels, which maps to keys[2] = "Multiply"; the hot
        // keys are then saved and re-applied.
        var hk = (Func<string> get, Action<string> set) =>
            SettingsSections.Combo(labels, ObsaTia.Services.Hotkeys.Label(get()),
                                   v => { set(keys[labels.IndexOf(v)]); s.Save(); h.ApplyHotkeys(); });
        more.Children.Add(SettingsView.Row(L.T("incoming.answer"),   "", hk(() => s.Hotkeys.Answer, v => s.Hotkeys.Answer = v)));
        more.Children.Add(SettingsView.Row(L.T("settings.hangup"),   "", hk(() => s.Hotkeys.Hangup, v => s.Hotkeys.Hangup = v)));
        more.Children.Add(SettingsView.Row(L.T("call.mute"),         "", hk(() => s.Hotkeys.Mute,   v => s.Hotkeys.Mute = v)));
        more.Children.Add(SettingsView.Row(L.T("call.hold"),         "", hk(() => s.Hotkeys.Hold,   v => s.Hotkeys.Hold = v)));

        // ── Application ───────────────────────────────────────
        more.Children.Add(Heading(L.T("settings.app")));
        more.Children.Add(SettingsView.Row(L.T("settings.startup"), L.T("settings.startup.text"),
            Toggle(s.StartWithWindows, v => { s.StartWithWindows = v; s.Save(); h.ApplyStartup(); })));
        more.Children.Add(SettingsView.Row(L.T("settings.tray"), L.T("settings.tray.text"),
            Toggle(s.KeepRunningInTray, v => { s.KeepRunningInTray = v; s.Save(); })));
        more.Children.Add(SettingsView.Row(L.T("settings.toasts"), L.T("settings.toasts.text"),
            Toggle(s.Toasts, v => { s.Toasts = v; s.Save(); })));
        // The values are seconds stored as strings, and "0" means never. int.Parse only ever
        // receives one of these four values.
        more.Children.Add(SettingsView.Row(L.T("settings.wrapAuto"), L.T("settings.wrapAuto.text"),
            SettingsView.Segments([("10","10 s"),("15","15 s"),("30","30 s"),("0",L.T("settings.never"))],
                                  s.WrapUpSeconds.ToString(), v => { s.WrapUpSeconds = int.Parse(v); s.Save(); })));

        // About / update
        var status = new TextBlock { Text = L.T("settings.version", ("v", AppInfo.Version)), Style = S("X.Lo"), VerticalAlignment = VerticalAlignment.Center };
        var check = new Button { Style = S("B.Line"), Content = L.T("update.check"), MinHeight = 34, CornerRadius = new(9) };
        // The button stays disabled while the check runs, so a second click cannot start another
        // check. The status shows "checking" until the returned text replaces it.
        check.Click += async (_, _) =>
        {
            check.IsEnabled = false;
            status.Text = L.T("update.checking");
            status.Text = await h.CheckUpdate();
            check.IsEnabled = true;
        };
        var rowR = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        rowR.Children.Add(status); rowR.Children.Add(check);
        more.Children.Add(SettingsView.Row(Product.Title, "", rowR));

        // Account
        more.Children.Add(Heading(L.T("settings.account")));
        var signOut = new Button { Style = S("B.HotSoft"), Content = L.T("menu.signout"), MinHeight = 34, CornerRadius = new(9) };
        signOut.Click += (_, _) => h.SignOut();
        // A null extension shows as empty.
        more.Children.Add(SettingsView.Row(ws.Me.Name,
            L.T("misc.ext", ("ext", ws.Me.Ext ?? "")) + " · " + ws.Company.Name, signOut));
    }

    static FrameworkElement Heading(string text) =>
        new TextBlock { Text = text, Style = S("X.Section"), Margin = new(0, 14, 0, 0) };

    // On/Off toggle — never a checkmark
    static FrameworkElement Toggle(bool on, Action<bool> set)
    {
        // Empty On and Off content leaves only the switch itself visible.
        var t = new ToggleSwitch { IsOn = on, OnContent = "", OffContent = "", MinWidth = 0 };
        // IsOn is set in the initializer before this handler is attached, so building the page
        // triggers no save. Toggled then passes the new state.
        t.Toggled += (_, _) => set(t.IsOn);
        return t;
    }

    // Options are plain strings.
    static FrameworkElement Combo(List<string> items, string selected, Action<string> set)
    {
        // A saved value missing from the list falls back to the first item. Because the
        // SelectionChanged handler is not attached yet, this fallback is neither saved nor
        // applied.
        var c = new ComboBox { ItemsSource = items, SelectedItem = items.Contains(selected) ? selected : items.FirstOrDefault(), MinWidth = 260 };
        // The string check skips a null selection.
        c.SelectionChanged += (_, _) => { if (c.SelectedItem is string v) set(v); };
        return c;
    }
}
