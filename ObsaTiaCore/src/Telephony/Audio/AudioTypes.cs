namespace ObsaTia.Core.Telephony.Audio;

internal enum FormFactor
{
    /// <summary>
    /// Explicit values are kept so the numeric form-factor codes can be cast straight to this enum.
    /// </summary>
    RemoteNetworkDevice = 0, Speakers = 1, LineLevel = 2, Headphones = 3,
    Microphone = 4, Headset = 5, Handset = 6, UnknownDigitalPassthrough = 7,
    Spdif = 8, DigitalAudioDisplayDevice = 9, Unknown = 10,
}

/// <summary>
/// Render is 0 and Capture is 1, as the platform numbers its data flow, so the numeric code casts
/// directly to this enum.
/// </summary>
internal enum EndpointFlow { Render = 0, Capture = 1 }

internal enum RouteKind
{
    Headset, ExternalMic, Computer
}
