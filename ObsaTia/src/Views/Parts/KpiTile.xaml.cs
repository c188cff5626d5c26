/*
 * Wraps a view model given at construction in a user control, exposing it read-only afterwards.
 */
using Microsoft.UI.Xaml.Controls;
using ObsaTia.ViewModels;

namespace ObsaTia.Views.Parts
{
    public sealed partial class KpiTile : UserControl
    {
        public KpiVm K { get; }

        public KpiTile(KpiVm k)
        {
            // Set before InitializeComponent, so the view model is in place before the XAML
            // content loads.
            K = k;
            InitializeComponent();
        }
    }
}
