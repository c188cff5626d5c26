/*
 * Turns one Day snapshot into display data for a dashboard view. The constructor builds every list
 * and fixed string once from the day, the member, the company and the supplied time, so Greeting,
 * DateLine and Shift stay at that moment. The other text properties are worked out again on each
 * read from Day and from strings returned by L.T. Select is the one method used after
 * construction, and it only flips the Selected flag on queue items.
 */
using Microsoft.UI.Xaml;
using ObsaTia.Core;
using ObsaTia.Core.Api;
using ObsaTia.Core.Logic;
using ObsaTia.Core.Text;

namespace ObsaTia.ViewModels;

public sealed class DayVm
{
    public DayVm(Day day, MemberInfo me, CompanyInfo company, DateTimeOffset now, CallerVm caller)
    {
        Day = day;
        Me = me;
        Company = company;
        Caller = caller;
        Title   = L.T("today.title");
        // The shift start is formatted as a clock time and passed to the key under the parameter
        // "t".
        DateLine = Fmt.LongDate(now) + " · " + L.T("shift.since", ("t", Fmt.Clock(day.ShiftStart)));
        Greeting = Fmt.Greeting(now) + ", " + Fmt.FirstName(me.Name);
        // Seconds from ShiftStart to the supplied time: a start of 09:00 and a time of 10:30 give
        // 5400 seconds.
        Shift   = Fmt.Elapsed((now - day.ShiftStart).TotalSeconds);

        Kpis = day.Kpis.Select(k => new KpiVm(k)).ToList();
        // The queue is sorted by ascending Priority before indexing, so each QueueVm gets its
        // 0-based position in the sorted order. Ties keep the day's original order.
        Queue = day.Queue.OrderBy(q => q.Priority).Select((q, i) => new QueueVm(q, i)).ToList();
        Team = day.Team.Select(t => new MateVm(t)).ToList();
        // Step numbers start at 1.
        Steps = day.Script.Select((s, i) => new StepVm(s, i + 1)).ToList();
        Goals = day.Motivation.Goals.Select(g => new GoalVm(g)).ToList();
        // The first sorted item, which has the lowest Priority value, starts out selected. With an
        // empty queue Next stays null and nothing is selected.
        Next = Queue.FirstOrDefault();
        if (Next != null) Next.Selected = true;
        // The highest Total wins, and on a tie the earliest entry in Day.Hours wins because the
        // sort is stable. No hours, or a peak of zero, gives an empty Peak. Hour 9 is passed as
        // "09".
        var peak = day.Hours.OrderByDescending(h => h.Total).FirstOrDefault();
        Peak = peak == null || peak.Total == 0 ? "" : L.T("day.peak", ("h", peak.Hour.ToString("00")));
    }

    public Day Day { get; }
    public MemberInfo Me { get; }
    public CompanyInfo Company { get; }
    public CallerVm Caller { get; }
    public string Title { get; }
    public string Greeting { get; }
    public string DateLine { get; }
    public string Shift { get; }

    public List<KpiVm>      Kpis  { get; }
    /// <summary>
    /// Copies Day.Hours into a new list on every read.
    /// </summary>
    public List<HourLoad>   Hours => Day.Hours.ToList();
    public List<QueueVm>    Queue { get; }
    public List<MateVm>     Team  { get; }
    public List<StepVm>     Steps { get; }
    public List<GoalVm>     Goals     { get; }
    /// <summary>
    /// Goals after the first two, so fewer than three goals give an empty list.
    /// </summary>
    public List<GoalVm>     WeekGoals => Goals.Skip(2).ToList();
    public QueueVm?         Next  { get; }
    public string           Peak  { get; }

    public string MeInitials => Fmt.Initials(Me.Name);
    public string MeName => Me.Name;
    public string MeLine => L.T("phone.line", ("ext", Me.Ext ?? "")) + " · " + Company.Name;

