/*
 * Renders a named vector glyph. Kind is looked up in IconData.Paths, and the path string is parsed
 * into Geometry for a PathIcon. That PathIcon is fixed at 256 square inside a Viewbox, which
 * scales it to Size. Kind, Size and Foreground each have their own handler, so a change to one
 * does not redo the others.
 */
using ObsaTia.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace ObsaTia.UI;

/// <summary>The path glyph for a kind, looked up in IconData.</summary>
public sealed class Icon : Microsoft.UI.Xaml.Controls.Grid
{
    public static readonly DependencyProperty KindProperty =
        DependencyProperty.Register(nameof(Kind), typeof(string), typeof(Icon),
            new PropertyMetadata("", (d, _) => ((Icon)d).Rebuild()));

    public static readonly DependencyProperty SizeProperty =
        DependencyProperty.Register(nameof(Size), typeof(double), typeof(Icon),
            new PropertyMetadata(20d, (d, _) => ((Icon)d).Resize()));

    public static readonly DependencyProperty ForegroundProperty =
        DependencyProperty.Register(nameof(Foreground), typeof(Brush), typeof(Icon),
            new PropertyMetadata(null, (d, _) => ((Icon)d).Paint()));

    private readonly PathIcon _icon;

    public Icon()
    {
        // The Viewbox scales this 256 square uniformly, so Size 20 draws it at 20/256 of its
        // natural size.
        _icon = new PathIcon { Width = 256, Height = 256 };
        // Pointer input passes through the icon to whatever lies under it.
        IsHitTestVisible = false;
        Children.Add(new Viewbox { Child = _icon, Stretch = Stretch.Uniform });
        Resize();
    }

    public string Kind
    {
        get => (string)GetValue(KindProperty);
        set => SetValue(KindProperty, value);
    }

    public double Size
    {
        get => (double)GetValue(SizeProperty);
        set => SetValue(SizeProperty, value);
    }

    public Brush? Foreground
    {
        get => (Brush?)GetValue(ForegroundProperty);
        set => SetValue(ForegroundProperty, value);
    }

    private void Resize()
    {
        Width = Size;
        Height = Size;
    }

    private void Paint()
    {
        // A null brush clears the local value so the PathIcon falls back to its inherited
        // foreground instead of being set to null.
        if (Foreground is { } brush)
            _icon.Foreground = brush;
        else
            _icon.ClearValue(PathIcon.ForegroundProperty);
    }

    private void Rebuild()
    {
        // An unknown or null kind yields null Data, which leaves the icon blank; known strings are
        // parsed the same way XAML markup parses them.
        _icon.Data = IconData.Paths.TryGetValue(Kind ?? "", out var d)
            ? (Geometry)Microsoft.UI.Xaml.Markup.XamlBindingHelper.ConvertValue(typeof(Geometry), d)
            : null;
    }

    /// <summary>Builds an icon in code.</summary>
    public static Icon Of(string kind, double size = 20, Brush? brush = null)
    {
        var icon = new Icon { Kind = kind, Size = size };
        // Without a brush, Foreground stays unset and the PathIcon keeps its inherited colour.
        if (brush is not null)
            icon.Foreground = brush;
        return icon;
    }
}
