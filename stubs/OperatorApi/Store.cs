// Stand-in for the operator API server's data: in memory, seeded from the core's DemoData, with
// the accounts, tokens, notes, notifications, coach events, briefs and practice sessions that the
// stand-in keeps itself.
using System.Security.Cryptography;
using ObsaTia.Core;
using ObsaTia.Core.Api;
using ObsaTia.Core.Demo;

namespace ObsaTia.Stubs.OperatorApi;

sealed record StoredEvent(long Id, string UserId, string Kind, CoachEventDetail Detail);

sealed record StoredNotification(string Id, string UserId, NotificationDto Item);

/// <summary>Everything the stand-in holds. Handlers work under <see cref="Gate"/>.</summary>
sealed class Store
{
    public readonly object Gate = new();
    public readonly DemoData Demo = new();
    public readonly Dictionary<string, (string Password, MemberInfo Member)> Logins = new();
    public readonly Dictionary<string, MemberInfo> Tokens = new();
    public readonly Dictionary<string, StatusDto> Status = new();
    public readonly List<NoteDto> Notes = new();
    public readonly List<StoredNotification> Notifications = new();
    public readonly List<StoredEvent> Events = new();
    public readonly Dictionary<string, CoachBrief> Briefs = new();
    public readonly List<(string UserId, string Token, PracticeSessionDto Session)> Practice = new();
    public readonly Dictionary<string, PracticeConversation> Conversations = new();
    private TaskCompletionSource _changed = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private int _seq = 1000;

    public Store()
    {
        // One operator with an extension, and one account that takes no calls.
        Logins["demo.operator"] = ("operator-pass-1", Demo.Me);
        Logins["demo.manager"] = ("manager-pass-1", new MemberInfo { Id = "u-900", Name = "Kamola Aliyeva", Role = "manager", Ext = "" });
        Status[Demo.Me.Id] = Demo.Status;
        // The contact cards' history joins the stores it belongs in.
        foreach (var (contactId, acts) in Demo.Activity)
            foreach (var a in acts)
            {
                if (a.Call is { } c) { c.ContactId = contactId; c.ContactName = Demo.Contacts.First(x => x.Id == contactId).Name; Demo.Calls.Add(c); }
                if (a.Note is { } n) { n.ContactId = contactId; Notes.Add(n); }
            }
        foreach (var t in Demo.Tasks.Where(t => t.Kind == "callback"))
            Notify(Demo.Me.Id, t.Title, t.ContactName.Length > 0 ? t.ContactName : t.ContactPhone ?? "", t.CreatedAt);
    }

    public static DateTimeOffset Now => Clock.UtcNow();

    public string NextId(string prefix) => prefix + "-" + Interlocked.Increment(ref _seq);

    public MemberInfo? UserOf(string authorization)
    {
        lock (Gate)
            return authorization.StartsWith("Bearer ") && Tokens.TryGetValue(authorization[7..], out var m) ? m : null;
    }

    public string Issue(MemberInfo member)
    {
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
        Tokens[token] = member;
        return token;
    }

    public static MemberInfo Me(HttpContext ctx) => (MemberInfo)ctx.Items["user"]!;

    public OperatorDto? OperatorOf(MemberInfo m) => Demo.Operators.FirstOrDefault(o => o.UserId == m.Id);

    /// <summary>The calls an operator handled, newest first.</summary>
    public IEnumerable<CallDto> CallsOf(OperatorDto? o) =>
        Demo.Calls.Where(c => o != null && c.OperatorId == o.Id).OrderByDescending(c => c.StartedAt);

    public ContactDto? Contact(string? id) => Demo.Contacts.FirstOrDefault(c => c.Id == id);

    public void Notify(string userId, string title, string body, DateTimeOffset at) =>
        Notifications.Add(new(NextId("nt"), userId, new NotificationDto { Title = title, Body = body, UpdatedAt = at }));

    /// <summary>A coach event; it wakes every long poll that waits.</summary>
    public void Raise(string userId, string kind, CoachEventDetail detail)
    {
        Events.Add(new(Events.Count + 1, userId, kind, detail));
        var woken = _changed;
        _changed = new(TaskCreationOptions.RunContinuationsAsynchronously);
        woken.TrySetResult();
    }

    /// <summary>Completes at the next coach event.</summary>
    public Task NextEvent => _changed.Task;

    public static IResult Ok(object value) => Results.Json(value, ApiClient.Json);

    public static IResult Fail(int status, string code, string message) =>
        Results.Json(new ApiErrorDto { Code = code, Message = message }, ApiClient.Json, statusCode: status);
}
