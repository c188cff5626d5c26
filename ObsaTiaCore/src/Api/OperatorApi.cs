/*
 * Wraps ApiClient with one method per server operation of the operator app, turning arguments into
 * a path, a query string or a JSON body and returning the typed result ApiClient parses.
 * Caller-supplied ids and free text go through Q so each stays one path segment or query value.
 * Status reads and writes try the newer endpoint first and, after the first 404, use the legacy
 * softphone endpoints for the rest of the instance's life through StatusFallback. WrapUpAsync
 * prefers a single server wrap-up call and otherwise rebuilds it from the note, task and deal
 * methods in a fixed order.
 */
using System.Net.Http;
using System.Text.Json;
using ObsaTia.Core.Logic;

namespace ObsaTia.Core.Api;

public sealed class OperatorApi
{
    /// <summary>
    /// Every request goes through this one client, and Client hands out the same instance to
    /// callers.
    /// </summary>
    private readonly ApiClient _c;
    public System.Threading.Tasks.Task<CoachResults> CoachMeAsync(System.Threading.CancellationToken ct = default) => _c.GetAsync<CoachResults>("/api/coach/me", ct);
    public System.Threading.Tasks.Task<CoachEvents> CoachEventsAsync(long after, int wait = 25, System.Threading.CancellationToken ct = default) => _c.GetAsync<CoachEvents>($"/api/coach/events?after={after}&wait={wait}", ct);
    /// <summary>
    /// Both values are escaped; with the defaults the query is period=week&amp;metric=conversions.
    /// </summary>
    public System.Threading.Tasks.Task<CoachLeaderboard> LeaderboardAsync(string period = "week", string metric = "conversions", System.Threading.CancellationToken ct = default) => _c.GetAsync<CoachLeaderboard>("/api/coach/leaderboard?period=" + Q(period) + "&metric=" + Q(metric), ct);
    public System.Threading.Tasks.Task<CoachBriefState> BriefAsync(System.Threading.CancellationToken ct = default) => _c.GetAsync<CoachBriefState>("/api/coach/brief", ct);
    /// <summary>
    /// Posts an empty JSON object to the same path that BriefAsync reads; the reply is left untyped
    /// as object.
    /// </summary>
    public System.Threading.Tasks.Task<object> RequestBriefAsync(System.Threading.CancellationToken ct = default) => _c.PostAsync<object>("/api/coach/brief", new { }, ct);
    public System.Threading.Tasks.Task<PracticeState> PracticeStateAsync(System.Threading.CancellationToken ct = default) => _c.GetAsync<PracticeState>("/api/coach/practice", ct);
    /// <summary>
    /// The anonymous object serializes scenario and language as the body's two members.
    /// </summary>
    public System.Threading.Tasks.Task<PracticeStartDto> StartPracticeAsync(string scenario, string language, System.Threading.CancellationToken ct = default) => _c.PostAsync<PracticeStartDto>("/api/coach/practice", new { scenario, language }, ct);
    public System.Threading.Tasks.Task<PracticeSessionDto> PracticeAsync(string id, System.Threading.CancellationToken ct = default) => _c.GetAsync<PracticeSessionDto>("/api/coach/practice/" + Q(id), ct);
    /// <summary>
    /// Only conversationId travels in the body; the session is named by the escaped id in the path.
    /// </summary>
    public System.Threading.Tasks.Task<PracticeSessionDto> EndPracticeAsync(string id, string? conversationId, System.Threading.CancellationToken ct = default) => _c.PostAsync<PracticeSessionDto>("/api/coach/practice/" + Q(id) + "/end", new { conversationId }, ct);
    public System.Threading.Tasks.Task<NotificationList> NotificationsAsync(int limit = 30, System.Threading.CancellationToken ct = default) => _c.GetAsync<NotificationList>($"/api/notifications?limit={limit}&lang={L.Lang}", ct);
    public System.Threading.Tasks.Task<NotificationUnread> UnreadAsync(System.Threading.CancellationToken ct = default) => _c.GetAsync<NotificationUnread>("/api/notifications/unread", ct);
    /// <summary>
    /// A null ids sends {all = true}, while any non-null sequence, even an empty one, sends {ids}
    /// instead; the cast to object gives the two anonymous types of the conditional a common type.
    /// </summary>
    public System.Threading.Tasks.Task<NotificationUnread> ReadNotificationsAsync(System.Collections.Generic.IEnumerable<string>? ids = null, System.Threading.CancellationToken ct = default) => _c.PostAsync<NotificationUnread>("/api/notifications/read", ids != null ? (object)new { ids } : new { all = true }, ct);
    public OperatorApi(ApiClient client) { _c = client; }
    public ApiClient Client => _c;

