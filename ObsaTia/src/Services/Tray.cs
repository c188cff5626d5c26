/*
 * Shows a notification-area icon for the host window and turns its clicks into the Open,
 * StatusPicked and Quit events. The constructor adds a hook to WindowSizing.Hooks that claims the
 * registered tray message and then adds the icon through Shell_NotifyIcon. SetStatus and SetPhone
 * change the two fields that Colour reads, and Repaint builds a new dot and swaps it into the
 * icon. Every call to the shell goes through Data, with the same window and uID 1, so modify and
 * delete find the icon that was added. Dispose removes the hook, the icon and the last dot.
 */
using System;
using System.Runtime.InteropServices;
using ObsaTia.Core;
using ObsaTia.Core.Infra;
using ObsaTia.Core.Logic;
using ObsaTia.Native;

namespace ObsaTia.Services;

/// <summary>
/// The notification-area icon on the host window: a dot in the operator's status colour, a left
/// click opens the window, a right click gives the menu (open, the statuses, quit). Its messages
/// come through the window's hook list, as <see cref="Hotkeys"/> gets its own.
/// </summary>
internal sealed class Tray : IDisposable
{
    public event Action? Open;
    public event Action<OperatorStatus>? StatusPicked;
    public event Action? Quit;

    // A registered message, so it cannot clash with one the window already uses.
    static readonly uint WM_TRAY = RegisterWindowMessage(Product.Key + ".Tray");
    const uint WM_LBUTTONUP = 0x0202, WM_RBUTTONUP = 0x0205;
    const uint NIM_ADD = 0, NIM_MODIFY = 1, NIM_DELETE = 2;
    const uint NIF_MESSAGE = 1, NIF_ICON = 2, NIF_TIP = 4;
    /// <summary>
    /// A status item's command id is CmdStatus plus the status's numeric value (value 2 gives 12),
    /// and Menu subtracts CmdStatus to get it back; Open and Quit use ids below 10.
    /// </summary>
    const int CmdOpen = 1, CmdQuit = 2, CmdStatus = 10;

    readonly nint _hwnd;
    readonly Func<uint, nint, nint, bool> _hook;
    /// <summary>
    /// The icon starts as Offline with the phone up, so the first dot is grey.
    /// </summary>
    OperatorStatus _status = OperatorStatus.Offline;
    bool _phoneUp = true;
    nint _icon;

    public Tray(nint hwnd)
    {
        _hwnd = hwnd;
        // The hook answers true only for the tray message; the mouse message the shell reports for
        // the icon arrives in lParam and is read from its low 32 bits.
        _hook = (msg, _, l) =>
        {
            if (msg != WM_TRAY) return false;
            if ((uint)l == WM_LBUTTONUP) Open?.Invoke();
            else if ((uint)l == WM_RBUTTONUP) Menu();
            return true;
        };
        WindowSizing.Hooks.Add(_hook);
        _icon = Dot();
        var d = Data(NIF_MESSAGE | NIF_ICON | NIF_TIP);
        if (!Shell_NotifyIcon(NIM_ADD, ref d)) Log.Warn("tray: no notification area");
    }

    /// <summary>The dot takes the status colour.</summary>
    public void SetStatus(OperatorStatus s)
    {
        // An unchanged value returns early, so no new icon handle is built for nothing.
        if (s == _status) return;
        _status = s;
        Repaint();
    }

    /// <summary>A phone that is not registered turns the dot red: no call can come in.</summary>
    public void SetPhone(bool registered)
    {
        if (registered == _phoneUp) return;
        _phoneUp = registered;
        Repaint();
    }

    void Repaint()
    {
        // The new dot goes into _icon before Data is built, because Data copies _icon; the old
        // handle is destroyed only after the shell has the new one.
        var old = _icon;
        _icon = Dot();
        var d = Data(NIF_ICON);
        Shell_NotifyIcon(NIM_MODIFY, ref d);
        DestroyIcon(old);
    }

