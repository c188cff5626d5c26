/*
 * Translates the SIP engine's internal state into the phone's public types. Snapshot builds a
 * PhoneSnapshot from the registration, each line through Call, and the audio through Audio. Event
 * reuses Call for the event's line. RingFor reads the same line list to choose between silence, a
 * full ring and a call-waiting ring. Every member is a static function with no shared state, so
 * any thread may call it.
 */
namespace ObsaTia.Core.Telephony;

/// <summary>How the engine's own state maps to the phone's public types.</summary>
internal static class PhoneMap
{
    public static PhoneSnapshot Snapshot(SipSnapshot s) => new(
        Reg(s.Reg),
        s.RegDetail,
        s.RegChangedUtc,
        s.Lines.Select(Call).ToList(),
        Audio(s.Audio));

    /// <summary>
    /// Any RegState not listed here, including values added later, surfaces as PhoneReg.Off.
    /// </summary>
    public static PhoneReg Reg(RegState r) => r switch
    {
        RegState.Starting => PhoneReg.Starting,
        RegState.NoAccount => PhoneReg.NoAccount,
        RegState.Registering => PhoneReg.Registering,
        RegState.Registered => PhoneReg.Registered,
        RegState.Failed => PhoneReg.Failed,
        RegState.Disabled => PhoneReg.Disabled,
        RegState.EngineError => PhoneReg.EngineError,
        _ => PhoneReg.Off,
    };

    /// <summary>
    /// Held and every other unlisted LineState become CallState.Held.
    /// </summary>
    public static CallState State(LineState s) => s switch
    {
        LineState.Ringing => CallState.Ringing,
        LineState.Calling => CallState.Calling,
        LineState.Connecting => CallState.Connecting,
        LineState.Connected => CallState.Connected,
        _ => CallState.Held,
    };

    /// <summary>
    /// The incoming flag is true only when the direction is CallDir.In, so every other direction
    /// reads as outgoing.
    /// </summary>
    public static PhoneCall Call(LineInfo l) => new(
        l.LineId,
        l.Dir == CallDir.In,
        l.Number,
        l.Display,
        l.Phone,
        State(l.State),
        l.RemoteHold,
        l.Muted,
        l.StartedUtc,
        l.ConnectedUtc,
        l.CallHeader,
        l.Consult);

    public static PhoneAudio Audio(AudioSnapshot a) => new(
        a.Captures,
        a.Playbacks,
        a.Capture,
        a.Playback,
        a.ActiveCapture,
        a.ActivePlayback,
        a.NoMic,
        a.NoSpeaker,
        a.Problem);

    /// <summary>
    /// An unlisted event kind is reported as Error. An event without a line carries a null call
    /// instead of failing.
    /// </summary>
    public static PhoneEvent Event(SipEvent e) => new(
        e.Kind switch
        {
            SipEventKind.IncomingCall => PhoneEventKind.Incoming,
            SipEventKind.Answered => PhoneEventKind.Answered,
            SipEventKind.CallEnded => PhoneEventKind.Ended,
            SipEventKind.TransferDone => PhoneEventKind.TransferDone,
            SipEventKind.TransferFailed => PhoneEventKind.TransferFailed,
            _ => PhoneEventKind.Error,
        },
        e.Line == null ? null : Call(e.Line),
        e.Message);

    /// <summary>
    /// For example, a lone inbound Ringing line gives Ring. Add a Connected line and it gives
    /// Waiting. Only an outbound Calling line gives Silent.
    /// </summary>
    public static RingMode RingFor(IReadOnlyList<LineInfo> lines)
    {
        var incoming = lines.Any(l => l.Dir == CallDir.In && l.State == LineState.Ringing);
        if (!incoming)
        {
            return RingMode.Silent;
        }

        // Ringing is not counted as busy, so two inbound lines that are both ringing still give
        // Ring, not Waiting.
        var busy = lines.Any(l => l.State is LineState.Connecting or LineState.Connected or LineState.Held or LineState.Calling);
        return busy ? RingMode.Waiting : RingMode.Ring;
    }
}
