/*
 * Works out whether the app should look dark or light from the saved appearance choice and the
 * Windows background colour, and exposes the result as separate themes for the chrome and the work
 * area. Changes made through Set or Cycle are saved and announced through Changed at once. A
 * Windows colour change is announced only while the choice is Auto, and it is first moved onto the
 * given dispatcher queue.
 */
using ObsaTia.Core.Infra;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Windows.UI.ViewManagement;

namespace ObsaTia.UI;

/// Resolves the chosen appearance against the Windows setting and tells the
/// app when the effective theme changes.
public sealed class ThemeService
{
    private readonly AppSettings _settings;
    private readonly UISettings _ui = new();

    public ThemeService(AppSettings settings, DispatcherQueue queue)
    {
        _settings = settings;
        _ui.ColorValuesChanged += (_, _) =>
        {
            // The handler is queued onto the dispatcher, so subscribers to Changed can update the
            // UI.
            queue.TryEnqueue(() =>
            {
                // Only an automatic appearance follows Windows.
                if (_settings.Appearance == Appearance.Auto)
                    Changed?.Invoke();
            });
        };
    }

    public event Action? Changed;

    public Appearance Choice => _settings.Appearance;

    public bool WindowsDark
    {
        get
        {
            try
            {
                var c = _ui.GetColorValue(UIColorType.Background);
                // The three channels add up to at most 765, so a sum below 382 is a background
                // darker than half brightness.
                return c.R + c.G + c.B < 382;
            }
            catch
            {
                // If the colour cannot be read, Windows is treated as dark.
                return true;
            }
        }
    }

    public Appearance Resolved => Themes.Resolve(_settings.Appearance, WindowsDark);

    public ThemeParts Parts => Themes.Parts(Resolved);

    public ElementTheme Chrome => Parts.ChromeDark ? ElementTheme.Dark : ElementTheme.Light;

    public ElementTheme Work => Parts.WorkDark ? ElementTheme.Dark : ElementTheme.Light;

    public void Set(Appearance a)
    {
        // Choosing the current appearance again does nothing, so nothing is saved and Changed is
        // not raised.
        if (_settings.Appearance == a) return;
        _settings.Appearance = a;
        _settings.Save();
        Log.Info($"theme: {a} -> {Resolved}");
        Changed?.Invoke();
    }

    public void Cycle() => Set(Themes.Next(_settings.Appearance, WindowsDark));
}
