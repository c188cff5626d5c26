/*
 * Drives PhoneService end to end against FarEnd, an in-process far side that rings, answers, hangs
 * up and accepts or refuses transfers, with no sound card. Each test owns a fresh PhoneService,
 * collects its events under a lock and disposes the service afterwards. FarEnd's call list is
 * shared across tests, so _before marks where this test's calls begin. Until polls a probe every
 * 10 ms for up to 500 tries and fails with the probe's text. Register, Talking and Ringing bring
 * the phone into the usual starting states that the tests then act on.
 */
using System.Runtime.CompilerServices;
using ObsaTia.Core.Api;
using ObsaTia.Core.Telephony;
using pjsua2;

namespace ObsaTia.Core.Tests;

/// <summary>One pjsua library per process: the phone tests run one at a time, apart from all others.</summary>
[CollectionDefinition("phone", DisableParallelization = true)]
public class PhoneCollection { }

/// <summary>The phone jobs through PhoneService, its SIP engine and the pjsua2 stand-in, with no sound card.</summary>
[Collection("phone")]
public sealed class PhoneTests : IDisposable
{
    /// <summary>
    /// The account's auth user, and the number FarEnd rings for incoming calls.
    /// </summary>
    const string Me = "101";
    /// <summary>
    /// Network watching and the watchdog are off, so nothing but the test's own calls changes the
    /// phone's state.
    /// </summary>
    readonly PhoneService _phone = new(new PhoneServiceOptions { NullSound = true, WatchNetwork = false, Watchdog = false });
    readonly List<PhoneEvent> _events = [];
    /// <summary>The far end keeps the calls of earlier tests; this test's come after these.</summary>
    readonly int _before = FarEnd.Calls.Count;

    /// <summary>
    /// Events may arrive on the engine's threads, so every read and write of _events takes the same
    /// lock.
    /// </summary>
    public PhoneTests() => _phone.Event += e => { lock (_events) _events.Add(e); };

    public void Dispose() => _phone.Dispose();

    /// <summary>The desktop config the server hands out, pointing at this machine.</summary>
    static DesktopConfigDto Config(string password = "s3cret") => new()
    {
        SipHost = "127.0.0.1", AuthUser = Me, Password = password, DisplayName = "Dilnoza Karimova",
        Transfer = new TransferPolicy { Blind = true, Attended = true },
    };

    /// <summary>
    /// Returns the first non-null probe result. Roughly 5 s without one throws, naming what was
    /// awaited.
    /// </summary>
    static T Until<T>(Func<T?> probe, string what)
    {
        for (var i = 0; i < 500; i++)
        {
            if (probe() is { } found) return found;
            Thread.Sleep(10);
        }
        throw new Xunit.Sdk.XunitException("timed out waiting for " + what);
    }

    /// <summary>
    /// CallerArgumentExpression puts the lambda's own source text into the timeout message.
    /// </summary>
    PhoneSnapshot Until(Func<PhoneSnapshot, bool> ok, [CallerArgumentExpression(nameof(ok))] string what = "")
        => Until(() => ok(_phone.Snapshot) ? _phone.Snapshot : null, what);

    /// <summary>The last event of a kind, about the given line when one is given.</summary>
    PhoneEvent Event(PhoneEventKind kind, int? line = null)
        => Until(() => { lock (_events) return _events.LastOrDefault(e => e.Kind == kind && (line is null || e.Call?.LineId == line)); }, $"{kind} {line}");

    /// <summary>
    /// Only calls made after this test began are searched, and the newest match wins.
    /// </summary>
    FarCall Far(Func<FarCall, bool> which) => Until(() => FarEnd.Calls.Skip(_before).LastOrDefault(which), "a call at the far end");

    /// <summary>
    /// Single throws if more than one line is in that state, so this only suits states held by one
    /// line.
    /// </summary>
    PhoneCall Line(CallState state) => Until(s => s.Calls.Any(c => c.State == state), $"a {state} line").Calls.Single(c => c.State == state);

    /// <summary>
    /// Apply hands over the config before Start, and the method returns once the snapshot reports
    /// Registered.
    /// </summary>
    void Register()
    {
        _phone.Apply(Config());
        _phone.Start();
        Until(s => s.Reg == PhoneReg.Registered);
    }

