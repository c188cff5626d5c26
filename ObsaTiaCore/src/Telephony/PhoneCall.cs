namespace ObsaTia.Core.Telephony;

/// <summary>Один линейный звонок: номер, статус, удержание обеих сторон.</summary>
public sealed record PhoneCall(
    int LineId,
    bool Inbound,
    string Number,
    string Display,
    string? Phone,
    CallState State,
    bool RemoteHold,
    bool Muted,
    DateTime StartedUtc,
    DateTime? ConnectedUtc,
    string? CallId = null,
    bool Consult = false)
{
    /// <summary>Звонок жив: входящий / исходящий / на связи (а не закончился).</summary>
    public bool Live => State is CallState.Ringing or CallState.Calling or CallState.Connected;
}

/// <summary>Снимок аудиосистемы движка: устройства микрофона и динамика + активные и проблема.</summary>
public sealed record PhoneAudio(
    IReadOnlyList<string> Microphones,
    IReadOnlyList<string> Speakers,
    string? Microphone,
    string? Speaker,
    string? ActiveMicrophone,
    string? ActiveSpeaker,
    bool NoMicrophone,
    bool NoSpeaker,
    string Problem)
{
    /// <summary>Пустой снимок (до первого опроса движка).</summary>
    public static readonly PhoneAudio Empty = new(
        Array.Empty<string>(), Array.Empty<string>(),
        null, null, null, null, false, false, "");
}

/// <summary>Снимок телефона: регистрация, звонки и аудио.</summary>
public sealed record PhoneSnapshot(
    PhoneReg Reg,
    string Detail,
    DateTime RegChangedUtc,
    IReadOnlyList<PhoneCall> Calls,
    PhoneAudio Audio)
{
    /// <summary>Начальный снимок до первого события драйвера.</summary>
    public static readonly PhoneSnapshot Initial = new(
        PhoneReg.Starting, "", DateTime.UtcNow, Array.Empty<PhoneCall>(), PhoneAudio.Empty);

    /// <summary>Телефон занят: в снимке есть хоть один звонок.</summary>
    /// <remarks>
    /// Удержанный (ждущий) звонок считается занятостью: линия занята, номер не выбрать,
    /// пока его либо не вернёт, либо не завершит.
    /// </remarks>
    public bool Busy => Calls.Count > 0;
}

/// <summary>Событие телефона, публикуемое в шину для журнала и UI.</summary>
public sealed record PhoneEvent(PhoneEventKind Kind, PhoneCall? Call, string Message = "");
