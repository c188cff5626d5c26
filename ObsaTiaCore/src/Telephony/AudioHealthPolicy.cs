namespace ObsaTia.Core.Telephony;

/// <summary>
/// Правила самовосстановления звука от чистых данных. Наблюдатель <see cref="SipEngine"/> собирает количества
/// рабочих потоков и момент смены и применяет эти решения; отдельно здесь, чтобы правила тестировались без pjsua.
/// </summary>
internal static class AudioHealthPolicy
{
    /// <summary>Сколько подряд должен простаивать поток звонка, прежде чем звук будем подключать заново.</summary>
    public const int TxStallSec = 4;
    /// <summary>Минимальная пауза между переоткрытиями одной стороны.</summary>
    public const int RecoveryGapSec = 15;
    /// <summary>Сколько переоткрытий звонок тянет подряд прежде, чем сдаться, — мёртвое устройство не
    /// гоняет переподключение вечно.</summary>
    public const int MaxRecoveries = 3;

    /// <summary>
    /// All three conditions must hold: fewer than 3 recoveries so far, at least 4 s without a
    /// sent-stream change, and no earlier recovery or one at least 15 s ago.
    /// </summary>
    public static bool TxStalled(DateTime txChangedUtc, DateTime? lastRecoveryUtc, int recoveries, DateTime now)
        => recoveries < MaxRecoveries
           && (now - txChangedUtc).TotalSeconds >= TxStallSec
           && (lastRecoveryUtc is not { } at || (now - at).TotalSeconds >= RecoveryGapSec);

    /// <summary>Микрофон переоткрывается раньше, чем выдаётся предупреждение.</summary>
    public const int MicReopenSec = 8;
    public const int MicWarnSec = 15;

    /// <summary>
    /// The warning is checked first, so once 15 s have passed without a warning it wins even if the
    /// reopen never happened; at 8-14 s only a reopen is offered.
    /// </summary>
    public static MicCheck Microphone(DateTime watchSinceUtc, bool reopened, bool warned, DateTime now)
    {
        var since = (now - watchSinceUtc).TotalSeconds;
        if (since >= MicWarnSec && !warned) return MicCheck.Warn;
        if (since >= MicReopenSec && !reopened) return MicCheck.Reopen;
        return MicCheck.None;
    }
}
