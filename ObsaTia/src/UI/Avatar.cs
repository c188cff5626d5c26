/*
 * Draws a round badge that shows initials, or a generic user glyph when Unknown is set. Every
 * property change and every theme change calls Refresh, which rebuilds size, colours, text and
 * visibility from the current property values, so no earlier state carries over. The colour comes
 * from Fmt.Hue of Seed, or of Initials when Seed is empty, and unknown callers get a fixed grey
 * instead. The same hue gives a faint disc background and a stronger ink colour, with different
 * mixes for dark and light themes.
 */
using ObsaTia.Core.Text;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace ObsaTia.UI;

/// <summary>
/// A colour disc with initials in it. The same seed gives the same colour
/// on every screen.
/// </summary>
public sealed class Avatar : UserControl
{
    /// <summary>
    /// Each property sends its change callback to Refresh, so setting any one of them recomputes
    /// the whole look.
    /// </summary>
    public static readonly DependencyProperty InitialsProperty =
        DependencyProperty.Register(nameof(Initials), typeof(string), typeof(Avatar),
            new PropertyMetadata("", (d, _) => ((Avatar)d).Refresh()));

    public static readonly DependencyProperty SeedProperty =
        DependencyProperty.Register(nameof(Seed), typeof(string), typeof(Avatar),
            new PropertyMetadata("", (d, _) => ((Avatar)d).Refresh()));

    public static readonly DependencyProperty SizeProperty =
        DependencyProperty.Register(nameof(Size), typeof(double), typeof(Avatar),
            new PropertyMetadata(36d, (d, _) => ((Avatar)d).Refresh()));

    public static readonly DependencyProperty UnknownProperty =
        DependencyProperty.Register(nameof(Unknown), typeof(bool), typeof(Avatar),
            new PropertyMetadata(false, (d, _) => ((Avatar)d).Refresh()));

    private readonly Border _disc;
    private readonly TextBlock _text;
    /// <summary>
    /// The text and the glyph share one Grid cell inside the disc, and Refresh keeps only one of
    /// them visible.
    /// </summary>
    private readonly Icon _glyph;

    public Avatar()
    {
        _disc = new Border();
        _text = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        _glyph = new Icon
        {
            Kind = "user",
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };

        IsTabStop = false;
        var stack = new Grid();
        stack.Children.Add(_text);
        stack.Children.Add(_glyph);
        _disc.Child = stack;
        Content = _disc;

        // This cast lookup needs the application resources to hold "Font.Heading" before any
        // Avatar is created.
        _text.FontFamily = (FontFamily)Application.Current.Resources["Font.Heading"];
        _text.FontWeight = Microsoft.UI.Text.FontWeights.SemiBold;
        // The background alpha and the ink mix depend on the theme, so a theme switch must
        // recompute the colours.
        ActualThemeChanged += (_, _) => Refresh();
        // Refresh runs once here because callbacks fire only on change, and the defaults (Size 36)
        // would otherwise never be applied.
        Refresh();
    }

    public string Initials
    {
        get => (string)GetValue(InitialsProperty);
        set => SetValue(InitialsProperty, value);
    }

    public string Seed
    {
        get => (string)GetValue(SeedProperty);
        set => SetValue(SeedProperty, value);
    }

    public double Size
    {
        get => (double)GetValue(SizeProperty);
        set => SetValue(SizeProperty, value);
    }

    public bool Unknown
    {
        get => (bool)GetValue(UnknownProperty);
        set => SetValue(UnknownProperty, value);
    }

    private void Refresh()
    {
        var s = Size;
        Width = s;
        Height = s;
        _disc.Width = s;
        _disc.Height = s;
        // A radius of half the size turns the border into a circle; at 36 the radius is 18.
        _disc.CornerRadius = new Microsoft.UI.Xaml.CornerRadius(s / 2);

        var dark = ActualTheme == ElementTheme.Dark;
        // An empty Seed falls back to Initials as the hue source, so the same name always gets the
        // same colour.
        var hue = Ui.Hex(Unknown ? "#6E738C" : Fmt.Hue(string.IsNullOrEmpty(Seed) ? Initials : Seed));
        // The hue is drawn nearly transparent: alpha 58 of 255 on dark, 30 on light.
        _disc.Background = new SolidColorBrush(Windows.UI.Color.FromArgb(dark ? (byte)58 : (byte)30, hue.R, hue.G, hue.B));

        var ink = Mix(hue, Windows.UI.Color.FromArgb(255, 255, 255, 255), dark ? 0.45 : 0.0);
        // On dark the ink moves 45% toward white, and on light it moves 18% toward a deep navy;
        // for a red channel of 100 on dark, 100 + 155 × 0.45 = 169.75, which truncates to 169.
        var inkBrush = new SolidColorBrush(dark ? ink : Mix(hue, Windows.UI.Color.FromArgb(255, 0x0B, 0x10, 0x26), 0.18));
        _text.Foreground = inkBrush;
        _glyph.Foreground = inkBrush;
        // Text is 38% and the glyph 50% of the disc, so a 36 disc gives 13.68 and 18.
        _text.FontSize = s * 0.38;
        _glyph.Size = s * 0.50;

        _text.Text = Initials ?? "";
        _text.Visibility = Unknown ? Visibility.Collapsed : Visibility.Visible;
        _glyph.Visibility = Unknown ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Linear blend from a (t = 0) to b (t = 1), with each channel truncated by the byte cast and
    /// alpha forced to opaque.
    /// </summary>
    private static Windows.UI.Color Mix(Windows.UI.Color a, Windows.UI.Color b, double t) =>
        Windows.UI.Color.FromArgb(255,
            (byte)(a.R + (b.R - a.R) * t),
            (byte)(a.G + (b.G - a.G) * t),
            (byte)(a.B + (b.B - a.B) * t));
}