    public bool      HasQueue        => Queue.Count > 0;
    public Visibility QueueVisibility => HasQueue ? Visibility.Visible : Visibility.Collapsed;
    public Visibility EmptyVisibility => HasQueue ? Visibility.Collapsed : Visibility.Visible;
    public string    QueueCount      => Queue.Count.ToString();
    /// <summary>Missed calls, with the callbacks the live queue owes for them.</summary>
    private int Missed => Day.Count(QueueKind.Missed) + Day.Count(QueueKind.Callback);
    public string    MissedCount     => Missed.ToString();
    /// <summary>
    /// One missed call or callback is enough for X.Bad, for example 0 missed and 1 callback.
    /// </summary>
    public Style     MissedCountStyle => Styles.Get(Missed > 0 ? "X.Bad" : "X.Lo");
    public string StreakDays => L.T("mot.days");
    public string TasksCount    => Day.Count(QueueKind.Task).ToString();
    public string CampaignCount => Day.Count(QueueKind.Campaign).ToString();
    public string FreeText => L.T("team.free", ("n", Day.FreeMates));
    public string Streak    => Day.Motivation.Streak.ToString();
    public string StreakText => L.T("mot.streak", ("n", Day.Motivation.Streak));
    public string StreakNote => L.T("mot.streakNote", ("b", Day.Motivation.BestStreak));
    public string Rank       => L.T("mot.rank", ("r", Day.Motivation.Rank));
    public string RankNote   => L.T("mot.rankNote", ("n", Day.Motivation.RankOf), ("s", Day.Motivation.SalesToFirst));
    public string Badge      => Day.Motivation.Badge;

    /// <summary>
    /// Items whose Title equals the argument become selected and all others are cleared. A title
    /// that matches nothing clears the whole selection, and duplicate titles select several items.
    /// </summary>
    public void Select(string title) { foreach (var q in Queue) q.Selected = q.Title == title; }
    /// <summary>
    /// Counts steps whose S.Done is set against all steps, for example "2" of "5".
    /// </summary>
    public string ScriptProgress => L.T("script.progress", ("d", Steps.Count(s => s.S.Done)), ("n", Steps.Count));
    public string TipObjection => Day.Tip?.Objection ?? "";
    public string TipLine => Day.Tip?.Line ?? "";
    /// <summary>
    /// Empty when Day has no Tip; otherwise the tip's By value fills the name parameter.
    /// </summary>
    public string TipSource  => Day.Tip is { } t ? L.T("ai.source", ("name", t.By)) : "";

    /// <summary>
    /// Lets the view pass any key through, while each W_ property below reads one fixed key on
    /// every access.
    /// </summary>
    public string T(string key) => L.T(key);
    public string W_Day => L.T("day.title");
    public string W_In => L.T("day.in");
    public string W_Out => L.T("day.out");
    public string W_Missed => L.T("day.missed");
    public string W_Queue => L.T("queue.title");
    public string W_All => L.T("queue.all");
    public string W_MissedTab => L.T("queue.missed");
    public string W_Tasks => L.T("queue.tasks");
    public string W_Campaign => L.T("queue.campaign");
    public string W_Next => L.T("next.title");
    public string W_Call => L.T("next.call");
    public string W_Skip => L.T("next.skip");
    public string W_Phone => L.T("phone.title");
    public string W_Ready => L.T("phone.ready");
    public string W_Dial => L.T("dialpad.placeholder");
    public string W_Team => L.T("team.title");
    public string W_Today => L.T("period.today");
    public string W_Week => L.T("period.week");
    public string W_Month => L.T("period.month");
    public string W_Results => L.T("mot.title");
    public string W_Badge => L.T("mot.badge");
    public string W_Goals => L.T("mot.goals");
    public string W_Empty => L.T("queue.empty");
    public string W_EmptyText => L.T("queue.empty.text");
    public string W_Idle => L.T("idle.title");
    public string W_IdleText => L.T("idle.text");
    public string W_Priority => L.T("queue.priority");
    public string W_Ai => L.T("ai.title");
    public string W_Objection => L.T("ai.objection");
    public string W_Say => L.T("ai.say");
    public string W_AiCopy => L.T("ai.copy");
    public string W_AiOther => L.T("ai.other");
    public string W_Script => L.T("script.title");
    public string W_Status => L.T("status.available");
    public string W_Secure => L.T("phone.secure");
}
