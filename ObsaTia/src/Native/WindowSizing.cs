using System.Runtime.InteropServices;

namespace ObsaTia.Native;

/// <summary>
/// Window size enforced by the window itself, in physical pixels, so it holds while MOVING
/// between monitors too — which is what a minimum that only applies on open does not survive.
///
/// WM_GETMINMAXINFO carries MINMAXINFO in physical pixels. Answering it is the documented way to
/// bound both the interactive drag and resizing; it is also the only message that fires while a
/// resize drag is in progress, so the drag cannot overshoot a minimum set anywhere else.
/// </summary>
internal static class WindowSizing
{
    private const uint WM_GETMINMAXINFO = 0x0024;

    /// <summary>Extra window-procedure hooks, one per owner. `WndProc` answers a message only when
    /// one of these claims it, so none of the owners depends on another being built.</summary>
    public static readonly List<Func<uint, nint, nint, bool>> Hooks = new();

    private delegate nint SubclassProc(nint hWnd, uint msg, nint wParam, nint lParam, nuint id, nuint data);

    // Kept as a field: comctl32 holds the delegate pointer, and a garbage-collected delegate with a
    // live native reference is a use-after-free that only shows up while a drag is in progress.
    private static SubclassProc? _proc;
    private static int _minW, _minH;
    private static bool _unbounded;

    [DllImport("comctl32.dll", EntryPoint = "SetWindowSubclass")]
    private static extern bool SetWindowSubclass(nint hWnd, SubclassProc proc, nuint id, nuint data);

    [DllImport("comctl32.dll", EntryPoint = "DefSubclassProc")]
    private static extern nint DefSubclassProc(nint hWnd, uint msg, nint wParam, nint lParam);

    [DllImport("user32.dll", EntryPoint = "GetDpiForWindow")]
    private static extern uint GetDpiForWindow(nint hwnd);

    /// <summary>
    /// `minWidthDip` / `minHeightDip` are design-space DIPs, so the layout cannot be cut below what
    /// it was drawn for on a small or scaled-up screen. They scale with the window's DPI.
    /// `unbounded` widens the maximum too.
    /// </summary>
    public static void Apply(nint hwnd, int minWidthDip, int minHeightDip, bool unbounded)
    {
        _minW = minWidthDip;
        _minH = minHeightDip;
        _unbounded = unbounded;
        _proc = Proc;
        SetWindowSubclass(hwnd, _proc, 197u, 0);
    }

    private struct POINT { public int X, Y; }
    private struct MINMAXINFO
    {
        public POINT Reserved, MaxSize, MaxPosition, MinTrackSize, MaxTrackSize;
    }

    private static nint Proc(nint hWnd, uint msg, nint wParam, nint lParam, nuint id, nuint data)
    {
        if (msg != WM_GETMINMAXINFO)
        {
            // A snapshot, so a hook that adds or removes hooks cannot break the loop. The first
            // hook that claims a message ends it with 0 and skips the default handler.
            foreach (var hook in Hooks.ToArray())
                if (hook(msg, wParam, lParam)) return 0;
            return DefSubclassProc(hWnd, msg, wParam, lParam);
        }

        // The default handler runs first so every MINMAXINFO field gets its normal value; only the
        // track sizes are then overwritten, and its result is passed back unchanged.
        var r = DefSubclassProc(hWnd, msg, wParam, lParam);
        var mmi = Marshal.PtrToStructure<MINMAXINFO>(lParam);
        uint dpi = GetDpiForWindow(hWnd);
        // A DPI of 0 falls back to no scaling. Example: at 144 DPI the scale is 1.5, so a 1000 DIP
        // minimum becomes 1500 physical pixels.
        double scale = dpi == 0 ? 1 : dpi / 96.0;
        // The cast truncates, so a fractional result rounds down.
        mmi.MinTrackSize.X = (int)(_minW * scale);
        mmi.MinTrackSize.Y = (int)(_minH * scale);
        if (_unbounded)
        {
            mmi.MaxTrackSize.X = 20000;
            mmi.MaxTrackSize.Y = 20000;
        }
        // The struct was copied out of native memory, so the changes reach the window only once
        // they are written back.
        Marshal.StructureToPtr(mmi, lParam, false);
        return r;
    }
}
