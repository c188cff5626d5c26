namespace ObsaTia.Core.Telephony;

/// <summary>
/// Решение «линия подвисла — надо закрыть» от чистых данных. <see cref="SipEngine.EndStaleLines"/> собирает
/// данные из живого аккаунта и применяет решение; отдельно здесь, чтобы правило тестировалось без pjsua.
/// </summary>
internal static class StaleLinePolicy
{
    /// <summary>Потолок исходящего дозвона.</summary>
    public const int MaxRingSec = 120;
    /// <summary>Сколько подключённый звонок без RTP остаётся живым: с него так и не пришло медиа — связи нет.</summary>
    public const int NoMediaSec = 60;

    /// <summary>
    /// Returns whether a line should be closed; all three times are compared in the caller's clock,
    /// so they must share one time base (UTC by the names).
    /// </summary>
    public static StaleAction Check(LineState state, CallDir dir, bool held,
        DateTime startedUtc, DateTime rxChangedUtc, DateTime now)
    {
        // Only outgoing ringing has a ceiling: an outgoing call at 121 s of ringing is ended,
        // while incoming ringing is never closed here.
        if (state == LineState.Calling && dir == CallDir.Out)
            return (now - startedUtc).TotalSeconds > MaxRingSec ? StaleAction.EndRing : StaleAction.None;
        // A held call is exempt because no audio is expected during hold; the 60 s window counts
        // from the last received-media change, not from call start.
        if (state == LineState.Connected && !held)
            return (now - rxChangedUtc).TotalSeconds > NoMediaSec ? StaleAction.EndNoMedia : StaleAction.None;
        return StaleAction.None;
    }
}
