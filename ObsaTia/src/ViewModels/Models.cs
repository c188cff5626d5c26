/*
 * Wraps core records (KPIs, queue items, team mates, script steps and a goal tuple) in row objects
 * whose properties turn raw values into display strings, Visibility flags and named styles fetched
 * through Styles.Get. Most properties read the wrapped record each time they are accessed, but
 * KpiVm's Series and all of GoalVm's values are fixed when the row is constructed. QueueVm, MateVm
 * and StepVm each expose a delegate the owner assigns and a method that passes the row itself to
 * it, so a list item can report a click back to whoever built it. If no delegate is set, that
 * method does nothing.
 */
using ObsaTia.Core;
using ObsaTia.Core.Logic;
using ObsaTia.Core.Text;
using ObsaTia.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObsaTia.ViewModels;

// Row models handed to the lists.

public sealed class KpiVm
{
    /// <summary>
    /// Series is copied with ToList at construction, so later changes to the Kpi's sequence do not
    /// reach this row, while every other property reads the Kpi on each access.
    /// </summary>
    public KpiVm(Kpi k) { K = k; Series = k.Series.ToList(); }

    public Kpi K { get; }
    public string Icon  => K.Icon;
    public string Label => K.Label;
    public string Value => K.Value;
    public string Sub   => K.Sub;
    public List<double> Series { get; }
    public string Delta => K.DeltaText;
    /// <summary>
    /// A missing delta percentage counts as zero and therefore gets the upward arrow;
    /// DeltaVisibility separately decides whether the delta is shown at all.
    /// </summary>
    public string DeltaIcon => (K.DeltaPct ?? 0) >= 0 ? "arrow-up-right" : "arrow-down-right";
    public Visibility DeltaVisibility => K.HasDelta ? Visibility.Visible : Visibility.Collapsed;
    public Style? DeltaStyle      => Styles.Get(K.DeltaGood ? "X.Good" : "X.Bad");
    public Style? DeltaIconStyle  => Styles.Get(K.DeltaGood ? "Icon.Good" : "Icon.Bad");

    // Today against the goal this KPI carries.
    public double   Goal       => K.GoalShare ?? 0;
    /// <summary>
    /// The share is capped at 9.99 before scaling, so the label tops out at 999%; for example,
    /// 0.456 rounds to "46%", 12 becomes "999%", and no goal gives an empty string.
    /// </summary>
    public string   GoalPct    => K.GoalShare is { } s ? Math.Round(Math.Min(s, 9.99) * 100) + "%" : "";
    public string   GoalText   => K.GoalText;
    public Visibility GoalVisibility => K.GoalShare is null ? Visibility.Collapsed : Visibility.Visible;
    /// <summary>
    /// The ring switches to the done style once the share reaches 1, meaning the goal is met or
    /// exceeded; a missing share counts as not done.
    /// </summary>
    public Style?   RingStyle  => Styles.Get((K.GoalShare ?? 0) >= 1 ? "Ring.Done" : "Ring.Go");
}

/// <summary>
/// Index is the position supplied by the caller, and only index 0 is treated as the first row,
/// which drives the key and dot visibility pair.
/// </summary>
public sealed class QueueVm
{
    public QueueVm(QueueItem q, int index) { Q = q; Index = index; }
    public QueueItem Q { get; }
    public int Index { get; }
    public bool First => Index == 0;

    public string  Title    => Q.Title;
    public string  Number   => Q.NumberText;
    public string  Reason   => Q.Reason;
    public string  Waiting  => Q.Waiting;
    public string  Stage    => Q.Stage;
    public Brush?  StageBrush => Ui.Solid(Q.StageColor);
    public string  Deal     => Q.Deal;
    public string  Initials => Q.Initials;
    public string  Seed     => Q.Seed;
    public bool    Unknown  => !Q.Known;
    public string  Icon     => Q.Icon;
    public bool    Selected { get; set; }

    /// <summary>
    /// Priorities 1 and 2 have their own styles; every other value, including 0 or negatives, falls
    /// through to Prio.3.
    /// </summary>
    public Style? PrioStyle => Styles.Get(Q.Priority switch { 1 => "Prio.1", 2 => "Prio.2", _ => "Prio.3" });

    public Style? KindIconStyle => Styles.Get(Q.Kind switch
    {
        QueueKind.Callback => "Icon.Bad",
        QueueKind.Missed   => "Icon.Lo",
        _                  => "Icon.Violet",
    });

