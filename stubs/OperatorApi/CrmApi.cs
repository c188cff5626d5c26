// Stand-in for the operator API server: calls with their recordings and wrap-ups, contacts with
// their activity, notes and conversations, tasks and deals.
using ObsaTia.Core.Api;
using ObsaTia.Core.Logic;
using ObsaTia.Core.Text;

namespace ObsaTia.Stubs.OperatorApi;

sealed record NoteInput(string Body);

sealed record TaskPatch(bool Complete);

static class CrmApi
{
    public static void Map(WebApplication app, Store s)
    {
        app.MapGet("/api/operator/calls", (int? limit, HttpContext ctx) =>
        {
            lock (s.Gate) return Store.Ok(s.CallsOf(s.OperatorOf(Store.Me(ctx))).Take(limit ?? 20).ToList());
        });

        app.MapGet("/api/calls", (int? limit, int? offset, string? operatorId, [Microsoft.AspNetCore.Mvc.FromQuery(Name = "from")] string? fromDay,
            string? to, string? status, string? q, string? contactId) =>
        {
            // from and to are whole local days, to included.
            DateTimeOffset? Day(string? d) => DateOnly.TryParse(d, out var day) ? new DateTimeOffset(day.ToDateTime(TimeOnly.MinValue), Fmt.Offset) : null;
            var (start, end) = (Day(fromDay), Day(to)?.AddDays(1));
            lock (s.Gate)
                return Store.Ok(s.Demo.Calls
                    .Where(c => operatorId == null || c.OperatorId == operatorId)
                    .Where(c => (start == null || c.StartedAt >= start) && (end == null || c.StartedAt < end))
                    .Where(c => status switch { "missed" => c.Missed, "answered" => c.AnsweredAt != null, _ => true })
                    .Where(c => contactId == null || c.ContactId == contactId)
                    .Where(c => string.IsNullOrWhiteSpace(q) || Has(c.ContactName, q) || Phone.DigitsMatch(c.OtherNumber, q))
                    .OrderByDescending(c => c.StartedAt).Skip(offset ?? 0).Take(limit ?? 50).ToList());
        });

        app.MapGet("/api/calls/{id}", (string id) =>
        {
            lock (s.Gate) return s.Demo.Calls.FirstOrDefault(c => c.Id == id) is { } c ? Store.Ok(c) : Store.Fail(404, "not_found_call", "call not found");
        });

        app.MapPost("/api/calls/{id}/wrapup", (string id, WrapupRequest w, HttpContext ctx) =>
        {
            if (app.Configuration.GetValue<bool>("OldServer")) return Results.NotFound();
            if (!WrapUpText.Outcomes.Contains(w.Outcome)) return Store.Fail(400, "invalid_outcome", "unknown outcome " + w.Outcome);
            var me = Store.Me(ctx);
            lock (s.Gate)
            {
                if (s.Demo.Calls.FirstOrDefault(c => c.Id == id) is not { } call) return Store.Fail(404, "not_found_call", "call not found");
                call.Outcome = w.Outcome;
                call.Wrapup = new CallWrapUpDto { Outcome = w.Outcome, Note = w.Note, At = Store.Now, ByName = me.Name };
                if (w.Task != null)
                    AddTask(s, me, new TaskInput { Title = w.Task.Title, DueAt = w.Task.DueAt, ContactId = call.ContactId }, call.Id);
                if (w.Outcome == "sold")
                    s.Raise(me.Id, "sale", new CoachEventDetail { Code = "sale", Title = call.ContactName });
                return Store.Ok(call);
            }
        });

        app.MapGet("/api/recordings/{name}", (string name) =>
        {
            lock (s.Gate)
                return s.Demo.Calls.FirstOrDefault(c => c.Recordings?.Any(r => r.Name == name && !r.Deleted) == true) is { } c
                    ? Results.File(Wav(c.TalkSeconds ?? 1, c.Id.GetHashCode()), "audio/wav")
                    : Store.Fail(404, "not_found_recording", "recording not found");
        });

        app.MapGet("/api/contacts", (int? limit, int? offset, string? q) =>
        {
            lock (s.Gate)
            {
                var hits = s.Demo.Contacts.Where(c => string.IsNullOrWhiteSpace(q) || Has(c.Name, q) || Has(c.Company, q) || SamePhone(c.Phone, q)).ToList();
                return Store.Ok(new ContactPage { Items = hits.Skip(offset ?? 0).Take(limit ?? 50).ToList(), Total = hits.Count });
            }
        });

        app.MapGet("/api/contacts/{id}", (string id) => { lock (s.Gate) return s.Contact(id) is { } c ? Store.Ok(c) : NoContact(); });

        app.MapPost("/api/contacts", (ContactInput input, HttpContext ctx) =>
        {
            if (string.IsNullOrWhiteSpace(input.Name) || Phone.Normalize(input.Phone) is not { } phone)
                return Store.Fail(400, "invalid_contact", "a contact needs a name and a phone");
            lock (s.Gate)
            {
                var c = new ContactDto
                {
                    Id = s.NextId("ct"), Name = input.Name.Trim(), Phone = phone, Stage = "new", Source = "call",
                    OwnerId = s.OperatorOf(Store.Me(ctx))?.Id, CreatedAt = Store.Now, LastActivityAt = Store.Now,
                };
                s.Demo.Contacts.Add(c);
                return Store.Ok(c);
            }
        });

        app.MapGet("/api/contacts/{id}/activity", (string id, int? limit) =>
        {
            lock (s.Gate)
            {
                if (s.Contact(id) is null) return NoContact();
                var acts = s.Demo.Calls.Where(c => c.ContactId == id).Select(c => new ActivityDto { Kind = "call", At = c.StartedAt, Call = c })
                    .Concat(s.Notes.Where(n => n.ContactId == id).Select(n => new ActivityDto { Kind = "note", At = n.CreatedAt, Note = n }))
                    .Concat(s.Demo.Tasks.Where(t => t.ContactId == id).Select(t => new ActivityDto { Kind = "task", At = t.CreatedAt, Task = t }));
                return Store.Ok(acts.OrderByDescending(a => a.At).Take(limit ?? 40).ToList());
            }
        });

        app.MapPost("/api/contacts/{id}/notes", (string id, NoteInput input, HttpContext ctx) =>
        {
            if (string.IsNullOrWhiteSpace(input.Body)) return Store.Fail(400, "invalid_note", "an empty note");
            lock (s.Gate)
            {
                if (s.Contact(id) is not { } c) return NoContact();
                var n = new NoteDto { Id = s.NextId("n"), ContactId = id, Body = input.Body, AuthorId = Store.Me(ctx).Id, CreatedAt = Store.Now };
                s.Notes.Add(n);
                c.LastActivityAt = n.CreatedAt;
                return Store.Ok(n);
            }
        });

        app.MapGet("/api/contacts/{id}/conversations", (string id) =>
        {
            lock (s.Gate) return s.Contact(id) is null ? NoContact() : Store.Ok(s.Demo.Chats.GetValueOrDefault(id) ?? []);
        });

        app.MapGet("/api/tasks", (string? status, bool? mine, string? kind, HttpContext ctx) =>
        {
            var me = Store.Me(ctx);
            lock (s.Gate)
                return Store.Ok(s.Demo.Tasks
                    .Where(t => status != "open" || t.DoneAt == null)
                    // Callbacks nobody took yet are everybody's.
                    .Where(t => mine != true || t.AssigneeId == null || t.AssigneeId == me.Id)
                    .Where(t => kind == null || t.Kind == kind)
                    .OrderBy(t => t.DueAt ?? t.CreatedAt).ToList());
        });

        app.MapPost("/api/tasks", (TaskInput input, HttpContext ctx) =>
        {
            if (string.IsNullOrWhiteSpace(input.Title)) return Store.Fail(400, "invalid_task", "a task needs a title");
            lock (s.Gate) return Store.Ok(AddTask(s, Store.Me(ctx), input, null));
        });

        app.MapPatch("/api/tasks/{id}", (string id, TaskPatch patch) =>
        {
            lock (s.Gate)
            {
                if (s.Demo.Tasks.FirstOrDefault(t => t.Id == id) is not { } t) return Store.Fail(404, "not_found_task", "task not found");
                t.DoneAt = patch.Complete ? t.DoneAt ?? Store.Now : null;
                return Store.Ok(t);
            }
        });

        app.MapGet("/api/deals", (string? status, int? limit, string? contact, bool? mine, HttpContext ctx) =>
        {
            var me = Store.Me(ctx);
            lock (s.Gate)
            {
                var op = s.OperatorOf(me);
                return Store.Ok(s.Demo.Deals
                    .Where(d => status == null || d.StageKind == status)
                    .Where(d => contact == null || d.ContactId == contact)
                    .Where(d => mine != true || d.OwnerId == me.Id || d.OwnerId == op?.Id)
                    .OrderByDescending(d => d.UpdatedAt).Take(limit ?? 100).ToList());
            }
        });

        app.MapPatch("/api/deals/{id}", (string id, DealPatch patch, HttpContext ctx) =>
        {
            lock (s.Gate)
            {
                if (s.Demo.Deals.FirstOrDefault(d => d.Id == id) is not { } d) return Store.Fail(404, "not_found_deal", "deal not found");
                var stage = s.Demo.Pipelines.Where(p => p.Id == d.PipelineId).SelectMany(p => p.Stages).FirstOrDefault(st => st.Id == patch.StageId);
                if (stage is null) return Store.Fail(400, "invalid_stage", "no such stage in the deal's pipeline");
                var won = stage.Kind == "won" && d.StageKind != "won";
                (d.StageId, d.StageKind, d.UpdatedAt) = (stage.Id, stage.Kind, Store.Now);
                d.ClosedAt = stage.Kind == "open" ? null : d.UpdatedAt;
                if (won)
                    s.Raise(Store.Me(ctx).Id, "deal_won", new CoachEventDetail { Code = "deal_won", Amount = d.Amount, Currency = d.Currency, Title = d.Title });
                return Store.Ok(d);
            }
        });
    }

