/*
 * Implements IPhone with no behaviour, so views can be built and previewed without a telephony
 * stack. The snapshot is fixed at creation, the events never fire, and every command returns
 * without doing anything.
 */
using ObsaTia.Core.Api;
using ObsaTia.Core.Telephony;
using System;

namespace ObsaTia.UI;

/// <summary>
/// A phone that never rings and ignores every command, reporting itself as
/// registered - for design-time use.
/// </summary>
public sealed class DesignPhone : IPhone
{
    /// <summary>
    /// Built once from PhoneSnapshot.Initial with only Reg changed, and it never changes afterward.
    /// </summary>
    public PhoneSnapshot Snapshot { get; } =
        PhoneSnapshot.Initial with { Reg = PhoneReg.Registered };

    /// <summary>
    /// Empty accessors throw subscriptions away, so handlers are never stored or called.
    /// </summary>
    public event Action<PhoneSnapshot>? Changed { add { } remove { } }
    public event Action<PhoneEvent>? Event { add { } remove { } }

    /// <summary>
    /// Each command is a no-op, so callers see no error and no change in state.
    /// </summary>
    public void Start() { }
    public void Apply(DesktopConfigDto config) { }
    public void SetEnabled(bool on) { }
    public void Answer(int lineId) { }
    public void AnswerRinging() { }
    public void Decline(int lineId) { }
    public void Hangup(int lineId) { }
    public void HangupCurrent() { }
    public void Dial(string number) { }
    public void ToggleMute() { }
    public void ToggleHold(int lineId) { }
    public void Dtmf(int lineId, string digit) { }
    public void BlindTransfer(int lineId, string target) { }
    public void StartConsult(int lineId, string target) { }
    public void CompleteConsult(int lineId) { }
    public void CancelConsult(int lineId) { }
    public void SetAudio(string microphone, string speaker, bool ringAllOutputs) { }
    public void RefreshAudio() { }
    public void Dispose() { }
}