    /// <summary>
    /// Percent-encodes a value with Uri.EscapeDataString, so a b/c becomes a%20b%2Fc and stays one
    /// segment or value.
    /// </summary>
    static string Q(string s) => System.Uri.EscapeDataString(s);
    /// <summary>
    /// Reduces a time to a calendar date after passing it through Text.Fmt.Local; the invariant
    /// culture keeps the yyyy-MM-dd digits and dashes fixed whatever the UI culture, and the time
    /// of day is dropped.
    /// </summary>
    static string Day(System.DateTimeOffset t) => Text.Fmt.Local(t).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

    public System.Threading.Tasks.Task<SessionResponse> SignInAsync(SessionRequest req, System.Threading.CancellationToken ct = default) => _c.PostAsync<SessionResponse>("/api/desktop/session", req, ct);
    /// <summary>
    /// Sends DELETE on the session path with no body and returns no parsed result.
    /// </summary>
    public System.Threading.Tasks.Task SignOutAsync(System.Threading.CancellationToken ct = default) => _c.SendAsync(System.Net.Http.HttpMethod.Delete, "/api/desktop/session", null, ct);
    public System.Threading.Tasks.Task<DesktopConfigDto> DesktopConfigAsync(System.Threading.CancellationToken ct = default) => _c.GetAsync<DesktopConfigDto>("/api/softphone/desktop-config", ct);

    // status — new /api/operator/status with a fallback to legacy /api/softphone.
    public bool StatusFallback { get; private set; }
    /// <summary>
    /// Reads from the newer endpoint until a 404 turns on StatusFallback, then from the legacy
    /// softphone endpoint, which carries only a paused flag.
    /// </summary>
    public async System.Threading.Tasks.Task<StatusDto> GetStatusAsync(System.Threading.CancellationToken ct = default)
    {
        if (!StatusFallback)
        {
            try
            {
                // Any ApiException other than not-found, and any other exception, passes to the
                // caller without touching the fallback.
                return await _c.GetAsync<StatusDto>("/api/operator/status", ct).ConfigureAwait(false);
            }
            catch (ApiException ex) when (ex.NotFound)
            {
                // StatusFallback is only ever set to true, here and in SetStatusAsync, so one 404
                // routes every later read and write of this instance to the legacy endpoints.
                StatusFallback = true;
            }
        }
        var legacy = await _c.GetAsync<SoftphoneLegacy>("/api/softphone", ct).ConfigureAwait(false);
        // The legacy answer maps Paused true to break and false to available; Reason and Since
        // stay unset.
        return new StatusDto { Status = legacy.Paused ? "break" : "available" };
    }

    public async System.Threading.Tasks.Task<StatusDto> SetStatusAsync(OperatorStatus status, string? reason, System.Threading.CancellationToken ct = default)
    {
        // The reason is kept only for Break; Available with a reason, for example, still sends
        // null.
        var body = new StatusDto { Status = StatusText.Api(status), Reason = status == OperatorStatus.Break ? reason : null };
        if (!StatusFallback)
        {
            try
            {
                // As in GetStatusAsync, a 404 falls through to the legacy write and other failures
                // reach the caller.
                return await _c.PutAsync<StatusDto>("/api/operator/status", body, ct).ConfigureAwait(false);
            }
            catch (ApiException ex) when (ex.NotFound)
            {
                StatusFallback = true;
            }
        }
        // Legacy has only paused, so every status other than Available, Break included, is sent as
        // paused = true; the parsed reply is discarded.
        await _c.PutAsync<SoftphoneLegacy>("/api/softphone/status", new { paused = status != OperatorStatus.Available }, ct).ConfigureAwait(false);
        // Since is stamped from the local clock in UTC because the legacy call returns no time;
        // Status and Reason echo what was requested.
        return new StatusDto { Status = body.Status, Reason = body.Reason, Since = System.DateTimeOffset.UtcNow };
    }

