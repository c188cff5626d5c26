using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;

namespace ObsaTia.UI;

/// <summary>
/// The live dot: a solid dot with a ring that swells out of it to the edge of the box and fades,
/// over and over. Its style gives it its Fill; callers size it.
/// </summary>
public sealed class Pulse : Grid
{
    public static readonly DependencyProperty FillProperty =
        DependencyProperty.Register(nameof(Fill), typeof(Brush), typeof(Pulse),
            new PropertyMetadata(null, (d, _) => ((Pulse)d).Paint()));

    public Brush? Fill { get => (Brush?)GetValue(FillProperty); set => SetValue(FillProperty, value); }

    // The dot sits in the middle; the ring stretches to the box and is scaled from a fifth of it
    // up to the full box while it fades out.
    private readonly Ellipse _core = new() { HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center };
    private readonly ScaleTransform _grow = new();
    // Until the beat runs the ring is hidden, so a still pulse is a plain dot.
    private readonly Ellipse _ring = new() { RenderTransformOrigin = new Point(0.5, 0.5), Opacity = 0 };
    private readonly Storyboard _beat = new() { RepeatBehavior = RepeatBehavior.Forever };

    public Pulse()
    {
        _ring.RenderTransform = _grow;
        Children.Add(_ring); Children.Add(_core);
        // The dot is 60% of the box but at most 10px, so a large pulse stays a dot with a wide
        // ring, and an icon laid over it (the celebration) stays readable. For example, a 10px
        // box gets a 6px dot and a 52px box a 10px one.
        SizeChanged += (_, _) =>
            _core.Width = _core.Height = Math.Min(10, 0.6 * Math.Min(ActualWidth, ActualHeight));
        Beat(_grow, "ScaleX", 0.2, 1);
        Beat(_grow, "ScaleY", 0.2, 1);
        Beat(_ring, "Opacity", 0.7, 0);
        // The beat runs only while the dot is in the tree, so a hidden page holds no clock.
        Loaded += (_, _) => _beat.Begin();
        Unloaded += (_, _) => _beat.Stop();
    }

    private void Beat(DependencyObject target, string property, double from, double to)
    {
        var a = new DoubleAnimation { From = from, To = to, Duration = TimeSpan.FromSeconds(1.6),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
        Storyboard.SetTarget(a, target);
        Storyboard.SetTargetProperty(a, property);
        _beat.Children.Add(a);
    }

    private void Paint()
    {
        _core.Fill = Fill;
        _ring.Fill = Fill;
    }
}
