// Stand-in for the operator API server's coach: results and the leaderboard computed from the
// stored calls and deals, the coach events long poll, and the weekly brief rebuilt from the stored
// calls (the AI analysis behind a real brief is not rebuilt).
using ObsaTia.Core.Api;
using ObsaTia.Core.Text;

namespace ObsaTia.Stubs.OperatorApi;

static class CoachApi
{
    static readonly (string Period, string Metric, long Target)[] Goals = [("day", "calls", 60), ("day", "conversions", 5), ("week", "conversions", 20)];

    public static void Map(WebApplication app, Store s)
    {
        app.MapGet("/api/coach/me", (HttpContext ctx) =>
        {
            var me = Store.Me(ctx);
            lock (s.Gate)
            {
                var op = s.OperatorOf(me);
                var (today, week, month) = Periods();
                var r = new CoachResults
                {
                    LastEventId = s.Events.Count,
                    Today = Stats(s, op, today), Week = Stats(s, op, week), Month = Stats(s, op, month),
                };
                foreach (var (period, metric, target) in Goals)
                {
                    var st = period == "day" ? r.Today : r.Week;
                    long value = metric == "calls" ? st.Calls : st.Conversions;
                    r.Goals.Add(new CoachGoalProgress { Period = period, Metric = metric, Value = value, Target = target, Pct = (int)(100 * value / target), Done = value >= target });
                }
                // Days with calls: the run that reaches today, and the longest.
                var days = s.CallsOf(op).Select(c => DateOnly.FromDateTime(Fmt.Local(c.StartedAt).Date)).ToHashSet();
                var day = DateOnly.FromDateTime(Fmt.Local(Store.Now).Date);
                var current = 0;
                while (days.Contains(day.AddDays(-current))) current++;
                var best = days.Max(d => { var n = 0; while (days.Contains(d.AddDays(-n))) n++; return (int?)n; }) ?? 0;
                r.Streak = new CoachStreak { Current = current };
                r.Records = new CoachRecords
                {
                    BestStreak = best,
                    DayCalls = new CoachRecord { Value = days.Count == 0 ? 0 : s.CallsOf(op).GroupBy(c => Fmt.Local(c.StartedAt).Date).Max(g => g.Count()) },
                    DayConversions = new CoachRecord { Value = r.Today.Conversions },
                    WeekConversions = new CoachRecord { Value = r.Week.Conversions },
                };
                var board = Board(s, me, week, "conversions");
                r.Rank = new CoachRank { Position = board.Rows.FirstOrDefault(x => x.Me)?.Rank ?? 0, Of = board.Of };
                return Store.Ok(r);
            }
        });

        app.MapGet("/api/coach/leaderboard", (string? period, string? metric, HttpContext ctx) =>
        {
            var (today, week, month) = Periods();
            lock (s.Gate) return Store.Ok(Board(s, Store.Me(ctx), period switch { "today" => today, "month" => month, _ => week }, metric ?? "conversions"));
        });

        // Held until an event after `after` is raised or `wait` seconds (at most 25) pass.
        app.MapGet("/api/coach/events", async (long? after, int? wait, HttpContext ctx) =>
        {
            var me = Store.Me(ctx);
            var until = DateTimeOffset.UtcNow.AddSeconds(Math.Clamp(wait ?? 25, 0, 25));
            while (true)
            {
                Task next;
                lock (s.Gate)
                {
                    var fresh = s.Events.Where(e => e.Id > (after ?? 0)).ToList();
                    if (fresh.Count > 0 || DateTimeOffset.UtcNow >= until || ctx.RequestAborted.IsCancellationRequested)
                        return Store.Ok(new CoachEvents
                        {
                            Last = s.Events.Count,
                            Events = fresh.Select(e => new CoachEvent { Kind = e.Kind, Mine = e.UserId == me.Id, Celebrate = true, Detail = e.Detail }).ToList(),
                        });
                    next = s.NextEvent;
                }
                await Task.WhenAny(next, Task.Delay(TimeSpan.FromTicks(Math.Max(0, (until - DateTimeOffset.UtcNow).Ticks)), ctx.RequestAborted)).ConfigureAwait(false);
            }
        });

        app.MapGet("/api/coach/brief", (HttpContext ctx) =>
        {
            var me = Store.Me(ctx);
            lock (s.Gate)
            {
                if (!s.Briefs.TryGetValue(me.Id, out var brief)) s.Briefs[me.Id] = brief = Brief(s, me, "weekly");
                return Store.Ok(new CoachBriefState { Brief = brief, CanRequest = brief.Calls > 0, Reason = brief.Calls > 0 ? null : "no_calls" });
            }
        });

        app.MapPost("/api/coach/brief", (HttpContext ctx) =>
        {
            var me = Store.Me(ctx);
            lock (s.Gate)
            {
                var brief = s.Briefs[me.Id] = Brief(s, me, "request");
                return Store.Ok(new CoachBriefState { Brief = brief, CanRequest = brief.Calls > 0 });
            }
        });

        PracticeApi.Map(app, s);
    }

