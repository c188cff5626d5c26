/*
 * Checks the pure decision rules the phone relies on, each a static function of its inputs and the
 * time it is given, so no engine or sound card is needed. StallPolicy counts strikes against a
 * frozen engine and limits restarts. StaleLinePolicy ends stuck lines. AudioHealthPolicy judges
 * stalled sending and a silent microphone, and PhoneMap picks the ring mode. The remaining tests
 * cover parsing with SipText, labels with DeviceNames, and device choice with AudioPlanner and
 * AudioRouter. Every time is built from the fixed UTC moment T0.
 */
using ObsaTia.Core.Telephony;
using ObsaTia.Core.Telephony.Audio;

namespace ObsaTia.Core.Tests;

/// <summary>The rules the phone jobs rest on: watchdogs, ring, SIP text and the choice of sound devices.</summary>
public class PhoneRuleTests
{
    static readonly DateTime T0 = new(2026, 12, 14, 9, 0, 0, DateTimeKind.Utc);

    [Fact]
    public void A_frozen_engine_is_warned_about_then_restarted_at_most_twice_in_half_an_hour()
    {
        // The same pair (7, 7) is passed 13 times, each time feeding back the returned strike
        // count. Of the 13 actions, the 4th is Warn, the 12th is Restart, and the other 11 are
        // None.
        var strikes = 0;
        var actions = new List<StallAction>();
        for (var i = 0; i < 13; i++)
        {
            (strikes, var action) = StallPolicy.Next(7, 7, strikes);
            actions.Add(action);
        }
        Assert.Equal((StallAction.Warn, StallAction.Restart), (actions[3], actions[11]));
        Assert.Equal(11, actions.Count(a => a == StallAction.None));
        // A differing pair (7, 8) resets the strikes to 0 with no action.
        Assert.Equal((0, StallAction.None), StallPolicy.Next(7, 8, strikes));

        // Restarts at 31 and 5 minutes ago leave only one inside the last 30 minutes, so another
        // is allowed. At 29 and 5 minutes ago both count, so it is refused.
        Assert.True(StallPolicy.MayRestart([T0.AddMinutes(-31), T0.AddMinutes(-5)], T0));
        Assert.False(StallPolicy.MayRestart([T0.AddMinutes(-29), T0.AddMinutes(-5)], T0));
    }

    [Fact]
    public void A_line_is_ended_when_an_outgoing_ring_or_a_connected_silence_runs_too_long()
    {
        // Both earlier times are T0, so sec is the number of seconds that have passed in the given
        // state.
        StaleAction Check(LineState state, CallDir dir, bool held, int sec)
            => StaleLinePolicy.Check(state, dir, held, T0, T0, T0.AddSeconds(sec));

        // An outgoing ring is ended after 121 s but not at 120 s. An incoming ring is left alone
        // even at 600 s. A connected line is ended at 61 s unless it is held.
        Assert.Equal(StaleAction.EndRing, Check(LineState.Calling, CallDir.Out, false, 121));
        Assert.Equal(StaleAction.None, Check(LineState.Calling, CallDir.Out, false, 120));
        Assert.Equal(StaleAction.None, Check(LineState.Ringing, CallDir.In, false, 600));
        Assert.Equal(StaleAction.EndNoMedia, Check(LineState.Connected, CallDir.In, false, 61));
        Assert.Equal(StaleAction.None, Check(LineState.Connected, CallDir.In, true, 600));
    }

    [Fact]
    public void Sound_recovery_reopens_a_stalled_device_a_few_times_and_warns_of_a_silent_microphone()
    {
        // The first call reports a stall after 4 s. Setting the third argument to 3 keeps the
        // result false even at 60 s, and so does the second call's mix of a recent time and a
        // count of 1.
        Assert.True(AudioHealthPolicy.TxStalled(T0, null, 0, T0.AddSeconds(4)));
        Assert.False(AudioHealthPolicy.TxStalled(T0, T0.AddSeconds(-10), 1, T0.AddSeconds(4)));
        Assert.False(AudioHealthPolicy.TxStalled(T0, null, 3, T0.AddSeconds(60)));

        // With the second flag false the microphone is reopened at 8 s. With it true a warning
        // comes at 15 s but not at 14 s.
        Assert.Equal(MicCheck.Reopen, AudioHealthPolicy.Microphone(T0, false, false, T0.AddSeconds(8)));
        Assert.Equal(MicCheck.None, AudioHealthPolicy.Microphone(T0, true, false, T0.AddSeconds(14)));
        Assert.Equal(MicCheck.Warn, AudioHealthPolicy.Microphone(T0, true, false, T0.AddSeconds(15)));
    }