    /// <summary>An outgoing call the far end has answered.</summary>
    (PhoneCall Line, FarCall Far) Talking(string number = "998901234567")
    {
        // Waits for the far end to see the ring before answering. The answer sends "call-" plus
        // its id as the call header, which the line's CallId later shows.
        _phone.Dial(number);
        var far = Far(c => c.FromOperator && c.Number == number && c.State == FarState.Ringing);
        FarEnd.Answer(far.Id, "call-" + far.Id);
        return (Until(s => s.Calls.Any(c => c.Number == number && c.State == CallState.Connected)).Calls.Single(c => c.Number == number), far);
    }

    /// <summary>An incoming call, ringing here.</summary>
    (PhoneCall Line, int FarId) Ringing(string number = "998935551122", string callId = "call-77")
    {
        // Returns FarEnd's id for the call so the test can later hang up from that side.
        var id = FarEnd.Ring(Me, number, "Aziz Rahimov", callId);
        return (Line(CallState.Ringing), id);
    }

    [Fact]
    public void The_programs_own_phone_registers_on_the_null_sound_device()
    {
        _phone.Dispose();   // the program's phone, as App builds it: no NullSound asked for
        // A phone built from default settings, as the program builds it.
        using var phone = PhoneFactory.Create(new Infra.AppSettings());
        phone.Start();
        Until(() => phone.Snapshot.Reg != PhoneReg.Starting ? phone.Snapshot : null, "the engine");   // up before the signed-in config arrives
        phone.Apply(Config());
        // Registered or EngineError both end the wait, so an engine failure is reported as a wrong
        // value rather than a timeout.
        Assert.Equal(PhoneReg.Registered, Until(() => phone.Snapshot.Reg is PhoneReg.Registered or PhoneReg.EngineError ? phone.Snapshot : null, "registration").Reg);
    }

    [Fact]
    public void Apply_registers_and_an_unusable_config_keeps_the_account()
    {
        Register();
        Assert.True(FarEnd.Registered(Me));

        // A blank password makes the config unusable. After 300 ms the old registration must still
        // stand, both here and at the far end.
        _phone.Apply(Config(password: " "));
        Thread.Sleep(300);
        Assert.Equal(PhoneReg.Registered, _phone.Snapshot.Reg);
        Assert.True(FarEnd.Registered(Me));
    }

    [Fact]
    public void Switching_off_unregisters_and_on_registers_again()
    {
        Register();
        _phone.SetEnabled(false);
        // Both sides must agree: the snapshot shows Off and FarEnd no longer lists the account.
        Until(s => s.Reg == PhoneReg.Off && !FarEnd.Registered(Me));

        _phone.SetEnabled(true);
        Until(s => s.Reg == PhoneReg.Registered && FarEnd.Registered(Me));
    }

    [Fact]
    public void A_dialed_call_connects_when_the_far_end_answers()
    {
        Register();
        var (line, far) = Talking();
        Assert.False(line.Inbound);
        Assert.Equal("call-" + far.Id, line.CallId);   // learned from the answer's call header
        // "remote" marks an answer from the far end, unlike the "ui" answer below.
        Assert.Equal("remote", Event(PhoneEventKind.Answered, line.LineId).Message);
        Assert.True(Far(c => c.Id == far.Id).HearsOperator);
    }

    [Fact]
    public void An_incoming_call_rings_with_its_number_and_call_id()
    {
        Register();
        var (line, _) = Ringing();
        Assert.True(line.Inbound);
        var e = Event(PhoneEventKind.Incoming);
        // The Incoming event carries the number, display name and call id that FarEnd rang with.
        Assert.Equal(("998935551122", "Aziz Rahimov", "call-77"), (e.Call!.Number, e.Call.Display, e.Call.CallId));
    }

    [Fact]
    public void Answering_connects_the_ringing_call()
    {
        Register();
        var (line, id) = Ringing();
        _phone.Answer(line.LineId);
        Line(CallState.Connected);
        Assert.Equal("ui", Event(PhoneEventKind.Answered, line.LineId).Message);
        Assert.Equal(FarState.Talking, Far(c => c.Id == id).State);
    }