    /// <summary>Starts of today, this week (from Monday) and this month, in the app's local time.</summary>
    static (DateTimeOffset Today, DateTimeOffset Week, DateTimeOffset Month) Periods()
    {
        var today = Fmt.TodayStart(Store.Now);
        return (today, today.AddDays(-(((int)today.DayOfWeek + 6) % 7)), today.AddDays(1 - today.Day));
    }

    static List<DealDto> Won(Store s, OperatorDto? op, DateTimeOffset from) =>
        s.Demo.Deals.Where(d => op != null && (d.OwnerId == op.Id || d.OwnerId == op.UserId) && d.StageKind == "won" && d.ClosedAt >= from).ToList();

    /// <summary>A sale is a wrap-up sold or a deal won.</summary>
    static CoachStats Stats(Store s, OperatorDto? op, DateTimeOffset from)
    {
        var calls = s.CallsOf(op).Where(c => c.StartedAt >= from).ToList();
        var inbound = calls.Where(c => !c.Outbound).ToList();
        var scored = calls.Where(c => c.Score != null).ToList();
        var won = Won(s, op, from);
        var connected = inbound.Count(c => c.AnsweredAt != null);
        return new CoachStats
        {
            Calls = calls.Count, Inbound = inbound.Count, Outbound = calls.Count - inbound.Count,
            TalkSec = (int)calls.Sum(c => c.TalkSeconds ?? 0), Offered = inbound.Count, Connected = connected,
            AnsweredPct = inbound.Count == 0 ? null : (int)Math.Round(100.0 * connected / inbound.Count),
            Conversions = calls.Count(c => c.Wrapup?.Outcome == "sold") + won.Count, Revenue = won.Sum(d => d.Amount),
            AvgScore = scored.Count == 0 ? null : (int)Math.Round(scored.Average(c => c.Score!.Value)), Scored = scored.Count,
        };
    }

    static CoachLeaderboard Board(Store s, MemberInfo me, DateTimeOffset from, string metric)
    {
        var rows = s.Demo.Operators.Where(o => o.Active).Select(o => (o, st: Stats(s, o, from)))
            .OrderByDescending(x => metric switch { "calls" => x.st.Calls, "revenue" => x.st.Revenue, _ => x.st.Conversions })
            .ThenByDescending(x => x.st.Calls).ToList();
        return new CoachLeaderboard
        {
            Names = true, Of = rows.Count,
            Rows = rows.Select((x, i) => new CoachLeaderRow
            {
                Rank = i + 1, Name = x.o.Name, Me = x.o.UserId == me.Id, Conversions = x.st.Conversions, Calls = x.st.Calls, Revenue = x.st.Revenue,
            }).ToList(),
        };
    }

    /// <summary>The last seven days of the member's calls, summed up.</summary>
    static CoachBrief Brief(Store s, MemberInfo me, string trigger)
    {
        var now = Store.Now;
        var st = Stats(s, s.OperatorOf(me), now.AddDays(-7));
        return new CoachBrief
        {
            Id = s.NextId("b"), UserId = me.Id, Name = me.Name, PeriodFrom = now.AddDays(-7), PeriodTo = now, Calls = st.Calls,
            Status = "done", Trigger = trigger, CreatedAt = now, DoneAt = now,
            Headline = $"{st.Calls} calls, {st.Conversions} sales in 7 days",
            Focus = st.AnsweredPct < 90 ? $"Answer more of the calls offered: {st.AnsweredPct}% now"
                : st.AvgScore is { } avg ? $"Average call score {avg}: keep it above 80" : "Keep the pace",
        };
    }
}
