/*
 * Fills the objection tip card with localized labels plus the objection, suggested line and source
 * from the day model. In compact mode it moves the Copy/Other button panel into the text column,
 * laid out horizontally under the answer.
 */
using ObsaTia.Core;
using ObsaTia.ViewModels;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace ObsaTia.Views.Parts;

/// <summary>
/// AI tip: the suggested answer for the current objection, with its source.
/// </summary>
public sealed partial class AiTip : UserControl
{
    public AiTip(DayVm d, bool compact = false)
    {
        InitializeComponent();
        ObjectionLabel.Text = L.T("ai.title") + " · " + L.T("ai.objection").ToLowerInvariant();
        Objection.Text = d.TipObjection;
        SayLabel.Text = L.T("ai.say");
        Line.Text = d.TipLine;
        Source.Text = d.TipSource;
        CopyText.Text = L.T("ai.copy");
        OtherText.Text = L.T("ai.other");

        // Compact (guide mode) tiles keep the answer small — Copy/Other stack under it
        if (compact)
        {
            // Relies on the XAML tree order: Content is a Border whose Grid holds the button
            // StackPanel as its third child, so reordering the markup breaks these casts.
            var buttons = (StackPanel)((Grid)((Border)Content).Child).Children[2];
            ((Grid)((Border)Content).Child).Children.Remove(buttons);
            foreach (UIElement c in buttons.Children) ((Button)c).HorizontalAlignment = HorizontalAlignment.Left;
            buttons.Orientation = Orientation.Horizontal;
            OtherText.Visibility = Visibility.Collapsed;
            // The Other label is collapsed, so its text moves to a tooltip on the second button.
            ToolTipService.SetToolTip(buttons.Children[1], OtherText.Text);
            Source.TextWrapping = TextWrapping.Wrap;
            buttons.Margin = new Thickness(0, 4, 0, 0);
            ((StackPanel)((Grid)((Border)Content).Child).Children[1]).Children.Add(buttons);
        }
    }
}
