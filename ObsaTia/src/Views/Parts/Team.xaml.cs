/*
 * Shows a DayVm: stores it, builds the XAML elements, then fills the title, the free text and,
 * with transferHint, a hint.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using Windows.Storage;
using Windows.UI;
using ObsaTia.ViewModels;
using ObsaTia.Core;

namespace ObsaTia.Views.Parts;

public sealed partial class Team : UserControl
{
    public DayVm Vm { get; }

    public Team(DayVm vm, bool transferHint = false)
    {
        Vm = vm;
        // Title, Free and Hint exist only after this call, so the assignments below must follow
        // it.
        InitializeComponent();
        Title.Text = transferHint ? L.T("call.transfer") : L.T("team.title");
        Free.Text = vm.FreeText;
        // Without transferHint the hint keeps the text and visibility the XAML gives it.
        if (transferHint) { Hint.Text = L.T("team.transferHint"); Hint.Visibility = Visibility.Visible; }
    }
}