    [Fact]
    public void The_phone_rings_only_for_an_incoming_call_and_beeps_when_another_call_is_up()
    {
        // Builds a line with id 1 and only the direction and state varied.
        static LineInfo Line(CallDir dir, LineState state) => new(1, dir, "", "", null, state, false, false, T0, null, null, false, null);

        // A lone incoming ring rings. With another line already up it becomes the waiting beep. An
        // outgoing call never rings here.
        Assert.Equal(RingMode.Ring, PhoneMap.RingFor([Line(CallDir.In, LineState.Ringing)]));
        Assert.Equal(RingMode.Waiting, PhoneMap.RingFor([Line(CallDir.In, LineState.Ringing), Line(CallDir.Out, LineState.Held)]));
        Assert.Equal(RingMode.Silent, PhoneMap.RingFor([Line(CallDir.Out, LineState.Calling)]));
    }

    [Fact]
    public void Sip_text_finds_the_caller_the_call_header_and_the_transfer_target()
    {
        // When the display name is only the number, the name slot comes back empty and the third
        // slot holds the number. A real name is kept, with null in the third slot.
        Assert.Equal(("998901234567", "", "998901234567"), SipText.ParseRemote("\"998901234567\" <sip:998901234567@pbx>"));
        Assert.Equal(("105", "Reception", null), SipText.ParseRemote("\"Reception\" <sip:105@pbx>"));

        // The header is matched without regard to case, and only the first value, 42, is taken.
        // The "43" after the blank line is in the body, which is never searched, as the 200 OK
        // case shows by returning null.
        const string invite = "INVITE sip:101@pbx SIP/2.0\r\nx-talberix-call: 42\r\n\r\nX-TalbeRix-Call: 43";
        Assert.Equal("42", SipText.HeaderValue(invite, "X-TalbeRix-Call"));
        Assert.Null(SipText.HeaderValue("SIP/2.0 200 OK\r\n\r\nX-TalbeRix-Call: 43", "X-TalbeRix-Call"));

        // A local number with punctuation becomes the full 12-digit number and a queue name is
        // lowercased. A lone letter and a name with a symbol are rejected.
        Assert.Equal("998901234567", SipText.TransferTarget("(90) 123-45-67"));
        Assert.Equal("q12", SipText.TransferTarget("Q12"));
        Assert.Null(SipText.TransferTarget("q"));
        Assert.Null(SipText.TransferTarget("sales!"));
    }

    [Fact]
    public void Devices_of_the_same_name_get_numbered_labels_that_resolve_back()
    {
        // "speakers" repeats "Speakers" without regard to case, so it keeps its own casing and
        // gains " #2". Resolve matches case-insensitively, and a stored label that is the start of
        // a longer name also matches. A null name gives -1.
        var labels = DeviceNames.Label(["Speakers", "Headset", "speakers"]).ToList();
        Assert.Equal(["Speakers", "Headset", "speakers #2"], labels);
        Assert.Equal(2, DeviceNames.Resolve(labels, "Speakers #2"));
        Assert.Equal(1, DeviceNames.Resolve(labels, "Headset Earphone (Jabra EVOLVE 20 MS)"));   // pjsip cuts names
        Assert.Equal(-1, DeviceNames.Resolve(labels, null));
    }

    /// <summary>
    /// Returns the endpoint together with its "name (device)" label. External devices get a
    /// non-empty container Guid so they can be told apart from onboard ones.
    /// </summary>
    static (EndpointInfo, string) Endpoint(string id, EndpointFlow flow, string name, string device, FormFactor form, bool external = false)
        => (new EndpointInfo(id, flow, name, device, external ? new Guid("5a8c3b1e-0000-4000-8000-00000000000a") : Guid.Empty, form), $"{name} ({device})");

