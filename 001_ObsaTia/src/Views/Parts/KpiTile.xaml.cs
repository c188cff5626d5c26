namespace ObsaTia.Views.Parts
{
    /// <summary>
    /// KpiTile
    /// </summary>
    public sealed partial class KpiTile : global::Microsoft.UI.Xaml.Controls.UserControl
    {
        /// <summary>
        /// K
        /// </summary>
        public global::ObsaTia.ViewModels.KpiVm K
        {
            get;
        }

        public KpiTile(global::ObsaTia.ViewModels.KpiVm k)
        {
            // Set before InitializeComponent: the x:Bind paths read K, and K is get-only with no
            // change notification.
            K = k;
            this.InitializeComponent();
        }
    }
}
