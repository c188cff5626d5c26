/*
 * Builds the data for the "today" screen from inputs the caller has already gathered, with no
 * network calls. Build filters the caller's own calls to today and to the same stretch of
 * yesterday. From those it derives the hourly load, the KPI tiles with sparklines and day-over-day
 * change, the teammate list, the motivation block and an AI tip. Coach figures from the server
 * override the locally counted values wherever they are present. Queue and DefaultScript are also
 * public, and Build calls both to fill the Day it returns.
 */
using ObsaTia.Core.Api;
using ObsaTia.Core.Text;

namespace ObsaTia.Core.Logic;

/// <summary>«Бөгүн» тузилиши. Чақирувчи маълумотни йиғиб, DayInputs берилади;
/// бу төрида ҳеч қандай тармоқ чақируви йүқ — төлиқ синалади.</summary>
public static class DayBuilder
{
    /// <summary>График боши.</summary>
    public const int FirstHour = 9;
    /// <summary>График охири.</summary>
    public const int LastHour = 19;

    public static Day Build(DayInputs x)
    {
        var now   = x.Now;
        var today = Fmt.TodayStart(now);
        var yesterday = today.AddDays(-1);

        var mine = x.MyCalls.Where(c => c.StartedAt >= today).ToList();
        // True when the call history reaches back to this same clock hour yesterday. Without that,
        // yesterday's window would be incomplete, so every change-versus-yesterday figure is
        // suppressed.
        var reachesYesterday = x.MyCalls.Any(c => c.StartedAt < yesterday.AddHours(Fmt.Local(now).Hour));

        // Relative change in percent, for example 12 today against 10 yesterday gives 20. It is
        // null when there is no history or yesterday's value is zero.
        double? pct(double a, double b) => reachesYesterday && b > 0 ? (a - b) / b * 100 : null; // қайси вақтгача киёсланган фоиз — барча сатрларда шу

        // Соатлар — график + бугун нима содир бўлганига мослаб.
        var firstHour = Math.Min(FirstHour, mine.Count > 0 ? mine.Min(ByHour) : FirstHour);
        // The hour rows run at least to the schedule end but stretch past it when the shift runs
        // late.
        var lastHour  = Math.Max(LastHour, Fmt.Local(now).Hour);
        // Sparklines only cover hours up to now and never fewer than one point. With a first hour
        // of 9 and a current hour of 13 this gives 9..13; at 7 it gives just [9].
        var span      = Enumerable.Range(firstHour, Math.Max(1, Fmt.Local(now).Hour - firstHour + 1)).ToList();

        double[] series(Func<List<CallDto>, double> f)
            => span.Select(h => f(mine.Where(c => ByHour(c) == h).ToList())).ToArray();

        // Sparkline extractors by index: call count, talk minutes, inbound answer rate (100 for an
        // hour with no inbound) and sold wrap-ups.
        var spark = new Func<List<CallDto>, double>[] { l => l.Count, l => l.Sum(c => c.TalkSeconds ?? 0) / 60.0,
            l => l.Count(c => !c.Outbound) == 0 ? 100 : 100.0 * l.Count(c => !c.Outbound && c.AnsweredAt != null) / l.Count(c => !c.Outbound),
            l => l.Count(c => c.Wrapup?.Outcome == "sold") };

        var hours = new List<HourLoad>();
        // Each hour from first to last gets a row holding answered inbound, outbound and missed
        // inbound calls, plus flags for the current hour and for future hours.
        for (int h = firstHour; h <= lastHour; h++)
        {
            var hc = mine.Where(c => c.StartedAt >= today && ByHour(c) == h).ToList();
            hours.Add(new HourLoad(h, hc.Count(c => !c.Outbound && c.AnsweredAt != null),
                hc.Count(c => c.Outbound), hc.Count(c => !c.Outbound && c.AnsweredAt == null),
                h == Fmt.Local(now).Hour, h > Fmt.Local(now).Hour));
        }

        // KPI томонида бу сервердан келадиган маълум қиймат — метрика ҳам яшаб туради
        var g = x.Coach?.Today;
        // Each total prefers the coach's server figure and falls back to counting local calls.
        var tCalls = g?.Calls ?? mine.Count;
        var tIn    = g?.Inbound ?? mine.Count(c => !c.Outbound);
        var tOut    = g?.Outbound ?? mine.Count(c => c.Outbound);
        var tTalkSec = g?.TalkSec ?? (int)mine.Sum(c => c.TalkSeconds ?? 0);
        var tTalked = mine.Count(c => c.TalkSeconds > 0);
        var tInCnt  = g?.Offered ?? mine.Count(c => !c.Outbound); // шу қанча вақтда келган қўнғироқ
        var tInAnswered = mine.Count(c => !c.Outbound && c.AnsweredAt != null);
        // Worked example for the local fallback: 7 answered of 9 offered gives 77.8, rounded to
        // 78. It is null when nothing was offered.
        var tInAns = g?.AnsweredPct
                     ?? (tInCnt <= 0 ? (int?)null : (int)Math.Round(100.0 * tInAnswered / tInCnt));
        var convs   = g?.Conversions ?? 0;
        var cur     = x.Coach?.Currency ?? "UZS";

        // Only goals with period "day" count here, and the first matching metric wins.
        CoachGoalProgress? DayGoal(string metric) => x.Coach?.Goals.FirstOrDefault(g => g.Period == "day" && g.Metric == metric);
        var gCall = DayGoal("calls");
        var gConv = DayGoal("conversions");

        // Yesterday from midnight up to exactly 24 hours ago, so it can be compared like for like
        // with today so far.
        var ydayCalls = x.MyCalls.Where(c => c.StartedAt >= yesterday && c.StartedAt < x.Now.AddDays(-1)).ToList();
        var ydayIn = ydayCalls.Count(c => !c.Outbound);
        var ydayAnsPct = ydayIn > 0 ? 100.0 * ydayCalls.Count(c => !c.Outbound && c.AnsweredAt != null) / ydayIn : 0;
        var kpis = new List<Kpi>();
        // Goal progress is value over target, with the target clamped to at least 1 so a zero
        // target cannot divide by zero.
        kpis.Add(new Kpi("calls", "phone", L.T("kpi.calls"), Fmt.Int(tCalls),
            L.T("home.calls.sub", ("in", tIn), ("out", tOut)),
            /* ydayNow */ pct(tCalls, ydayCalls.Count), true,
            series(spark[0]), gCall == null ? null : (double)gCall.Value / Math.Max(1L, gCall.Target),
            gCall == null ? "" : L.T("goal.of", ("t", gCall.Target))));
        kpis.Add(new Kpi("talk",  "clock", L.T("kpi.talk"),  Fmt.Duration(tTalkSec),
            L.T("home.talk.sub", ("avg", Fmt.Duration(tTalked == 0 ? 0 : (double)tTalkSec/tTalked))),
            /* ydayNow */ pct(tTalkSec, ydayCalls.Sum(c => c.TalkSeconds ?? 0)), true,
            series(spark[1]), null, ""));
        kpis.Add(new Kpi("answer", "phone-incoming", L.T("kpi.answer"),
            tInAns is { } a ? a + "%" : "—",
            tInCnt > 0 ? L.T("kpi.answerSub", ("a", tInAnswered), ("o", tInCnt)) : L.T("kpi.noInbound"),
            /* ydayNow */ tInAns is { } ao && ydayAnsPct > 0 && reachesYesterday ? ao - ydayAnsPct : (double?)null, true,
            series(spark[2]), null, ""));
        // The sales sparkline is a running total per hour. Revenue is shown only when coach data
        // exists.
        kpis.Add(new Kpi("sales", "handshake", L.T("kpi.sales"), Fmt.Int(convs),
            g != null ? Fmt.Money(g.Revenue, cur) : "", null, true,
            /* cumulative per hour */ Cumulative(series(spark[3])),
            gConv == null ? null : (double)gConv.Value / Math.Max(1L, gConv.Target),
            gConv == null ? "" : L.T("goal.of", ("t", gConv.Target))));

        // Жамоа
        var mates = x.Team.Where(o => o.UserId != x.MyUserId && o.Id != x.MyOperatorId && o.Active).Select(o =>
        {
            var st = Mates.StateOf(o);
            return new TeamMate(o.Name, o.Extension, st, st == MateState.Busy ? L.T("mate.busy") : "", "");
        }).OrderBy(m => Mates.Order(m.State)).ThenBy(m => m.Name, StringComparer.CurrentCulture).ToList();

        // Геймификация
        var cr = x.Coach;
        var leader = x.Leaderboard?.Rows.FirstOrDefault();
        var me = x.Leaderboard?.Rows.FirstOrDefault(r => r.Me);
        var gapToLead = leader != null && me != null && !me.Equals(leader) && x.Leaderboard!.Names
            ? Math.Max(1, leader.Conversions - me.Conversions + 1) : 0;
        var badge = cr?.RecentBadges.FirstOrDefault();
        var goals = (cr?.Goals ?? new List<CoachGoalProgress>())
            .Select(g => (GoalLabel(g), (double)g.Value, (double)g.Target, Fmt.Int(g.Value) + " / " + Fmt.Int(g.Target))).ToList();
        var motivation = new Motivation(
            Streak: cr?.Streak?.Current ?? 0, BestStreak: cr?.Records.BestStreak ?? 0,
            Rank: cr?.Rank?.Position ?? 0, RankOf: cr?.Rank?.Of ?? 0,
            SalesToFirst: gapToLead, Badge: badge == null ? "" : L.T("badge." + badge.Code), Goals: goals);

        // AI маслаҳати
        var obj = x.Brief?.Brief?.Status == "done" ? x.Brief!.Brief!.Objections.FirstOrDefault(o => o.BestAnswer?.Text.Length > 0) : null;
        // Any existing quote marks are trimmed before the text is wrapped in guillemets, so they
        // are not doubled.
        var tip = obj is null ? null : new AiTip("«" + obj.Objection.Trim('«', '»', '"') + "»",
            "«" + obj.BestAnswer!.Text.Trim('«', '»', '"') + "»", obj.BestAnswer.By);

        return new Day
        {
            Kpis = kpis, Hours = hours, Queue = Queue(x, now),
            Team = mates, Motivation = motivation, Tip = tip,
            Script = DefaultScript(), ShiftStart = x.ShiftStart,
        };
    }