    static bool Has(string? text, string q) => text?.Contains(q.Trim(), StringComparison.CurrentCultureIgnoreCase) == true;

    /// <summary>Digits found in the number, or the number's last nine digits at the end of them.</summary>
    static bool SamePhone(string phone, string q)
    {
        var (p, d) = (Phone.DigitsOf(phone), Phone.DigitsOf(q));
        return Phone.DigitsMatch(phone, q) || (p.Length >= 9 && d.Length >= 3 && d.EndsWith(p[^9..]));
    }

    static IResult NoContact() => Store.Fail(404, "not_found_contact", "contact not found");

    static TaskDto AddTask(Store s, MemberInfo me, TaskInput input, string? callId)
    {
        var c = s.Contact(input.ContactId);
        var t = new TaskDto
        {
            Id = s.NextId("t"), Kind = "task", Title = input.Title, ContactId = c?.Id, ContactName = c?.Name ?? "",
            ContactPhone = c?.Phone, CallId = callId, DueAt = input.DueAt, AssigneeId = input.AssigneeId ?? me.Id, CreatedAt = Store.Now,
        };
        s.Demo.Tasks.Add(t);
        return t;
    }

    /// <summary>A recording made for the call: 8 kHz mono PCM16, a soft tone as long as the talk.</summary>
    static byte[] Wav(double seconds, int seed)
    {
        const int rate = 8000;
        var n = (int)(rate * Math.Clamp(seconds, 1, 600));
        var wav = new byte[44 + n * 2];
        using var w = new BinaryWriter(new MemoryStream(wav));
        w.Write("RIFF"u8); w.Write(36 + n * 2); w.Write("WAVEfmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1);
        w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16); w.Write("data"u8); w.Write(n * 2);
        var hz = 200 + Math.Abs(seed % 200);
        for (var i = 0; i < n; i++) w.Write((short)(3000 * Math.Sin(2 * Math.PI * hz * i / rate)));
        return wav;
    }
}
