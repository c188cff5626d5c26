/*
 * Checks DayBuilder, which turns one DayInputs (server coach figures, a leaderboard, my calls,
 * tasks, campaigns, the team, shift start and the clock) into the home-screen day: a work queue, a
 * team list, motivation figures, KPIs and an hour strip. The demo clock is fixed, so every
 * date-based result is repeatable. Coach and Board build the server figures, and Inputs joins them
 * with the demo lists. Either of the first two can be null to test the local fallback. Further
 * tests pin queue priorities, the demo day and how Mates.StateOf ranks an operator's flags.
 */
using ObsaTia.Core;
using ObsaTia.Core.Api;
using ObsaTia.Core.Demo;
using ObsaTia.Core.Logic;
using ObsaTia.Core.Text;

namespace ObsaTia.Core.Tests;

public class DayTests
{
    /// <summary>
    /// The clock is fixed at 14:36 in Fmt.Offset, which is why the demo hour strip marks hour 14 as
    /// now and every later hour as future.
    /// </summary>
    static readonly DemoData Demo = new(new DateTimeOffset(2026, 12, 14, 14, 36, 0, Fmt.Offset));

    /// <summary>
    /// Calls 40 against a daily target of 60 gives the calls KPI a GoalShare of 40/60. Rank 2 of 5
    /// here, not the board's two rows, is what Motivation reports as Rank and RankOf.
    /// </summary>
    static CoachResults Coach() => new()
    {
        Today = new CoachStats { Calls = 40, Inbound = 30, Outbound = 10, TalkSec = 3600, Offered = 32, AnsweredPct = 94, Conversions = 3, Revenue = 5_000_000 },
        Goals = { new CoachGoalProgress { Metric = "calls", Period = "day", Value = 40, Target = 60 },
                  new CoachGoalProgress { Metric = "conversions", Period = "week", Value = 3, Target = 5 } },
        Streak = new CoachStreak { Current = 3 },
        Records = new CoachRecords { BestStreak = 7 },
        Rank = new CoachRank { Position = 2, Of = 5 },
        RecentBadges = { new CoachBadge { Code = "answered10" } },
    };

    /// <summary>
    /// The Me row is second with 6 conversions behind a leader with 9. The first test expects a gap
    /// of 4 sales to first place from these rows, and Names decides whether that gap is shown at
    /// all.
    /// </summary>
    static CoachLeaderboard Board(bool names) => new()
    {
        Names = names,
        Rows = { new CoachLeaderRow { Rank = 1, Name = "Jasur Toshmatov", Conversions = 9 },
                 new CoachLeaderRow { Rank = 2, Name = "Dilnoza Karimova", Conversions = 6, Me = true } },
    };

    /// <summary>
    /// MyOperatorId ties me to an operator so the team list can leave me out. ShiftStart and Now
    /// come from the fixed demo clock.
    /// </summary>
    static DayInputs Inputs(CoachResults? coach, CoachLeaderboard? board) => new()
    {
        MyUserId = Demo.Me.Id, MyOperatorId = "op-101", Coach = coach, Leaderboard = board,
        MyCalls = Demo.Calls, Tasks = Demo.Tasks, Campaigns = Demo.Campaigns, Team = Demo.Operators,
        ShiftStart = Demo.At(9, 2), Now = Demo.Now,
    };

    [Fact]
    public void Day_is_built_from_the_workspace_data()
    {
        var day = DayBuilder.Build(Inputs(Coach(), Board(names: true)));

        // Overdue and long-waiting items first, then by due time; the campaign closes the queue.
        Assert.Equal(new[] { "cb-5", "t-1", "cb-4", "cb-3", "cb-2", "cb-1", "t-2", "t-3", "t-4", null },
            day.Queue.Select(q => q.TaskId));
        // The five callbacks are cb-1 to cb-5. The remaining task items are t-1 to t-4, and the
        // last item is the campaign, with no task id.
        Assert.Equal(5, day.Count(QueueKind.Callback));
        Assert.Equal(QueueKind.Campaign, day.Queue[^1].Kind);
        // The phone on cb-2 matches no contact, so the item is unknown and its title is the
        // formatted number.
        var unknown = day.Queue.Single(q => q.TaskId == "cb-2");
        Assert.False(unknown.Known);
        Assert.Equal(Phone.Pretty("998974120833"), unknown.Title);
        // Next is the head of the sorted queue.
        Assert.Equal("cb-5", day.Next!.TaskId);

        // Me left out; free mates first, the offline one last.
        Assert.Equal(new[] { "Aziza Rahimova", "Jasur Toshmatov", "Malika Yusupova", "Sardor Aliyev", "Bobur Qodirov" },
            day.Team.Select(t => t.Name));
        Assert.Equal(2, day.FreeMates);

        var m = day.Motivation;
        // Streak comes from Coach.Streak.Current, BestStreak from Records, and Rank with RankOf
        // from Coach.Rank.
        Assert.Equal((3, 7, 2, 5, 4), (m.Streak, m.BestStreak, m.Rank, m.RankOf, m.SalesToFirst));
        Assert.Equal(L.T("badge.answered10"), m.Badge);
        // Each goal reads as "value / target".
        Assert.Equal(new[] { "40 / 60", "3 / 5" }, m.Goals.Select(g => g.Text));

        var calls = day.Kpis.Single(k => k.Key == "calls");
        Assert.Equal("40", calls.Value);
        Assert.Equal(40 / 60.0, calls.GoalShare);
        Assert.Equal("94%", day.Kpis.Single(k => k.Key == "answer").Value);
    }