    void Menu()
    {
        var m = CreatePopupMenu();
        AppendMenu(m, 0, CmdOpen, L.T("tray.open"));
        AppendMenu(m, MF_SEPARATOR, 0, null);
        // One item per status value, and only the current status is checked.
        foreach (var s in Enum.GetValues<OperatorStatus>())
            AppendMenu(m, s == _status ? MF_CHECKED : 0, CmdStatus + (int)s, StatusText.Label(s));
        AppendMenu(m, MF_SEPARATOR, 0, null);
        AppendMenu(m, 0, CmdQuit, L.T("tray.quit"));
        GetCursorPos(out var p);
        // The window goes foreground first, or the menu would not close on a click elsewhere.
        SetForegroundWindow(_hwnd);
        // TPM_RETURNCMD makes the call return the chosen id instead of posting it; a dismissed
        // menu returns 0, which matches none of the branches below.
        var cmd = TrackPopupMenuEx(m, TPM_RETURNCMD | TPM_RIGHTBUTTON, p.X, p.Y, _hwnd, 0);
        DestroyMenu(m);
        if (cmd == CmdOpen) Open?.Invoke();
        else if (cmd == CmdQuit)
        {
            // Quitting stops the calls to this computer, so it is asked first.
            if (MessageBox(_hwnd, L.T("tray.quit.confirm"), Product.Title, MB_OKCANCEL | MB_ICONWARNING) == IDOK) Quit?.Invoke();
        }
        else if (cmd >= CmdStatus) StatusPicked?.Invoke((OperatorStatus)(cmd - CmdStatus));
    }

    public void Dispose()
    {
        WindowSizing.Hooks.Remove(_hook);
        var d = Data(0);
        Shell_NotifyIcon(NIM_DELETE, ref d);
        // The zero check keeps a second Dispose from destroying a handle twice.
        if (_icon != 0) DestroyIcon(_icon);
        _icon = 0;
    }

    /// <summary>
    /// cbSize is the full marshalled size of the struct, which tells the shell which layout of the
    /// structure it is given.
    /// </summary>
    NOTIFYICONDATA Data(uint flags) => new()
    {
        cbSize = Marshal.SizeOf<NOTIFYICONDATA>(),
        hWnd = _hwnd,
        uID = 1,
        uFlags = flags,
        uCallbackMessage = WM_TRAY,
        hIcon = _icon,
        szTip = L.T("tray.running"),
    };

    /// <summary>
    /// Offline grey wins over everything, then red for a phone that is not registered, then green
    /// for Available and amber for any other status. Values are 0xRRGGBB, which read as an int is
    /// the blue, green, red byte order of a 32-bit DIB pixel.
    /// </summary>
    uint Colour() =>
        _status == OperatorStatus.Offline ? 0x8A8FA8u
        : !_phoneUp ? 0xE5484Du
        : _status == OperatorStatus.Available ? 0x2FCB78u
        : 0xF5B544u;