    /// <summary>
    /// Private shape that maps just the Paused value from legacy responses.
    /// </summary>
    sealed class SoftphoneLegacy { public bool Paused { get; set; } }

    // calls
    public System.Threading.Tasks.Task<System.Collections.Generic.List<CallDto>> CallsAsync(string? operatorId = null, System.DateTimeOffset? from = null, System.DateTimeOffset? to = null, string? status = null, string? q = null, string? contactId = null, int limit = 50, int offset = 0, System.Threading.CancellationToken ct = default)
    {
        // limit and offset are always sent and each filter is appended only when given; with all
        // defaults and q of two spaces the path is /api/calls?limit=50&offset=0 because a blank q
        // is skipped.
        var qs = new System.Collections.Generic.List<string> { "limit=" + limit, "offset=" + offset };
        if (operatorId != null) qs.Add("operatorId=" + Q(operatorId));
        // from and to are sent as dates only, via Day, so any time of day in them has no effect on
        // the query.
        if (from.HasValue) qs.Add("from=" + Day(from.Value));
        if (to.HasValue) qs.Add("to=" + Day(to.Value));
        if (status != null) qs.Add("status=" + status);
        if (!string.IsNullOrWhiteSpace(q)) qs.Add("q=" + Q(q));
        if (contactId != null) qs.Add("contactId=" + Q(contactId));
        return _c.GetAsync<System.Collections.Generic.List<CallDto>>("/api/calls?" + string.Join("&", qs), ct);
    }
    public System.Threading.Tasks.Task<System.Collections.Generic.List<CallDto>> MyCallsAsync(int limit = 20, System.Threading.CancellationToken ct = default) => _c.GetAsync<System.Collections.Generic.List<CallDto>>($"/api/operator/calls?limit={limit}", ct);
    public System.Threading.Tasks.Task<CallDto> CallAsync(string id, System.Threading.CancellationToken ct = default) => _c.GetAsync<CallDto>("/api/calls/" + Q(id), ct);
    /// <summary>
    /// Returns the recording's raw bytes via GetBytesAsync; escaping keeps a name containing /
    /// inside one path segment.
    /// </summary>
    public System.Threading.Tasks.Task<byte[]> RecordingAsync(string name, System.Threading.CancellationToken ct = default) => _c.GetBytesAsync("/api/recordings/" + Q(name), ct);

