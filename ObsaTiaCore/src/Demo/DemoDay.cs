/*
 * Builds the home screen's Day record for the demo. The live counts (calls, talk time, sales) come
 * from d.Today() and feed the KPI cards and goals. Everything else is fixed data: sparklines,
 * hourly load, queue, team, motivation, tip and script. Visible text goes through L.T with named
 * arguments. The emptyQueue flag swaps the queue for an empty list, and ShiftStart is taken from
 * d.At.
 */
using ObsaTia.Core.Text;

namespace ObsaTia.Core.Demo;

using ObsaTia.Core.Logic;

public static class DemoDay
{
    /// <summary>
    /// The home screen as data: KPI cards with delta sparklines, today at a glance per hour,
    /// the attention queue, the team, the motivator, and the AI tip.
    /// </summary>
    public static Day Day(this DemoData d, bool emptyQueue = false)
    {
        // s is the only source of changing figures; the arrays and lists below stay the same on
        // every call.
        var s = d.Today();

        // demo sparklines in thirty minute buckets
        double[] calls = [4, 7, 9, 6, 8, 4];
        double[] talk = [9, 21, 27, 17, 24, 13];
        double[] answer = [100, 88, 90, 92, 94, 92];
        double[] sales = [0, 1, 1, 1, 2, 3];

        // Where a card passes a progress fraction, it is the count over its goal. For example, 30
        // calls gives 30 / 60.0 = 0.5 and 3 sales gives 3 / 5.0 = 0.6. The answer card shows a
        // fixed "92%" with a fixed 1.0, and the talk card passes no fraction or goal.
        var kpis = new List<Kpi>
        {
            new("calls", "phone", L.T("kpi.calls"), Fmt.Int(s.Calls),
                L.T("home.calls.sub", ("in", s.Inbound), ("out", s.Outbound)),
                12, true, calls, s.Calls / 60.0, L.T("goal.of", ("t", 60))),
            new("talk", "clock", L.T("kpi.talk"), Fmt.Duration(s.TalkSeconds),
                L.T("home.talk.sub", ("avg", Fmt.Duration(s.AverageTalk))),
                8, true, talk),
            new("answer", "phone-incoming", L.T("kpi.answer"), "92%",
                L.T("kpi.answerSub", ("a", 24), ("o", 26)),
                3, true, answer, 1.0, L.T("goal.of", ("t", "90%"))),
            new("sales", "handshake", L.T("kpi.sales"), Fmt.Int(s.Sales),
                Fmt.Money(s.SalesAmount, "UZS"),
                50, true, sales, s.Sales / 5.0, L.T("goal.of", ("t", 5))),
        };

        // Today at a glance: 09-19. Fixed so the chart is the same on every launch.
        var hours = new List<HourLoad>();
        int[] inbound = [3, 4, 6, 4, 5, 2];
        int[] outbound = [1, 3, 3, 2, 3, 2];
        int[] missed = [0, 1, 1, 0, 2, 1];
        // Covers eleven hours, 9 to 19, but only indexes 0 to 5 have data. For h = 12, i = 3 gives
        // 4 inbound, 2 outbound and 0 missed. From h = 15, i reaches 6, so the hour is added with
        // zeros and Future set. Only h == 14 passes true as the fifth argument.
        for (int h = 9; h <= 19; h++)
        {
            int i = h - 9;
            hours.Add(i < inbound.Length
                ? new HourLoad(h, inbound[i], outbound[i], missed[i], h == 14)
                : new HourLoad(h, 0, 0, 0, Future: true));
        }

        // The queue; emptyQueue shows its empty state.
        var queue = emptyQueue
            ? new List<QueueItem>()
            : new List<QueueItem>
            {
                new(QueueKind.Missed, 1, "Bekzod Tursunov", "998935550011",
                    L.T("queue.missedTimes", ("n", 2)), "34 daq", L.T("stage.contacted"),
                    "#3390EC", "", "BT", "Bekzod Tursunov", Known: true),
                new(QueueKind.Task, 1, "Javlon Ergashev", "998998104455",
                    "Yetkazib berish sanasini tasdiqlash", "3 soat", L.T("stage.customer"),
                    "#14A06B", "Chilonzor Kafe", "JE", "Javlon Ergashev", Known: true),
                new(QueueKind.Missed, 2, Phone.Pretty("998974120833"), "998974120833",
                    L.T("queue.missedOnce"), "49 daq", L.T("incoming.unknown"),
                    "#8B8FA7", "", Initials: "33", "998974120833", Known: false),
                new(QueueKind.Task, 2, "Sardor Rahimov", "998901234567",
                    "Narx taklifini yuborish", "15:00", L.T("stage.interested"),
                    "#E08A00", "33,4 mln soʻm", "SR", "Sardor Rahimov", Known: true),
                new(QueueKind.Missed, 2, "Nodira Xolmatova", "998977208814",
                    L.T("queue.missedOnce"), "2 soat", L.T("stage.customer"),
                    "#14A06B", "Smart Ofis", "NX", "Nodira Xolmatova", Known: true),
                new(QueueKind.Campaign, 3, "Yangi yil chegirmasi", "998911187309",
                    L.T("queue.campaignNext", ("n", 128)), "", "",
                    "#8B7BFF", "Feruza Abdullayeva", "FA", "Feruza Abdullayeva", Known: true),
                new(QueueKind.Task, 3, "Gulnora Saidova", "998903318822",
                    "Katalog boʻyicha qayta qoʻngʻiroq", "16:30", L.T("stage.interested"),
                    "#E08A00", "", "GS", "Gulnora Saidova", Known: true),
                new(QueueKind.Missed, 3, "Oybek Nazarov", "998946671203",
                    L.T("queue.missedOnce"), "3 soat", L.T("stage.new"),
                    "#8B7BFF", "Buxoro Mehmonxonasi", "ON", "Oybek Nazarov", Known: true),
            };

        // Busy members pass a counterpart and an elapsed time. The Break member passes a localized
        // reason and a time. Free and Offline members pass neither.
        var team = new List<TeamMate>
        {
            new("Jasur Toshmatov", "102", MateState.Busy, "Sardor Rahimov", "03:12"),
            new("Malika Yusupova", "103", MateState.Free),
            new("Aziza Rahimova", "105", MateState.Busy, "+998 90 111 22 33", "00:41"),
            new("Sardor Aliyev", "104", MateState.Break, L.T("reason.lunch"), "12:04"),
            new("Kamola Ergasheva", "107", MateState.Free),
            new("Bobur Qodirov", "106", MateState.Offline),
        };

        // Each goal is a label, current value, target and display text. The calls and sales goals
        // reuse the live counts against 60 and 5, while the weekly line is fixed at 11 of 20.
        var motivation = new Motivation(
            Streak: 4,
            BestStreak: 9,
            Rank: 2,
            RankOf: 6,
            SalesToFirst: 1,
            Badge: L.T("badge.answered10"),
            Goals: new List<(string, double, double, string)>
            {
                (L.T("kpi.calls"), s.Calls, 60, $"{s.Calls} / 60"),
                (L.T("kpi.sales"), s.Sales, 5, $"{s.Sales} / 5"),
                (L.T("kpi.weekSales"), 11, 20, "11 / 20"),
            });

        // The tip's two texts come from localized keys, so they follow the active language.
        var tip = new AiTip(L.T("demo.objection"), L.T("demo.line"), "Malika Yusupova");

        // Each step has two flags. The first three steps set the first flag, only the fourth sets
        // the second, and the last sets neither.
        var script = new List<ScriptStep>
        {
            new(L.T("script.1"), true, false),
            new(L.T("script.2"), true, false),
            new(L.T("script.3"), true, false),
            new(L.T("script.4"), false, true),
            new(L.T("script.5"), false, false),
        };

        // ShiftStart is the only field built from d.At; every other field reuses the values
        // assembled above.
        return new Day
        {
            Kpis = kpis, Hours = hours, Queue = queue, Team = team,
            Motivation = motivation, Tip = tip, Script = script,
            ShiftStart = d.At(9, 2, 0),
        };
    }
}
