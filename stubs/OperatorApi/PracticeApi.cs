// Stand-in for the operator API server's voice practice: the scenarios, the daily allowance, a
// session's start (handing out the signed URL of the voice-agent socket) and its end, scored by a
// plain stand-in rule rather than an AI.
using ObsaTia.Core.Api;
using ObsaTia.Core.Text;

namespace ObsaTia.Stubs.OperatorApi;

sealed record PracticeStart(string Scenario, string? Language);

sealed record PracticeEnd(string? ConversationId);

/// <summary>A practice customer: who they are, and what they say, turn by turn.</summary>
sealed record Scenario(string Key, string Persona, string Brief, string[] Lines);

static class PracticeApi
{
    const int DailyMinutes = 20;

    public static readonly Scenario[] Scenarios =
    [
        new("price", "Sardor aka", "Ofis uchun stol va kreslo oladi, narxni qimmat deb biladi.",
            ["Allo, eshitaman. Stollaringiz narxi qancha?", "Bu juda qimmat-ku.", "Chegirma qilasizmi?", "Mayli, o'ylab ko'raman."]),
        new("angry", "Nodira opa", "Buyurtmasi kechikdi, jahli chiqqan.",
            ["Allo! Buyurtmam hali ham kelmadi!", "Bir haftadan beri kutyapman.", "Qachon olib kelasizlar?", "Yaxshi, kutaman."]),
        new("busy", "Bekzod", "Band, gapni qisqa qilmoqchi.",
            ["Allo, tezroq gapiring, bandman.", "Qisqasi, nima taklif qilasiz?", "Keyinroq qo'ng'iroq qiling."]),
        new("cold_lead", "Oybek aka", "Mehmonxonasi bor, hozircha mebel izlamayapti.",
            ["Allo, kim bu?", "Bizga hozir mebel kerak emas.", "Katalogni yuboring, ko'rib chiqaman."]),
        new("competitor", "Feruza", "Boshqa do'kon arzonroq narx aytgan.",
            ["Allo, boshqa joyda arzonroq ekan.", "Sizlarniki nimasi bilan yaxshi?", "Kafolat qancha?"]),
        new("think", "Gulnora opa", "Qiziqadi, lekin qaror qilolmayapti.",
            ["Allo, ha, katalogni ko'rdim.", "O'ylab ko'rishim kerak.", "Oilam bilan maslahatlashaman."]),
    ];

    public static void Map(WebApplication app, Store s)
    {
        int MaxSeconds() => app.Configuration.GetValue("PracticeMaxSeconds", 300);

        app.MapGet("/api/coach/practice", (HttpContext ctx) =>
        {
            lock (s.Gate)
            {
                var mine = Mine(s, ctx).ToList();
                return Store.Ok(new PracticeState
                {
                    Enabled = true, Scoring = true, UsedMinutes = UsedMinutes(mine), DailyMinutes = DailyMinutes, MaxSeconds = MaxSeconds(),
                    Scenarios = Scenarios.Select(x => new PracticeScenario { Key = x.Key, RealLines = x.Lines.Length }).ToList(),
                    Sessions = mine.OrderByDescending(p => p.StartedAt)
                        .Select(p => new PracticeSummary { Id = p.Id, Scenario = p.Scenario, StartedAt = p.StartedAt, Score = p.Score }).ToList(),
                });
            }
        });

        app.MapPost("/api/coach/practice", (PracticeStart req, HttpContext ctx) =>
        {
            if (Scenarios.FirstOrDefault(x => x.Key == req.Scenario) is not { } sc) return Store.Fail(400, "invalid_scenario", "unknown scenario " + req.Scenario);
            var me = Store.Me(ctx);
            lock (s.Gate)
            {
                if (UsedMinutes(Mine(s, ctx)) >= DailyMinutes) return Store.Fail(403, "limit", "today's practice minutes are used up");
                var persona = new PracticePersona { Name = sc.Persona, Brief = sc.Brief };
                var session = new PracticeSessionDto
                {
                    Id = s.NextId("ps"), Scenario = sc.Key, Language = req.Language ?? "uz", StartedAt = Store.Now, Status = "open", Persona = persona,
                };
                var token = Guid.NewGuid().ToString("N");
                s.Practice.Add((me.Id, token, session));
                return Store.Ok(new PracticeStartDto
                {
                    Id = session.Id, Scenario = sc.Key, Language = session.Language, MaxSeconds = MaxSeconds(), Persona = persona,
                    SignedUrl = (ctx.Request.IsHttps ? "wss://" : "ws://") + ctx.Request.Host + "/agent/practice?token=" + token,
                    FirstMessage = sc.Lines[0],
                    DynamicVariables = new() { ["customer_name"] = sc.Persona, ["product"] = "ofis mebeli", ["operator_name"] = me.Name },
                });
            }
        });

        app.MapGet("/api/coach/practice/{id}", (string id, HttpContext ctx) =>
        {
            lock (s.Gate) return Mine(s, ctx).FirstOrDefault(p => p.Id == id) is { } p ? Store.Ok(p) : NoSession();
        });

        app.MapPost("/api/coach/practice/{id}/end", (string id, PracticeEnd req, HttpContext ctx) =>
        {
            lock (s.Gate)
            {
                if (Mine(s, ctx).FirstOrDefault(p => p.Id == id) is not { } p) return NoSession();
                if (p.Status == "open") Score(p, s.Conversations.GetValueOrDefault(req.ConversationId ?? "") is { } c && c.SessionId == id ? c : null);
                return Store.Ok(p);
            }
        });
    }

    static IEnumerable<PracticeSessionDto> Mine(Store s, HttpContext ctx) =>
        s.Practice.Where(p => p.UserId == Store.Me(ctx).Id).Select(p => p.Session);

    static int UsedMinutes(IEnumerable<PracticeSessionDto> mine) =>
        (int)Math.Ceiling(mine.Where(p => p.StartedAt >= Fmt.TodayStart(Store.Now)).Sum(p => p.Seconds) / 60.0);

    static IResult NoSession() => Store.Fail(404, "not_found_practice", "practice session not found");

    /// <summary>
    /// The stand-in's plain scoring: half for answering the customer's lines, half for turns of a
    /// natural length (2 to 20 seconds).
    /// </summary>
    static void Score(PracticeSessionDto p, PracticeConversation? c)
    {
        if (c is null)
        {
            (p.Status, p.Error) = ("failed", "no conversation");
            return;
        }
        var turns = c.OperatorTurns;
        var answers = Math.Min(10, 10 * turns.Count / Math.Max(1, c.CustomerLines));
        var paced = turns.Count == 0 ? 0 : 10 * turns.Count(t => t is >= 2 and <= 20) / turns.Count;
        p.Status = "done";
        p.Seconds = (int)c.Seconds;
        p.Score = (answers + paced) * 5;
        p.Transcript = c.Transcript.ToList();
        p.Criteria = [new() { Name = "Answers", Score = answers, Note = $"{turns.Count} of {c.CustomerLines} lines" },
                      new() { Name = "Pace", Score = paced, Note = "turns of 2 to 20 seconds" }];
        p.Feedback = new PracticeFeedback
        {
            Summary = $"{turns.Count} answers to {c.CustomerLines} customer lines in {p.Seconds} s.",
            Tip = answers < 10 ? "Answer every line of the customer before moving on." : "Close with a clear next step.",
        };
    }
}
