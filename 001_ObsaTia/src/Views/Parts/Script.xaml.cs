namespace ObsaTia.Views.Parts
{
    /// <summary>
    /// Script
    /// </summary>
    public sealed partial class Script : global::Microsoft.UI.Xaml.Controls.UserControl
    {
        /// <summary>
        /// Vm
        /// </summary>
        public global::ObsaTia.ViewModels.DayVm Vm
        {
            get;
        }

        public Script(global::ObsaTia.ViewModels.DayVm vm)
        {
            // Assigned first because x:Bind to Vm.Steps and the title reads Vm, which raises no
            // change notification.
            Vm = vm;
            this.InitializeComponent();
        }
    }
}
