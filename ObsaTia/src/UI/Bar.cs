/*
 * Draws a thin horizontal progress bar from two star-sized grid columns whose weights are the
 * clamped percentage and its remainder, so the filled part always takes pct/100 of the width
 * without any measuring. A Value change re-runs Layout, while a Fill change only repaints the fill
 * border.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System;

namespace ObsaTia.UI;

/// <summary>
/// A thin progress bar; Value is a percentage from 0 to 100.
/// </summary>
public sealed class Bar : Microsoft.UI.Xaml.Controls.Grid
{
    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register(nameof(Value), typeof(double), typeof(Bar),
            new PropertyMetadata(0d, (d, _) => ((Bar)d).Layout()));

    public static readonly DependencyProperty FillProperty =
        DependencyProperty.Register(nameof(Fill), typeof(Brush), typeof(Bar),
            new PropertyMetadata(null, (d, _) => ((Bar)d)._fill.Background = ((Bar)d).Fill));

    /// <summary>
    /// The fill is added without a Grid.Column setting, so it sits in column 0, the done column.
    /// </summary>
    private readonly Microsoft.UI.Xaml.Controls.Border _fill = new() { CornerRadius = new Microsoft.UI.Xaml.CornerRadius(3) };
    private readonly ColumnDefinition _done = new();
    private readonly ColumnDefinition _left = new();

    public Bar()
    {
        Height = 6;
        CornerRadius = new Microsoft.UI.Xaml.CornerRadius(3);
        ColumnDefinitions.Add(_done);
        ColumnDefinitions.Add(_left);
        Children.Add(_fill);
        // Star widths must be set once here, since the default Value of 0 never fires the change
        // callback.
        Layout();
    }

    public double Value
    {
        get => (double)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public Brush Fill
    {
        get => (Brush)GetValue(FillProperty);
        set => SetValue(FillProperty, value);
    }

    private void Layout()
    {
        // Out-of-range values are pinned; 130 becomes 100 and -5 becomes 0, and 40 gives weights
        // 40* and 60*.
        var pct = Math.Clamp(Value, 0, 100);
        _done.Width = new GridLength(pct, GridUnitType.Star);
        _left.Width = new GridLength(100 - pct, GridUnitType.Star);
        // At zero the fill is collapsed, so the empty bar shows only the track.
        _fill.Visibility = pct <= 0 ? Visibility.Collapsed : Visibility.Visible;
    }
}
