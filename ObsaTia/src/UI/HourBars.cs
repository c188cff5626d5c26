using ObsaTia.Core.Logic;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Shapes;

namespace ObsaTia.UI;

/// <summary>
/// The day's load by hour, drawn directly: one bar an hour, inbound at the foot, outbound on it
/// and missed on top. The current hour is drawn full, past hours softer, and hours still to come
/// as a stub on the base line.
/// </summary>
public sealed class HourBars : Grid
{
    public static readonly DependencyProperty HoursProperty =
        DependencyProperty.Register(nameof(Hours), typeof(IEnumerable<HourLoad>), typeof(HourBars),
            new PropertyMetadata(null, (d, _) => ((HourBars)d).Draw()));

    public IEnumerable<HourLoad>? Hours { get => (IEnumerable<HourLoad>?)GetValue(HoursProperty); set => SetValue(HoursProperty, value); }

    public HourBars()
    {
        SizeChanged += (_, _) => Draw();
        ActualThemeChanged += (_, _) => Draw();
    }

    private void Draw()
    {
        var hours = Hours?.ToList();
        var w = ActualWidth; var h = ActualHeight;
        if (hours is null || w <= 0 || h <= 0) return;
        Children.Clear();
        if (hours.Count == 0) return;

        var light = ActualTheme == ElementTheme.Light;
        var inbound = Ui.Solid(light ? "#5B3DF5" : "#7D68FF");
        var outbound = Ui.Solid("#0B8FD6");
        var missed = Ui.Solid("#D9534F");
        var muted = Ui.Solid(light ? "#C3C8D4" : "#3A3F52");

        // The busiest hour fills the height; an empty day keeps the scale at one call.
        var max = Math.Max(1, hours.Max(x => x.Total));
        // Each hour gets an equal slot, the bar 60% of it and at most 14px wide. For example,
        // 13 hours across 260px give 20px slots with 12px bars.
        var slot = w / hours.Count;
        var bw = Math.Min(14, slot * 0.6);
        for (var i = 0; i < hours.Count; i++)
        {
            var hr = hours[i];
            var x = i * slot + (slot - bw) / 2;
            if (hr.Future) { Add(x, 0, bw, 2, muted, 1); continue; }
            var opacity = hr.Now ? 1 : 0.6;
            double foot = 0;
            foreach (var (n, brush) in new[] { (hr.Inbound, inbound), (hr.Outbound, outbound), (hr.Missed, missed) })
            {
                if (n <= 0) continue;
                var seg = n * h / max;
                Add(x, foot, bw, seg, brush, opacity);
                foot += seg;
            }
            // An hour with no calls still shows where it stands.
            if (foot == 0) Add(x, 0, bw, 2, muted, opacity);
        }
    }

    private void Add(double x, double foot, double width, double height, Microsoft.UI.Xaml.Media.Brush fill, double opacity) =>
        Children.Add(new Rectangle
        {
            Width = width, Height = height, RadiusX = 2, RadiusY = 2, Fill = fill, Opacity = opacity,
            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(x, 0, 0, foot),
        });
}
