/*
 * Hosts a day view model given at construction in a user control, exposing it read-only.
 */
using Microsoft.UI.Xaml.Controls;
using ObsaTia.ViewModels;

namespace ObsaTia.Views.Parts
{
    public sealed partial class Script : UserControl
    {
        public DayVm Vm { get; }

        public Script(DayVm vm)
        {
            // Assigned ahead of InitializeComponent, so the view model exists before the XAML
            // content loads.
            Vm = vm;
            InitializeComponent();
        }
    }
}