    [Fact]
    public void Without_server_figures_the_day_counts_its_own_calls()
    {
        // With no coach or board, KPIs are counted from my own calls that started on or after
        // today's start. A goal share needs a target, so none is given, and streak and goals stay
        // empty.
        var day = DayBuilder.Build(Inputs(null, null));
        var today = Demo.Calls.Count(c => c.StartedAt >= Fmt.TodayStart(Demo.Now));

        Assert.Equal(Fmt.Int(today), day.Kpis.Single(k => k.Key == "calls").Value);
        Assert.Null(day.Kpis.Single(k => k.Key == "calls").GoalShare);
        Assert.Equal(0, day.Motivation.Streak);
        Assert.Empty(day.Motivation.Goals);
    }

    [Fact]
    public void The_gap_to_first_place_needs_visible_names_and_someone_ahead()
    {
        // Hidden names give no gap. So does a board whose rows are reversed, which puts the Me row
        // first.
        Assert.Equal(0, DayBuilder.Build(Inputs(Coach(), Board(names: false))).Motivation.SalesToFirst);

        var leading = Board(names: true);
        leading.Rows.Reverse();
        Assert.Equal(0, DayBuilder.Build(Inputs(Coach(), leading)).Motivation.SalesToFirst);
    }

    [Fact]
    public void Queue_priorities_follow_waiting_time_and_due_dates()
    {
        var now = Demo.Now;
        // A callback's waiting time is set through CreatedAt minutes before now. A plain task is
        // ordered by DueAt instead.
        TaskDto Cb(string id, double minutesAgo) => new() { Id = id, Kind = "callback", ContactPhone = "998901112233", CreatedAt = now.AddMinutes(-minutesAgo) };
        TaskDto Todo(string id, DateTimeOffset? due) => new() { Id = id, Kind = "task", Title = id, DueAt = due, CreatedAt = now.AddDays(-1) };
        var x = new DayInputs
        {
            Now = now,
            Tasks = [Cb("fresh", 10), Cb("waited", 30), Todo("late", now.AddMinutes(-1)), Todo("today", now.AddHours(1)),
                     Todo("later", now.AddDays(2)), Todo("undated", null), new TaskDto { Id = "done", DoneAt = now }],
            Campaigns = [new CampaignDto { Name = "paused", CallerKind = "group", Status = "paused", Stats = new() { Pending = 5 } },
                         new CampaignDto { Name = "empty", CallerKind = "group", Status = "running", Stats = new() { Pending = 0 } }],
        };

        // Mapping by TaskId with ToDictionary would throw on a null key. So this line also proves
        // that the paused campaign and the running campaign with nothing pending add no item, and
        // that the done task is absent.
        var q = DayBuilder.Queue(x, now).ToDictionary(i => i.TaskId!, i => i.Priority);

        // A callback waiting 30 minutes gets priority 1 and one waiting 10 minutes gets 2. A task
        // already overdue gets 1, one due within the hour gets 2, and one due in two days or with
        // no due date gets 3.
        Assert.Equal(new Dictionary<string, int> { ["fresh"] = 2, ["waited"] = 1, ["late"] = 1, ["today"] = 2, ["later"] = 3, ["undated"] = 3 }, q);
    }

    [Fact]
    public void Demo_day_fills_the_home_screen()
    {
        var day = Demo.Day();

        // The demo day's queue has 8 items, 4 of them missed calls, and the third is from an
        // unknown caller. The hour strip has 11 hours.
        Assert.Equal(8, day.Queue.Count);
        Assert.Equal(4, day.Count(QueueKind.Missed));
        Assert.False(day.Queue[2].Known);
        Assert.Equal(11, day.Hours.Count);
        Assert.Equal(14, day.Hours.Single(h => h.Now).Hour);
        Assert.All(day.Hours.Where(h => h.Hour > 14), h => Assert.True(h.Future));
        Assert.Equal((2, 6, 1), (day.Motivation.Rank, day.Motivation.RankOf, day.Motivation.SalesToFirst));
        Assert.Empty(Demo.Day(emptyQueue: true).Queue);
    }

    [Fact]
    public void Mate_state_puts_offline_before_busy_and_busy_before_a_pause()
    {
        // Being offline, by flag or by status, comes first and wins over Busy. Busy wins over a
        // pause or a break status. The "available" status is Free only when nothing above applies.
        Assert.Equal(MateState.Offline, Mates.StateOf(new OperatorDto { Online = false, Busy = true, Status = "available" }));
        Assert.Equal(MateState.Offline, Mates.StateOf(new OperatorDto { Online = true, Status = "offline" }));
        Assert.Equal(MateState.Busy, Mates.StateOf(new OperatorDto { Online = true, Busy = true, Paused = true, Status = "break" }));
        Assert.Equal(MateState.Break, Mates.StateOf(new OperatorDto { Online = true, Status = "break" }));
        Assert.Equal(MateState.Free, Mates.StateOf(new OperatorDto { Online = true, Status = "available" }));
    }
}
