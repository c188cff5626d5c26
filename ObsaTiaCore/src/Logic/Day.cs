using ObsaTia.Core.Api;

namespace ObsaTia.Core.Logic;

public sealed record TeamMate(string Name, string Ext, MateState State, string Detail = "", string Timer = "")
{
    /// <summary>Initials for the avatar.</summary>
    public string Initials => Text.Fmt.Initials(Name);
}
/// <summary>
/// Each goal carries its current value and target, so progress is Value / Target; a goal at 3 of 5
/// sales reads 60%, and Text carries "3 / 5".
/// </summary>
public sealed record Motivation(int Streak, int BestStreak, int Rank, int RankOf, int SalesToFirst,
    string Badge, IReadOnlyList<(string Name, double Value, double Target, string Text)> Goals);

/// <summary>A coaching tip: an objection, a line to answer it with, and where it came from.</summary>
public sealed record AiTip(string Objection, string Line, string By);
public sealed record ScriptStep(string Text, bool Done, bool Current);

/// <summary>Everything the operator screen needs for "right now", derived.</summary>
public sealed class Day
{
    public IReadOnlyList<Kpi> Kpis { get; init; } = [];
    public IReadOnlyList<HourLoad> Hours { get; init; } = [];
    public IReadOnlyList<QueueItem> Queue { get; init; } = [];
    public IReadOnlyList<TeamMate> Team { get; init; } = [];
    /// <summary>
    /// Empty default so the screen can render before any figures arrive: zero streak, rank and
    /// goals, no badge.
    /// </summary>
    public Motivation Motivation { get; init; } = new(0, 0, 0, 0, 0, "", []);
    /// <summary>AI coach — right now: an objection this operator is likely to meet, and a line to say to it.</summary>
    public AiTip? Tip { get; init; }
    public IReadOnlyList<ScriptStep> Script { get; init; } = [];
    /// <summary>When the operator's shift starts.</summary>
    public DateTimeOffset ShiftStart { get; init; }
    /// <summary>
    /// Only queue items with a non-empty Phone can be next; among them the lowest Priority value
    /// wins. Ties keep queue order, since OrderBy is stable. Returns null when the queue is empty
    /// or no item has a phone.
    /// </summary>
    public QueueItem? Next => Queue.Where(q => q.Phone.Length > 0).OrderBy(q => q.Priority).FirstOrDefault();
    public int Count(QueueKind k) => Queue.Count(q => q.Kind == k);
    /// <summary>
    /// Counts only teammates whose state is exactly Free.
    /// </summary>
    public int FreeMates => Team.Count(t => t.State == MateState.Free);
}

/// <summary>Raw inputs the day is built from — everything except the derived queue.</summary>
public sealed class DayInputs
{
    public CoachResults? Coach { get; init; }
    public CoachLeaderboard? Leaderboard { get; init; }
    public CoachBriefState? Brief { get; init; }
    public IReadOnlyList<CallDto> MyCalls { get; init; } = [];
    public IReadOnlyList<TaskDto> Tasks { get; init; } = [];
    public IReadOnlyList<CampaignDto> Campaigns { get; init; } = [];
    public IReadOnlyList<OperatorDto> Team { get; init; } = [];
    public string MyUserId { get; init; } = "";
    public string MyOperatorId { get; init; } = "";
    /// <summary>When the operator's shift starts. <c>default</c> = no shift yet.</summary>
    public DateTimeOffset ShiftStart { get; init; }
    /// <summary>
    /// The moment the day is built for; it is set as an input rather than read from the clock.
    /// </summary>
    public DateTimeOffset Now { get; init; }
}
