namespace ObsaTia.UI;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

/// Builder helpers for code-built controls. Keeps page code free of XAML
/// attribute noise while reading like markup: Text("x").Style("T.Body").
internal static class Ui
{
    public static readonly Windows.UI.Color Transparent = Microsoft.UI.Colors.Transparent;

    // Brushes are theme-aware StaticResources, but they resolve through the
    // ACTIVE theme dictionary. A TextBlock built in code resolves a brush
    // against whatever theme is active at that moment, not the one its panel
    // is wearing. The inline `scope` carries the panel's theme, so its
    // resources are tried first.
    public static Brush B(string key, FrameworkElement? scope = null)
    {
        if (scope is not null && scope.Resources.TryGetValue(key, out var v) && v is Brush b)
            return b;
        return (Brush)Application.Current.Resources[key];
    }
    public static Style S(string key) => (Style)Application.Current.Resources[key];

    public static TextBlock Text(string text, string style = "T.Body", string? brushKey = null)
    {
        var t = new TextBlock { Text = text, Style = S(style) };
        if (brushKey is not null) t.Foreground = B(brushKey);
        return t;
    }

    public static Windows.UI.Color Hex(string hex)
    {
        // Accepts "#RRGGBB" or "#AARRGGBB", with or without the '#'. Six digits get an opaque "FF"
        // alpha in front, so "#1E90FF" parses as 0xFF1E90FF.
        var s = hex.TrimStart('#');
        if (s.Length == 6) s = "FF" + s;
        // Non-hex text makes the parse throw. Invariant culture keeps the result the same under
        // any user locale.
        var v = uint.Parse(s, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture);
        // Bytes are taken from the top down as A, R, G, B, matching the AARRGGBB text order.
        return Windows.UI.Color.FromArgb((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
    }

    public static SolidColorBrush Solid(string hex) => new(Hex(hex));
    public static SolidColorBrush Solid(string hex, double alpha)
    {
        var c = Hex(hex);
        // The alpha argument, expected in 0..1, replaces any alpha in the hex. For example, 0.5
        // becomes Math.Round(127.5) = 128.
        return new(Windows.UI.Color.FromArgb((byte)Math.Round(alpha * 255), c.R, c.G, c.B));
    }

    public static StackPanel Row(double spacing, params UIElement[] children)
    {
        var p = new StackPanel { Orientation = Orientation.Horizontal, Spacing = spacing };
        foreach (var c in children) p.Children.Add(c);
        return p;
    }

    public static StackPanel Col(double spacing, params UIElement[] children)
    {
        var p = new StackPanel { Orientation = Orientation.Vertical, Spacing = spacing };
        foreach (var c in children) p.Children.Add(c);
        return p;
    }

    public static Border KeyCap(string key) => new()
    {
        Style = S("KeyCap"),
        Child = new TextBlock { Text = key, Style = S("T.Key") }
    };
}
