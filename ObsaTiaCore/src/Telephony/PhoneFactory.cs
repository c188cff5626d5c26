using ObsaTia.Core.Infra;

namespace ObsaTia.Core.Telephony;

/// <summary>Creates the phone service the app uses.</summary>
public static class PhoneFactory
{
    /// <summary>
    /// Uses the service's default options apart from the audio devices and the ring-all-outputs
    /// setting taken from app settings.
    /// </summary>
    public static IPhone Create(AppSettings s) => new PhoneService(new PhoneServiceOptions
    {
        Microphone = s.Microphone,
        Speaker = s.Speaker,
        RingAllOutputs = s.RingAllOutputs,
    });
}
