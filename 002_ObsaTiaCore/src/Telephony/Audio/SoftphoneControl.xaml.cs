using ObsaTia.Core.Api;
using ObsaTia.Core.Logic;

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
/// Capture is 0 and Render is 1; values cast directly from the numeric data-flow code.
/// </summary>
internal enum EndpointFlow { Capture = 0, Render = 1 }

internal enum RouteKind
{
    Headset, ExternalMic, Computer
}
