using System.Security.Cryptography;
using ObsaTia.Core.Api;
using ObsaTia.Core.Infra;
using ObsaTia.Core.Logic;
using ObsaTia.Core.Telephony;
using ObsaTia.Core.Text;
using OperatorStatus = ObsaTia.Core.Logic.OperatorStatus;

namespace ObsaTia.Core.Session;

/// <summary>
/// The live workspace: who is signed in, the phone, and the periodic refreshes
/// (team ~10s, hot lists ~45s, unread ~30s). State updates
/// arrive on <paramref name="post"/>'s context; the frontend subscribes to
/// <see cref="Changed"/> / <see cref="Celebrate"/> / <see cref="SignedOut"/>.
/// </summary>
public sealed class Workspace : IDisposable
{
    private readonly OperatorApi _api;
    private readonly ITokenStore _tokens;
    private readonly Action<System.Action> _post;
    private readonly AppSettings _settings;
    /// <summary>
    /// Last coach event id already consumed; 0 means none yet, and the first successful refresh
    /// seeds it from the coach summary so the event loop does not replay history.
    /// </summary>
    private long _lastEvent;
    private CancellationTokenSource _cts = new();
    /// <summary>
    /// Capacity one: guards RefreshAsync only, so the team and unread loops can still run alongside
    /// a full refresh.
    /// </summary>
    private readonly SemaphoreSlim _refresh = new(1, 1);

    public MemberInfo Me { get; private set; } = new();
    public CompanyInfo Company { get; private set; } = new();
    public StatusDto Status { get; private set; } = new() { Status = "available" };
    public List<OperatorDto> Team { get; private set; } = [];
    public List<CallDto> MyCalls { get; private set; } = [];
    public List<TaskDto> Tasks { get; private set; } = [];
    public List<CampaignDto> Campaigns { get; private set; } = [];
    public List<PipelineDto> Pipelines { get; private set; } = [];

    public event System.Action? Changed;
    public event System.Action? TeamChanged;
    public event System.Action<CoachEvent>? Celebrate;
    public event System.Action<int>? UnreadChanged;
    public event System.Action<string?>? SignedOut;
    public event System.Action? StatusChanged;
    public Workspace(OperatorApi api, ITokenStore tokens, IPhone phone, AppSettings settings, System.Action<System.Action> post)
    {
        _api = api;
        _tokens = tokens;
        Phone = phone;
        _settings = settings;
        _post = post;
        // A 401 anywhere (expired/revoked token) signs out cleanly — the next
        // launch then shows the sign-in form instead of requests failing forever.
        _api.Client.Unauthorized += () => _post(() => { if (SignedIn) SignOutLocal("401"); });
    }

    public OperatorApi Api => _api;
    public IPhone Phone { get; }
    public bool SignedIn => _api.Client.Token is not null;
    public OperatorStatus StatusKind => StatusText.Parse(Status.Status);
    public DesktopConfigDto? PhoneConfig { get; private set; }
    public CoachResults? Coach { get; private set; }
    public CoachLeaderboard? Leaderboard { get; private set; }
    public CoachBriefState? Brief { get; private set; }
    public int Unread { get; private set; }
    public DateTimeOffset? LoadedAt { get; private set; }
    public string? LastError { get; private set; }
    /// <summary>This member's operator row id ("" if not on a team).</summary>
    public string MyOperatorId =>
        Team.FirstOrDefault(o => o.UserId == Me.Id)?.Id ?? "";
    /// <summary>"who handles a lead" map: operator row id first, then bare user id → name.</summary>
    public IReadOnlyDictionary<string, string> OperatorNames =>
        Team.GroupBy(o => o.Id).ToDictionary(g => g.Key, g => g.First().Name)
            .Concat(Team.Where(o => o.UserId.Length > 0).GroupBy(o => o.UserId)
                .Select(g => new KeyValuePair<string, string>(g.Key, g.First().Name)))
            .GroupBy(kv => kv.Key).ToDictionary(g => g.Key, g => g.First().Value);

    // ---- session lifecycle ---------------------------------------------------

    /// <summary>Restore the cached session; true when there is one to resume.</summary>
    public bool Resume()
    {
        // No cached session leaves the token unset, so SignedIn stays false and the caller shows
        // the sign-in form.
        var cached = _tokens.Load();
        if (cached is null) return false;
        _api.Client.Token = cached.Value.Token;
        Me = cached.Value.Member;
        Company = cached.Value.Company;
        Log.Info($"session: resumed {Me.Name} ({Company.Name})");
        return true;
    }

