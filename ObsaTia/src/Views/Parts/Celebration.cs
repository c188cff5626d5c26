/*
 * Builds a celebration card in code: a pulsing icon beside a title and optional detail, styled
 * from application resources. The card starts at 0.8 scale and zero opacity, so it stays invisible
 * until its Loaded handler runs a storyboard that scales and fades it in. Animate builds each
 * eased animation and adds it to that shared storyboard.
 */
using ObsaTia.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;

namespace ObsaTia.Views.Parts;

/// <summary>
/// Celebration card — a title with an optional detail line — that pops in once
/// with a scale and fade.
/// </summary>
public sealed class Celebration : UserControl
{
    /// <summary>
    /// Looks up a style by resource key; the cast fails if the resource is not a Style.
    /// </summary>
    private static Style S(string k) => (Style)Application.Current.Resources[k];

    public Celebration(string title, string detail)
    {
        // CenterX is half the 360 card width, so the card grows outward from its horizontal
        // middle.
        var scale = new ScaleTransform { ScaleX = 0.8, ScaleY = 0.8, CenterX = 180, CenterY = 50 };
        var card = new Border
        {
            Width = 360, Style = S("Lift.Violet"),
            CornerRadius = new CornerRadius(16),
            Padding = new Thickness(18, 16, 18, 16),
            BorderThickness = new Thickness(1.5),
            RenderTransform = scale,
            Opacity = 0,
        };

        var row = new Grid { ColumnSpacing = 14 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var iconBox = new Grid { Width = 52, Height = 52 };
        iconBox.Children.Add(new Pulse { Width = 52, Height = 52, Style = S("Pulse.Violet") });
        var icon = Icon.Of("sparkle-fill", 26, null);
        icon.Style = S("Icon.Violet");
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        icon.VerticalAlignment = VerticalAlignment.Center;
        iconBox.Children.Add(icon);
        row.Children.Add(iconBox);

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 2 };
        text.Children.Add(new TextBlock { Text = title, Style = S("X.Title"), FontSize = 22 });
        // An empty detail adds no second line, so the title centres alone beside the icon.
        if (detail.Length > 0) text.Children.Add(new TextBlock { Text = detail, Style = S("X.MidWrap") });
        Grid.SetColumn(text, 1);
        row.Children.Add(text);

        card.Child = row;
        Content = card;

        // Each Loaded event builds a fresh storyboard, so the pop-in replays from the starting
        // values whenever the card re-enters the tree.
        Loaded += (_, _) =>
        {
            var sb = new Storyboard();
            Animate(scale, "ScaleX", 0.8, 1, 420, sb);
            Animate(scale, "ScaleY", 0.8, 1, 420, sb);
            // The fade finishes in 200 ms while the scale takes 420 ms, so the card is fully
            // opaque before it stops growing.
            Animate(card, "Opacity", 0, 1, 200, sb);
            sb.Begin();
        };
    }

    private static void Animate(DependencyObject target, string prop, double from, double to, double ms, Storyboard sb)
    {
        // Back easing with EaseOut and amplitude 0.5 overshoots slightly past the target and
        // settles back, giving the pop.
        var a = new DoubleAnimation { From = from, To = to,
            Duration = TimeSpan.FromMilliseconds(ms),
            EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.5 } };
        Storyboard.SetTarget(a, target);
        Storyboard.SetTargetProperty(a, prop);
        sb.Children.Add(a);
    }
}