    // contacts / tasks / deals
    public System.Threading.Tasks.Task<ContactPage> ContactsAsync(string? q, int limit = 50, int offset = 0, System.Threading.CancellationToken ct = default)
        => _c.GetAsync<ContactPage>($"/api/contacts?limit={limit}&offset={offset}" + (string.IsNullOrWhiteSpace(q) ? "" : "&q=" + Q(q)), ct);
    public System.Threading.Tasks.Task<ContactDto> ContactAsync(string id, System.Threading.CancellationToken ct = default) => _c.GetAsync<ContactDto>("/api/contacts/" + Q(id), ct);
    public System.Threading.Tasks.Task<ContactDto> CreateContactAsync(ContactInput input, System.Threading.CancellationToken ct = default) => _c.PostAsync<ContactDto>("/api/contacts", input, ct);
    public System.Threading.Tasks.Task<System.Collections.Generic.List<ActivityDto>> ActivityAsync(string contactId, int limit = 40, System.Threading.CancellationToken ct = default) => _c.GetAsync<System.Collections.Generic.List<ActivityDto>>($"/api/contacts/{Q(contactId)}/activity?limit={limit}", ct);
    public System.Threading.Tasks.Task<NoteDto> AddNoteAsync(string contactId, string body, System.Threading.CancellationToken ct = default) => _c.PostAsync<NoteDto>("/api/contacts/" + Q(contactId) + "/notes", new { body }, ct);
    /// <summary>
    /// Always asks for open tasks; mine adds mine=true and kind is appended when non-null, so
    /// TasksAsync() requests /api/tasks?status=open.
    /// </summary>
    public System.Threading.Tasks.Task<System.Collections.Generic.List<TaskDto>> TasksAsync(string? kind = null, bool mine = false, System.Threading.CancellationToken ct = default)
        => _c.GetAsync<System.Collections.Generic.List<TaskDto>>("/api/tasks?status=open" + (mine ? "&mine=true" : "") + (kind != null ? "&kind=" + kind : ""), ct);
    public System.Threading.Tasks.Task<TaskDto> CreateTaskAsync(TaskInput t, System.Threading.CancellationToken ct = default) => _c.PostAsync<TaskDto>("/api/tasks", t, ct);
    /// <summary>
    /// Completes the task by sending PATCH with {complete = true} to its path.
    /// </summary>
    public System.Threading.Tasks.Task<TaskDto> CompleteTaskAsync(string id, System.Threading.CancellationToken ct = default) => _c.PatchAsync<TaskDto>("/api/tasks/" + Q(id), new { complete = true }, ct);
    /// <summary>
    /// A null status interpolates as empty, giving status=&amp;limit=100; the contact filter goes
    /// out under the name contact, and mine adds mine=true.
    /// </summary>
    public System.Threading.Tasks.Task<System.Collections.Generic.List<DealDto>> DealsAsync(string? contactId = null, string? status = "open", bool mine = false, int limit = 100, System.Threading.CancellationToken ct = default)
        => _c.GetAsync<System.Collections.Generic.List<DealDto>>($"/api/deals?status={status}&limit={limit}" + (contactId != null ? "&contact=" + Q(contactId) : "") + (mine ? "&mine=true" : ""), ct);
    /// <summary>
    /// The patch carries only StageId, in a DealPatch.
    /// </summary>
    public System.Threading.Tasks.Task<DealDto> MoveDealAsync(string dealId, string stageId, System.Threading.CancellationToken ct = default) => _c.PatchAsync<DealDto>("/api/deals/" + Q(dealId), new DealPatch { StageId = stageId }, ct);
    public System.Threading.Tasks.Task<System.Collections.Generic.List<PipelineDto>> PipelinesAsync(System.Threading.CancellationToken ct = default) => _c.GetAsync<System.Collections.Generic.List<PipelineDto>>("/api/pipelines", ct);
    public System.Threading.Tasks.Task<System.Collections.Generic.List<ConversationDto>> ConversationsAsync(string contactId, System.Threading.CancellationToken ct = default) => _c.GetAsync<System.Collections.Generic.List<ConversationDto>>("/api/contacts/" + Q(contactId) + "/conversations", ct);
    public System.Threading.Tasks.Task<System.Collections.Generic.List<OperatorDto>> OperatorsAsync(System.Threading.CancellationToken ct = default) => _c.GetAsync<System.Collections.Generic.List<OperatorDto>>("/api/operators", ct);
    public System.Threading.Tasks.Task<CampaignList> CampaignsAsync(System.Threading.CancellationToken ct = default) => _c.GetAsync<CampaignList>("/api/campaigns", ct);

    // wrap-up → call record + note + task + stage move
    public async System.Threading.Tasks.Task WrapUpAsync(string? callId, WrapupRequest w, string? contactId, string? dealId, System.Threading.CancellationToken ct = default)
    {
        // With a call id, a single wrap-up post is tried first, and success returns at once,
        // skipping the note, task and stage steps below.
        if (callId != null)
        {
            // A 404 whose code is not not_found_call falls through to the steps below; a 404 coded
            // not_found_call and every other failure reach the caller.
            try { await _c.PostAsync<object>("/api/calls/" + Q(callId) + "/wrapup", w, ct).ConfigureAwait(false); return; }
            catch (ApiException ex) when (ex.NotFound && ex.Code != "not_found_call") { /* API lacks wrap-up → fall through to activity note */ }
        }
        // Without a contact no note is written; the text from NoteFor is posted only when
        // non-empty.
        if (contactId != null)
        {
            var note = WrapUpText.NoteFor(w);
            if (note.Length > 0) await AddNoteAsync(contactId, note, ct).ConfigureAwait(false);
        }
        // The task is created even without a contact, in which case ContactId is null.
        if (w.Task != null)
            await CreateTaskAsync(new TaskInput { Title = w.Task.Title, DueAt = w.Task.DueAt, ContactId = contactId }, ct).ConfigureAwait(false);
        // The stage move needs both a target stage and a deal; the steps run in sequence, so a
        // failing note or task stops the ones after it.
        if (w.DealStageId != null && dealId != null)
            await MoveDealAsync(dealId, w.DealStageId, ct).ConfigureAwait(false);
    }
}