    /// <summary>
    /// Calls are bucketed by the local hour of their start time.
    /// </summary>
    internal static int ByHour(CallDto c) => Fmt.Local(c.StartedAt).Hour;

    /// <summary>
    /// Running sum, so [1, 0, 2] becomes [1, 1, 3].
    /// </summary>
    static double[] Cumulative(double[] v)
    {
        var a = new double[v.Length]; double s = 0;
        for (int i = 0; i < v.Length; i++) a[i] = s += v[i];
        return a;
    }

    /// <summary>
    /// Builds a localization key from metric and period, for example goal.calls.day.
    /// </summary>
    public static string GoalLabel(CoachGoalProgress g) => L.T($"goal.{g.Metric}.{g.Period}");

    /// <summary>Очиқ топшириқлар + кампаниялар, устуворлик ва муддат
    /// бўйича тартибланган.</summary>
    public static List<QueueItem> Queue(DayInputs x, DateTimeOffset now)
    {
        var todayStart = Fmt.TodayStart(now);
        var todayEnd   = todayStart.AddDays(1);

        var items = new List<QueueItem>();
        // Only open tasks (DoneAt is null) enter the queue.
        foreach (var t in x.Tasks.Where(t => t.DoneAt is null))
        {
            var isCb = t.Kind == "callback";
            var ph   = Phone.Normalize(t.ContactPhone) ?? "";
            var hasName = !string.IsNullOrWhiteSpace(t.ContactName);
            // The display label falls back from contact name to formatted phone to task title.
            var display = hasName ? t.ContactName! : ph.Length > 0 ? Phone.Pretty(ph) : t.Title;

            int priority;
            if (isCb)
            {
                var overdue = t.DueAt is not null && t.DueAt < now;
                // A callback becomes urgent when it is overdue or has waited 30 minutes or more
                // since creation.
                priority = overdue || (now - t.CreatedAt).TotalMinutes >= 30 ? 1 : 2;
            }
            else
            {
                // Other tasks rank 1 when overdue, 2 when due before tomorrow, and 3 when due
                // later or with no due date.
                priority = t.DueAt is { } d0 && d0 < now ? 1
                         : t.DueAt is { } d2 && d2 < todayEnd ? 2 : 3;
            }
            // Callbacks show their age. Tasks due today show a clock time, and tasks due on another
            // day show a date.
            var meta = isCb ? Fmt.Ago(now - t.CreatedAt) : t.DueAt is { } d ? (d >= todayStart && d < todayEnd ? Fmt.Clock(d) : Fmt.ShortDate(d)) : "";
            items.Add(new QueueItem(
                Kind: isCb ? QueueKind.Callback : QueueKind.Task,
                Priority: priority, Title: display, Phone: ph,
                Reason: isCb ? L.T("queue.missedOnce") : t.Title,
                Waiting: meta, Stage: "", StageColor: "#8B7BFF", Deal: "",
                Initials: Fmt.Initials(hasName ? t.ContactName : null, ph),
                Seed: hasName ? t.ContactName! : ph, Known: hasName)
            { TaskId = t.Id, ContactId = t.ContactId, CallId = t.CallId, Due = t.DueAt ?? t.CreatedAt });
        }

        // Only running group campaigns with pending contacts are listed, and each one shows its
        // pending count.
        foreach (var c in x.Campaigns.Where(c => c.CallerKind == "group" && c.Status == "running" && c.Stats.Pending > 0))
        {
            items.Add(new QueueItem(QueueKind.Campaign, 3, c.Name, "",
                L.T("queue.campaignNext", ("n", c.Stats.Pending)), "", "", "#8B7BFF", "", "", c.Name, true)
            { Due = DateTimeOffset.MaxValue });
        }

        // Sorting is by priority first, then by earliest due.
        return items.OrderBy(i => i.Priority).ThenBy(i => i.Due).ToList();
    }

    /// <summary>
    /// Five localized script steps, of which only the first has its third flag set.
    /// </summary>
    public static List<ScriptStep> DefaultScript() => new()
    {
        new(L.T("script.1"), false, true),
        new(L.T("script.2"), false, false),
        new(L.T("script.3"), false, false),
        new(L.T("script.4"), false, false),
        new(L.T("script.5"), false, false),
    };
}
