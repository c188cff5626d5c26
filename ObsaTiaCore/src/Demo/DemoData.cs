/*
 * Builds a fixed, offline CRM world in memory: operators, one sales pipeline, ten contacts, a
 * generated call log, tasks, deals, a campaign, and one contact's activity and chat thread. The
 * constructor pins Now first and then runs Build, and every timestamp comes from At, so the data
 * always sits around the chosen "today". The call log uses a seeded Random, so a given Now always
 * yields the same history. Caller and Today only read the filled collections, and Caller depends
 * on the ct-sardor entries that Build creates.
 */
using ObsaTia.Core.Api;
using ObsaTia.Core.Logic;
using ObsaTia.Core.Text;

namespace ObsaTia.Core.Demo;

/// <summary>
/// Offline demo dataset: names, prices, deals, a pipeline, contact timelines. The app needs to look
/// like a product the moment it opens, well before anyone has a server.
/// </summary>
public sealed class DemoData
{
    /// <summary>
    /// A supplied now fixes every generated timestamp; null falls back to DemoNow.
    /// </summary>
    public DemoData(DateTimeOffset? now = null)
    {
        // Now has to be assigned before Build, because At reads Now for every date it makes.
        Now = now ?? DemoNow();
        Build();
    }

    /// <summary>"Today" inside the demo: the current date in the app's time zone, at 14:36.
    /// </summary>
    public static DateTimeOffset DemoNow()
    {
        // Only the date parts of the Fmt.Local result are kept, so two instances built on the same
        // local day get the same Now.
        var local = Fmt.Local(DateTimeOffset.UtcNow);
        return new DateTimeOffset(local.Year, local.Month, local.Day, 14, 36, 0, Fmt.Offset);
    }

    public DateTimeOffset Now { get; }

    // === The runtime contract - read from the C# side ===
    public MemberInfo Me { get; } = new() { Id = "u-101", Name = "Dilnoza Karimova", Role = "operator", Ext = "101" };
    public CompanyInfo Company { get; } = new() { Id = "c-1", Name = "Milano Mebel" };
    public StatusDto Status { get; private set; } = new();

    public List<OperatorDto> Operators { get; } = new();
    public List<PipelineDto> Pipelines { get; } = new();
    public List<ContactDto> Contacts { get; } = new();
    public List<CallDto> Calls { get; } = new();
    public List<TaskDto> Tasks { get; } = new();
    public List<DealDto> Deals { get; } = new();
    public List<CampaignDto> Campaigns { get; } = new();
    public Dictionary<string, List<ActivityDto>> Activity { get; } = new();
    public Dictionary<string, List<ConversationDto>> Chats { get; } = new();

    /// <summary>A wall clock <paramref name="daysAgo"/> days before <see cref="Now"/>.</summary>
    public DateTimeOffset At(int h, int m, int daysAgo = 0)
    {
        // Takes Now's calendar date, sets the wall clock and Fmt.Offset, then steps back whole
        // days; for example, At(11, 15, 3) is 11:15 three days before Now's date. An hour outside
        // 0-23 or a minute outside 0-59 makes the DateTimeOffset constructor throw.
        var d = new DateTimeOffset(Now.Year, Now.Month, Now.Day, h, m, 0, Fmt.Offset);
        return d.AddDays(-daysAgo);
    }

    /// <summary>name by operator id - for resolving who a deal belongs to.</summary>
    public IReadOnlyDictionary<string, string> OperatorNames =>
        Operators.ToDictionary(o => o.Id, o => o.Name);

    // === World construction ===

    private ContactDto Contact(string id, string name, string phone, string company, string stage,
        string owner = "op-102", int calls = 3)
    {
        // Every contact gets the same history window: created at 10:00 forty days ago, last active
        // at 11:00 yesterday, with source "call".
        var c = new ContactDto
        {
            Id = id,
            Name = name,
            Phone = phone,
            Company = company,
            Stage = stage,
            OwnerId = owner,
            Calls = calls,
            CreatedAt = At(10, 0, 40),
            LastActivityAt = At(11, 0, 1),
            Source = "call",
        };
        // Adding here is a side effect, so the order of Contact calls sets the order of Contacts
        // and of the pool the call generator draws from.
        Contacts.Add(c);
        return c;
    }

