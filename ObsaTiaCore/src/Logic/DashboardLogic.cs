/*
 * Immutable records that a dashboard view binds to: KPI tiles with a trend series, an optional
 * goal and a signed change, per-hour call counts, and queue entries of several kinds reduced to
 * one shape. Derived display values are expression-bodied properties, so they are recomputed from
 * the fields on each read.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using ObsaTia.Core.Text;

namespace ObsaTia.Core.Logic;

/// <summary>Вывод рабочего дашборда: KPI, нагрузка по часам, очередь.</summary>
public sealed record Kpi(
    string Key, string Icon, string Label, string Value, string Sub,
    double? DeltaPct, bool HigherIsBetter,
    IReadOnlyList<double> Series,
    double? GoalShare = null, string GoalText = "")
{
    public bool HasDelta => DeltaPct.HasValue;
    /// <summary>
    /// A missing delta counts as zero, so it reads as good in either direction.
    /// </summary>
    public bool DeltaGood => HigherIsBetter ? (DeltaPct ?? 0) >= 0 : (DeltaPct ?? 0) <= 0;

    /// <summary>«+12%» / «−4%» — со знаком, без дробей.</summary>
    public string DeltaText
    {
        get
        {
            if (DeltaPct is not double v) return "";
            var sign = v >= 0 ? "+" : "−";
            // The sign comes from the unrounded value. Math.Round uses banker's rounding by
            // default, so 12.5 gives "+12%" and -4.4 gives "−4%".
            return sign + Math.Abs(Math.Round(v)).ToString("0") + "%";
        }
    }
}

public sealed record HourLoad(int Hour, int Inbound, int Outbound, int Missed, bool Now = false, bool Future = false)
{
    public int Total => Inbound + Outbound + Missed;
}

/// <summary>Очередь, сведённая к общему виду: тип, заголовок, подпись, сортировка по важности.</summary>
public sealed record QueueItem(
    QueueKind Kind, int Priority,
    string Title, string Phone, string Reason, string Waiting,
    string Stage, string StageColor, string Deal,
    string Initials, string Seed, bool Known)
{
    /// <summary>
    /// Missed calls and callbacks share one icon. Any other kind falls to the default.
    /// </summary>
    public string Icon => Kind switch
    {
        QueueKind.Missed or QueueKind.Callback => "phone-x",
        QueueKind.Task => "check-square",
        _ => "megaphone",
    };

    /// <summary>Идентификатор задачи.</summary>
    public string? TaskId { get; init; }

    /// <summary>Идентификатор контакта.</summary>
    public string? ContactId { get; init; }

    /// <summary>Идентификатор вызова.</summary>
    public string? CallId { get; init; }

    /// <summary>Срок задачи.</summary>
    public DateTimeOffset Due { get; init; }

    /// <summary>Номер в аккуратном виде.</summary>
    public string NumberText => Text.Phone.Pretty(Phone);
}
