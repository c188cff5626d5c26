/*
 * Builds the "Today" tab from a DayVm: a KPI strip, a next-step hint, four filter pills and a
 * queue list narrowed once, at construction, by the filter string. A pill click only reports its
 * key through filterChanged and does not refilter this list.
 */
using System;
using System.Linq;
using ObsaTia.Core;
using ObsaTia.Core.Logic;
using ObsaTia.UI;
using ObsaTia.ViewModels;
using ObsaTia.Views.Parts;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace ObsaTia.Views.Cockpit;

/// <summary>Вкладка «Сегодня»: герой-KPI вверху + полоска дня, затем очередь.</summary>
public sealed partial class CockpitToday : UserControl
{
    public DayVm Vm { get; }
    public CockpitToday(DayVm vm, bool queueOnly = false, string filter = "all", Action<string>? filterChanged = null)
    {
        Vm = vm;
        InitializeComponent();
        Bindings.Update();
        HeroHost.Content = KpiStrip.Make(vm.Kpis, "Lift");
        NextHint.Text = L.T("next.title");
        if (queueOnly) { HeroHost.Visibility = Visibility.Collapsed; DayRow.Visibility = Visibility.Collapsed; } // «Операция»: голый таймлайн дня — без KPI/метрик
        // пилюли фильтра очереди — выбранная = B.ChipOn
        (Button b, string key)[] fpills = { (FAll, "all"), (FMissed, "missed"), (FTasks, "tasks"), (FCampaign, "campaign") };
        foreach (var (b, key) in fpills)
        {
            // With filter "tasks", only FTasks gets B.ChipOn and the other three pills get B.Chip.
            b.Style = (Style)Application.Current.Resources[key == filter ? "B.ChipOn" : "B.Chip"];
            // Each lambda captures its own key; with a null callback the click does nothing.
            b.Click += (_, _) => filterChanged?.Invoke(key);
        }
        // "missed" also keeps Callback items; any unrecognised filter shows the whole queue
        // unfiltered.
        QueueList.ItemsSource = filter switch
        {
            "missed"   => vm.Queue.Where(q => q.Q.Kind is QueueKind.Missed or QueueKind.Callback).ToList(),
            "tasks"    => vm.Queue.Where(q => q.Q.Kind == QueueKind.Task).ToList(),
            "campaign" => vm.Queue.Where(q => q.Q.Kind == QueueKind.Campaign).ToList(),
            _          => vm.Queue,
        };
    }
}
