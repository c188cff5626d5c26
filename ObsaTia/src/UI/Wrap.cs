using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Foundation;

namespace ObsaTia.UI;

/// <summary>
/// Lays its children out left to right and starts a new row when the next one would not fit:
/// chips, cards and badges. Spacing is the gap within a row, RowSpacing the gap between rows.
/// </summary>
public sealed class Wrap : Panel
{
    public static readonly DependencyProperty SpacingProperty =
        DependencyProperty.Register(nameof(Spacing), typeof(double), typeof(Wrap),
            new PropertyMetadata(8.0, (d, _) => ((Wrap)d).InvalidateMeasure()));
    public static readonly DependencyProperty RowSpacingProperty =
        DependencyProperty.Register(nameof(RowSpacing), typeof(double), typeof(Wrap),
            new PropertyMetadata(8.0, (d, _) => ((Wrap)d).InvalidateMeasure()));

    public double Spacing { get => (double)GetValue(SpacingProperty); set => SetValue(SpacingProperty, value); }
    public double RowSpacing { get => (double)GetValue(RowSpacingProperty); set => SetValue(RowSpacingProperty, value); }

    protected override Size MeasureOverride(Size availableSize)
    {
        foreach (var c in Children) c.Measure(new Size(availableSize.Width, double.PositiveInfinity));
        return Flow(availableSize.Width, arrange: false);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        Flow(finalSize.Width, arrange: true);
        return finalSize;
    }

    private Size Flow(double width, bool arrange)
    {
        double x = 0, y = 0, row = 0, right = 0;
        foreach (var c in Children)
        {
            // A collapsed child takes no place and no gap.
            if (c.Visibility == Visibility.Collapsed) continue;
            var s = c.DesiredSize;
            // The first child of a row always stays on it, even when it is wider than the panel.
            if (x > 0 && x + s.Width > width) { y += row + RowSpacing; x = 0; row = 0; }
            if (arrange) c.Arrange(new Rect(x, y, s.Width, s.Height));
            right = Math.Max(right, x + s.Width);
            row = Math.Max(row, s.Height);
            x += s.Width + Spacing;
        }
        return new Size(right, y + row);
    }
}