    [Fact]
    public void Declining_refuses_the_call_busy()
    {
        Register();
        var (line, id) = Ringing();
        _phone.Decline(line.LineId);
        // Declining sends 486 Busy Here, and the far end records that code.
        Assert.Equal("486 Busy Here", Event(PhoneEventKind.Ended, line.LineId).Message);
        Until(s => s.Calls.Count == 0);
        Assert.Equal(486, Far(c => c.Id == id).EndCode);
    }

    [Fact]
    public void A_call_ends_when_either_side_hangs_up()
    {
        Register();
        var (mine, far) = Talking();
        // The first half ends the call from this side; the second half, after FarEnd.Hangup, ends
        // it from the far side.
        _phone.Hangup(mine.LineId);
        Until(s => s.Calls.Count == 0);
        Assert.Equal(FarState.Ended, Far(c => c.Id == far.Id).State);
        Event(PhoneEventKind.Ended, mine.LineId);

        var (theirs, id) = Ringing();
        _phone.Answer(theirs.LineId);
        Line(CallState.Connected);
        FarEnd.Hangup(id);
        Until(s => s.Calls.Count == 0);
        Event(PhoneEventKind.Ended, theirs.LineId);
    }

    [Fact]
    public void Hold_and_resume()
    {
        Register();
        var (line, far) = Talking();
        // The same call both holds and resumes, and the far end sees each change.
        _phone.ToggleHold(line.LineId);
        Line(CallState.Held);
        Assert.True(Far(c => c.Id == far.Id).Held);

        _phone.ToggleHold(line.LineId);
        Line(CallState.Connected);
        Assert.False(Far(c => c.Id == far.Id).Held);
    }

    [Fact]
    public void A_call_held_for_call_waiting_is_resumed_and_ends_after_the_second_call()
    {
        Register();
        var (a, aFar) = Ringing("998935550011", "call-a");
        _phone.Answer(a.LineId);
        Line(CallState.Connected);
        var (b, bFar) = Ringing("998935550012", "call-b");
        // Answering a second call while one is connected puts the first on hold.
        _phone.Answer(b.LineId);
        Until(s => s.Calls.Any(c => c.LineId == a.LineId && c.State == CallState.Held) && s.Calls.Any(c => c.LineId == b.LineId && c.State == CallState.Connected));

        FarEnd.Hangup(bFar);
        Event(PhoneEventKind.Ended, b.LineId);
        // When the second call ends, the first stays held until it is resumed by hand.
        var held = Until(s => s.Calls.Count == 1).Calls.Single();
        Assert.Equal((a.LineId, CallState.Held), (held.LineId, held.State));

        _phone.ToggleHold(a.LineId);
        Line(CallState.Connected);
        FarEnd.Hangup(aFar);
        Event(PhoneEventKind.Ended, a.LineId);
        Until(s => s.Calls.Count == 0);
    }

    [Fact]
    public void Mute_stops_the_microphone_reaching_the_call()
    {
        Register();
        var (_, far) = Talking();
        // Mute takes no line id and shows on the single call. While muted the far end stops
        // hearing the operator.
        _phone.ToggleMute();
        Until(s => s.Calls.Single().Muted);
        Assert.False(Far(c => c.Id == far.Id).HearsOperator);

        _phone.ToggleMute();
        Until(s => !s.Calls.Single().Muted);
        Assert.True(Far(c => c.Id == far.Id).HearsOperator);
    }

    [Fact]
    public void Dtmf_digits_reach_the_far_end()
    {
        Register();
        var (line, far) = Talking();
        _phone.Dtmf(line.LineId, "5");
        // The "x" is not a DTMF digit and is dropped, so the far end gets "5#".
        _phone.Dtmf(line.LineId, "#x");
        Far(c => c.Id == far.Id && c.Digits == "5#");
    }

