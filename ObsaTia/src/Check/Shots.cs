/*
 * Renders each design screen of the main window to PNG files, in every theme and at several window
 * sizes, and writes a summary log, done.txt, to the same folder. RunAsync clears old PNGs, places
 * the window, then loops over sizes, themes and screens, calling Shoot for each file name. Shoot
 * applies the `only` filter, switches the window to the screen, waits, and hands the element to
 * CaptureAsync. CaptureAsync renders it, flags all-zero pixels as blank, and encodes the PNG.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;
using ObsaTia.Core;
using ObsaTia.Core.Infra;

namespace ObsaTia.Check;

/// <summary>Design gate: renders every design screen in all three themes and writes PNGs.</summary>
internal static class Shots
{
    /// <summary>
    /// The file number is the index here plus one, so reordering this array renames every file.
    /// </summary>
    private static readonly string[] Screens = { "signin", "home", "incoming-known", "incoming-new", "call", "idle", "settings" };
    // The small size is only rendered for these screens, to keep the run bounded.
    private static readonly string[] Small = { "home", "incoming-known", "call" };
    private static readonly Appearance[] ShotThemes =
        { Appearance.Dark, Appearance.Light, Appearance.TwoTone };

    private static string ThemeName(Appearance a) => a switch
    {
        Appearance.Light => "yorug",
        Appearance.TwoTone => "ikkirang",
        _ => "qorongi",
    };

    public static async Task RunAsync(MainWindow window, string dir, string? only)
    {
        Directory.CreateDirectory(dir);
        // A PNG that cannot be deleted is skipped silently and may stay among the new shots.
        foreach (var f in Directory.GetFiles(dir, "*.png"))
            try { File.Delete(f); } catch { }
        var log = new List<string> { $"{Product.Title} screenshots, lang={L.Lang}, {DateTime.Now:yyyy-MM-dd HH:mm:ss}" };
        try
        {
            // Place the window first and let it stay put for a while before the first capture.
            window.ShowDesign('A', "home", Appearance.Dark);
            window.PlaceForShots(1440, 900, 1);
            window.AppWindow.Show(false);
            await Task.Delay(1200);
            // The window is nudged one pixel larger here; the loop below sets it back to 1440x900.
            window.PlaceForShots(1441, 901, 1);
            await Task.Delay(300);

            foreach (var (w, h) in new[] { (1440, 900), (1280, 800) })
            {
                window.PlaceForShots(w, h, 1);
                await Task.Delay(400);
                foreach (var theme in ShotThemes)
                {
                    for (int i = 0; i < Screens.Length; i++)
                    {
                        // At 1280x800 only the Small screens are shot: with no filter, 21 files at
                        // 1440x900 plus 9 here.
                        if (w == 1280 && Array.IndexOf(Small, Screens[i]) < 0) continue;
                        // For example, the dark theme's second screen gives
                        // A-qorongi-02-home-{lang}-1440x900.png.
                        var file = Path.Combine(dir, $"A-{ThemeName(theme)}-{i + 1:00}-{Screens[i]}-{L.Lang}-{w}x{h}.png");
                        await Shoot(window, Screens[i], theme, window.ShotRoot, w, h, file, only, log);
                    }
                }
            }

            // The two large shots render ShotHost at 2880x1800, twice the placed 1440x900; they
            // reuse the numbers 02 and 03 and put the theme last.
            window.PlaceForShots(1440, 900, 2);
            await Task.Delay(600);
            foreach (var theme in ShotThemes)
                foreach (var (n, screen) in new[] { (2, "home"), (3, "incoming-known") })
                {
                    var file = Path.Combine(dir, $"A-{n:00}-{screen}-{L.Lang}-2880x1800-{ThemeName(theme)}.png");
                    await Shoot(window, screen, theme, window.ShotHost, 2880, 1800, file, only, log);
                }
        }
        catch (Exception e) { log.Add("FAILED: " + e); }
        File.WriteAllLines(Path.Combine(dir, "done.txt"), log);
    }

    private static async Task Shoot(MainWindow window, string screen, Appearance theme,
        FrameworkElement el, int w, int h, string file, string? only, List<string> log)
    {
        // `only` is a case-insensitive substring of the file name; skipped shots leave no log
        // line.
        if (only != null && !Path.GetFileName(file).Contains(only, StringComparison.OrdinalIgnoreCase)) return;
        Log.Info("shots: " + Path.GetFileName(file));
        window.ShowDesign('A', screen, theme);
        await Task.Delay(1100);
        try
        {
            // A failed capture is logged and the run goes on with the next shot.
            var (fw, fh, blank) = await CaptureAsync(el, w, h, file);
            log.Add($"{Path.GetFileName(file)}: {fw}x{fh}{(blank ? " BLANK" : "")}");
        }
        catch (Exception e) { log.Add($"{Path.GetFileName(file)}: FAILED {e.GetType().Name}: {e.Message}"); }
    }

    /// <summary>
    /// Renders a live visual tree to PNG with RenderTargetBitmap. Returns (width, height, allBlack).
    /// </summary>
    public static async Task<(int, int, bool)> CaptureAsync(FrameworkElement el, int w, int h, string path)
    {
        el.UpdateLayout();
        var rtb = new RenderTargetBitmap();
        await rtb.RenderAsync(el, w, h);
        var px = (await rtb.GetPixelsAsync()).ToArray();
        // All is true for an empty array, so an empty capture also counts as blank.
        bool blank = px.All(b => b == 0);

        using var ras = new InMemoryRandomAccessStream();
        var enc = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, ras);
        // The PNG size comes from the bitmap, not from w and h, so the logged size shows any
        // mismatch.
        enc.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied,
            (uint)rtb.PixelWidth, (uint)rtb.PixelHeight, 96, 96, px);
        await enc.FlushAsync();
        // The encoder leaves the position at the end; without this seek the copy would write
        // nothing.
        ras.Seek(0);
        using var fs = File.Create(path);
        await ras.AsStreamForRead().CopyToAsync(fs);
        return (rtb.PixelWidth, rtb.PixelHeight, blank);
    }
}