    /// <summary>
    /// Labels are cut to 31 characters, as the names reach the planner already shortened.
    /// </summary>
    static string Cut(string name) => name[..Math.Min(31, name.Length)];

    [Fact]
    public void The_planner_takes_the_headset_unless_the_operator_chose_a_device()
    {
        (EndpointInfo, string)[] endpoints =
        [
            Endpoint("mic-array", EndpointFlow.Capture, "Microphone Array", "Realtek(R) Audio", FormFactor.Microphone),
            Endpoint("mic-jack", EndpointFlow.Capture, "Microphone", "Realtek(R) Audio", FormFactor.Microphone),
            Endpoint("mic-jabra", EndpointFlow.Capture, "Headset Microphone", "Jabra EVOLVE 20 MS", FormFactor.Headset, external: true),
            Endpoint("spk", EndpointFlow.Render, "Speakers", "Realtek(R) Audio", FormFactor.Speakers),
            Endpoint("spk-jabra", EndpointFlow.Render, "Headset Earphone", "Jabra EVOLVE 20 MS", FormFactor.Headset, external: true),
        ];
        var captures = endpoints.Where(e => e.Item1.Flow == EndpointFlow.Capture).Select(e => Cut(e.Item2)).ToList();
        var playbacks = endpoints.Where(e => e.Item1.Flow == EndpointFlow.Render).Select(e => Cut(e.Item2)).ToList();

        // With nothing chosen on a laptop, the external Jabra headset wins on both sides and a
        // notice names the device.
        var auto = AudioPlanner.Plan(null, null, captures, playbacks, endpoints, isLaptop: true);
        Assert.Equal(new AudioPlan(captures[2], playbacks[1], "mic-jabra", "Quloqchin ulangan: Jabra EVOLVE 20 MS"), auto);

        // A chosen microphone keeps the output paired with it; a chosen output wins.
        Assert.Equal(new AudioPlan(captures[1], playbacks[0], "mic-jack", ""), AudioPlanner.Plan(captures[1], null, captures, playbacks, endpoints, true));
        // A chosen onboard microphone with the headset earphone chosen as output keeps that
        // earphone.
        Assert.Equal(playbacks[1], AudioPlanner.Plan(captures[1], playbacks[1], captures, playbacks, endpoints, true).PlaybackLabel);

        // Without Windows endpoints the choice, or the defaults, stand.
        Assert.Equal(new AudioPlan("Mic", null, null, ""), AudioPlanner.Plan("Mic", null, ["Mic"], ["Out"], [], false));
    }

    [Fact]
    public void The_router_takes_an_onboard_microphone_for_a_headset_only_off_a_laptop_and_never_a_loopback()
    {
        // Stereo Mix is the default communications capture device but is a loopback, so both
        // decisions pass it over for "mic".
        EndpointInfo[] endpoints =
        [
            new("mix", EndpointFlow.Capture, "Stereo Mix", "Realtek(R) Audio", Guid.Empty, FormFactor.Microphone, DefaultComms: true),
            new("mic", EndpointFlow.Capture, "Microphone", "Realtek(R) Audio", Guid.Empty, FormFactor.Microphone),
            new("spk", EndpointFlow.Render, "Speakers", "Realtek(R) Audio", Guid.Empty, FormFactor.Speakers),
        ];
        // On a desktop the onboard microphone is paired with the speakers as a headset route. On a
        // laptop the route is the computer itself and no output id is set.
        var desktop = AudioRouter.Decide(endpoints, isLaptop: false);
        Assert.Equal(("mic", "spk", RouteKind.Headset), (desktop.CaptureId, desktop.RenderId, desktop.Kind));
        var laptop = AudioRouter.Decide(endpoints, isLaptop: true);
        Assert.Equal(("mic", (string?)null, RouteKind.Computer), (laptop.CaptureId, laptop.RenderId, laptop.Kind));
    }
}