    [Fact]
    public void Blind_transfer_is_done_when_accepted_and_failed_when_refused()
    {
        Register();
        var (line, far) = Talking();
        _phone.BlindTransfer(line.LineId, "105");
        // The transfer target is built with the config's SipHost. Once the far end accepts, the
        // line ends.
        Assert.Equal("sip:105@127.0.0.1", Far(c => c.Id == far.Id && c.TransferTo is not null).TransferTo);
        FarEnd.AcceptTransfer(far.Id);
        Assert.Equal("blind", Event(PhoneEventKind.TransferDone).Message);
        Until(s => s.Calls.Count == 0);

        var (next, nextFar) = Talking("998901234568");
        _phone.BlindTransfer(next.LineId, "q12");
        // A refused transfer reports 603 and leaves the original call connected.
        FarEnd.RefuseTransfer(Far(c => c.Id == nextFar.Id && c.TransferTo == "sip:q12@127.0.0.1").Id);
        Assert.Contains("603", Event(PhoneEventKind.TransferFailed).Message);
        Assert.Equal(CallState.Connected, _phone.Snapshot.Calls.Single().State);
    }

    [Fact]
    public void A_consulted_transfer_joins_the_caller_to_the_colleague()
    {
        Register();
        var (caller, callerFar) = Talking();
        // Consulting holds the caller and dials the colleague as a separate consult leg.
        _phone.StartConsult(caller.LineId, "105");
        var leg = Far(c => c.Number == "105");
        FarEnd.Answer(leg.Id);
        Until(s => s.Calls.Any(c => c.Consult && c.State == CallState.Connected) && s.Calls.Any(c => c.State == CallState.Held));

        _phone.CompleteConsult(caller.LineId);
        // Completing asks the caller's far side to transfer with Replaces naming the colleague's
        // leg.
        Assert.Equal(leg.Id, Far(c => c.Id == callerFar.Id && c.Replaces is not null).Replaces);
        FarEnd.AcceptTransfer(callerFar.Id);
        Assert.Equal("attended", Event(PhoneEventKind.TransferDone).Message);
        Until(s => s.Calls.Count == 0);
    }

    [Fact]
    public void Cancelling_a_consultation_drops_the_colleague_and_resumes_the_caller()
    {
        Register();
        var (caller, _) = Talking();
        _phone.StartConsult(caller.LineId, "105");
        var leg = Far(c => c.Number == "105");
        Until(s => s.Calls.Any(c => c.Consult));

        // Cancelling ends the colleague's leg and leaves the caller as the only line, connected
        // again.
        _phone.CancelConsult(caller.LineId);
        var left = Until(s => s.Calls.Count == 1 && s.Calls[0].State == CallState.Connected).Calls.Single();
        Assert.Equal(caller.LineId, left.LineId);
        Assert.Equal(FarState.Ended, Far(c => c.Id == leg.Id).State);
    }

    [Fact]
    public async Task The_phone_check_registers_dials_and_hangs_up()
    {
        _phone.Dispose();   // the check runs its own phone
        var file = Path.Combine(Path.GetTempPath(), $"desktop-config-{Guid.NewGuid():N}.json");
        // The check reads its SIP settings from a JSON file, written to a unique temp path and
        // deleted in finally.
        File.WriteAllText(file, """{ "sipHost": "127.0.0.1", "port": 5061, "authUser": "101", "password": "s3cret" }""");
        // Answers on a separate task because RunAsync only returns after the call has ended. The
        // check dials the spaced number, yet the far end sees the bare digits.
        var answering = Task.Run(() => FarEnd.Answer(Far(c => c.Number == "998901234567" && c.State == FarState.Ringing).Id, "call-check"));
        var lines = new List<string>();
        try
        {
            var r = await PhoneCheck.RunAsync(file, new PhoneCheckOptions { Dial = "+998 90 123 45 67", Talk = TimeSpan.FromMilliseconds(100) }, lines.Add);
            await answering;

            Assert.True(r.Ok, r.Error);
            Assert.Equal(("Registered", "+998 90 123 45 67", true, "call-check", "200 Normal call clearing"), (r.Reg, r.Dialed, r.Connected, r.CallId, r.EndReason));
            // Distinct keeps the first appearance of each step name, so this pins the order of the
            // steps.
            Assert.Equal(["start", "reg", "dial", "call", "answered", "hangup", "ended", "stopped"], r.Steps.Select(s => s.Step).Distinct());
            // One output line per step, plus the final result line.
            Assert.Equal(r.Steps.Count + 1, lines.Count);
            Assert.StartsWith("{\"step\":\"result\",\"ok\":true,", lines[^1]);
        }
        finally { File.Delete(file); }
    }
}
