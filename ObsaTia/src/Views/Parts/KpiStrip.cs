/*
 * Builds a KPI row in code. The row is a Border styled by a resource key, holding a Grid in which
 * each KpiVm gets a star-width column with a KpiTile, and a one-pixel hairline column is put
 * before every tile after the first.
 */
using ObsaTia.UI;
using ObsaTia.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Shapes;
using System.Collections.Generic;

namespace ObsaTia.Views.Parts
{
    /// <summary>
    /// A row of KPI tiles split by vertical hairlines, set on a surface whose style the caller
    /// names.
    /// </summary>
    public static class KpiStrip
    {
        /// <summary>
        /// n KPIs give 2n−1 columns; for example, 3 give star, 1, star, 1, star. An empty list
        /// leaves an empty grid on the surface.
        /// </summary>
        public static Border Make(IReadOnlyList<KpiVm> kpis, string surfaceStyle)
        {
            // surfaceStyle must name a Style resource for this cast to succeed.
            var surface = new Border
            {
                Style = (Style)Application.Current.Resources[surfaceStyle],
            };

            var cols = new Grid();
            for (int i = 0; i < kpis.Count; i++)
            {
                // Putting the rule before tiles 2..n means there is never a leading or trailing
                // line.
                if (i > 0)
                {
                    cols.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1) });
                    var rule = new Rectangle
                    {
                        Style = (Style)Application.Current.Resources["VHairline"],
                        Margin = new Thickness(0, 16, 0, 16),
                    };
                    // Count − 1 targets the column just added, so each column must be added before
                    // its child is placed.
                    Grid.SetColumn(rule, cols.ColumnDefinitions.Count - 1);
                    cols.Children.Add(rule);
                }

                // Star widths split the width left over after the hairlines equally among the
                // tiles.
                cols.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                var tile = new KpiTile(kpis[i]);
                Grid.SetColumn(tile, cols.ColumnDefinitions.Count - 1);
                cols.Children.Add(tile);
            }

            surface.Child = cols;
            return surface;
        }
    }
}
