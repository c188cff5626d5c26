/*
 * Registers up to four system-wide hot keys against one window handle and raises Pressed with the
 * matching action when a hot-key message for one of them reaches the hook added to
 * WindowSizing.Hooks. Apply can be called again whenever settings change, because it drops every
 * earlier registration first. Dispose unregisters all of them and removes the hook.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using ObsaTia.Core.Infra;
using ObsaTia.Native;

namespace ObsaTia.Services;

/// <summary>Global hot keys on the host window (works with the window unfocused too).</summary>
internal sealed class Hotkeys : IDisposable
{
    public enum Action { Answer, Hangup, Mute, Hold }
    public event Action<Action>? Pressed;

    const uint WM_HOTKEY = 0x0312;
    const uint MOD_NOREPEAT = 0x4000;
    readonly nint _hwnd;
    /// <summary>
    /// Holds only the ids from 1 to 4 whose registration succeeded. Clear unregisters exactly these
    /// ids, and the hook recognises only these.
    /// </summary>
    readonly Dictionary<int, Action> _ids = new();
    readonly Func<uint, nint, nint, bool> _hook;

    public Hotkeys(nint hwnd)
    {
        _hwnd = hwnd;
        // For WM_HOTKEY the wParam carries the id given to RegisterHotKey. A known id raises
        // Pressed and returns true, and any other message returns false.
        _hook = (msg, w, _) =>
        {
            if (msg != WM_HOTKEY || !_ids.TryGetValue((int)w, out var a)) return false;
            Pressed?.Invoke(a);
            return true;
        };
        WindowSizing.Hooks.Add(_hook);
    }

    /// <summary>Numpad keys and F1–F24.</summary>
    public static uint Vk(string name)
    {
        switch (name)
        {
            case "Add": return 0x6B;  case "Subtract": return 0x6D; case "Multiply": return 0x6A;
            case "Divide": return 0x6F; case "Decimal": return 0x6E;
        }
        // For example, "F8" parses to 8, which gives 0x70 + 8 - 1 = 0x77. "F", "F0" and "F25" fall
        // through to 0.
        if (name.Length >= 2 && name[0] == 'F' && int.TryParse(name[1..], out var f) && f is >= 1 and <= 24)
            return (uint)(0x70 + f - 1);
        return 0;
    }

    public static string Label(string name) => name switch
    {
        "Add" => "Num +", "Subtract" => "Num −", "Multiply" => "Num *", "Divide" => "Num /", "Decimal" => "Num .",
        _ => name,
    };

    /// <summary>Re-register everything from settings.</summary>
    public void Apply(HotkeySettings s)
    {
        // Clearing first means that switching hot keys off or changing a key leaves no old
        // registration behind.
        Clear();
        if (!s.Enabled) return;
        Register(1, s.Answer, Action.Answer);
        Register(2, s.Hangup, Action.Hangup);
        Register(3, s.Mute, Action.Mute);
        Register(4, s.Hold, Action.Hold);
    }

    void Register(int id, string key, Action a)
    {
        var vk = Vk(key);
        // An unknown key name yields 0, and that action is simply left unbound.
        if (vk == 0) return;
        // With no other modifiers this is the bare key, and MOD_NOREPEAT stops a held key from
        // repeating. If the registration fails, the action gets no entry and only a warning is
        // logged.
        if (RegisterHotKey(_hwnd, id, MOD_NOREPEAT, vk)) _ids[id] = a;
        else Log.Warn($"hotkey {Label(key)} for {a}: taken by another app (error {Marshal.GetLastWin32Error()})");
    }

    void Clear() { foreach (var id in _ids.Keys) UnregisterHotKey(_hwnd, id); _ids.Clear(); }
    public void Dispose() { Clear(); WindowSizing.Hooks.Remove(_hook); }

    [DllImport("user32.dll", SetLastError = true)]
    static extern bool RegisterHotKey(nint hWnd, int id, uint mods, uint vk);
    [DllImport("user32.dll")]
    static extern bool UnregisterHotKey(nint hWnd, int id);
}