    public async Task SignInAsync(string login, string password, bool remember, CancellationToken ct = default)
    {
        var session = await _api.SignInAsync(new SessionRequest
        {
            Login = login.Trim(),
            Password = password,
            Device = new DeviceInfo
            {
                Name = Environment.MachineName,
                Os = Environment.OSVersion.VersionString,
                AppVersion = AppInfo.Version,
            },
        }, ct).ConfigureAwait(false);
        // Checked before the token is stored, so a rejected account leaves no session behind and
        // nothing is saved even with remember set.
        if (string.IsNullOrEmpty(session.Member.Ext))
        {
            // The server refuses non-operators for agent/desktop clients too —
            // surface it instead of launching a workspace that then fails.
            throw new ApiException(403, "not_operator", L.T("signin.notOperator"));
        }
        _api.Client.Token = session.Token;
        Me = session.Member;
        Company = session.Company;
        // Without remember the token lives only in memory; the next Resume finds nothing and asks
        // for sign-in again.
        if (remember) _tokens.Save(session.Token, session.Member, session.Company);
        Log.Info($"session: signed in {Me.Name} ({Company.Name})");
    }

    public async Task SignOutAsync()
    {
        // A failed server sign-out is only logged; local state is still wiped so the operator is
        // never stuck signed in.
        try { await _api.SignOutAsync().ConfigureAwait(false); }
        catch (Exception e) { Log.Warn("sign out: " + e.Message); }
        // Posted so the wipe and the SignedOut event run on the same context as every other state
        // update.
        _post(() => SignOutLocal("user"));
    }

    private void SignOutLocal(string why)
    {
        Log.Info("session: signed out (" + why + ")");
        Stop();                       // halt refreshes before wiping state
        Phone.Apply(null);            // unregister + hang up
        _tokens.Clear();
        _api.Client.Token = null;
        Me = new MemberInfo();
        Company = new CompanyInfo();
        SignedOut?.Invoke(why);
    }

    /// <summary>Start the periodic refreshes (and the phone, once config arrives).</summary>
    public void Start()
    {
        // Cancels any previous run first, so calling Start twice never leaves two sets of loops
        // polling.
        _cts.Cancel();
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        // Runs off the caller's thread; all state changes come back through _post.
        _ = Task.Run(() => StartAsync(ct));
    }

    public void Stop() => _cts.Cancel();

    private async Task StartAsync(CancellationToken ct)
    {
        // Phone config is loaded before the status so that SetEnabled below acts on a configured
        // phone.
        await LoadPhoneAsync(ct).ConfigureAwait(false);
        try
        {
            var st = await _api.GetStatusAsync(ct).ConfigureAwait(false);
            _post(() =>
            {
                Status = st;
                Phone.SetEnabled(StatusText.PhoneOn(StatusKind));
                TrackShift();
                StatusChanged?.Invoke();
            });
        }
        catch (Exception e) when (!ct.IsCancellationRequested) { Log.Warn("status: " + e.Message); }
        try
        {
            var pipes = await _api.PipelinesAsync(ct).ConfigureAwait(false);
            // Pipelines are fetched once per Start; later refreshes never reload them.
            _post(() => Pipelines = pipes);
        }
        catch (Exception e) { Log.Warn("pipelines: " + e.Message); }
        // One immediate full refresh, then the loops; each loop waits its interval before its
        // first run.
        await RefreshAsync(ct).ConfigureAwait(false);
        _ = Loop(TimeSpan.FromSeconds(10), RefreshTeamAsync, ct);
        _ = Loop(TimeSpan.FromSeconds(45), RefreshAsync, ct);
        _ = Loop(TimeSpan.FromSeconds(30), RefreshUnreadAsync, ct);
        _ = CoachEventsLoop(ct);
    }