    // The first row carries a numbered key; the rest carry a dot.
    public Visibility KeyVisibility   => First ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// This is the exact complement of KeyVisibility, so the dot shows on every row except the
    /// first.
    /// </summary>
    public Visibility KeyHidden       => First ? Visibility.Collapsed : Visibility.Visible;
    public Visibility DealVisibility  => Deal.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    public Visibility StageVisibility => Stage.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Selected is a plain settable property and this class raises no change notification, so
    /// RowStyle reflects a new selection only when it is read again.
    /// </summary>
    public Style? RowStyle => Styles.Get(Selected ? "Row.Selected" : "Row.Plain");

    public string Carrier => Phone.Carrier(Q.Phone);

    // A row with a number can be called.
    public bool CanCall => Q.Phone.Length > 0;
    public Visibility CallVisibility => CanCall ? Visibility.Visible : Visibility.Collapsed;
    public Action<QueueVm>? OnCall { get; set; }
    /// <summary>
    /// Passes this row to the owner's handler; with no handler set the call does nothing.
    /// </summary>
    public void Call() => OnCall?.Invoke(this);
}

public sealed class MateVm
{
    public MateVm(TeamMate m) { M = m; }
    public Action<MateVm>? OnPick { get; set; }
    public void Pick() => OnPick?.Invoke(this);
    /// <summary>
    /// Only a mate in the Free state can be taken.
    /// </summary>
    public bool CanTake => M.State == MateState.Free;
    public TeamMate M { get; }
    public string Name     => M.Name;
    public string Initials => M.Initials;
    public string Ext      => M.Ext;

    // The line under the name tells the current state plainly: who is free, who is on a call, who is
    // on a break, who is offline.
    public string State => M.State switch
    {
        MateState.Busy   => M.Detail,
        MateState.Break  => MateState.Break.Label() + " · " + M.Detail,
        _                => M.State.Label(),
    };
    public string Timer      => M.Timer;
    /// <summary>
    /// Free maps to live, busy to violet and break to warm; offline and any other state fall
    /// through to Dot.Off.
    /// </summary>
    public Style? DotStyle   => Styles.Get(M.State switch { MateState.Free => "Dot.Live", MateState.Busy => "Dot.Violet", MateState.Break => "Dot.Warm", _ => "Dot.Off" });
    public Style? TimerStyle => Styles.Get(M.State switch { MateState.Busy => "N.Violet", MateState.Break => "N.Warm", _ => "N.Lo" });
    public Style? StateStyle => Styles.Get(M.State == MateState.Free ? "X.Good" : "X.Lo");
    /// <summary>
    /// Offline mates are dimmed to half opacity; every other state stays fully opaque.
    /// </summary>
    public double Opacity    => M.State == MateState.Offline ? 0.5 : 1;
}

public sealed class StepVm
{
    public StepVm(ScriptStep s, int n) { S = s; N = n; }
    public ScriptStep S { get; }
    public int N { get; }
    public string Text => S.Text;

    public string Icon => S.Done ? "check-circle-fill" : "circle";
    /// <summary>
    /// Done is checked before Current, so a step flagged as both gets the good icon and the done
    /// text style.
    /// </summary>
    public Style? IconStyle => Styles.Get(S.Done ? "Icon.Good" : (S.Current ? "Icon.Violet" : "Icon.Lo"));
    public Style? TextStyle => Styles.Get(S.Done ? "X.Done" : (S.Current ? "X.Strong" : "X.Mid"));
    public Style? RowStyle  => Styles.Get(S.Current ? "Step.Current" : "Step.Plain");

    public Action<StepVm>? OnToggle { get; set; }
    public void Toggle() => OnToggle?.Invoke(this);
}

public sealed class GoalVm
{
    public GoalVm((string Name, double Value, double Target, string Text) g)
    {
        Label = g.Name; Text = g.Text;
        // A target of zero or less yields 0 instead of dividing; otherwise the ratio is capped at
        // 1, e.g. 15 of 20 gives 0.75 (Percent 75) and 30 of 20 gives 1.
        Share = g.Target <= 0 ? 0 : Math.Min(1, g.Value / g.Target);
    }
    public string Label { get; }
    public string Text  { get; }
    public double Share { get; }
    public double Percent => Share * 100;
}
