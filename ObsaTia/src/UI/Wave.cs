using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;

namespace ObsaTia.UI;

/// <summary>
/// A voice lane's wave: a row of bars that swing while Live and lie low when not. It has no level
/// input, so it shows that a side can be heard, not how loud it is.
/// </summary>
public sealed class Wave : Grid
{
    public static readonly DependencyProperty LiveProperty =
        DependencyProperty.Register(nameof(Live), typeof(bool), typeof(Wave),
            new PropertyMetadata(false, (d, _) => ((Wave)d).Play()));

    public bool Live { get => (bool)GetValue(LiveProperty); set => SetValue(LiveProperty, value); }

    private const int Bars = 24;
    private const double Rest = 0.15;
    private readonly StackPanel _row = new() { Orientation = Orientation.Horizontal, Spacing = 3,
        VerticalAlignment = VerticalAlignment.Center };
    private readonly Storyboard _swing = new();

    public Wave()
    {
        Height = 24;
        for (var i = 0; i < Bars; i++)
        {
            var scale = new ScaleTransform { ScaleY = Rest };
            _row.Children.Add(new Rectangle { Width = 3, Height = 24, RadiusX = 1.5, RadiusY = 1.5,
                RenderTransform = scale, RenderTransformOrigin = new Point(0.5, 0.5) });
            // Each bar gets its own period and start, spread by primes, so the row never swings
            // in step. For example, bar 3 takes 551 ms and starts after 159 ms.
            var a = new DoubleAnimation { From = Rest, To = 1, AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                Duration = TimeSpan.FromMilliseconds(260 + i * 97 % 340),
                BeginTime = TimeSpan.FromMilliseconds(i * 53 % 300) };
            Storyboard.SetTarget(a, scale);
            Storyboard.SetTargetProperty(a, "ScaleY");
            _swing.Children.Add(a);
        }
        Children.Add(_row);
        // The bars take the accent of the theme the wave is shown in.
        ActualThemeChanged += (_, _) => Paint();
        Loaded += (_, _) => Play();
        Unloaded += (_, _) => _swing.Stop();
        Paint();
    }

    private void Play()
    {
        // Stopping puts every bar back at its resting height.
        if (Live && IsLoaded) _swing.Begin(); else _swing.Stop();
        Opacity = Live ? 1 : 0.4;
    }

    private void Paint()
    {
        var fill = Ui.Solid(ActualTheme == ElementTheme.Light ? "#5B3DF5" : "#7D68FF");
        foreach (var bar in _row.Children.OfType<Rectangle>()) bar.Fill = fill;
    }
}