    private static async Task Loop(TimeSpan every, Func<CancellationToken, Task> work, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // Delay first: cancellation during the wait ends the loop instead of running work once
            // more.
            try { await Task.Delay(every, ct).ConfigureAwait(false); }
            catch { break; }
            try { await work(ct).ConfigureAwait(false); }
            catch (Exception e) when (!ct.IsCancellationRequested) { Log.Warn("refresh: " + e.Message); }
        }
    }

    // ---- phone ---------------------------------------------------------------

    public async Task LoadPhoneAsync(CancellationToken ct = default)
    {
        try
        {
            var cfg = await _api.DesktopConfigAsync(ct).ConfigureAwait(false);
            PhoneConfig = cfg;
            Log.Info($"phone: config {cfg.AuthUser}@{cfg.SipHost}:{cfg.Port} {cfg.Transport} srtp={cfg.Srtp}");
            Phone.Apply(cfg);
        }
        catch (Exception e) when (!ct.IsCancellationRequested)
        {
            Log.Warn("phone: desktop-config failed: " + e.Message);
            LastError = e.Message;
        }
    }

    /// <summary>Force an immediate refresh (after a status change, pull to refresh).</summary>
    public Task RefreshNowAsync() => RefreshAsync(_cts.Token);

    /// <summary>
    /// A call that finds a refresh already running returns at once rather than queueing, so a UI
    /// pull during a timer refresh is dropped.
    /// </summary>
    private async Task RefreshAsync(CancellationToken ct)
    {
        // One refresh at a time — the timer and the UI pull path must not
        // race each other's responses into the published lists.
        if (!await _refresh.WaitAsync(0, ct).ConfigureAwait(false)) return;
        try
        {
            // Snapshot on this (background) thread; publish on the UI thread.
            async Task<T?> Try<T>(Func<Task<T>> f, string what) where T : class
            {
                try { return await f().ConfigureAwait(false); }
                catch (Exception e) when (!ct.IsCancellationRequested)
                {
                    Log.Warn(what + ": " + e.Message);
                    return null;
                }
            }
            // All eight requests start together; a failed one yields null and keeps its previous
            // value instead of blanking the list.
            var team = Try(() => _api.OperatorsAsync(ct), "operators");
            var calls = Try(() => _api.MyCallsAsync(200, ct), "my calls");
            var tasks = Try(() => _api.TasksAsync(null, true, ct), "tasks");
            var camps = Try(() => _api.CampaignsAsync(ct), "campaigns");
            var coach = Try(() => _api.CoachMeAsync(ct), "coach");
            var board = Try(() => _api.LeaderboardAsync("week", "conversions", ct), "leaderboard");
            var brief = Try(() => _api.BriefAsync(ct), "brief");
            var unread = Try(() => _api.UnreadAsync(ct), "unread");
            await Task.WhenAll(team, calls, tasks, camps, coach, board, brief, unread).ConfigureAwait(false);
            // Seeded before the post: the event loop's first poll starts right after the first
            // refresh and must skip the history.
            if (_lastEvent == 0 && coach.Result is not null) _lastEvent = coach.Result.LastEventId;

            _post(() =>
            {
                if (team.Result is not null) Team = team.Result;
                if (calls.Result is not null) MyCalls = calls.Result;
                // Completed tasks are filtered out here, so Tasks only ever holds open ones.
                if (tasks.Result is not null) Tasks = tasks.Result.Where(t => !t.DoneAt.HasValue).ToList();
                if (camps.Result is not null) Campaigns = camps.Result.Items;
                if (coach.Result is not null) Coach = coach.Result;
                if (board.Result is not null) Leaderboard = board.Result;
                if (brief.Result is not null) Brief = brief.Result;
                if (unread.Result is not null) SetUnread(unread.Result.Unread);
                // Stamped even when every request failed, since the nulls above leave the old data
                // in place.
                LoadedAt = DateTimeOffset.UtcNow;
                Changed?.Invoke();
            });
        }
        // A refresh still in flight when the workspace is disposed finds the semaphore gone.
        finally { try { _refresh.Release(); } catch (ObjectDisposedException) { } }
    }

    private async Task RefreshTeamAsync(CancellationToken ct)
    {
        // Unlike RefreshAsync, a failure here throws to Loop, which logs it; Team keeps its last
        // value.
        var team = await _api.OperatorsAsync(ct).ConfigureAwait(false);
        _post(() =>
        {
            Team = team;
            TeamChanged?.Invoke();
        });
    }

    private async Task RefreshUnreadAsync(CancellationToken ct)
    {
        var u = await _api.UnreadAsync(ct).ConfigureAwait(false);
        _post(() => SetUnread(u.Unread));
    }

    private void SetUnread(int n)
    {
        // Unchanged counts raise no event, so subscribers only hear about real changes.
        if (n == Unread) return;
        var delta = n - Unread;
        Unread = n;
        // Sign carries direction: positive new total when unread rose, negative total when it
        // fell. E.g. 3→5 sends 5, 5→2 sends -2.
        UnreadChanged?.Invoke(delta > 0 ? n : -n);
    }

    private async Task CoachEventsLoop(CancellationToken ct)
    {
        // Seconds to wait after a failure; doubles each time up to 60 (5, 10, 20, 40, 60) and
        // resets on success.
        var backoff = 5;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // No delay on success: the loop calls again straight away, relying on the server
                // call itself to pace it.
                var eventsResult = await _api.CoachEventsAsync(_lastEvent, 25, ct).ConfigureAwait(false);
                backoff = 5;
                // Only advanced when the server reports a position, so an empty batch with 0 keeps
                // the cursor.
                if (eventsResult.Last > 0) _lastEvent = eventsResult.Last;
                foreach (var e in eventsResult.Events.Where(e => e.Mine && e.Celebrate))
                    _post(() => Celebrate?.Invoke(e));
                if (eventsResult.Events.Count > 0)
                    await RefreshAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception e)
            {
                Log.Warn("coach events: " + e.Message);
                try { await Task.Delay(TimeSpan.FromSeconds(backoff), ct).ConfigureAwait(false); }
                catch { break; }
                backoff = Math.Min(60, backoff * 2);
            }
        }
    }

    // ---- derived state -------------------------------------------------------

    /// <summary>The shift card's picture — <see cref="DayBuilder.Build"/> each render.</summary>
    public Day BuildDay(DateTimeOffset now) =>
        DayBuilder.Build(new DayInputs
        {
            MyUserId = Me.Id,
            MyOperatorId = MyOperatorId,
            Coach = Coach,
            Leaderboard = Leaderboard,
            Brief = Brief,
            MyCalls = MyCalls,
            Tasks = Tasks,
            Campaigns = Campaigns,
            Team = Team,
            ShiftStart = ShiftStart(now),
            Now = now,
        });

    /// <summary>
    /// Today's shift start — one source for the card and the streak. The
    /// persisted session marker wins over the in-memory one (an app that came
    /// back on the toggle must keep counting the shift in progress).
    /// </summary>
    public DateTimeOffset ShiftStart(DateTimeOffset now)
    {
        var today = Fmt.TodayStart(now);
        // A marker from an earlier day is ignored and the shift counts from now. E.g. a marker at
        // yesterday 09:00 with now today 10:00 gives today 10:00.
        return _settings.ShiftStart is { } s && s >= today ? s : now;
    }

    /// <summary>
    /// Keep a fresh shift marker while the operator is available, so a restart
    /// mid-shift resumes it (the card stays, the streak keeps counting). The
    /// marker survives across days; <see cref="ShiftStart"/> rolls it to today.
    /// </summary>
    private void TrackShift()
    {
        var now = Clock.UtcNow();
        // Only a missing or stale marker is replaced, so toggling status during the shift keeps
        // the original start.
        if (StatusKind == OperatorStatus.Available &&
            !(_settings.ShiftStart is { } s && s >= Fmt.TodayStart(now)))
        {
            _settings.ShiftStart = now;
            _settings.Save();
        }
    }

    // ---- actions -------------------------------------------------------------

    public async Task SetStatusAsync(OperatorStatus status, string? reason = null)
    {
        var st = await _api.SetStatusAsync(status, reason).ConfigureAwait(false);
        _post(() =>
        {
            Status = st;
            Phone.SetEnabled(StatusText.PhoneOn(StatusKind));
            TrackShift();
            StatusChanged?.Invoke();
        });
    }

    public async Task CompleteTaskAsync(string taskId)
    {
        await _api.CompleteTaskAsync(taskId).ConfigureAwait(false);
        _post(() =>
        {
            // Removed locally after the server accepts it, without waiting for the next refresh.
            Tasks = Tasks.Where(t => t.Id != taskId).ToList();
            Changed?.Invoke();
        });
    }

    public Task<CallerProfile> CallerAsync(string number, CancellationToken ct = default) =>
        CallerProfile.LoadAsync(_api, number, OperatorNames, Pipelines, ct);

    public void Dispose()
    {
        _cts.Cancel();
        _refresh.Dispose();
    }
}
