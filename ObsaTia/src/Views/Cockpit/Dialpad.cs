using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace ObsaTia.Views.Cockpit;

/// <summary>
/// The twelve keys a phone has, once, for every place that offers one. Word
/// marks stay off the buttons — each key shows only its digit.
/// </summary>
internal static class Dialpad
{
    /// <summary>Fills <paramref name="g"/> with three equal columns and four rows;
    /// <paramref name="press"/> hears each digit.</summary>
    public static void Fill(Grid g, double height, Action<string>? press = null)
    {
        // Fill only adds definitions and children, so calling it twice on one grid doubles the
        // layout.
        for (int c = 0; c < 3; c++)
            g.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        for (int r = 0; r < 4; r++)
            g.RowDefinitions.Add(new() { Height = GridLength.Auto });

        // Reading order left to right, top to bottom: index 7 is "8", at row 7 / 3 = 2, column 7 %
        // 3 = 1.
        string[] digits = ["1", "2", "3", "4", "5", "6", "7", "8", "9", "*", "0", "#"];
        for (int i = 0; i < digits.Length; i++)
        {
            var key = new Button { Style = (Style)Application.Current.Resources["B.Key"],
                HorizontalAlignment = HorizontalAlignment.Stretch, Height = height,
                Content = new TextBlock { Text = digits[i],
                    Style = (Style)Application.Current.Resources["N.Key"] } };
            if (press is not null)
            {
                // The digit is copied per key so each handler keeps its own value rather than the
                // loop's last.
                string d = digits[i];
                key.Click += (_, _) => press(d);
            }
            Grid.SetRow(key,    i / 3);
            Grid.SetColumn(key, i % 3);
            g.Children.Add(key);
        }
    }
}