    /// <summary>A round dot in the status colour, anti-aliased, at the small-icon size.</summary>
    nint Dot()
    {
        int size = GetSystemMetrics(49);   // SM_CXSMICON
        // Falls back to 16px when the system metric reports nothing.
        if (size <= 0) size = 16;
        var px = new int[size * size];
        var rgb = Colour();
        // The radius leaves a pixel of margin. For a 16px icon, c is 8 and r is 7: pixel (14, 8)
        // has its centre 6.52 from c and gets alpha 250, pixel (15, 8) is 7.52 away and gets 0.
        double r = size / 2.0 - 1, c = size / 2.0;
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                var dist = Math.Sqrt((x + 0.5 - c) * (x + 0.5 - c) + (y + 0.5 - c) * (y + 0.5 - c));
                var a = (uint)(Math.Clamp(r + 0.5 - dist, 0, 1) * 255);
                // The coverage goes into the top byte as alpha, above the colour.
                px[y * size + x] = (int)(a << 24 | rgb);
            }
        // A negative height makes the bitmap top-down, so row y of px is row y of the icon.
        var bi = new BITMAPINFOHEADER { biSize = Marshal.SizeOf<BITMAPINFOHEADER>(), biWidth = size, biHeight = -size, biPlanes = 1, biBitCount = 32 };
        var color = CreateDIBSection(0, ref bi, 0, out var bits, 0, 0);
        Marshal.Copy(px, 0, bits, px.Length);
        // An all-zero mask: the colour's own alpha shapes the dot.
        var mask = CreateBitmap(size, size, 1, 1, new byte[(size + 15) / 16 * 2 * size]);
        // CreateIconIndirect copies both bitmaps, so they are deleted right after and only the
        // icon handle is kept.
        var info = new ICONINFO { fIcon = true, hbmMask = mask, hbmColor = color };
        var icon = CreateIconIndirect(ref info);
        DeleteObject(color);
        DeleteObject(mask);
        return icon;
    }

    // --------------------------------------------------------- win32

    const uint MF_CHECKED = 0x8, MF_SEPARATOR = 0x800;
    const uint TPM_RETURNCMD = 0x100, TPM_RIGHTBUTTON = 0x2;
    const uint MB_OKCANCEL = 0x1, MB_ICONWARNING = 0x30;
    const int IDOK = 1;

    /// <summary>
    /// The layout must match the shell's structure field for field; the tip is held in a fixed
    /// 128-character Unicode buffer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct NOTIFYICONDATA
    {
        public int cbSize;
        public nint hWnd;
        public uint uID, uFlags, uCallbackMessage;
        public nint hIcon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string szTip;
        public uint dwState, dwStateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string szInfo;
        public uint uVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string szInfoTitle;
        public uint dwInfoFlags;
        public Guid guidItem;
        public nint hBalloonIcon;
    }

    struct POINT { public int X, Y; }

    struct BITMAPINFOHEADER
    {
        public int biSize, biWidth, biHeight;
        public short biPlanes, biBitCount;
        public int biCompression, biSizeImage, biXPelsPerMeter, biYPelsPerMeter, biClrUsed, biClrImportant;
    }

    /// <summary>
    /// fIcon marshals as a four-byte Win32 BOOL, which keeps the later fields at their expected
    /// offsets.
    /// </summary>
    struct ICONINFO
    {
        public bool fIcon;
        public int xHotspot, yHotspot;
        public nint hbmMask, hbmColor;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)] static extern bool Shell_NotifyIcon(uint msg, ref NOTIFYICONDATA data);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern uint RegisterWindowMessage(string name);
    [DllImport("user32.dll")] static extern nint CreatePopupMenu();
    /// <summary>
    /// The item id is pointer-sized because the same parameter can carry a submenu handle.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern bool AppendMenu(nint menu, uint flags, nint id, string? text);
    [DllImport("user32.dll")] static extern int TrackPopupMenuEx(nint menu, uint flags, int x, int y, nint hwnd, nint tpm);
    [DllImport("user32.dll")] static extern bool DestroyMenu(nint menu);
    [DllImport("user32.dll")] static extern bool GetCursorPos(out POINT p);
    [DllImport("user32.dll")] static extern bool SetForegroundWindow(nint hwnd);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int MessageBox(nint hwnd, string text, string caption, uint type);
    [DllImport("user32.dll")] static extern int GetSystemMetrics(int index);
    [DllImport("user32.dll")] static extern nint CreateIconIndirect(ref ICONINFO info);
    [DllImport("user32.dll")] static extern bool DestroyIcon(nint icon);
    [DllImport("gdi32.dll")] static extern nint CreateDIBSection(nint hdc, ref BITMAPINFOHEADER bmi, uint usage, out nint bits, nint section, uint offset);
    [DllImport("gdi32.dll")] static extern nint CreateBitmap(int w, int h, uint planes, uint bpp, byte[] bits);
    [DllImport("gdi32.dll")] static extern bool DeleteObject(nint obj);
}
