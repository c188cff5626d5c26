// Stand-in for the operator API server: sign-in and sign-out, the softphone's desktop-config,
// operator status, the team, pipelines, campaigns and notifications.
using ObsaTia.Core.Api;

namespace ObsaTia.Stubs.OperatorApi;

sealed record ReadRequest(bool All, List<string>? Ids);
sealed record SoftphoneStatus(bool Paused);

static class SessionApi
{
    public static void Map(WebApplication app, Store s)
    {
        app.MapPost("/api/desktop/session", (SessionRequest req) =>
        {
            lock (s.Gate)
            {
                if (!s.Logins.TryGetValue(req.Login, out var login) || login.Password != req.Password)
                    return Store.Fail(401, "wrong_credentials", "wrong login or password");
                return Store.Ok(new SessionResponse { Token = s.Issue(login.Member), Member = login.Member, Company = s.Demo.Company });
            }
        });

        app.MapDelete("/api/desktop/session", (HttpContext ctx) =>
        {
            lock (s.Gate) s.Tokens.Remove(ctx.Request.Headers.Authorization.ToString()[7..]);
            return Results.NoContent();
        });

        app.MapGet("/api/softphone/desktop-config", (HttpContext ctx) =>
        {
            var me = Store.Me(ctx);
            if (string.IsNullOrEmpty(me.Ext)) return Store.Fail(403, "not_operator", "this account takes no calls");
            // The PBX is wherever the SipHost setting points: this machine unless told otherwise.
            var host = app.Configuration["SipHost"] ?? "127.0.0.1";
            return Store.Ok(new DesktopConfigDto
            {
                SipHost = host, Port = app.Configuration.GetValue("SipPort", 5061), Transport = "tls", Srtp = "mandatory",
                AuthUser = me.Ext, Password = "s3cret-" + me.Ext, Realm = host, DisplayName = me.Name,
                Extension = me.Ext, UserId = me.Id, Codecs = ["pcma", "pcmu"],
                Recording = new RecordingPolicy { Enabled = true, Notice = true },
                Transfer = new TransferPolicy { Blind = true, Attended = true, QueuePrefix = "q" },
            });
        });

        app.MapGet("/api/operator/status", (HttpContext ctx) =>
        {
            if (app.Configuration.GetValue<bool>("OldServer")) return Results.NotFound();
            lock (s.Gate) return Store.Ok(s.Status.GetValueOrDefault(Store.Me(ctx).Id) ?? new StatusDto());
        });

        app.MapPut("/api/operator/status", (StatusDto req, HttpContext ctx) =>
        {
            if (app.Configuration.GetValue<bool>("OldServer")) return Results.NotFound();
            if (req.Status is not ("available" or "break" or "offline")) return Store.Fail(400, "invalid_status", "unknown status " + req.Status);
            return Store.Ok(SetStatus(s, Store.Me(ctx), req.Status, req.Reason));
        });

        // A server from before /api/operator/status keeps only the softphone's paused flag, over the
        // same stored status: paused is any status but available.
        app.MapGet("/api/softphone", (HttpContext ctx) =>
        {
            if (!app.Configuration.GetValue<bool>("OldServer")) return Results.NotFound();
            lock (s.Gate) return Store.Ok(new SoftphoneStatus(s.Status.GetValueOrDefault(Store.Me(ctx).Id)?.Status != "available"));
        });

        app.MapPut("/api/softphone/status", (SoftphoneStatus req, HttpContext ctx) =>
        {
            if (!app.Configuration.GetValue<bool>("OldServer")) return Results.NotFound();
            SetStatus(s, Store.Me(ctx), req.Paused ? "break" : "available", null);
            return Store.Ok(req);
        });

        app.MapGet("/api/operators", () => { lock (s.Gate) return Store.Ok(s.Demo.Operators); });
        app.MapGet("/api/pipelines", () => { lock (s.Gate) return Store.Ok(s.Demo.Pipelines); });
        app.MapGet("/api/campaigns", () => { lock (s.Gate) return Store.Ok(new CampaignList { Items = s.Demo.Campaigns }); });

        app.MapGet("/api/notifications", (int? limit, HttpContext ctx) =>
        {
            lock (s.Gate)
            {
                var mine = Mine(s, ctx).ToList();
                return Store.Ok(new NotificationList
                {
                    Items = mine.OrderByDescending(n => n.Item.UpdatedAt).Take(limit ?? 30).Select(n => n.Item).ToList(),
                    Unread = mine.Count(n => !n.Item.Read),
                });
            }
        });

        app.MapGet("/api/notifications/unread", (HttpContext ctx) => { lock (s.Gate) return Store.Ok(Unread(Mine(s, ctx))); });

        app.MapPost("/api/notifications/read", (ReadRequest req, HttpContext ctx) =>
        {
            lock (s.Gate)
            {
                foreach (var n in Mine(s, ctx).Where(n => req.All || req.Ids?.Contains(n.Id) == true))
                    n.Item.Read = true;
                return Store.Ok(Unread(Mine(s, ctx)));
            }
        });
    }

    static StatusDto SetStatus(Store s, MemberInfo me, string status, string? reason)
    {
        var st = new StatusDto { Status = status, Reason = status == "break" ? reason : null, Since = Store.Now };
        lock (s.Gate)
        {
            s.Status[me.Id] = st;
            if (s.OperatorOf(me) is { } o)
            {
                o.Status = st.Status;
                o.Paused = st.Status == "break";
                o.Online = st.Status != "offline";
            }
        }
        return st;
    }

    static IEnumerable<StoredNotification> Mine(Store s, HttpContext ctx) =>
        s.Notifications.Where(n => n.UserId == Store.Me(ctx).Id);

    static NotificationUnread Unread(IEnumerable<StoredNotification> mine) => new()
    {
        Unread = mine.Count(n => !n.Item.Read),
        Latest = mine.Max(n => n.Item.UpdatedAt),
    };
}
