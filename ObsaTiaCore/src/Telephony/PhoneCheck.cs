using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using ObsaTia.Core.Api;
using ObsaTia.Core.Infra;

namespace ObsaTia.Core.Telephony;

/// <summary>Options for one <see cref="PhoneCheck"/> run.</summary>
public sealed class PhoneCheckOptions
{
    /// <summary>Number to call once registration is confirmed. Null or blank only registers and stops there.</summary>
    public string? Dial { get; init; }

    /// <summary>How long to wait for registration. The outcome is then reported as it stands.</summary>
    public TimeSpan RegisterTimeout { get; init; } = TimeSpan.FromSeconds(20);

    /// <summary>How long to wait for the call to be answered once it is placed.</summary>
    public TimeSpan ConnectTimeout { get; init; } = TimeSpan.FromSeconds(40);

    /// <summary>
    /// How long to stay on the call once it is connected, before hanging up. The check hangs up on its own:
    /// nobody is at the keyboard, so it cannot wait for a human to do it.
    /// </summary>
    public TimeSpan Talk { get; init; } = TimeSpan.FromSeconds(3);

    /// <summary>Route audio to a null device so a probe call makes no sound.</summary>
    public bool NullSound { get; init; } = true;
}

/// <summary>One timestamped stage of the check, emitted live so a caller can see how far it got.</summary>
/// <param name="Ms">Milliseconds since the check started.</param>
/// <param name="Step">start | reg | dial | call | answered | ended | hangup | incoming | error | stopped.</param>
/// <param name="Detail">What that step reports.</param>
public sealed record PhoneCheckStep(long Ms, string Step, string Detail);

/// <summary>The outcome of one <see cref="PhoneCheck"/> run.</summary>
public sealed class PhoneCheckResult
{
    /// <summary>
    /// True only when every requested stage succeeded: registered when only registering, and also
    /// answered and hung up cleanly when dialing.
    /// </summary>
    public bool Ok { get; set; }

    /// <summary>Final registration state, as the service names it.</summary>
    public string Reg { get; set; } = "";

    public string RegDetail { get; set; } = "";

    /// <summary>Whether a SIP account registered at all within the timeout.</summary>
    public bool Registered { get; set; }

    /// <summary>Milliseconds from the start of the check until it registered; null when it never did.</summary>
    public long? RegisterMs { get; set; }

    /// <summary>The number as it was dialed. Null when the check only registered.</summary>
    public string? Dialed { get; set; }

    /// <summary>Whether the call was answered. Always false until <see cref="Registered"/> is true.</summary>
    public bool Connected { get; set; }

    /// <summary>Milliseconds from placing the call until it was answered; null when it never was.</summary>
    public long? ConnectMs { get; set; }

    public string? CallId { get; set; }

    /// <summary>Why the call ended, as reported by the phone service.</summary>
    public string? EndReason { get; set; }

    /// <summary>Why the check failed, in one sentence. Null when <see cref="Ok"/> is true.</summary>
    public string? Error { get; set; }

    public long TotalMs { get; set; }

    public List<PhoneCheckStep> Steps { get; set; } = [];

    public string ToJson() => JsonSerializer.Serialize(this, PhoneCheck.Json);
}

/// <summary>
/// Proves the desktop can take a phone call end to end: start SIP, wait for registration, optionally dial a
/// number, find out whether it answers, hold the call briefly, hang up, stop SIP.
/// </summary>
public static class PhoneCheck
{
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>Loads config from a JSON file and runs the check.</summary>
    public static Task<PhoneCheckResult> RunAsync(
        string configJsonPath,
        PhoneCheckOptions? options = null,
        Action<string>? jsonLine = null,
        CancellationToken ct = default)
    {
        DesktopConfigDto? config;
        try
        {
            var json = File.ReadAllText(configJsonPath);
            config = JsonSerializer.Deserialize<DesktopConfigDto>(json, Json);
        }
        catch (Exception ex)
        {
            var failed = new PhoneCheckResult { Error = "config unreadable: " + ex.Message };
            jsonLine?.Invoke(ResultLine(failed));
            return Task.FromResult(failed);
        }

        if (config is null)
        {
            var failed = new PhoneCheckResult { Error = "config is empty" };
            jsonLine?.Invoke(ResultLine(failed));
            return Task.FromResult(failed);
        }

        return RunAsync(config, options, jsonLine, ct);
    }

    /// <summary>Runs the check against a config already in hand.</summary>
    public static Task<PhoneCheckResult> RunAsync(
        DesktopConfigDto config,
        PhoneCheckOptions? options = null,
        Action<string>? jsonLine = null,
        CancellationToken ct = default)
    {
        options ??= new PhoneCheckOptions();

        try { AppPaths.EnsureDataDirs(); } catch { /* the data dir may be read-only under the installed app */ }

        // No ringing, and no device, network or watchdog monitoring: the check ends on its own in a few seconds.
        var phone = new PhoneService(new PhoneServiceOptions
        {
            Ring = false,
            NullSound = options.NullSound,
            WatchDevices = false,
            WatchNetwork = false,
            Watchdog = false,
        });

        return RunAsync(phone, config, options, jsonLine, ct);
    }