    /// <summary>
    /// Order matters: contacts must exist before the call loop copies them, and the contact
    /// variables feed the tasks, deals, activity and chats further down.
    /// </summary>
    private void Build()
    {
        // The operator has been "available" since 09:02 on Now's date.
        Status = new StatusDto { Status = "available", Since = At(9, 2, 0) };

        // The op-101 entry's UserId matches Me.Id, which links it to the signed-in member.
        Operators.AddRange(new[]
        {
            new OperatorDto { Id = "op-101", UserId = "u-101", Name = "Dilnoza Karimova", Extension = "101", Active = true, Online = true, Busy = true, Status = "available" },
            new OperatorDto { Id = "op-102", UserId = "u-102", Name = "Jasur Toshmatov",  Extension = "102", Active = true, Online = true, Status = "available" },
            new OperatorDto { Id = "op-103", UserId = "u-103", Name = "Malika Yusupova",  Extension = "103", Active = true, Online = true, Busy = true, Status = "available" },
            new OperatorDto { Id = "op-104", UserId = "u-104", Name = "Sardor Aliyev",    Extension = "104", Active = true, Online = true, Paused = true, Status = "break" },
            new OperatorDto { Id = "op-105", UserId = "u-105", Name = "Aziza Rahimova",   Extension = "105", Active = true, Online = true, Status = "available" },
            new OperatorDto { Id = "op-106", UserId = "u-106", Name = "Bobur Qodirov",    Extension = "106", Active = true, Online = false, Status = "offline" },
        });

        // One pipeline with stage positions 0-5; the deals below repeat the chosen stage's Kind in
        // StageKind.
        Pipelines.Add(new PipelineDto
        {
            Id = "p-1",
            Name = "Sotuv",
            Stages = new List<PipelineStageDto>
            {
                new() { Id = "s-new",     Name = "Yangi lid",       Kind = "open", Color = "#8B7BFF", Position = 0 },
                new() { Id = "s-contact", Name = "Bogʻlanildi",     Kind = "open", Color = "#3390EC", Position = 1 },
                new() { Id = "s-offer",   Name = "Taklif yuborildi", Kind = "open", Color = "#E08A00", Position = 2 },
                new() { Id = "s-talk",    Name = "Muzokara",        Kind = "open", Color = "#E1306C", Position = 3 },
                new() { Id = "s-won",     Name = "Sotildi",         Kind = "won",  Color = "#14A06B", Position = 4 },
                new() { Id = "s-lost",    Name = "Yoʻqotildi",      Kind = "lost", Color = "#9A9EB3", Position = 5 },
            },
        });

        // --- Contacts (a furniture sales operator's book) ---
        var sardor = Contact("ct-sardor", "Sardor Rahimov",     "998901234567", "Rahimov Interior",  "interested", calls: 6);
        var bekzod = Contact("ct-bekzod", "Bekzod Tursunov",    "998935550011",  "",                  "contacted",  calls: 3);
        var nodira = Contact("ct-nodira", "Nodira Xolmatova",  "998977208814", "Smart Ofis",        "customer",   calls: 3);
        var oybek  = Contact("ct-oybek",  "Oybek Nazarov",     "998946671203", "Buxoro Mehmonxonasi", "new",      calls: 3);
        var gulnora= Contact("ct-gulnora","Gulnora Saidova",   "998903318822",  "",                  "interested", calls: 3);
        var javlon = Contact("ct-javlon", "Javlon Ergashev",   "998998104455", "Chilonzor Kafe",    "customer",   calls: 3);
        var feruza = Contact("ct-feruza", "Feruza Abdullayeva","998911187309", "Yusupova Dizayn",   "interested", calls: 3);
        // Contacts not kept in variables still join the call pool, and they use the defaults of
        // owner op-102 and 3 calls.
        Contact("ct-ulugbek", "Ulugʻbek Mirzayev", "998909876543", "", "contacted");
        Contact("ct-shahnoza","Shahnoza Qodirova", "998933334455", "Grand Plaza", "customer");
        Contact("ct-sanjar",  "Sanjar Toshpoʻlatov","998884693953", "", "new");

        // --- Call history: today from 9:06, up to 38 calls, a new one every ~7-10 minutes ---
        var random = new Random(24);
        // A snapshot of the ten contacts, so random.Next(pool.Count) picks from 0-9.
        var pool = Contacts.ToList();
        var t0 = At(9, 6, 0);
        for (var i = 0; i < 38; i++)
        {
            // Positions 1, 3 and 6 of every block of eight are outbound, so i = 1, 3, 6, 9, 11, 14
            // and so on.
            var outbound = i % 8 is 1 or 3 or 6;
            // Contacts are drawn with replacement, so one contact can appear in many calls.
            var c = pool[random.Next(pool.Count)];
            // Next(0, 300) returns 0-299, so a talk time runs from 60 to 359 seconds.
            var dur = 60 + random.Next(0, 300);
            var answered = t0.AddSeconds(outbound ? 14 : 6);
            // Inbound calls are always picked up. Outbound ones are picked up when Next(5) gives
            // 1-4, four times in five. Because this draw happens only for outbound calls,
            // reordering any random call changes the whole generated log.
            var picked = !outbound || random.Next(5) > 0;
            // Outbound calls show extension 101 as the caller and dial the contact. Inbound calls
            // come from the contact to the fixed line. An unanswered call ends 25 seconds after it
            // starts, and only answered calls carry a recording. Two draws in three leave Score
            // null; otherwise it is 70-97.
            Calls.Add(new CallDto
            {
                Id = "call-" + i,
                Direction = outbound ? "outbound" : "inbound",
                OperatorId = "op-101",
                Caller = outbound ? "101" : c.Phone,
                Dialed = outbound ? c.Phone : "781130000",
                StartedAt = t0,
                AnsweredAt = picked ? answered : null,
                EndedAt = (picked ? answered : t0).AddSeconds(picked ? dur : 25),
                ContactId = c.Id,
                ContactName = c.Name,
                Score = random.Next(3) != 0 ? null : 70 + random.Next(28),
                Recordings = picked ? new List<RecordingDto> { new() { Name = "cs-demo-" + i, StartedAt = answered } } : null,
            });
            // The next call starts 7 to 10 minutes later.
            t0 = t0.AddMinutes(7 + random.Next(0, 4));
            // The check runs after the add, so the 09:06 call always exists, even when a custom
            // Now falls before it. With the default 14:36, the loop stops once the next start
            // would be after 14:28.
            if (t0 > Now.AddMinutes(-8)) break;
        }
        // The calls were generated oldest first, so reversing in place leaves call-0 last.
        Calls.Reverse(); // newest first

        // --- Tasks: callbacks a human owes, one-off to-dos, follow-ups ---
        Tasks.Add(MissedCallback("cb-1", bekzod, bekzod.Phone, At(14, 2, 0)));
        // A null contact stands for an unknown number: ContactId stays null and ContactName
        // becomes "".
        Tasks.Add(MissedCallback("cb-2", null, "998974120833", At(13, 47, 0)));
        Tasks.Add(MissedCallback("cb-3", nodira, nodira.Phone, At(12, 18, 0)));
        Tasks.Add(MissedCallback("cb-4", oybek, oybek.Phone, At(11, 5, 0)));
        Tasks.Add(MissedCallback("cb-5", null, "998907772140", At(10, 31, 0)));
        // Local helper: each to-do is assigned to Me, is tied to a known contact, and was created
        // one day before it is due.
        TaskDto Todo(string id, ContactDto by, string title, DateTimeOffset due) => new()
        {
            Id = id, Kind = "task", Title = title, ContactId = by.Id, ContactName = by.Name,
            ContactPhone = by.Phone, DueAt = due, AssigneeId = Me.Id, CreatedAt = due.AddDays(-1),
        };
        // With the default 14:36 clock, t-1 (11:00) is already due and the other three fall later
        // today.
        Tasks.Add(Todo("t-1", javlon, "Yetkazib berish sanasini tasdiqlash", At(11, 0, 0)));
        Tasks.Add(Todo("t-2", sardor, "Narx taklifini yuborish", At(15, 0, 0)));
        Tasks.Add(Todo("t-3", gulnora, "Katalog boʻyicha qayta qoʻngʻiroq", At(16, 30, 0)));
        Tasks.Add(Todo("t-4", feruza, "Shartnomani eslatish", At(18, 0, 0)));

        // --- Deals: an open pipeline + today's closed business ---
        Deals.Add(new DealDto
        {
            Id = "d-1", Number = 214, PipelineId = "p-1", StageId = "s-offer", StageKind = "open",
            Title = "Ofis mebeli, 3-qavat", ContactId = sardor.Id, ContactName = sardor.Name,
            Amount = 24500000, OwnerId = "u-102", OwnerName = "Jasur Toshmatov", UpdatedAt = At(16, 40, 1),
        });
        // The second deal for the same contact, owned by Me and last updated three days ago.
        Deals.Add(new DealDto
        {
            Id = "d-2", Number = 221, PipelineId = "p-1", StageId = "s-talk", StageKind = "open",
            Title = "Qabulxona divanlari", ContactId = sardor.Id, ContactName = sardor.Name,
            Amount = 8900000, OwnerId = "u-101", OwnerName = Me.Name, UpdatedAt = At(11, 15, 3),
        });
        // Three deals won today, closed at 10:20, 12:20 and 13:20 for 41,200,000 in total. The L
        // suffix makes the tuple's amount a long, and these deals carry no Number.
        foreach (var (id, amt, hour) in new[] { ("w-1", 18400000L, 10), ("w-2", 9800000L, 12), ("w-3", 13000000L, 13) })
            Deals.Add(new DealDto
            {
                Id = id, PipelineId = "p-1", StageId = "s-won", StageKind = "won",
                Title = "Sotuv", Amount = amt, OwnerId = Me.Id, ClosedAt = At(hour, 20, 0),
            });

        // --- Campaign ---
        Campaigns.Add(new CampaignDto
        {
            Id = "cmp-1", Name = "Yangi yil chegirmasi", CallerKind = "group", Status = "running",
            Stats = new CampaignStatsDto { Total = 420, Done = 292, Pending = 128, Calling = 2 },
        });

        // --- Sardor's card: calls, a note, a Telegram thread ---
        Activity[sardor.Id] = new()
        {
            new ActivityDto { Kind = "call", At = At(16, 40, 1), Call = new CallDto {
                Id = "h-1", Direction = "inbound", Caller = sardor.Phone, OperatorId = "op-102",
                StartedAt = At(16, 40, 1), AnsweredAt = At(16, 40, 1).AddSeconds(5), EndedAt = At(16, 40, 1).AddSeconds(257), Score = 86,
                Analyses = new() { new CallAnalysisDto { Score = 86, Status = "done", Summary = "Ofisi uchun 12 ta stol va 12 ta kreslo soʻradi. Narx taklifini kutyapti, 10% chegirma haqida soʻradi." } },
            }},
            new ActivityDto { Kind = "note", At = At(9, 30, 4),
                Note = new NoteDto { Id = "n-1", Body = "Toʻlov: 50% oldindan, qolgani yetkazib berilganda. Hisob-faktura kerak.", CreatedAt = At(9, 30, 4) } },
            new ActivityDto { Kind = "call", At = At(11, 15, 3), Call = new CallDto {
                Id = "h-2", Direction = "outbound", Dialed = sardor.Phone, OperatorId = "op-101",
                StartedAt = At(11, 15, 3), AnsweredAt = At(11, 15, 3).AddSeconds(12), EndedAt = At(11, 15, 3).AddSeconds(135), Score = 78,
                Analyses = new() { new CallAnalysisDto { Score = 78, Status = "done", Summary = "Katalog Telegramga yuborildi, dizayner bilan maslahatlashib javob beradi." } },
            }},
            new ActivityDto { Kind = "call", At = At(9, 48, 6), Call = new CallDto {
                Id = "h-3", Direction = "inbound", Caller = sardor.Phone, StartedAt = At(9, 48, 6), EndedAt = At(9, 48, 6).AddSeconds(40), Missed = true,
            }},
        };

        // Like Activity, Chats is keyed by contact id and holds only Sardor's thread, which Caller
        // reads through the indexer.
        Chats[sardor.Id] = new()
        {
            new ConversationDto { Id = "cv-1", ChannelKind = "telegram", Title = "Sardor Rahimov",
                HandledBy = "human", AssigneeName = "Malika Yusupova",
                LastMessage = "Katalogni oldim, rahmat. Qora rangdagi kreslo qancha turadi?", LastMessageAt = At(11, 20, 0) },
        };
    }

    /// <summary>The profile the pane shows for the demo's own caller, carrying the rich history
    /// (activity, note, chat, deals).</summary>
    public CallerProfile Caller() => CallerProfile.Build(
        "998901234567", Contacts.First(c => c.Id == "ct-sardor"),
        Deals.Where(d => d.ContactId == "ct-sardor"), Activity["ct-sardor"], Chats["ct-sardor"],
        OperatorNames, Pipelines);

    /// <summary>
    /// Gets its figures from TodayStats.Compute, which receives the calls newest first along with
    /// the deals and the demo's Now.
    /// </summary>
    public TodayStats Today() => TodayStats.Compute(Calls, Deals, Now);

    /// <summary>
    /// Shared callback-task shape: the title comes from L.T, and CallId is derived from the task
    /// id, so cb-1 gets missed-cb-1.
    /// </summary>
    internal static TaskDto MissedCallback(string id, ContactDto? c, string phone, DateTimeOffset at) => new()
    {
        Id = id, Kind = "callback", Title = L.T("task.callback"),
        ContactId = c?.Id, ContactName = c?.Name ?? "", ContactPhone = phone,
        CreatedAt = at, CallId = "missed-" + id,
    };
}
