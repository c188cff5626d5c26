namespace ObsaTia.Core.Telephony;

/// <summary>
/// Снимок телефонии, который уходит в окно диагностики: регистрация, линии, весь звук.
/// </summary>
internal sealed record SipSnapshot(
    RegState Reg,
    string RegDetail,
    DateTime RegChangedUtc,
    bool Alert,
    string? AuthUser,
    IReadOnlyList<LineInfo> Lines,
    AudioSnapshot Audio)
{
    /// <summary>Идёт разговор: есть хотя бы одна линия.</summary>
    public bool CallActive => Lines.Count > 0;

    /// <summary>
    /// The change time is taken once, when the type is first initialised, so it reflects start-up
    /// rather than any later moment.
    /// </summary>
    public static readonly SipSnapshot Initial = new(RegState.Starting, "", DateTime.UtcNow, false, null, [], AudioSnapshot.Empty);
}

/// <summary>
/// Все линии аккаунта, и входящие, и исходящие.
/// </summary>
internal sealed record LineInfo(
    int LineId,
    CallDir Dir,
    string Number,
    string Display,
    string? Phone,
    LineState State,
    bool RemoteHold,
    bool Muted,
    DateTime StartedUtc,
    DateTime? ConnectedUtc,
    string? CallHeader,
    bool Consult,
    string? Reason);

/// <summary>Снимок звуковых устройств для окна диагностики.</summary>
internal sealed record AudioSnapshot(
    IReadOnlyList<string> Captures,
    IReadOnlyList<string> Playbacks,
    string? Capture,
    string? Playback,
    bool NoMic,
    bool NoSpeaker,
    bool EchoCanceller)
{
    /// <summary>Устройства, на которых звонок сейчас идёт; пусты без звонка.</summary>
    public string? ActiveCapture { get; init; }
    /// <summary>
    /// Like ActiveCapture, this is set only through an initialiser and stays null when no call is
    /// running.
    /// </summary>
    public string? ActivePlayback { get; init; }

    public string Note { get; init; } = "";

    public string Problem { get; init; } = "";

    /// <summary>
    /// Echo cancellation defaults to on while device lists are empty and nothing is flagged
    /// missing.
    /// </summary>
    public static readonly AudioSnapshot Empty = new([], [], null, null, false, false, true);
}