    /// <summary>Runs the check against the given phone service.</summary>
    internal static async Task<PhoneCheckResult> RunAsync(
        IPhone phone,
        DesktopConfigDto? config,
        PhoneCheckOptions options,
        Action<string>? jsonLine,
        CancellationToken ct)
    {
        // A blank Dial is stored as null, which is what selects the register-only path below.
        var r = new PhoneCheckResult { Dialed = string.IsNullOrWhiteSpace(options.Dial) ? null : options.Dial!.Trim() };
        var sw = Stopwatch.StartNew();
        // Guards the result and shared locals, because snapshot and event callbacks arrive on
        // service threads while this method reads them.
        var gate = new object();

        // Registration and the call settle on service worker tasks; the snapshot and event callbacks are
        // where they become visible. The check must decide by state transition, never by "current status
        // is X", because the status the service shows between Connecting and the first answer is often
        // still the previous one.
        var registered = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var connected = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var ended = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        // Set just before dialing so ConnectMs counts from the dial, not from the start of the
        // check.
        var dialAt = 0L;
        // Zero means no outbound call has been matched yet.
        var lineId = 0;
        var lastReg = PhoneReg.Starting;           // the service always starts registration in Starting
        // The engine shows NoAccount from its start until the config is applied; only a NoAccount
        // after an account was tried is an outcome.
        var tried = false;
        CallState? lastState = null;

        void Step(string step, string detail)
        {
            var s = new PhoneCheckStep(sw.ElapsedMilliseconds, step, detail);
            lock (gate) r.Steps.Add(s);
            Log.Info($"phone-check: {s.Ms} ms {step} {detail}");
            try { jsonLine?.Invoke(JsonSerializer.Serialize(s, Json)); } catch { /* never fail the check on reporting */ }
        }

        void OnSnapshot(PhoneSnapshot s)
        {
            lock (gate)
            {
                // A change in detail alone also records a step, so a new error text under the same
                // state is not lost.
                if (s.Reg != lastReg || s.Detail != r.RegDetail)
                {
                    lastReg = s.Reg;
                    r.Reg = s.Reg.ToString();
                    r.RegDetail = s.Detail;
                    Step("reg", (s.Reg + " " + s.Detail).Trim());
                }

                // The first Registered snapshot fixes RegisterMs; later ones do not move it.
                if (s.Reg == PhoneReg.Registered && !r.Registered)
                {
                    r.Registered = true;
                    r.RegisterMs = sw.ElapsedMilliseconds;
                    registered.TrySetResult(true);
                }
                else if (s.Reg == PhoneReg.Failed || (s.Reg == PhoneReg.NoAccount && tried))
                {
                    // Failed, and NoAccount once an account was tried, end the wait at once instead
                    // of running out the whole timeout.
                    registered.TrySetResult(false);
                }
                tried |= s.Reg == PhoneReg.Registering;

                // Until the call is identified, the first outbound call is taken as ours; after
                // that it is tracked by its line only.
                PhoneCall? call = lineId != 0
                    ? s.Calls.FirstOrDefault(c => c.LineId == lineId)
                    : s.Calls.FirstOrDefault(c => !c.Inbound);

                if (call is not null)
                {
                    lineId = call.LineId;
                    if (call.CallId is not null) r.CallId = call.CallId;
                    if (call.State != lastState)
                    {
                        lastState = call.State;
                        Step("call", call.State.ToString());
                    }
                }
            }
        }

        void OnEvent(PhoneEvent e)
        {
            switch (e.Kind)
            {
                case PhoneEventKind.Answered:
                    // Inbound calls are ignored, so only the call this check placed can mark it
                    // connected.
                    if (e.Call is { Inbound: false })
                    {
                        lock (gate)
                        {
                            lineId = e.Call.LineId;
                            r.Connected = true;
                            r.ConnectMs = sw.ElapsedMilliseconds - dialAt;
                            if (e.Call.CallId is not null) r.CallId = e.Call.CallId;
                        }
                        Step("answered", e.Call.CallId ?? "");
                        connected.TrySetResult(true);
                    }
                    break;

                case PhoneEventKind.Ended:
                    if (e.Call is { Inbound: false })
                    {
                        lock (gate) r.EndReason = e.Message;
                        Step("ended", e.Message);
                        // An end before an answer releases the connect wait at once with false
                        // instead of waiting out the timeout.
                        connected.TrySetResult(false);
                        ended.TrySetResult(true);
                    }
                    break;

                case PhoneEventKind.Incoming:
                    // There is nothing to take a call with during an automated check, and an unanswered
                    // inbound call rings into the void. Say no.
                    Step("incoming", e.Call?.Number + (e.Call?.CallId is not null ? " call=" + e.Call.CallId : ""));
                    // Declined at once; the check has no one and no audio to answer it with.
                    if (e.Call is not null) phone.Decline(e.Call.LineId);
                    break;

                case PhoneEventKind.Error:
                    Step("error", e.Message);
                    break;
            }
        }

        // Subscribed before Apply and Start so the first registration snapshot is not missed.
        phone.Changed += OnSnapshot;
        phone.Event += OnEvent;

        PhoneCheckResult? done = null;
        try
        {
            Step("start", $"{config?.AuthUser}@{config?.SipHost}:{config?.Port} {config?.Transport} srtp={config?.Srtp} v{AppInfo.Version}");

            phone.Apply(config);
            phone.Start();

            // The second test covers registration landing just as the timeout wins the race.
            if (!await Within(registered.Task, options.RegisterTimeout, ct) && !r.Registered)
            {
                lock (gate) r.Error = $"not registered after {sw.ElapsedMilliseconds} ms: {r.Reg} {r.RegDetail}".Trim();
                done = r;
            }
            else if (r.Dialed is null)
            {
                r.Ok = true;
                done = r;
            }
            else
            {
                dialAt = sw.ElapsedMilliseconds;
                Step("dial", r.Dialed);
                phone.Dial(r.Dialed);

                if (!await Within(connected.Task, options.ConnectTimeout, ct))
                {
                    // A recorded end reason means the far side ended the call; without one it
                    // simply rang out.
                    lock (gate) r.Error = r.EndReason is null
                        ? $"not answered within {options.ConnectTimeout.TotalSeconds:0} s"
                        : $"call ended before it was answered: {r.EndReason}";

                    // It may still be ringing: hang up so the check never leaves a call behind it.
                    if (!ended.Task.IsCompleted)
                    {
                        Step("hangup", "not answered");
                        // Without a matched line the service's current call is hung up instead.
                        if (lineId != 0) phone.Hangup(lineId);
                        else phone.HangupCurrent();

                        // Not cancellable: the wait for the end still happens after cancellation
                        // so no call is left open.
                        await Within(ended.Task, TimeSpan.FromSeconds(5), CancellationToken.None);
                    }
                    done = r;
                }
                else
                {
                    // Cancelling cuts the talk time short but still falls through to hang up.
                    try { await Task.Delay(options.Talk, ct); } catch (OperationCanceledException) { /* still hang up */ }

                    if (!ended.Task.IsCompleted)
                    {
                        Step("hangup", "");
                        phone.Hangup(lineId);
                        if (!await Within(ended.Task, TimeSpan.FromSeconds(5), CancellationToken.None))
                            lock (gate) r.Error = "the call did not end after hanging up";
                    }

                    // Error may have been set by the hang-up wait above, which then turns a
                    // connected call into a failure.
                    lock (gate) r.Ok = r.Registered && r.Connected && r.Error is null;
                    done = r;
                }
            }
        }
        catch (Exception ex)
        {
            lock (gate) r.Error = ex.GetType().Name + ": " + ex.Message;
            done = r;
        }
        finally
        {
            phone.Changed -= OnSnapshot;
            phone.Event -= OnEvent;

            // Disposed off this context because stopping SIP can block; a failure is reported as a
            // step, not thrown.
            try { await Task.Run(phone.Dispose); }
            catch (Exception ex) { Step("error", "shutdown: " + ex.Message); }

            Step("stopped", "");
            r.TotalMs = sw.ElapsedMilliseconds;

            // Emitted even on failure so a reader of the stream always gets one final result line.
            try { jsonLine?.Invoke(ResultLine(r)); } catch { }
        }

        return done!;
    }

    /// <summary>The final result as one stdout line, tagged so a parent reading a combined stream can pick it out.</summary>
    private static string ResultLine(PhoneCheckResult r)
    {
        // "step":"result" goes first so the result line can be told apart from the step lines.
        var body = JsonSerializer.Serialize(r, Json);
        // Cuts the opening brace from the serialized object and puts the tag in its place; for
        // example {"ok":true} becomes {"step":"result","ok":true}.
        return "{\"step\":\"result\"," + body[1..];
    }

    private static async Task<bool> Within(Task<bool> task, TimeSpan timeout, CancellationToken ct)
    {
        try
        {
            var first = await Task.WhenAny(task, Task.Delay(timeout, ct));
            // A task that finished with false counts the same as a timeout.
            return first == task && task.Result;
        }
        catch (OperationCanceledException) { return false; }
    }
}
