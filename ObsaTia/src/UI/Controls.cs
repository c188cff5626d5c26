/*
 * Draws two small code-built controls on a Grid: a circular progress ring and a smoothed
 * sparkline. Each control keeps a fixed set of shape children created once, and rebuilds their
 * geometry in its Draw method. Draw runs whenever a dependency property changes or the control is
 * resized, so the drawing always follows both its data and its layout size. Neither control draws
 * until it has a usable size, and Spark also needs at least two values and a solid stroke brush.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using Path = Microsoft.UI.Xaml.Shapes.Path;

namespace ObsaTia.UI;

/// The presence/quality ring, drawn as a track and an arc. No third-party control for this.
public sealed class Ring : Grid
{
    /// <summary>
    /// Every property change callback redraws the whole ring, so setting several properties in a
    /// row redraws it once per property.
    /// </summary>
    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register(nameof(Value), typeof(double), typeof(Ring),
            new PropertyMetadata(0.0, (d, _) => ((Ring)d).Draw()));
    public static readonly DependencyProperty ThicknessProperty =
        DependencyProperty.Register(nameof(Thickness), typeof(double), typeof(Ring),
            new PropertyMetadata(5.0, (d, _) => ((Ring)d).Draw()));
    public static readonly DependencyProperty TrackProperty =
        DependencyProperty.Register(nameof(Track), typeof(Brush), typeof(Ring),
            new PropertyMetadata(null, (d, _) => ((Ring)d).Draw()));
    public static readonly DependencyProperty FillProperty =
        DependencyProperty.Register(nameof(Fill), typeof(Brush), typeof(Ring),
            new PropertyMetadata(null, (d, _) => ((Ring)d).Draw()));

    public double Value { get => (double)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }
    public double Thickness { get => (double)GetValue(ThicknessProperty); set => SetValue(ThicknessProperty, value); }
    public Brush? Track { get => (Brush?)GetValue(TrackProperty); set => SetValue(TrackProperty, value); }
    public Brush? Fill { get => (Brush?)GetValue(FillProperty); set => SetValue(FillProperty, value); }

    private readonly Ellipse _track = new();
    private readonly Path _arc = new() { StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round };

    public Ring()
    {
        // The track goes in first so that the arc, added after it, is drawn on top of it.
        Children.Insert(0, _track);
        Children.Insert(1, _arc);
        SizeChanged += (_, _) => Draw();
    }

    private void Draw()
    {
        // Before the first layout ActualWidth and ActualHeight are 0, so explicit Width and Height
        // are tried instead; when those are unset they are NaN and nothing is drawn yet.
        var s = Math.Min(ActualWidth, ActualHeight);
        if (s <= 0) s = Math.Min(Width, Height);
        if (double.IsNaN(s) || s <= 0) return;
        var t = Thickness;
        _track.Width = s; _track.Height = s;
        _track.StrokeThickness = t; _track.Stroke = Track;
        _arc.StrokeThickness = t; _arc.Stroke = Fill;

        // Values at or below 0.001 remove the arc and leave only the track.
        var p = Math.Clamp(Value, 0, 1);
        if (p <= 0.001) { _arc.Data = null; return; }
        // The radius is taken to the middle of the stroke, so a stroke of thickness t stays inside
        // the s-by-s box; with s=40 and t=5, r=17.5 around (20,20).
        var r = (s - t) / 2;
        var c = new Point(s / 2, s / 2);
        if (p >= 0.999) p = 0.9999; // a full-circle arc collapses to nothing
        // The arc starts at the top (angle -π/2) and runs clockwise; for p=0.25 in the 40/5
        // example it runs from (20,2.5) to (37.5,20).
        var start = -Math.PI / 2;
        var end = start + p * 2 * Math.PI;
        var a = new Point(c.X + r * Math.Cos(start), c.Y + r * Math.Sin(start));
        var b = new Point(c.X + r * Math.Cos(end), c.Y + r * Math.Sin(end));
        var fig = new PathFigure { StartPoint = a };
        // IsLargeArc must be true past the halfway point, or the segment would take the short way
        // round the circle.
        fig.Segments.Add(new ArcSegment { Point = b, Size = new Size(r, r),
            IsLargeArc = p > 0.5, SweepDirection = SweepDirection.Clockwise });
        var g = new PathGeometry(); g.Figures.Add(fig);
        _arc.Data = g;
        _arc.Width = s; _arc.Height = s;
    }
}

/// A minimal area+line sparkline, drawn directly.
public sealed class Spark : Grid
{
    public static readonly DependencyProperty ValuesProperty =
        DependencyProperty.Register(nameof(Values), typeof(object), typeof(Spark),
            new PropertyMetadata(null, (d, _) => ((Spark)d).Draw()));
    public static readonly DependencyProperty StrokeProperty =
        DependencyProperty.Register(nameof(Stroke), typeof(Brush), typeof(Spark),
            new PropertyMetadata(null, (d, _) => ((Spark)d).Draw()));

    public object? Values { get => GetValue(ValuesProperty); set => SetValue(ValuesProperty, value); }
    public Brush? Stroke { get => (Brush?)GetValue(StrokeProperty); set => SetValue(StrokeProperty, value); }

    private readonly Path _area  = new();
    private readonly Path _line  = new() { StrokeThickness = 1.75,
        StrokeLineJoin = PenLineJoin.Round, StrokeStartLineCap = PenLineCap.Round,
        StrokeEndLineCap = PenLineCap.Round };
    private readonly Ellipse _dot = new() { Width = 6, Height = 6,
        HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };

    public Spark()
    {
        Children.Add(_area); Children.Add(_line); Children.Add(_dot);
        SizeChanged += (_, _) => Draw();
    }

    private void Draw()
    {
        // Values is typed as object, and anything that is not a sequence of doubles becomes null;
        // any early return leaves the paths as they were last drawn.
        var vals = (Values as System.Collections.Generic.IEnumerable<double>)?.ToList();
        var w = ActualWidth; var h = ActualHeight;
        if (vals is null || vals.Count < 2 || w <= 0 || h <= 0 || Stroke is not SolidColorBrush stroke) return;

        var min = vals.Min(); var max = vals.Max();
        // A flat series would divide by zero below, so a range of 1 is used instead, and every
        // point lands on the bottom line.
        if (max - min < 1e-9) max = min + 1;
        // X runs from 3 to w-3 in even steps and Y from 3 at the maximum to h-5 at the minimum;
        // with w=106 and 6 values the step is 20.
        Point P(double v, int i) => new(3 + i * (w - 6) / (vals.Count - 1),
                                        3 + (1 - (v - min) / (max - min)) * (h - 8));
        var pts = vals.Select(P).ToList();

        // Smooth curve through the points (Catmull-Rom → Bézier).
        PathFigure Curve(bool close)
        {
            // The filled version starts at the bottom edge under the first point, rises to it,
            // follows the curve and drops back down, so closing it shades the area under the line.
            var fig = new PathFigure { StartPoint = close ? new Point(pts[0].X, h) : pts[0],
                IsClosed = close };
            if (close) fig.Segments.Add(new LineSegment { Point = pts[0] });
            for (var i = 0; i < pts.Count - 1; i++)
            {
                // At the two ends the neighbour index is clamped, which repeats the end point and
                // flattens the tangent there.
                var p0 = pts[Math.Max(0, i - 1)]; var p1 = pts[i];
                var p2 = pts[i + 1]; var p3 = pts[Math.Min(pts.Count - 1, i + 2)];
                var c1 = new Point(p1.X + (p2.X - p0.X) / 6, p1.Y + (p2.Y - p0.Y) / 6);
                var c2 = new Point(p2.X - (p3.X - p1.X) / 6, p2.Y - (p3.Y - p1.Y) / 6);
                fig.Segments.Add(new BezierSegment { Point1 = c1, Point2 = c2, Point3 = p2 });
            }
            if (close) fig.Segments.Add(new LineSegment { Point = new Point(pts[^1].X, h) });
            return fig;
        }

        var line = new PathGeometry(); line.Figures.Add(Curve(false));
        _line.Data = line;
        _line.Stroke = stroke;

        var area = new PathGeometry(); area.Figures.Add(Curve(true));
        _area.Data = area;
        var c = stroke.Color;
        // The fill fades from the stroke colour at alpha 70 at the top to fully transparent at the
        // bottom.
        _area.Fill = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0), EndPoint = new Point(0, 1),
            GradientStops =
            {
                new GradientStop { Color = Windows.UI.Color.FromArgb(70, c.R, c.G, c.B), Offset = 0 },
                new GradientStop { Color = Windows.UI.Color.FromArgb(0, c.R, c.G, c.B), Offset = 1 },
            }
        };

        _dot.Fill = stroke;
        // The dot is 6 pixels wide and aligned top-left, so this margin centres it on the last
        // point.
        _dot.Margin = new Thickness(pts[^1].X - 3, pts[^1].Y - 3, 0, 0);
    }
}
